/*
 * Edits the stored server address and terminal list in a dialog and writes them back through the
 * configuration service. The constructor builds the commands and at once runs the load, which
 * replaces Server and Terminals from the stored config. Add and remove change only the in-memory
 * collection, and nothing is persisted until save, which builds a new config from the current
 * properties and then closes the hosting window. The window is the View of HostScreen, cast to
 * AppRouterScreen.
 */
#region

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;

#endregion

namespace Plugin.App.Wpf.ViewModels
{
    public class DejavooConfiguratorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;
        private readonly IDialogService _dialogService;
        private readonly ILogger _logger;
        private DejavooConfig _config;
        [Reactive] public string Server { get; set; }

        [Reactive] public string Tpn { get; set; }

        [Reactive] public string AuthKey { get; set; }

        [Reactive] public ObservableCollection<DejavooTerminal> Terminals { get; set; }

        /// <summary>
        /// Dispatcher of the hosting view, used to send work such as closing the window back to the
        /// UI thread; it assumes HostScreen is an AppRouterScreen.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        /// <summary>
        /// Уникальный адрес вью.
        /// </summary>
        public string UrlPathSegment => "DejavooConfiguratorView";

        /// <summary>
        /// Add is enabled only while both Tpn and AuthKey hold non-whitespace text; AddTerminal
        /// clears both afterwards, which disables the command again.
        /// </summary>
        public IObservable<bool> CanAddTerminalObservable =>
            this.WhenAnyValue(x => x.Tpn, x => x.AuthKey).Select(x =>
                !string.IsNullOrWhiteSpace(x.Item1) && !string.IsNullOrWhiteSpace(x.Item2));

        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }

        public DejavooConfiguratorViewModel(
            ILogger logger,
            BaseConfigurationService<DejavooConfig> configurationService,
            IScreen screen,
            IDialogService dialogService,
            IViewManager viewManager)
        {
            HostScreen = screen;
            ViewManager = viewManager;
            _configurationService = configurationService;
            _dialogService = dialogService;
            _logger = logger;

            RemoveTerminalIdCommand =
                ReactiveCommand.Create<DejavooTerminal>(RemoveTerminalId);
            LoadConfigCommand =
                ReactiveCommand.CreateFromObservable<Unit>(LoadConfig);
            SaveConfigCommand =
                ReactiveCommand.CreateFromObservable(SaveConfig);

            _disposables = new CompositeDisposable();
            // Observing ThrownExceptions keeps a failed load or save from reaching ReactiveUI's
            // default exception handler, so the error is only logged.
            _disposables.Add(LoadConfigCommand.ThrownExceptions.Subscribe(ex =>
            {
                logger.Error(ex, ex.Message);
            }));
            _disposables.Add(SaveConfigCommand.ThrownExceptions.Subscribe(ex =>
            {
                logger.Error(ex, ex.Message);
            }));

            AddTerminalCommand = ReactiveCommand.CreateFromObservable(AddTerminal, CanAddTerminalObservable)
                .DisposeWith(_disposables);

            // Starts loading as soon as the view model is built; Terminals starts empty, so add and
            // remove work on it even when the load fails.
            Terminals = new ObservableCollection<DejavooTerminal>();
            LoadConfigCommand.Execute().RunAsync();
        }

        public ICommand RemoveTerminalIdCommand { get; }

        public ReactiveCommand<Unit, Unit> AddTerminalCommand { get; }

        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand =>
            ReactiveCommand.Create((HostScreen as AppRouterScreen).View.Close);

        private void RemoveTerminalId(DejavooTerminal terminal)
        {
            _logger.Information("[DEBUG][{ActionName}] {@DejavooTerminal}", nameof(RemoveTerminalId), terminal);
            Terminals.Remove(terminal);
        }

        private IObservable<Unit> AddTerminal()
        {
            return Observable.Start(() =>
            {
                // A Tpn and AuthKey pair already in the list is skipped without notice, but the
                // inputs are cleared either way. The first terminal added to an empty list becomes
                // main: adding A and then B gives A IsMain true and B false, and removing A later
                // does not promote B.
                if (!Terminals.Any(item => item.Tpn == Tpn && item.AuthKey == AuthKey))
                {
                    var dejavooTerminal = new DejavooTerminal
                    {
                        Tpn = Tpn,
                        AuthKey = AuthKey,
                        IsMain = !Terminals.Any()
                    };

                    Terminals.Add(dejavooTerminal);

                    _logger.Information("[DEBUG][{ActionName}] {@DejavooTerminal}", nameof(AddTerminal), dejavooTerminal);
                }

                AuthKey = string.Empty;
                Tpn = string.Empty;
            }, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> LoadConfig()
        {
            return Observable.Start(() =>
            {
                _config = _configurationService.Get();
                Server = _config.Server;
                // A config with no Terminals gives an empty collection, so add and remove never
                // see null after the load.
                Terminals = new ObservableCollection<DejavooTerminal>(_config.Terminals ?? Enumerable.Empty<DejavooTerminal>());
            }, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> SaveConfig()
        {
            return Observable
                        .StartAsync(() => Task.Factory.StartNew(() =>
                        {
                            // This runs inside a separate task, so closing the window has to go
                            // through Dispatcher.Invoke; the window closes only if Save returns
                            // without throwing.
                            _configurationService.Save(new DejavooConfig
                            {
                                Server = Server,
                                Terminals = Terminals.ToArray()
                            });

                            Dispatcher.Invoke(() =>
                            {
                                (HostScreen as AppRouterScreen).View.Close();
                            });
                        }), RxApp.MainThreadScheduler);
        }
    }
}
