/*
 * Drives card payments on Dejavoo terminals for the front-office order API: it sends sales,
 * returns, tip adjustments and batch settlements through the payment client, and mirrors tips and
 * fees from terminal responses onto the order as donations. Pay sends a sale for one payment item
 * (or reuses an earlier approved one), falls back to polling the transaction status, stores the
 * result as JSON in the payment's custom data and then adds tip and fee donations. Cancel and
 * AdjustTipToPayment read that stored JSON back to build their requests. RemotePay scans terminal
 * transaction history and attaches unrecorded approved transactions to new delivery orders as
 * preliminary payments. Adding a donation is always preceded by deleting any donation of the same
 * type with the same reference ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Services.Dejavoo
{
    public class DejavooTerminalService : IDejavooTerminalService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPaymentClient _paymentClient;
        /// <summary>
        /// Credentials passed to each order-editing call here: preliminary payments, donation adds
        /// and donation deletes.
        /// </summary>
        private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;
        /// <summary>
        /// Resolves the configured card, tip and fee payment types and reads stored DejavooPayData
        /// back from payment items and donations.
        /// </summary>
        private readonly IDejavooPaymentsTypeService _paymentsTypeService;
        private readonly IDejavooPrintService _printService;
        /// <summary>
        /// Supplies DejavooConfig; RemotePay, Settle and Pay each call Get() at their start instead
        /// of keeping a copy.
        /// </summary>
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        /// <summary>
        /// Reference IDs (payment item IDs) for which this instance has sent a Sale request;
        /// GetCreateBodyAndSale consults it so a repeated Pay for the same payment asks for the
        /// status first. Entries are only added, never removed, and the list lives as long as the
        /// service instance.
        /// </summary>
        private readonly List<string> _sentReferenceIds;

        public DejavooTerminalService(
            ILogger logger,
            Resto.Front.Api.Data.Security.ICredentials credentials,
            IOperationService operationService,
            IPaymentClient paymentClient,
            IDejavooPaymentsTypeService paymentsTypeService,
            IDejavooPrintService printService,
            BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _operationService = operationService;
            _paymentClient = paymentClient;
            _credentials = credentials;
            _paymentsTypeService = paymentsTypeService;
            _printService = printService;
            _configurationService = configurationService;

            _sentReferenceIds = new List<string>();
        }

        /// <summary>
        /// Imports approved terminal transactions that no candidate order knows about yet. The
        /// caller's operationService is used for edits, while the order scan goes through the
        /// injected _operationService.
        /// </summary>
        public void RemotePay(IOperationService operationService)
        {
            // Resolved once up front; tipsType or feeType may be null, which UpdateDonation only
            // rejects when the matching amount is positive.
            var cardType = _paymentsTypeService.GetCardType();
            var tipsType = _paymentsTypeService.GetTipsType();
            var feeType = _paymentsTypeService.GetFeeType();

            var config = _configurationService.Get();

            // Only new delivery orders with a positive total are candidates. Both queries here are
            // deferred LINQ, so GetDeliveryOrders and GetPayData run again each time they are
            // enumerated inside the loops below.
            var activeOrders = _operationService
                .GetDeliveryOrders(false).Where(item => item.ResultSum > 0).Where(item => item.Status == Resto.Front.Api.Data.Orders.OrderStatus.New);

            // Reference IDs already stored on payments of those orders; transactions with these
            // IDs are skipped so a transaction is not attached twice. Payments without
            // DejavooPayData yield null and are dropped.
            var referenceIds = activeOrders.SelectMany(order => order.Payments.Select(payment => _paymentsTypeService.GetPayData(payment)?.ReferenceId)).Where(item => item != null);

            foreach (var terminal in config.Terminals)
            {
                // Pages through each terminal's history in blocks of 500: index takes 1, 501, ...,
                // 4001, so at most nine requests per terminal, the first asking for indexes 1 to
                // 501.
                for (int index = 1; index < 4500; index += 500)
                {
                    var fromIndex = index;
                    var toIndex = fromIndex + 500;
                    var body = new StatusListBody
                    {
                        Authkey = terminal.AuthKey,
                        Tpn = terminal.Tpn,
                        TransactionFromIndex = fromIndex,
                        TransactionToIndex = toIndex
                    };
                    var response = _paymentClient.GetStatusList(body);
                    // No HTTP response (status 0) or an unsuccessful one ends paging for this
                    // terminal only; the next terminal is still queried.
                    if (response.StatusCode == 0 || !response.IsSuccessful)
                    {
                        break;
                    }

                    var data = response.Data;
                    if (data == null)
                    {
                        break;
                    }

                    var generalResponse = data.GeneralResponse;
                    // A non-success general code ("0000" and null count as success) or an empty
                    // page is taken as the end of this terminal's history.
                    if (generalResponse == null || (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null) || !data.Transactions.Any())
                    {
                        break;
                    }

                    // Keeps transactions whose reference ID is not yet on any candidate order and
                    // whose own GeneralResponse exists with code "0000" or null.
                    var successTransactions = data
                        .Transactions
                        .Where(item => !referenceIds.Contains(item.ReferenceId))
                        .Where(item => item.GeneralResponse != null)
                        .Where(item => item.GeneralResponse.StatusCode == "0000" || item.GeneralResponse.StatusCode == null);


                    // Invoice numbers are matched against the order number as a string, e.g. order
                    // 1523 matches a transaction with InvoiceNumber "1523".
                    var invoices = successTransactions.Select(item => item.InvoiceNumber);

                    foreach (var order in activeOrders.Where(item => invoices.Contains(item.Number.ToString())))
                    {
                        // An order receives one payment per unrecorded approved transaction
                        // carrying its invoice number, so several can be added in one pass.
                        foreach (var transaction in successTransactions.Where(item => item.InvoiceNumber == order.Number.ToString()))
                        {
                            var amounts = transaction.Amounts;

                            var amount = amounts.Amount;

                            // The CreateBody is stored with the pay data so Cancel and
                            // AdjustTipToPayment can later build requests from it; it targets the
                            // terminal that reported the transaction and is typed as a Credit
                            // transaction.
                            var payData = new DejavooPayData
                            {
                                Amount = amount,
                                Fee = amounts.FeeAmount,
                                PreTips = amounts.TipAmount,
                                Last4 = transaction.CardData.Last4,
                                CardType = transaction.CardData.CardType,
                                AuthCode = transaction.AuthCode,
                                BatchNumber = transaction.BatchNumber,
                                PaymentType = transaction.PaymentType,
                                ReferenceId = transaction.ReferenceId,
                                TransactionNumber = transaction.TransactionNumber,
                                CreateBody = new DejavooBody(tpn: terminal.Tpn, authkey: terminal.AuthKey, amount: amount, referenceId: transaction.ReferenceId,
                                    invoiceNumber: order.Number.ToString(), tipAmount: null, transactionType: "Credit") { MerchantNumber = terminal.MerchantNumber }
                            };

                            // Pay data travels as indented JSON in the payment's custom data, the
                            // same form Pay writes and Cancel reads back.
                            var additionalData = new ExternalPaymentItemAdditionalData
                            {
                                CustomData = payData.ToJson(Formatting.Indented)
                            };

                            try
                            {
                                if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder deliveryOrder)
                                {
                                    _logger.Information("[DejavooTerminal][{Method}] Number:{Number}", nameof(RemotePay), order.Number);
                                    _logger.Information("[DejavooTerminal][{Method}] ResultSum:{ResultSum}", nameof(RemotePay), order.ResultSum);
                                    _logger.Information("[DejavooTerminal][{Method}] Amount:{Amount}", nameof(RemotePay), payData.Amount);
                                    _logger.Information("[DejavooTerminal][{Method}] Tip:{Tip}", nameof(RemotePay), amounts.TipAmount);
                                    _logger.Information("[DejavooTerminal][{Method}] Fee:{Fee}", nameof(RemotePay), payData.Fee);

                                    // The order is fetched again by Id just before editing so the
                                    // edits target its current state rather than the snapshot
                                    // taken at the start of the scan.
                                    deliveryOrder = operationService.TryGetDeliveryOrderById(deliveryOrder.Id);

                                    // The transaction amount becomes a preliminary payment of the
                                    // configured card type, then tip and fee are recorded as
                                    // separate donations; a zero tip or fee only removes a
                                    // matching donation.
                                    operationService.AddPreliminaryPaymentItem(amount, additionalData, cardType, deliveryOrder, _credentials);
                                    UpdateDonation(operationService, deliveryOrder, tipsType, payData, amounts.TipAmount);
                                    UpdateDonation(operationService, deliveryOrder, feeType, payData, payData.Fee);

                                    _logger.Information("[DejavooTerminal][{Method}] {@Data}", nameof(RemotePay), payData);
                                }
                            }
                            catch (Exception e)
                            {
                                // These three entity exceptions are logged at information level
                                // and the order is skipped, while any other exception is logged as
                                // an error; either way the loop continues with the next
                                // transaction.
                                if (e is EntityAlreadyInUseException || e is EntityModifiedException || e is EntityNotFoundException)
                                {
                                    _logger.Information(
                                        "[DejavooTerminal][{Method}] Delivery order {Number}:{Id} was not processed due to error: {Error}", nameof(RemotePay), order.Number,
                                        order.Id, e.Message);
                                }
                                else
                                {
                                    _logger.Error(e, e.Message);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the batch on each configured terminal, each request with a fresh GUID as
        /// reference ID. The responses are not inspected here.
        /// </summary>
        public void Settle()
        {
            var config = _configurationService.Get();
            foreach (var terminal in config.Terminals)
            {
                var body = new SettleBody
                {
                    Authkey = terminal.AuthKey,
                    Tpn = terminal.Tpn,
                    ReferenceId = Guid.NewGuid().ToString(),
                    SettlementType = "Close"
                };
                _paymentClient.Settle(body);
            }
        }

        /// <summary>
        /// Charges one payment item on the main terminal and returns the pay data that is also
        /// stored in the payment context. A payment that already carries DejavooPayData is returned
        /// as is, without contacting the terminal.
        /// </summary>
        public DejavooPayData Pay(Resto.Front.Api.Data.Orders.IOrder order, IPaymentItem payment,
            IPaymentDataContext context, IOperationService operationService)
        {
            var existingPaymentData = _paymentsTypeService.GetPayData(payment);
            if (existingPaymentData != null)
            {
                _logger.Information("[DEBUG][{ActionName}] Payment has already been made at the terminal:{@PayData}", nameof(Pay), existingPaymentData);
                return existingPaymentData;
            }

            var config = _configurationService.Get();

            // Only the first terminal marked IsMain is used; with none, the operator gets a
            // printed notice and the payment fails.
            var terminal = config.Terminals.FirstOrDefault(item => item.IsMain);

            if (terminal == null)
            {
                var infoMessage = "The payment terminal is not configured.";

                _printService.PrintInfo(infoMessage);

                throw new PaymentActionFailedException(infoMessage);
            }


            _logger.Information("[DEBUG][{ActionName}] Terminal selected for payment:{@Terminal}", nameof(Pay), terminal);

            var tpn = terminal.Tpn;
            var authkey = terminal.AuthKey;
            var merchantNumber = terminal.MerchantNumber;
            var orderNumber = order.Number.ToString();
            // The payment item's Id is the reference ID, so repeated calls for the same payment
            // reuse it; this is what lets GetCreateBodyAndSale and the status polling find the
            // earlier sale.
            var referenceId = payment.Id.ToString();

            var amount = payment.Sum;

            var (createBody, response) = GetCreateBodyAndSale(tpn, authkey, merchantNumber, orderNumber, referenceId, amount);

            var saleData = default(DejavooPayData);
            // A failure read from the sale response is not final: the exception is logged and
            // swallowed, saleData stays null and the status is polled instead.
            try
            {
                saleData = GetDejavooPayDataOrThrow(createBody, response);
            }
            catch (Exception e)
            {
                _logger.Information("Payment failed as part of a Sail request: {Message}", e.Message);
            }

            if (saleData == null)
            {
                // Waits for the terminal to finish and reads the final status; this second check
                // is allowed to throw, and its exception ends Pay.
                response = WaitSaleResult(tpn, authkey, merchantNumber, referenceId);

                saleData = GetDejavooPayDataOrThrow(createBody, response);
            }
            else
            {
                _logger.Information("The payment was successfully completed as part of a Sail request.");
            }

            // The JSON stored here is what GetPayData, Cancel and AdjustTipToPayment read back
            // later.
            context.SetCustomData(saleData.ToJson(Formatting.Indented));

            var tipType = _paymentsTypeService.GetTipsType();
            // The tip comes from whichever response was used last (sale or status), falling back
            // to 0, in which case UpdateDonation only deletes a tip donation with this reference
            // ID.
            UpdateDonation(operationService, order, tipType, saleData, response.Data?.Amounts?.TipAmount ?? 0);

            var feeType = _paymentsTypeService.GetFeeType();
            UpdateDonation(operationService, order, feeType, saleData, saleData.Fee);

            // When the order already has another payment of the same type, the thread blocks for
            // two seconds before the receipt is printed.
            if (CheckCombinedPayment(order, payment))
            {
                _logger.Information("[DejavooTerminal][{Method}] There is more than one dejavoo payment. Added a wait for the current operation to complete.", nameof(Pay));
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            _printService.TryPrintPaymentReceipt(order, payment, saleData);

            _logger.Information("[DejavooTerminal][{Method}] {@Data}", nameof(Pay), saleData);

            return saleData;
        }

        /// <summary>
        /// Returns a previous sale using the CreateBody saved in the payment context, then removes
        /// the tip and fee donations tied to that sale.
        /// </summary>
        public void Cancel(Guid? orderId, IPaymentDataContext context)
        {
            var paymentData = context.GetCustomData().GetObjectFromJson<DejavooPayData>();

            // The return is sent under a new GUID reference ID while keeping the original amount
            // and invoice; paymentData.ReferenceId is a separate value and stays unchanged, so
            // donations are still matched by the sale's reference.
            paymentData.CreateBody.ReferenceId = Guid.NewGuid().ToString();

            var response = _paymentClient.Return(paymentData.CreateBody);

            // Checks run in the same order as for a sale: no response, HTTP failure, empty body,
            // missing general response, busy (code "1000" or message "busy"), then any code other
            // than "0000" or null; each prints a notice and throws.
            if (response.StatusCode == 0)
            {
                var infoMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException();
            }

            if (!response.IsSuccessful)
            {
                var infoMessage = "Failed to cancel via payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException(infoMessage);
            }

            var data = response.Data;
            if (data == null)
            {
                var errorMessage = "Failed to cancel via payment terminal. (Empty Response).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalResponse = data.GeneralResponse;
            if (generalResponse == null)
            {
                var errorMessage = "Failed to cancel via payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                var errorMessage = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null)
            {
                var errorMessage = "Failed to cancel via payment terminal.";
                if (!string.IsNullOrWhiteSpace(generalResponse.DetailedMessage))
                {
                    errorMessage += $"\n{generalResponse.DetailedMessage}.";
                }

                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Donation cleanup happens only when an order Id is given and the order is found, and
            // any failure there is logged without undoing the completed return. Null tip or fee
            // types are skipped here because DeleteDonation throws on them.
            if (orderId.HasValue)
            {
                var order = _operationService.TryGetOrderById(orderId.Value);
                if (order != null)
                {
                    try
                    {
                        var tipType = _paymentsTypeService.GetTipsType();
                        if (tipType != null)
                        {
                            DeleteDonation(_operationService, order, tipType, paymentData);
                        }

                        var feeType = _paymentsTypeService.GetFeeType();
                        if (feeType != null)
                        {
                            DeleteDonation(_operationService, order, feeType, paymentData);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                }
            }

            _logger.Information("[DejavooTerminal][{Method}]", nameof(Cancel));
        }

        /// <summary>
        /// Sends a tip adjustment for an earlier sale, reusing its stored CreateBody with TipAmount
        /// set to the new tip, then replaces the tip donation on the order.
        /// </summary>
        public void AdjustTipToPayment(Resto.Front.Api.Data.Orders.IOrder order, IPaymentItem payment, decimal tip,
            IOperationService operationService)
        {
            var data = _paymentsTypeService.GetPayData(payment);

            // The body keeps the sale's amount, invoice and reference ID, so the adjustment is
            // sent under the same reference as the sale.
            data.CreateBody.TipAmount = tip;

            var response = _paymentClient.TipAdjust(data.CreateBody);

            // Response handling mirrors Cancel: each failure prints a notice and throws
            // PaymentActionFailedException before the tip donation is touched.
            if (response.StatusCode == 0)
            {
                var infoMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException(infoMessage);
            }

            if (!response.IsSuccessful)
            {
                var infoMessage = "Failed to add a tip through the payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException(infoMessage);
            }

            var responseData = response.Data;
            if (responseData == null)
            {
                var errorMessage = "Failed to add a tip through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(responseData, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalResponse = responseData.GeneralResponse;
            if (generalResponse == null)
            {
                var errorMessage = "Failed to add a tip through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(responseData, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                var errorMessage = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(responseData, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null)
            {
                var errorMessage = "Failed to add a tip through the payment terminal.";
                if (!string.IsNullOrWhiteSpace(generalResponse.DetailedMessage))
                {
                    errorMessage += $"\n{generalResponse.DetailedMessage}.";
                }

                _printService.PrintResponseData(responseData, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var tipType = _paymentsTypeService.GetTipsType();

            // A tip of 0 removes the existing tip donation; a positive tip replaces it, e.g.
            // adjusting from 5 to 7 deletes the donation of 5 and adds one of 7.
            UpdateDonation(operationService, order, tipType, data, tip);

            _logger.Information("[DejavooTerminal][{Method}]", nameof(AdjustTipToPayment));
        }

        /// <summary>
        /// Removes the order's donations of the given payment type whose stored pay data has the
        /// same ReferenceId as data. Donations without pay data or with a blank ReferenceId are
        /// never matched. A null type is treated as a configuration error and throws.
        /// </summary>
        private void DeleteDonation(IOperationService operationService, Resto.Front.Api.Data.Orders.IOrder order, IPaymentType type, DejavooPayData data)
        {
            if (type == null)
            {
                var errorMessage = "The payment type is not configured (for tip or fee).";
                _logger.Warning(errorMessage);
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            order.Donations
                .Where(x => x.Type.Id == type.Id)
                .Where(item =>
                {
                    var itemData = _paymentsTypeService.GetPayData(item);
                    if (itemData == null)
                    {
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(itemData.ReferenceId))
                    {
                        return false;
                    }

                    return itemData.ReferenceId == data.ReferenceId;
                })
                .ToList()
                .ForEach(item =>
                {
                    // The matches are copied to a list first so the deletes do not run while
                    // order.Donations is being enumerated, and the order is re-read before each
                    // delete so it reflects the previous deletion.
                    order = operationService.GetOrderById(order.Id);
                    operationService.DeleteDonation(_credentials, order, item);
                    _logger.Information("[DeleteDonation] Id:{Id} Name:{Name} Sum:{Sum}", item.Id, item.Type.Name, item.Sum);
                });
        }

        /// <summary>
        /// Sets the donation of the given type for this reference ID to value. A positive value
        /// needs a configured type and a compatible donation type that accepts it; any existing
        /// donation for the same reference is deleted first, so repeated calls replace rather than
        /// add up. A zero or negative value only deletes, and does nothing when type is null.
        /// </summary>
        private void UpdateDonation(IOperationService operationService, Resto.Front.Api.Data.Orders.IOrder order, IPaymentType type, DejavooPayData data, decimal value)
        {
            if (value > 0)
            {
                if (type == null)
                {
                    var errorMessage = "The payment type is not configured (for tip or fee).";
                    _logger.Warning(errorMessage);
                    _printService.PrintInfo(errorMessage);
                    throw new PaymentActionFailedException(errorMessage);
                }

                _logger.Information("An attempt to add donation type {DonationTypeName} to order {OrderNumber}:{OrderId} with value {Value}.",
                    type.Name, order.Number, order.Id, value);

                // Picks the first donation type allowed for this order whose payment types include
                // the tip or fee type.
                var donationType = operationService.GetDonationTypesCompatibleWith(order)
                    .FirstOrDefault(item => item.PaymentTypes.Select(paymentType => paymentType.Id).Contains(type.Id));

                if (donationType == null)
                {
                    _logger.Warning("Donation type {DonationTypeName} was not found for order {OrderNumber}:{OrderId}.", type.Name, order.Number, order.Id);
                    var infoMessage = $"Payment type {type.Name} does not have tipping logic configured.";
                    _printService.PrintInfo(infoMessage);
                    throw new PaymentActionFailedException(infoMessage);
                }

                DeleteDonation(operationService, order, type, data);

                // Re-read because DeleteDonation may have changed the order.
                order = operationService.GetOrderById(order.Id);

                // External types carry the pay data JSON as custom data and card types carry it in
                // the CardNumber field; for any other kind nothing is added, so the call ends with
                // the old donation removed.
                if (type.Kind == PaymentTypeKind.External)
                {
                    var donation = operationService.AddDonation(_credentials, order, donationType, type,
                        new ExternalPaymentItemAdditionalData
                        {
                            CustomData = data.ToJson(Formatting.Indented)
                        }, true, value);

                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", donation.Id, donation.Type.Name, donation.Sum);
                }
                else if (type.Kind == PaymentTypeKind.Card)
                {
                    var donation = operationService.AddDonation(_credentials, order, donationType, type,
                        new CardPaymentItemAdditionalData
                        {
                            CardNumber = data.ToJson(Formatting.Indented)
                        }, true, value);

                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", donation.Id, donation.Type.Name, donation.Sum);
                }
            }
            else if (type != null)
            {
                DeleteDonation(operationService, order, type, data);
            }
        }

        /// <summary>
        /// Builds the sale body and sends a Sale unless this instance already sent one for the
        /// reference ID and the terminal now reports it as "Approved". Example: on the first Pay
        /// for a payment the ID is unknown, response stays null, the message is empty and a Sale
        /// goes out; on a repeat Pay after an approved sale, GetStatus returns "Approved" and that
        /// status response is returned instead of a second sale.
        /// </summary>
        private (DejavooBody CreateBody, RestSharp.RestResponse<ResponseData> Response) GetCreateBodyAndSale(string tpn, string authkey, int merchantNumber, string orderNumber,
            string referenceId, decimal amount)
        {
            var createBody = new DejavooBody(tpn: tpn, authkey: authkey, amount: amount, referenceId: referenceId,
                invoiceNumber: orderNumber, tipAmount: null, transactionType: "Credit")
            {
                MerchantNumber = merchantNumber,
                SPInProxyTimeout = 200
            };

            var response = default(RestSharp.RestResponse<ResponseData>);

            if (_sentReferenceIds.Contains(referenceId))
            {
                response = GetSaleResult(tpn, authkey, merchantNumber, referenceId);
            }

            // A missing response, body or general response all give an empty message, which leads
            // to a new Sale.
            var responseMessage = response?.Data?.GeneralResponse?.Message ?? string.Empty;
            if (responseMessage != "Approved")
            {
                response = _paymentClient.Sale(createBody);

                // Recorded after the call whatever the outcome, so even a Sale that failed or got
                // no response is checked by status on the next attempt.
                _sentReferenceIds.Add(referenceId);
            }

            return (createBody, response);
        }

        /// <summary>
        /// Asks the terminal for the status of the transaction with this reference ID, with
        /// SPInProxyTimeout set to 60 in the request.
        /// </summary>
        private RestSharp.RestResponse<ResponseData> GetSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            var body = new StatusBody
            {
                Authkey = authkey,
                Tpn = tpn,
                SPInProxyTimeout = 60,
                MerchantNumber = merchantNumber,
                ReferenceId = referenceId
            };

            return _paymentClient.GetStatus(body);
        }

        /// <summary>
        /// Polls the sale status until the terminal gives a definite answer. After an initial 5
        /// second wait it calls GetSaleResult and retries every 4 seconds, up to 25 retries (26
        /// calls), while the response is missing, has no body, reports a disconnected terminal or
        /// carries code "2007" or "2008"; the sleeps alone add up to 5 + 25 × 4 = 105 seconds. Once
        /// retries run out the last response is returned as is and the caller's checks decide the
        /// outcome.
        /// </summary>
        private RestSharp.RestResponse<ResponseData> WaitSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));

            return Policy
                .HandleResult<RestSharp.RestResponse<ResponseData>>(item =>
                {
                    if (item.StatusCode == 0)
                    {
                        return true;
                    }

                    if (item.Data == null)
                    {
                        return true;
                    }

                    var generalResponse = item.Data.GeneralResponse;
                    var message = generalResponse?.DetailedMessage ?? string.Empty;
                    var errorCode = generalResponse?.StatusCode ?? string.Empty;

                    if (message.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (errorCode == "2007" || message.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (errorCode == "2008")
                    {
                        return true;
                    }

                    return false;
                })
                .WaitAndRetry(25, item => TimeSpan.FromSeconds(4),
                    (restResponse, timeSpan, retryNumber, context) =>
                {
                    // Logged on each retry with the HTTP status, URI and raw content of the
                    // response that triggered it.
                    _logger.Information("Sale request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; Content={Content}",
                        restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri, restResponse.Result.Content);
                })
                .Execute(() => GetSaleResult(tpn, authkey, merchantNumber, referenceId));
        }

        /// <summary>
        /// True when the order holds another payment, other than this one, of the same payment
        /// type.
        /// </summary>
        private bool CheckCombinedPayment(Resto.Front.Api.Data.Orders.IOrder order, IPaymentItem payment)
        {
            return order.Payments
                    .Where(item => item.Type.Id == payment.Type.Id)
                    .Where(item => item.Id != payment.Id)
                    .Any();
        }

        /// <summary>
        /// Turns a sale or status response into DejavooPayData, or prints a notice and throws
        /// PaymentActionFailedException. Checks are ordered: transport, HTTP success, body, general
        /// response, specific codes, any other code, then amounts; "0000" and null count as
        /// success.
        /// </summary>
        private DejavooPayData GetDejavooPayDataOrThrow(DejavooBody createBody, RestSharp.RestResponse<ResponseData> response)
        {
            if (response.StatusCode == 0)
            {
                var infoMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException(infoMessage);
            }

            if (!response.IsSuccessful)
            {
                var infoMessage = "Failed to make a payment through the payment terminal.";
                _printService.PrintInfo(infoMessage);
                throw new PaymentActionFailedException(infoMessage);
            }

            var data = response.Data;
            if (data == null)
            {
                var errorMessage = "Failed to make a payment through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalResponse = data.GeneralResponse;
            if (generalResponse == null)
            {
                var errorMessage = "Failed to make a payment through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // On "0001" a Return is sent with the same sale body before throwing, and the result
            // of that Return is not checked.
            if (generalResponse.StatusCode == "0001")
            {
                var errorMessage =
                    "Failed to make a payment through the payment terminal. (Only partial payment available).\nTo successfully pay using this card, you need to create a payment with the amount of the card balance.";
                _paymentClient.Return(createBody);
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode == "1001")
            {
                var errorMessage = "The operation was canceled.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Busy is detected by code "1000" or a detailed message of exactly "busy".
            if (generalResponse.StatusCode == "1000" || generalResponse.DetailedMessage == "busy")
            {
                var errorMessage = "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalResponse.StatusCode != "0000" && generalResponse.StatusCode != null)
            {
                var errorMessage = "Failed to make a payment through the payment terminal.";
                if (!string.IsNullOrWhiteSpace(generalResponse.DetailedMessage))
                {
                    // The detailed message is appended on a new line with a trailing period, e.g.
                    // a detailed message X gives "Failed to make a payment through the payment
                    // terminal.\nX.".
                    errorMessage += $"\n{generalResponse.DetailedMessage}.";
                }

                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var amounts = data.Amounts;
            if (amounts == null)
            {
                var errorMessage = "Failed to make a payment through the payment terminal.(Empty AmountsData).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // The original request body is kept in the result so later returns and tip adjustments
            // can be built from it.
            return new DejavooPayData
            {
                Amount = amounts.Amount,
                Fee = amounts.FeeAmount,
                PreTips = amounts.TipAmount,
                Last4 = data.CardData.Last4,
                CardType = data.CardData.CardType,
                AuthCode = data.AuthCode,
                BatchNumber = data.BatchNumber,
                PaymentType = data.PaymentType,
                ReferenceId = data.ReferenceId,
                TransactionNumber = data.TransactionNumber,
                CreateBody = createBody
            };
        }
    }
}
