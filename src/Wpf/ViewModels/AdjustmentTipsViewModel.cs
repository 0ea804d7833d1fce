/*
 * Drives a screen for adjusting the tip on an earlier card payment. It loads payments from the
 * payments-type service, filters them by typed card digits, and lets the user pick one and key in
 * a tip. On confirmation, it re-reads the live order and payment and passes them to the terminal
 * service. Constructor subscriptions tie the search text and the selected payment to searching,
 * clearing and the tip field. Work is marshalled to the ReactiveUI main-thread scheduler, and
 * results are reported through the status text and state pair.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
    public class AdjustmentTipsViewModel : ReactiveObject, IRoutableViewModel
    {
        /// <summary>
        /// Holds the constructor's subscriptions to property changes, key presses and load errors.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly IDejavooPaymentsTypeService _paymentsTypeService;
        private readonly IDejavooTerminalService _terminalService;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Serves both as the search text while nothing is selected and as the selected card's last
        /// four digits afterwards.
        /// </summary>
        [Reactive] public string CardCode { get; set; }
        [Reactive] public decimal Tips { get; set; }
        [Reactive] public DejavooPayment SelectedPayment { get; set; }
        [Reactive] public string StatusText { get; set; }
        [Reactive] public StatusPanelState StatusState { get; set; }
        [Reactive] public ObservableCollection<DejavooPayment> AllPayments { get; set; }
        [Reactive] public ObservableCollection<DejavooPayment> SearchedPayments { get; set; }

        /// <summary>
        /// Relies on the host screen being an AppRouterScreen with a View; the `as` cast yields
        /// null for any other screen type.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;
        public string UrlPathSegment => "AdjustmentTipsViewModel";
        public IScreen HostScreen { get; }
        public IViewManager ViewManager { get; }
        public ReactiveCommand<string, Unit> KeyboardEnterNumberCommand { get; }
        public ReactiveCommand<Unit, Unit> KeyboardBackspaceCommand { get; }
        public ReactiveCommand<Unit, Unit> KeyboardClearCommand { get; }
        public ReactiveCommand<Unit, Unit> LoadCommand { get; }
        public ReactiveCommand<Unit, Unit> AdjustTipsCommand { get; }
        /// <summary>
        /// Expression-bodied, so every read of this property builds a new command bound to the
        /// view's Close.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand => ReactiveCommand.Create((HostScreen as AppRouterScreen).View.Close);

        public AdjustmentTipsViewModel(
            ILogger logger,
            IScreen screen,
            IDialogService dialogService,
            IDialogNotifyService notifyService,
            IDejavooPaymentsTypeService paymentsTypeService,
            IDejavooTerminalService terminalService,
            IOperationService operationService,
            IViewManager viewManager)
        {
            _logger = logger;
            HostScreen = screen;
            _dialogService = dialogService;
            _paymentsTypeService = paymentsTypeService;
            _terminalService = terminalService;
            _operationService = operationService;
            ViewManager = viewManager;
            LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);
            _disposables = new CompositeDisposable();
            // Load errors are only logged here; they do not change the status text.
            _disposables.Add(LoadCommand.ThrownExceptions.Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
            }));
            // Searches only on text of two or more characters, and the throttle collapses a burst
            // of typing into one search 500 ms after the last change. Observable.Start schedules
            // its work as soon as it is called, so Search runs even though the returned observable
            // is not subscribed.
            _disposables.Add(this.WhenAnyValue(x => x.CardCode)
                .Where(x => !string.IsNullOrWhiteSpace(x) && x.Length >= 2)
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(x => SearchObservable(x)));
            // Blank text resets the selection and results at once, with no throttle.
            _disposables.Add(this.WhenAnyValue(x => x.CardCode)
                .Where(x => string.IsNullOrWhiteSpace(x))
                .Subscribe(_ => ClearObservable()));
            // Picking a payment shows its last four digits and its current tip. That new CardCode
            // then triggers the search above, while a null selection yields empty text and so
            // triggers Clear.
            _disposables.Add(this.WhenAnyValue(x => x.SelectedPayment)
                .Subscribe(x =>
                {
                    CardCode = x?.CardLast4 ?? string.Empty;
                    Tips = x?.Tip ?? 0;
                }));
            // Physical key presses reach the same keypad logic as the on-screen buttons.
            _disposables.Add(notifyService.KeyDown.Subscribe(OnKeyDown));
            // The command is enabled only while a payment is selected.
            AdjustTipsCommand = ReactiveCommand.CreateFromObservable(
                AdjustTips,
                this.WhenAnyValue(x => x.SelectedPayment)
                    .Select(x => x != null));
            KeyboardEnterNumberCommand = ReactiveCommand.Create<string>(KeyboardEnterNumber);
            KeyboardBackspaceCommand = ReactiveCommand.Create(KeyboardBackspace);
            KeyboardClearCommand = ReactiveCommand.Create(KeyboardClear);
            // Starts the first load immediately without waiting for it to finish.
            LoadCommand.Execute().RunAsync();
        }

        private IObservable<Unit> LoadObservable()
        {
            return Observable.Start(Load, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> SearchObservable(string card)
        {
            return Observable.Start(() =>
            {
                Search(card);
            }, RxApp.MainThreadScheduler);
        }

        private IObservable<Unit> ClearObservable()
        {
            return Observable.Start(Clear, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// Resets the inputs before reading payments, and treats a null result from the service as
        /// an empty list.
        /// </summary>
        private void Load()
        {
            CardCode = string.Empty;
            Tips = 0;
            var payments = _paymentsTypeService.GetDejavooPayments();
            AllPayments = new ObservableCollection<DejavooPayment>(payments ?? Enumerable.Empty<DejavooPayment>());
            if (!AllPayments.Any())
            {
                StatusState = StatusPanelState.Warning;
                StatusText = "No payments were found in closed orders for an authorized user.";
            }
            else
            {
                ClearStatus();
            }
            (HostScreen as AppRouterScreen).View.WindowState = WindowState.Maximized;
        }

        private void Search(string card)
        {
            // Repeats the subscription's filter so that direct calls with short or blank text only
            // reset the status.
            if (string.IsNullOrWhiteSpace(card))
            {
                ClearStatus();
                return;
            }

            if (card.Length < 2)
            {
                ClearStatus();
                return;
            }

            // Uses substring matching, so "12" matches both "1234" and "3412". A null AllPayments
            // gives an empty result, and AllPayments itself is never narrowed.
            var foundPayments = AllPayments?
                      .Where(item => item.CardLast4.Contains(card))
                      ?? Enumerable.Empty<DejavooPayment>();
            SearchedPayments = new ObservableCollection<DejavooPayment>(foundPayments);
            if (!SearchedPayments.Any())
            {
                StatusState = StatusPanelState.Warning;
                StatusText = $"Search for {card} returned no results.";
                _logger.Information("[DEBUG][{ActionName}] Card:{Card}", nameof(Search), card);
                return;
            }
            ClearStatus();
        }

        private void Clear()
        {
            Tips = 0m;
            // Clears the payment's own IsSelect flag before dropping the reference.
            if (SelectedPayment != null)
            {
                SelectedPayment.IsSelect = false;
                SelectedPayment = null;
            }
            CardCode = string.Empty;
            SearchedPayments?.Clear();
        }

        private IObservable<Unit> AdjustTips()
        {
            return Observable.Start(() =>
            {
                // Checks run in order: selection, non-negative tip, large-tip confirmation, live
                // order, live payment. Each failure sets a status and stops before the terminal is
                // called.
                if (SelectedPayment == null)
                {
                    StatusState = StatusPanelState.Warning;
                    StatusText = "To add a tip you need to select a payment.";
                    return;
                }

                if (Tips < 0)
                {
                    StatusState = StatusPanelState.Warning;
                    StatusText = "To add a tip, you must specify a zero (to cancel a tip) or a positive amount.";
                    return;
                }

                // Asks for confirmation when the tip exceeds 30% of the payment. For example, with
                // Amount 50, a tip of 16 gives 0.32 and prompts, while 15 gives exactly 0.3 and
                // does not.
                if (Tips / SelectedPayment.Amount > 0.3m)
                {
                    var confirm = _dialogService.ShowYesNo(
                        string.Empty,
                        "Are you sure you want to proceed with the payment?\n" +
                        $"Tip amount {Tips:F2}",
                        "Yes",
                        "No");
                    // Brings the plugin window back to the front after the dialog, using the
                    // view's dispatcher.
                    Dispatcher.Invoke(()=>(HostScreen as AppRouterScreen).View.Activate());
                    if (!confirm)
                    {
                        StatusState = StatusPanelState.Warning;
                        StatusText = "You refused to add a tip.";
                        return;
                    }
                }

                // Re-reads the order and payment by id, because the cached DejavooPayment may no
                // longer match the order.
                var order = _operationService
                    .TryGetOrderById(SelectedPayment.OrderId);
                if (order == null)
                {
                    StatusState = StatusPanelState.Error;
                    StatusText = $"Order {SelectedPayment.OrderNumber} is no longer available. " +
                                 "Perhaps it was changed on another IikoFront terminal.";
                    return;
                }
                var paymentItem = order
                    .Payments
                    .FirstOrDefault(item => item.Id == SelectedPayment.PaymentId);
                if (paymentItem == null)
                {
                    StatusState = StatusPanelState.Error;
                    StatusText = $"Payment {SelectedPayment.PaymentId} is no longer available. " +
                                 "Perhaps it was changed on another IikoFront terminal.";
                    return;
                }
                try
                {
                    // Any exception from the terminal call lands in the catch below, so failures
                    // appear in the status instead of faulting the command.
                    _terminalService
                        .AdjustTipToPayment(
                            order,
                            paymentItem,
                            Tips,
                            _operationService);
                    // Records the new tip on the payment before Clear drops SelectedPayment and
                    // zeroes Tips. The success status is set after Clear so that it is what
                    // remains shown.
                    SelectedPayment.Tip = Tips;
                    Clear();
                    StatusState = StatusPanelState.Success;
                    StatusText = "The tip was added successfully. " +
                                 "If you need to add an additional tip, " +
                                 "you can continue by selecting a new payment.";
                    _logger.Information("[DEBUG][{ActionName}] OrderId:{OrderId} PaymentId:{PaymentId} PaymentSum:{PaymentSum} Tips:{Tips}",
                        nameof(AdjustTips),
                        order.Id, paymentItem.Id, paymentItem.Sum, Tips);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                    StatusState = StatusPanelState.Error;
                    StatusText = $"Failed to add tip. Something went wrong: {e.Message}";
                }
            }, RxApp.MainThreadScheduler);
        }

        /// <summary>
        /// With no selection, digits extend the card search up to four characters. With a
        /// selection, they feed the tip as a cash-register entry.
        /// </summary>
        private void KeyboardEnterNumber(string number)
        {
            if (SelectedPayment == null)
            {
                if (CardCode.Length < 4)
                {
                    CardCode += number;
                }
            }
            else
            {
                // Further digits are ignored once the tip reaches this ceiling.
                const decimal maxAmount = 10000000;
                if (Tips < maxAmount && decimal.TryParse(number, out var value))
                {
                    // Each digit shifts the amount left and enters at the cents place. Starting
                    // from 0, keys 5, 2, 0 give 0.05, then 0.52, then 5.20.
                    Tips = Tips * 10 + value / 100;
                }
            }
            ClearStatus();
            _logger.Information("[DEBUG][{ActionName}] Number:{Number}", nameof(KeyboardEnterNumber), number);
        }

        private void KeyboardBackspace()
        {
            if (SelectedPayment == null)
            {
                if (CardCode.Length > 0)
                {
                    CardCode = CardCode.Remove(CardCode.Length - 1);
                }
            }
            else
            {
                // Undoes one digit of the cash-register entry.
                if (Tips > 0)
                {
                    // Formats to two decimals, drops the last character and divides by ten. For
                    // example, 5.27 becomes "5.2" and then 0.52. Formatting and parsing both use
                    // the current culture.
                    var str = Tips.ToString("F2");
                    if (decimal.TryParse(str.Remove(str.Length - 1), out var value))
                    {
                        Tips = value / 10;
                    }
                }
            }
            ClearStatus();
            _logger.Information("[DEBUG][{ActionName}]", nameof(KeyboardBackspace));
        }

        private void KeyboardClear()
        {
            // Clears only the field the keypad is currently editing.
            if (SelectedPayment == null)
            {
                CardCode = string.Empty;
            }
            else
            {
                Tips = 0;
            }
            ClearStatus();
            _logger.Information("[DEBUG][{ActionName}]", nameof(KeyboardClear));
        }

        private void ClearStatus()
        {
            // Restores the neutral prompt; every keypad action calls this and so replaces any
            // earlier warning or result.
            StatusState = StatusPanelState.None;
            StatusText = "Select a payment to add a tip or use search.";
        }

        /// <summary>
        /// Maps only top-row digit keys and Backspace; all other keys, including numeric-keypad
        /// digits, are ignored.
        /// </summary>
        private void OnKeyDown(KeyEventArgs args)
        {
            if (args.Key == Key.D0)
            {
                KeyboardEnterNumber("0");
            }
            else if (args.Key == Key.D1)
            {
                KeyboardEnterNumber("1");
            }
            else if (args.Key == Key.D2)
            {
                KeyboardEnterNumber("2");
            }
            else if (args.Key == Key.D3)
            {
                KeyboardEnterNumber("3");
            }
            else if (args.Key == Key.D4)
            {
                KeyboardEnterNumber("4");
            }
            else if (args.Key == Key.D5)
            {
                KeyboardEnterNumber("5");
            }
            else if (args.Key == Key.D6)
            {
                KeyboardEnterNumber("6");
            }
            else if (args.Key == Key.D7)
            {
                KeyboardEnterNumber("7");
            }
            else if (args.Key == Key.D8)
            {
                KeyboardEnterNumber("8");
            }
            else if (args.Key == Key.D9)
            {
                KeyboardEnterNumber("9");
            }
            else if (args.Key == Key.Back)
            {
                KeyboardBackspace();
            }
        }
    }
}
