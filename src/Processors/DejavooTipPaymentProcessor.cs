/*
 * Payment system for tip amounts that can only be added with custom data in the payment context;
 * CollectData blocks manual entry when that data is blank. Beyond that check, every hook just logs
 * its call, so no terminal operation runs from this class. Silent payment is declined.
 */
using System;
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

/// <summary>
/// Takes only a logger, so it has no access to the terminal or print services that the card
/// processor uses.
/// </summary>
[Precreation]
public sealed class DejavooTipPaymentProcessor(ILogger logger) : IPaymentProcessor
{
    private readonly ILogger _logger = logger;

    public static string SystemKey => "dejavoo_tip_payment";
    public static string SystemName => "Dejavoo Tip Pay";
    public string PaymentSystemKey => SystemKey;
    public string PaymentSystemName => SystemName;
    /// <summary>
    /// Returning false declines the silent path for tips.
    /// </summary>
    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}","CanPaySilently");
        return false;
    }

    /// <summary>
    /// Blank custom data (null, empty or whitespace) raises PaymentActionFailedException saying the
    /// type cannot be added manually. The content of non-blank data is not checked.
    /// </summary>
    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                throw new PaymentActionFailedException("This payment type cannot be added manually.");
        }
        catch (PaymentActionFailedException)
        {
            // Keeps the refusal as the exception the host receives.
            throw;
        }
        catch (Exception e)
        {
            // Other exceptions go to Serilog's static Log, not _logger, and are swallowed. The
            // method then ends normally and the tip is allowed.
            Log.Error(e, e.Message);
        }
    }


    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
        IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "EmergencyCancelPayment");
    }


    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
        IReceiptPrinter printer, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "EmergencyCancelPaymentSilently");
    }


    public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "OnPaymentAdded");
    }


    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
        IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "OnPreliminaryPaymentEditing");
        return false;
    }

    /// <summary>
    /// Only logs; the tip sum is not sent to any terminal from here.
    /// </summary>
    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
        IViewManager viewManager, IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "Pay");
    }


    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
        IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "PaySilently");
    }


    /// <summary>
    /// Returning a tip only logs, with no cancel call.
    /// </summary>
    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
        IPaymentDataContext context)
    {
        _logger.Information("Call {MethodName}", "ReturnPayment");
    }


    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
        _logger.Information("Call {MethodName}", "ReturnPaymentWithoutOrder");
    }
}
