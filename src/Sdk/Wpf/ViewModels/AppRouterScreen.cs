using System;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.ViewModels
{
    /// <summary>The screen of a dialog: its router and the window that shows it.</summary>
    public class AppRouterScreen : IScreen
    {
        public AppRouterScreen(Window view)
        {
            View = view;
        }

        public RoutingState Router { get; } = new RoutingState();

        public Window View { get; }
    }

    public static class ObservableExtensions
    {
        /// <summary>Subscribes, so that a cold observable such as a command's Execute() runs.</summary>
        public static void RunAsync<T>(this IObservable<T> observable)
        {
            observable.Subscribe(_ => { }, _ => { });
        }
    }
}
