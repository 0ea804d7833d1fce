using System.Windows;

namespace Plugin.Sdk.Wpf.Services
{
    /// <summary>Applies a theme's resources to a control's resources.</summary>
    public class ResourceService
    {
        private readonly ResourceDictionary _theme;

        public ResourceService(ResourceDictionary theme)
        {
            _theme = theme;
        }

        public void SetTheme(ResourceDictionary resources)
        {
            resources.MergedDictionaries.Add(_theme);
        }
    }
}
