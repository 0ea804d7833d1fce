/*
 * Replacement for what the plug-in needs of ReactiveUI.WPF (not served): WPF view activation, so
 * that WhenActivated runs when a view is loaded and is undone when it is unloaded. ReactiveUI,
 * when it initializes, looks for the class ReactiveUI.Wpf.Registrations in an assembly named
 * ReactiveUI.Wpf and lets it register its services.
 */
using System;
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
        }
    }

    /// <summary>A FrameworkElement is active from its Loaded event to its Unloaded event.</summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view)
        {
            return typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;
        }

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            var element = (FrameworkElement) view;
            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(handler => element.Loaded += handler, handler => element.Loaded -= handler);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(handler => element.Unloaded += handler, handler => element.Unloaded -= handler);
            return loaded.Select(_ => true).Merge(unloaded.Select(_ => false)).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }
}
