/*
 * Stand-in for the POS front's plug-in API (Resto.Front.Api), which is not served: only the types
 * and members the plug-in calls, plus PluginContext and IFrontPlugin. No behaviour lives here; the
 * stand-in front (stubs/FrontHost) implements these interfaces in memory.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The class of a plug-in that the front creates; disposed when the plug-in is unloaded.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>Set by the front before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
    }

    public interface IOperationService
    {
        /// <summary>Throws UnauthorizedAccessException when no user has this PIN.</summary>
        ICredentials AuthenticateByPin(string pin);
        bool HasAdminRight(ICredentials credentials);
        IUser GetCurrentUser();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);

        IEnumerable<IOrder> GetOrders();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);

        IEnumerable<IPaymentType> GetPaymentTypes();
        IPaymentType GetPaymentTypeById(Guid paymentTypeId);
        string GetPaymentSystemKey(IPaymentType paymentType);
        void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials);
        IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order);
        IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, object additionalData, bool isFiscal, decimal sum);
        void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation);

        IRestaurant GetHostRestaurant();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IPrinterRef TryGetReceiptChequePrinter();
        IPrinterRef TryGetBillPrinter();
        IPrinterRef TryGetDocumentPrinter();
        IPrinterRef GetReportPrinter();
        void Print(IPrinterRef printer, Document document);
    }

    /// <summary>A payment system: the front calls it when a payment of one of its types is added or returned.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IDeliveryOrder TryGetDeliveryOrderById(this IOperationService operationService, Guid orderId)
        {
            return operationService.TryGetOrderById(orderId) as IDeliveryOrder;
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>Asks the user to type a number (a PIN, say); null when cancelled.</summary>
        string ShowKeypadDialog(string title);
    }
}

namespace Resto.Front.Api.Devices
{
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;

    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException() : base("The payment action failed.")
        {
        }

        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class EntityNotFoundException(string message) : Exception(message);

    public class EntityModifiedException(string message) : Exception(message);

    public class EntityAlreadyInUseException(string message) : Exception(message);
}
