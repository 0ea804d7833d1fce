namespace Plugin.Sdk.Wpf.Enums
{
    /// <summary>How a dialog is attached to the front's process; logged with the dialog's name.</summary>
    public enum ProcessAttachingType
    {
        Json,
        Ignore
    }
}
