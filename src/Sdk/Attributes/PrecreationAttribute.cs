using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Marks a class that the plug-in creates at start and registers with the front
    /// (payment processors, cheque task processors).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
