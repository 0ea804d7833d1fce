/*
 * Supplies a three-by-four digit pad whose commands come from its host. Each command is a
 * dependency property on the control, and its change callback copies the new value into the
 * matching property of the view model that the constructor creates. The markup and the activation
 * bindings read the commands from that view model. Digit buttons bind EnterNumberCommand in markup
 * and pass the digit text as the parameter, while clear and backspace are bound in WhenActivated.
 */
#region

using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

#endregion

namespace Plugin.App.Wpf.Controls
{
    public class NumericKeypadViewModel : ReactiveObject
    {
        private readonly CompositeDisposable _disposables;
        private readonly NumericKeypad _view;

        public NumericKeypadViewModel(NumericKeypad view)
        {
            _view = view;
            _disposables = new CompositeDisposable();
        }

        public string UrlPathSegment => "NumericKeypadViewModel";

        /// <summary>
        /// Set from the control's dependency property callbacks; [Reactive] raises change
        /// notification, so the markup binding on ViewModel.EnterNumberCommand picks up a command
        /// that is assigned after the control loads.
        /// </summary>
        [Reactive]
        public ReactiveCommand<string, Unit> EnterNumberCommand { get; set; }

        [Reactive]
        public ReactiveCommand<Unit, Unit> BackspaceCommand { get; set; }

        [Reactive]
        public ReactiveCommand<Unit, Unit> ClearCommand { get; set; }
    }

    /// <summary>
    /// Логика взаимодействия для NumericKeypadView.xaml
    /// </summary>
    public partial class NumericKeypad : UserControl, IViewFor<NumericKeypadViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(NumericKeypadViewModel), typeof(NumericKeypad));

        public static readonly DependencyProperty EnterNumberCommandProperty =
            DependencyProperty.Register(nameof(EnterNumberCommand), typeof(ReactiveCommand<string, Unit>),
                typeof(NumericKeypad),
                new PropertyMetadata(OnEnterNumberCommandChanged));

        public static readonly DependencyProperty BackspaceCommandProperty =
            DependencyProperty.Register(nameof(BackspaceCommand), typeof(ReactiveCommand<Unit, Unit>),
                typeof(NumericKeypad),
                new PropertyMetadata(OnBackspaceCommandChanged));

        public static readonly DependencyProperty ClearCommandProperty =
            DependencyProperty.Register(nameof(ClearCommand), typeof(ReactiveCommand<Unit, Unit>),
                typeof(NumericKeypad),
                new PropertyMetadata(OnClearCommandChanged));

        public NumericKeypad()
        {
            InitializeComponent();
            // The view model is created before WhenActivated runs and before any host binding sets
            // a command, so the change callbacks find a view model to copy into.
            ViewModel = new NumericKeypadViewModel(this);

            // Clear and backspace are bound here rather than in markup. BindCommand follows the
            // view model's command property, so a command replaced later is rebound, and both
            // bindings are released on deactivation.
            this.WhenActivated(
                disposable =>
                {
                    this
                        .BindCommand(ViewModel, x => x.ClearCommand, x => x.Button_clear)
                        .DisposeWith(disposable);
                    this
                        .BindCommand(ViewModel, x => x.BackspaceCommand, x => x.Button_backspace)
                        .DisposeWith(disposable);
                });
            // Theme resources are applied only when a ResourceService is registered in Splat's
            // locator; otherwise the control keeps its own resources.
            var resourceService = Locator.Current?.GetService<ResourceService>();
            resourceService?.SetTheme(Resources);
        }
        
        public ReactiveCommand<string, Unit> EnterNumberCommand
        {
            get => (ReactiveCommand<string, Unit>) GetValue(EnterNumberCommandProperty);
            set => SetValue(EnterNumberCommandProperty, value);
        }

        public ReactiveCommand<Unit, Unit> BackspaceCommand
        {
            get => (ReactiveCommand<Unit, Unit>) GetValue(BackspaceCommandProperty);
            set => SetValue(BackspaceCommandProperty, value);
        }

        public ReactiveCommand<Unit, Unit> ClearCommand
        {
            get => (ReactiveCommand<Unit, Unit>) GetValue(ClearCommandProperty);
            set => SetValue(ClearCommandProperty, value);
        }

        public NumericKeypadViewModel ViewModel
        {
            get => (NumericKeypadViewModel) GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Untyped IViewFor access used by ReactiveUI; setting a value of any other type throws
            // InvalidCastException.
            set => ViewModel = (NumericKeypadViewModel) value;
        }

        /// <summary>
        /// Copies the new command into the view model. e.NewValue is null when the host clears the
        /// property, and that clears the view model's command as well.
        /// </summary>
        private static void OnEnterNumberCommandChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (((NumericKeypad) sender)?.ViewModel != null)
            {
                ((NumericKeypad) sender).ViewModel.EnterNumberCommand = (ReactiveCommand<string, Unit>) e.NewValue;
            }
        }

        private static void OnBackspaceCommandChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (((NumericKeypad) sender)?.ViewModel != null)
            {
                ((NumericKeypad) sender).ViewModel.BackspaceCommand = (ReactiveCommand<Unit, Unit>) e.NewValue;
            }
        }

        private static void OnClearCommandChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (((NumericKeypad) sender)?.ViewModel != null)
            {
                ((NumericKeypad) sender).ViewModel.ClearCommand = (ReactiveCommand<Unit, Unit>) e.NewValue;
            }
        }
    }
}
