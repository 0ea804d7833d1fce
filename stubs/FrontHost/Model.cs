/*
 * Stand-in for the POS front (part of stubs/FrontHost): the in-memory data behind the plug-in
 * API's interfaces, as a restaurant's back office would set them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    /// <summary>A staff member; the user object itself is the credentials its PIN gives.</summary>
    public class User(string name, string pin, bool isAdmin) : IUser, ICredentials
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public string Pin { get; } = pin;
        public bool IsAdmin { get; } = isAdmin;
    }

    public class PaymentType(string name, PaymentTypeKind kind, string systemKey) : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public PaymentTypeKind Kind { get; } = kind;
        public string SystemKey { get; } = systemKey;
    }

    public class DonationType(string name, params IPaymentType[] paymentTypes) : IDonationType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; } = name;
        public IReadOnlyList<IPaymentType> PaymentTypes { get; } = paymentTypes;
    }

    public class PaymentItem(decimal sum, IPaymentType type, object additionalData) : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; } = sum;
        public IPaymentType Type { get; } = type;
        public object AdditionalData { get; set; } = additionalData;
    }

    public class Order(int number, decimal resultSum, IUser cashier) : IOrder
    {
        internal readonly List<IPaymentItem> PaymentList = new();
        internal readonly List<IPaymentItem> DonationList = new();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; } = number;
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public decimal ResultSum { get; } = resultSum;
        public DateTime? CloseTime { get; set; }
        public IUser Cashier { get; } = cashier;
        /// <summary>
        /// Waiter is always null in this stub, while the real front can give an order the waiter
        /// assigned to it.
        /// </summary>
        public IUser Waiter => null;

        // Copies, so that the plug-in's worker thread can read while a command changes the order.
        public IReadOnlyList<IPaymentItem> Payments
        {
            get { lock (PaymentList) return PaymentList.ToArray(); }
        }

        public IReadOnlyList<IPaymentItem> Donations
        {
            get { lock (PaymentList) return DonationList.ToArray(); }
        }
    }

    public class DeliveryOrder(int number, decimal resultSum, IUser cashier) : Order(number, resultSum, cashier), IDeliveryOrder;

    public class PaymentDataContext(string customData) : IPaymentDataContext
    {
        private string _customData = customData;
        public string GetCustomData() => _customData;
        public void SetCustomData(string data) => _customData = data;
    }

    /// <summary>The front's fixed surroundings: restaurant, till, shift and the one receipt printer.</summary>
    public class Surroundings : IRestaurant, ICashRegisterInfo, ICafeSession, IPrinterRef, IReceiptPrinter, IPointOfSale
    {
        public string Name => "Stand-in Bistro";
        public string Address => "1 Loopback Street";
        public string FriendlyName => "Front 1";
        public string SerialNumber => "SN-0001";
        public int Number => 1;
    }
}
