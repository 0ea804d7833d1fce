using System.Collections.Generic;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface IDejavooPaymentsTypeService
    {
        IPaymentType GetCardType();
        IPaymentType GetTipsType();
        IPaymentType GetFeeType();
        decimal GetTip(IOrder order, IPaymentItem paymentItem);
        IPaymentItem GetTipItem(IOrder order, IPaymentItem paymentItem);
        DejavooPayData GetPayData(IPaymentItem paymentItem);
        IEnumerable<DejavooPayment> GetDejavooPayments();
    }
}
