/*
 * Builds receipt layouts as XElement markup trees (left, center, pair, line, np, f2 and table
 * tags) for payments whose type matches the card type from the payments-type service, and either
 * prints them or hands them back to the caller. Payment receipts go through PrintPaymentReceipt,
 * which runs a header callback, then AddPaymentData, then a tip-and-signature callback, then
 * Print. GetOrderReceipt does not print; it returns its markup in a BeforeDoCheckActionResult for
 * the caller to attach after the cheque. TryPrintCopyOrderReceipt and PrintResponseData build
 * standalone documents from a cheque task or a terminal response. Print sends every document to
 * the first printer the operation service supplies.
 */
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Clients.Dejavoo.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Organization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Organization.Sections;

namespace Plugin.App.Services.Dejavoo
{
    /// <summary>
    /// Has no mutable state of its own, so each call rebuilds its markup from the order, the
    /// payment and the data returned by the injected services.
    /// </summary>
    public class DejavooPrintService : IDejavooPrintService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the printers, the host restaurant, cafe sessions and order lookups, and does
        /// the actual printing.
        /// </summary>
        private readonly IOperationService _operationService;

        /// <summary>
        /// Decides which payment type counts as card, and supplies pay data, tip items and tip
        /// values for a payment.
        /// </summary>
        private readonly IDejavooPaymentsTypeService _paymentsTypeService;

        public DejavooPrintService(ILogger logger, IOperationService operationService, IDejavooPaymentsTypeService paymentsTypeService)
        {
            _logger = logger;
            _operationService = operationService;
            _paymentsTypeService = paymentsTypeService;
        }

        /// <summary>
        /// Prints a customer copy and then a merchant copy, but only for a card-type payment on an
        /// order that has at least two card-type payments. An order with exactly one card payment
        /// gets its payment block from GetOrderReceipt instead. Any exception is logged and
        /// swallowed, so the caller never sees a failure.
        /// </summary>
        public void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            try
            {
                var paymentType = _paymentsTypeService.GetCardType();
                if (payment.Type.Id != paymentType.Id)
                {
                    return;
                }

                // The query is deferred, so Any and Count below each enumerate order.Payments
                // again.
                var payments = order.Payments.Where(item => item.Type.Id == paymentType.Id);
                if (!payments.Any())
                {
                    return;
                }

                // Example: an order paid with one card payment returns here and prints nothing;
                // with two card payments, both copies are printed for the payment passed in.
                if (payments.Count() == 1)
                {
                    return;
                }

                PrintPaymentReceiptForCustomer(order, payment, payData);
                PrintPaymentReceiptForMerchant(order, payment, payData);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[{ModuleName}][{MethodName}]: {ErrorMessage}", nameof(DejavooPrintService), nameof(TryPrintPaymentReceipt), ex.Message);
            }
        }

        /// <summary>
        /// Layout: restaurant header, a "MERCHANT COPY" heading, the payment block, then the tip
        /// area and signature line. It differs from the customer copy only in the heading.
        /// </summary>
        public void PrintPaymentReceiptForMerchant(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            PrintPaymentReceipt(order, payment, payData, beforeGenerator: (data, element) =>
            {
                AddRestaurantData(element);
                element.Add(new XElement("center", "Merchant Copy".ToUpper()));
            }, afterGenerator: (data, element) =>
            {
                AddTipAreaForManuallySpecifying(order, payment, data, element);
            });
        }

        public void PrintPaymentReceiptForCustomer(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            PrintPaymentReceipt(order, payment, payData, beforeGenerator: (data, element) =>
            {
                AddRestaurantData(element);
                element.Add(new XElement("center", "Customer Copy".ToUpper()));
            }, afterGenerator: (data, element) =>
            {
                AddTipAreaForManuallySpecifying(order, payment, data, element);
            });
        }

        /// <summary>
        /// Rebuilds a customer copy of an order receipt from a cheque task and the extra documents
        /// around the cheque. The null checks throw, but the catch below logs them, so the method
        /// just returns without printing.
        /// </summary>
        public void TryPrintCopyOrderReceipt(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions)
        {
            try
            {
                if (chequeTask == null)
                {
                    throw new ArgumentNullException(nameof(chequeTask));
                }

                if (device == null)
                {
                    throw new ArgumentNullException(nameof(device));
                }

                if (chequeExtensions == null)
                {
                    throw new ArgumentNullException(nameof(chequeExtensions));
                }

                var result = new XElement("left");

                // Both lookups may return null; the code that follows reads them only through
                // null-conditional access, leaving the till shift and waiter fields blank in that
                // case.
                var cafeSession = _operationService.TryGetCafeSessionByCashRegister(device);
                var order = _operationService.TryGetOrderById(chequeTask.OrderId);
                // Tip total is the sum of the order's donations, or zero when the order or its
                // donation list is missing.
                var total = order?.Donations?.Sum(item => item.Sum) ?? default;

                AddRestaurantData(result);
                // A new-page element is added before each extension document's markup, and the
                // same is done for AfterCheque below.
                foreach (var item in chequeExtensions.BeforeCheque)
                {
                    result.Add(new XElement("np"));
                    result.Add(item.Markup);
                }

                result.Add(new XElement("left", $"Current terminal: {device.FriendlyName}"));
                result.Add(new XElement("pair", new XAttribute("left", $"Cash register: {device.SerialNumber}"), new XAttribute("right", $"Till shift:{cafeSession?.Number}")));
                // The date is printed in short-date format, with the time in 12-hour form plus
                // AM/PM.
                result.Add(new XElement("pair", new XAttribute("left", "Date:"), new XAttribute("right", $"{chequeTask.OperationTime:d} {chequeTask.OperationTime:hh:mm tt}")));
                result.Add(new XElement("pair", new XAttribute("left", $"Cashier: {chequeTask.CashierName}"), new XAttribute("right", $"Waiter: {order?.Waiter?.Name}")));
                result.Add(new XElement("center", "Customer Copy".ToUpper()));
                result.Add(new XElement("center", $"Check #{chequeTask.OrderNumber}".ToUpper()));
                result.Add(new XElement("line"));
                result.Add(new XElement("pair", new XAttribute("left", "Item"), new XAttribute("right", "Qty Amount")));
                result.Add(new XElement("line"));

                order = _operationService.TryGetOrderById(chequeTask.OrderId);
                // One line per donation, prefixed "[Tip]" with its type name; nothing is printed
                // when the order is not found.
                foreach (var donation in order?.Donations ?? Enumerable.Empty<IPaymentItem>())
                {
                    result.Add(new XElement("pair", new XAttribute("left", $"[Tip] {donation.Type.Name}"), new XAttribute("right", $"${donation.Sum:F2}")));
                }

                result.Add(new XElement("line"));
                foreach (var item in chequeTask.CardPayments)
                {
                    result.Add(new XElement("pair", new XAttribute("left", $"[Card] {item.Name}"), new XAttribute("right", $"${item.Sum:F2}")));
                }

                foreach (var item in chequeTask.CashPayments)
                {
                    result.Add(new XElement("pair", new XAttribute("left", $"[Cash] {item.Name}"), new XAttribute("right", $"${item.Sum:F2}")));
                }

                result.Add(new XElement("pair", new XAttribute("left", "TIP AMT"), new XAttribute("right", $"${total:F2}")));
                // The tip total is added to the cheque's ResultSum. Example: ResultSum 50 and
                // donations summing to 7.50 print TIP AMT $7.50 and TOTAL AMT $57.50.
                result.Add(new XElement("pair", new XAttribute("left", "TOTAL AMT"), new XAttribute("right", $"${chequeTask.ResultSum + total:F2}")));

                foreach (var item in chequeExtensions.AfterCheque)
                {
                    result.Add(new XElement("np"));
                    result.Add(item.Markup);
                }

                Print(new Document { Markup = result });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[{ModuleName}][{MethodName}]: {ErrorMessage}", nameof(DejavooPrintService), nameof(TryPrintCopyOrderReceipt), ex.Message);
            }
        }

        /// <summary>
        /// Returns markup for the caller to place after the cheque, covering only card-type
        /// payments. When there are none, it returns an empty result with nothing attached.
        /// </summary>
        public BeforeDoCheckActionResult GetOrderReceipt(IOrder order, IEnumerable<IPaymentItem> payments)
        {
            var paymentType = _paymentsTypeService.GetCardType();

            var items = payments.Where(item => item.Type.Id == paymentType.Id);
            if (!items.Any())
            {
                _logger.Information("[{ModuleName}][{MethodName}] There are no payments processed by the plugin.", nameof(DejavooPrintService), nameof(GetOrderReceipt));
                return new BeforeDoCheckActionResult();
            }

            var result = new XElement("left");
            // A single card payment gets its payment block plus the tip area and signature; with
            // several, each gets only its own block, with no tip area.
            if (items.Count() == 1)
            {
                var payment = items.First();
                var paymentData = _paymentsTypeService.GetPayData(payment);
                // When no pay data is found, the returned document still holds the empty "left"
                // element.
                if (paymentData != null)
                {
                    result.Add(new XElement("line"));
                    AddPaymentData(order, payment, result, paymentData);
                    AddTipAreaForManuallySpecifying(order, payment, paymentData, result);
                }
            }
            else
            {
                foreach (var item in items)
                {
                    // Pay data is not checked here; for a null value AddPaymentData adds nothing,
                    // so only the separator line appears for that payment.
                    var paymentData = _paymentsTypeService.GetPayData(item);
                    result.Add(new XElement("line"));
                    AddPaymentData(order, item, result, paymentData);
                }
            }

            return new BeforeDoCheckActionResult
            {
                AfterCheque = new List<Document>
                {
                    new Document
                    {
                        Markup = result
                    }
                }
            };
        }

        /// <summary>
        /// Prints a merchant-copy slip from a terminal response, with the description inserted
        /// after the detailed message.
        /// </summary>
        public void PrintResponseData(ResponseData responseData, string description)
        {
            var result = new XElement("left");
            AddResponseData(result, responseData, description);

            Print(new Document { Markup = result });
        }

        /// <summary>
        /// Passing null response data makes AddResponseData print only the restaurant header, the
        /// "MERCHANT COPY" heading and the description, if it is not blank.
        /// </summary>
        public void PrintInfo(string description)
        {
            var result = new XElement("left");
            AddResponseData(result, null, description);

            Print(new Document { Markup = result });
        }


        /// <summary>
        /// The card-type check is repeated here because the public customer and merchant copy
        /// methods can be called directly. When payData is null it is fetched from the service, and
        /// that resolved value is what both callbacks and AddPaymentData receive.
        /// </summary>
        private void PrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData, Action<DejavooPayData, XElement> beforeGenerator = null, Action<DejavooPayData, XElement> afterGenerator = null)
        {
            var paymentType = _paymentsTypeService.GetCardType();
            if (payment.Type.Id != paymentType.Id)
            {
                return;
            }

            payData = payData ?? _paymentsTypeService.GetPayData(payment);
            var result = new XElement("left");
            if (beforeGenerator != null)
            {
                beforeGenerator(payData, result);
            }

            AddPaymentData(order, payment, result, payData);
            if (afterGenerator != null)
            {
                afterGenerator(payData, result);
            }

            Print(new Document { Markup = result });
        }

        /// <summary>
        /// Adds nothing when the pay data is null. Otherwise it writes the card line, order number,
        /// RefID, approval code, amounts, and a trans/TPN/batch line, with each missing text field
        /// shown as empty.
        /// </summary>
        private void AddPaymentData(IOrder order, IPaymentItem payment, XElement result, DejavooPayData additionalData)
        {
            if (additionalData != null)
            {
                var paymentType = additionalData.PaymentType?.ToUpper() ?? string.Empty;
                var cardType = additionalData.CardType?.ToUpper() ?? string.Empty;
                // The star is always added, so a missing Last4 prints as a lone "*".
                var last4 = "*" + (additionalData.Last4 ?? string.Empty);
                var refId = additionalData.ReferenceId ?? string.Empty;
                var authCode = additionalData.AuthCode ?? string.Empty;
                var transNumber = additionalData.TransactionNumber ?? string.Empty;
                var batchNumber = additionalData.BatchNumber ?? string.Empty;
                var number = order.Number.ToString();
                var tpn = additionalData.CreateBody?.Tpn ?? string.Empty;
                // A tip item recorded on the order takes priority; PreTips from the pay data is
                // used only when the service returns no tip item.
                var tipAmount = _paymentsTypeService.GetTipItem(order, payment)?.Sum ?? additionalData.PreTips;
                var feeAmount = additionalData.Fee;

                result.Add(new XElement("pair", new XAttribute("left", $"{paymentType} {cardType}"), new XAttribute("right", last4)));
                result.Add(new XElement("pair", new XAttribute("left", "OREDER NUMBER"), new XAttribute("right", $"#{number}")));
                result.Add(new XElement("left", $"RefID:{refId}"));
                result.Add(new XElement("pair", new XAttribute("left", "Resp:"), new XAttribute("right", $"APPROVAL {authCode}")));
                AddAmountsData(result, tipAmount, feeAmount, additionalData.Amount);
                result.Add(new XElement("pair", new XAttribute("left", $"Trans #{transNumber} TPN:{tpn}"), new XAttribute("right", $"Batch #{batchNumber}")));
            }
        }

        /// <summary>
        /// Writes the restaurant header and "MERCHANT COPY" heading, then either just the
        /// description (no response) or the full response in a fixed order: detailed message,
        /// description, response and code, current time, card line, RefID, amounts, trans/batch,
        /// and the final message in large type.
        /// </summary>
        private void AddResponseData(XElement result, ResponseData responseData, string description)
        {
            AddRestaurantData(result);
            result.Add(new XElement("center", "Merchant Copy".ToUpper()));
            if (responseData == null)
            {
                if (!string.IsNullOrWhiteSpace(description))
                {
                    result.Add(new XElement("left", description));
                }
            }
            else
            {
                if (responseData.GeneralResponse != null)
                {
                    var detailedMessage = responseData.GeneralResponse.DetailedMessage?.ToUpper() ?? string.Empty;
                    result.Add(new XElement("left", new XElement("f2", detailedMessage)));
                }
                if (!string.IsNullOrWhiteSpace(description))
                {
                    result.Add(new XElement("left", description));
                }

                if (responseData.GeneralResponse != null)
                {
                    var response = responseData.GeneralResponse.Message ?? string.Empty;
                    var code = responseData.GeneralResponse.StatusCode ?? string.Empty;

                    result.Add(new XElement("np"));
                    result.Add(new XElement("pair", new XAttribute("left", $"Resp: {response}"), new XAttribute("right", $"Code: {code}")));
                }

                result.Add(new XElement("np"));
                // Uses the local clock at print time, not a time taken from the response.
                result.Add(new XElement("pair", new XAttribute("left", $"{DateTime.Now:d}"), new XAttribute("right", $"{DateTime.Now:hh:mm tt}")));
                result.Add(new XElement("np"));

                if (responseData.CardData != null)
                {
                    var cardType = responseData.CardData?.CardType?.ToUpper() ?? string.Empty;
                    var paymentType = responseData.PaymentType?.ToUpper() ?? string.Empty;
                    var last4 = responseData.CardData?.Last4 ?? string.Empty;
                    // Unlike AddPaymentData, the star is added only when digits are present, so a
                    // missing Last4 leaves the right side blank.
                    if (!string.IsNullOrWhiteSpace(last4))
                    {
                        last4 = "*" + last4;
                    }

                    result.Add(new XElement("pair", new XAttribute("left", $"{paymentType} {cardType}"), new XAttribute("right", last4)));
                }

                var refId = responseData.ReferenceId ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(refId))
                {
                    result.Add(new XElement("left", $"RefID:{refId}"));
                }

                if (responseData.Amounts != null)
                {
                    AddAmountsData(result, responseData.Amounts.TipAmount, responseData.Amounts.FeeAmount, responseData.Amounts.Amount);
                }

                var transNumber = responseData.TransactionNumber ?? string.Empty;
                var batchNumber = responseData.BatchNumber ?? string.Empty;

                // Each label is added only to a non-blank value, but the pair itself is always
                // written, even when both sides are empty.
                if (!string.IsNullOrWhiteSpace(transNumber))
                {
                    transNumber = "Trans #" + transNumber;
                }

                if (!string.IsNullOrWhiteSpace(batchNumber))
                {
                    batchNumber = "Batch #" + batchNumber;
                }

                result.Add(new XElement("pair", new XAttribute("left", transNumber), new XAttribute("right", batchNumber)));
                if (responseData.GeneralResponse != null)
                {
                    var message = responseData.GeneralResponse.Message?.ToUpper() ?? string.Empty;
                    result.Add(new XElement("center", new XElement("f2", message)));
                }
            }
        }

        private void AddRestaurantData(XElement result)
        {
            var restaurant = _operationService.GetHostRestaurant();
            if (restaurant != null)
            {
                result.Add(new XElement("line"));
                result.Add(new XElement("f2", restaurant.Name ?? string.Empty));
                result.Add(new XElement("center", restaurant.Address ?? string.Empty));
                result.Add(new XElement("line"));
            }
        }

        /// <summary>
        /// Tip and fee lines appear only when positive, and the total is amount plus fee plus tip.
        /// Example: amount 20, fee 1.20 and tip 3 print all three lines with TOTAL AMOUNT USD
        /// $24.20; with amount, fee and tip all zero, nothing is added.
        /// </summary>
        private void AddAmountsData(XElement result, decimal tip, decimal fee, decimal amount)
        {
            if (tip > 0)
            {
                result.Add(new XElement("pair", new XAttribute("left", "TIP AMOUNT"), new XAttribute("right", $"USD ${tip:F2}")));
            }

            if (fee > 0)
            {
                result.Add(new XElement("pair", new XAttribute("left", "NON-CASH ADJ. FEE AMOUNT"), new XAttribute("right", $"USD ${fee:F2}")));
            }

            amount = amount + fee + tip;
            if (amount > 0)
            {
                result.Add(new XElement("pair", new XAttribute("left", "TOTAL AMOUNT"), new XAttribute("right", $"USD ${amount:F2}")));
            }
        }

        /// <summary>
        /// The signature line is always added. When GetTip returns zero or less, blank TIP AMT and
        /// TOTAL AMT lines are added for hand entry, and, if pay data exists, a table of suggested
        /// tips.
        /// </summary>
        private void AddTipAreaForManuallySpecifying(IOrder order, IPaymentItem payment, DejavooPayData additionalData, XElement element)
        {
            var value = _paymentsTypeService.GetTip(order, payment);
            if (value <= 0)
            {
                element.Add(new XElement("np"));
                element.Add(new XElement("pair", new XAttribute("left", "TIP AMT"), new XAttribute("right", "$_____,___")));
                element.Add(new XElement("pair", new XAttribute("left", "TOTAL AMT"), new XAttribute("right", "$_____,___")));
            }

            element.Add(new XElement("np"));
            element.Add(new XElement("center", "________________________"));
            element.Add(new XElement("center", "signature"));

            if (value <= 0 && additionalData != null)
            {
                element.Add(new XElement("np"));
                // Each suggestion takes the percent of Amount alone, while its total also adds the
                // fee. Example: Amount 40 and Fee 1.60 at 18% give Tip $7.20 and Total 40 × 1.18 +
                // 1.60 = $48.80.
                var array = new[] { 0.15m, 0.18m, 0.20m }.SelectMany(percent =>
                {
                    var total = additionalData.Amount * (1m + percent) + additionalData.Fee;
                    // Each percent yields exactly five cells to match the five columns, and the
                    // first and last cells are empty padding.
                    return new object[]
                    {
                        new XElement("ct", string.Empty),
                        new XElement("ct", $"{percent * 100:F0}%"),
                        new XElement("ct", $"${additionalData.Amount * percent:F2}"),
                        new XElement("ct", $"${total:F2}"),
                        new XElement("ct", string.Empty),
                    };
                }).ToArray();

                // The cells are a flat sequence filled row by row across the five columns: the
                // header row comes first, then three rows for 15%, 18% and 20%. Adding or removing
                // a column means changing every row's cell count to keep the rows aligned.
                var table = new XElement("table",
                    new XElement("columns",
                        new XElement("column", new XAttribute("width", 4)),
                        new XElement("column", new XAttribute("align", "center")),
                        new XElement("column", new XAttribute("align", "center")),
                        new XElement("column", new XAttribute("align", "center")),
                        new XElement("column", new XAttribute("width", 4))),
                    new XElement("cells",
                        new XElement("ct", string.Empty),
                        new XElement("ct", "Percent"),
                        new XElement("ct", "Tip"),
                        new XElement("ct", "Total"),
                        new XElement("ct", string.Empty),
                        array)
                );
                element.Add(table);
            }
        }

        /// <summary>
        /// Falls back from the receipt cheque printer to the bill printer, then the document
        /// printer, and finally the report printer, using the first non-null one.
        /// </summary>
        private void Print(Document document)
        {
            var printer = _operationService.TryGetReceiptChequePrinter()
                          ?? _operationService.TryGetBillPrinter()
                          ?? _operationService.TryGetDocumentPrinter()
                          ?? _operationService.GetReportPrinter();
            _operationService.Print(printer, document);
        }
    }
}
