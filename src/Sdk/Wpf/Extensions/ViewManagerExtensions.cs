using System;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Asks for a PIN; true only when the front knows it as the PIN of a user with the admin right.</summary>
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var pin = viewManager.ShowKeypadDialog("Enter the PIN of a user with administrator rights");
            if (string.IsNullOrEmpty(pin))
            {
                return false;
            }

            try
            {
                var operations = PluginContext.Operations;
                return operations.HasAdminRight(operations.AuthenticateByPin(pin));
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
