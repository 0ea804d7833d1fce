using System;
using System.Windows;
using System.Windows.Input;
using Autofac.Core;
using Plugin.Sdk.Wpf.Enums;

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        /// <summary>
        /// Opens the view of TViewModel in a modal window on the given screen area; the view model is
        /// resolved with the given parameters.
        /// </summary>
        void ShowDialog<TViewModel>(ProcessAttachingType attachingType, Rect screen, params Parameter[] parameters) where TViewModel : class;

        void ShowNotification(string title, string message, string buttonCaption);

        /// <summary>True when the user presses the first button.</summary>
        bool ShowYesNo(string title, string message, string yesCaption, string noCaption);
    }

    /// <summary>Key presses of the open dialog's window.</summary>
    public interface IDialogNotifyService
    {
        IObservable<KeyEventArgs> KeyDown { get; }
    }
}
