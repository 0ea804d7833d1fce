/*
 * Replacement for the attribute of ReactiveUI.Fody (not served). It marks an auto-property of a
 * ReactiveObject whose setter is to raise ReactiveUI's change notifications.
 */
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
