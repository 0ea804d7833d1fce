namespace Plugin.Sdk.Wpf.Controls
{
    public enum StatusPanelState
    {
        None,
        Warning,
        Error,
        Success
    }
}
