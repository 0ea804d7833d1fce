/*
 * Stand-in for the front's plug-in API (Resto.Front.Api): the data types the plug-in reads and
 * fills. Only the members the plug-in and the stand-in front use.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>Proof of an authenticated user, needed to edit orders.</summary>
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string Name { get; }
        string Address { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IPrinterRef
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        DateTime? CloseTime { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IDonationType
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }

        /// <summary>The data the payment was added with: one of the *AdditionalData classes, or a string.</summary>
        object AdditionalData { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public class CardPaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }

    /// <summary>Carries a payment processor's data from CollectData and Pay to the stored payment.</summary>
    public interface IPaymentDataContext
    {
        string GetCustomData();
        void SetCustomData(string data);
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        /// <summary>The receipt markup: left, center, f2, pair, line, np, table.</summary>
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
        string FriendlyName { get; }
        string SerialNumber { get; }
    }

    /// <summary>Documents a cheque task processor adds before and after the cheque.</summary>
    public class BeforeDoCheckActionResult
    {
        public List<Document> BeforeCheque { get; set; } = new();
        public List<Document> AfterCheque { get; set; } = new();
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public DateTime OperationTime { get; set; }
        public string CashierName { get; set; }
        public decimal ResultSum { get; set; }
        public List<ChequePayment> CardPayments { get; set; } = new();
        public List<ChequePayment> CashPayments { get; set; } = new();
    }

    public class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>Documents the front prints before and after the cheque.</summary>
    public class CashRegisterChequeExtensions
    {
        public List<Document> BeforeCheque { get; } = new();
        public List<Document> AfterCheque { get; } = new();
    }
}
