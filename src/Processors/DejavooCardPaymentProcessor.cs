/*
 * Card payment system for the POS. Pay and ReturnPayment hand the real work to the terminal
 * service, and failures are turned into PaymentActionFailedException. Unexpected errors are logged
 * and their message is sent to the print service before wrapping. Silent payment is declined, and
 * the remaining hooks (emergency cancels, payment added, editing and return without an order) only
 * log their call.
 */
using System;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Processors;

[Precreation]
public sealed class DejavooCardPaymentProcessor(ILogger logger, ICredentials credentials,IDejavooTerminalService terminalService,IDejavooPrintService printService) : IPaymentProcessor
{
    private readonly ILogger _logger = logger;
    private readonly ICredentials _credentials = credentials;
    private readonly IDejavooTerminalService _terminalService = terminalService;
    private readonly IDejavooPrintService _printService = printService;

    /// <summary>
    /// Static, so other code can read the key and name without an instance. The instance properties
    /// below return the same values.
    /// </summary>
    public static string SystemKey => "dejavoo_card_payment";
    public static string SystemName => "Dejavoo Card Pay";
    public string PaymentSystemKey => SystemKey;
    public string PaymentSystemName => SystemName;
    
    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
        IReceiptPrinter printer,
        IViewManager viewManager, IPaymentDataContext context)
    {
        try
        {
            _logger.Information("Call {MethodName}","Pay");
            // The terminal service gets the order, payment item, context and operation service,
            // but not sum. Here sum only appears in error messages.
            _terminalService.Pay(order,paymentItem, context, operationService);
        }
        catch (PaymentActionFailedException e)
        {
            // A failure already of this type is rewrapped with the sum in front. For example, sum
            // 25 with message Declined becomes "[SUM:25] Payment: Declined". The original
            // exception is not attached as inner exception.
            throw new PaymentActionFailedException(
                $"[SUM:{sum}] Payment: {e.Message}");
        }
        catch (Exception exception)
        {
            // Any other exception is logged and printed, then wrapped in the same message format
            // as above.
            _logger?.Error(exception, exception.Message);
            _printService.PrintInfo(exception.Message);
            throw new PaymentActionFailedException(
                $"[SUM:{sum}] Payment: {exception.Message}");
        }
    }


    /// <summary>
    /// Always false, so this processor declines silent payment. PaySilently below only logs.
    /// </summary>
    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","CanPaySilently");
        return false;
    }

    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
        IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","CollectData");
    }


    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
        IPointOfSale pointOfSale,
        IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","EmergencyCancelPayment");
    }


    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
        IPointOfSale pointOfSale,
        IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","EmergencyCancelPaymentSilently");
    }


    public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","OnPaymentAdded");
    }


    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
        IReceiptPrinter printer, IViewManager viewManager,
        IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","OnPreliminaryPaymentEditing");
        // Returns false for every preliminary edit.
        return false;
    }

    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
        IPointOfSale pointOfSale,
        IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","PaySilently");
    }


    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
        IPaymentDataContext context)
    {
        try
        {
            _logger.Information("Call {MethodName}","ReturnPayment");
            // Cancellation is driven by orderId, which may be null, and the context. Neither sum
            // nor transactionId is passed.
            _terminalService.Cancel(orderId, context);
        }
        catch (PaymentActionFailedException)
        {
            // A bare throw keeps the terminal service's message and stack trace as they are,
            // without the sum prefix used in Pay.
            throw;
        }
        catch (Exception e)
        {
            _logger?.Error(e, e.Message);
            _printService.PrintInfo(e.Message);
            // Other errors are logged and printed, then wrapped with their message alone, with no
            // sum prefix.
            throw new PaymentActionFailedException(e.Message);
        }
    }


    /// <summary>
    /// A refund without an order only logs, so no terminal cancel runs on this path.
    /// </summary>
    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
        IUser cashier,
        IReceiptPrinter printer, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}","ReturnPaymentWithoutOrder");
    }
}
