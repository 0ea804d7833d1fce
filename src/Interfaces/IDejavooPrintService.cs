using System.Collections.Generic;
using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface IDejavooPrintService
    {
        void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData);
        void TryPrintCopyOrderReceipt(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions);
        BeforeDoCheckActionResult GetOrderReceipt(IOrder order, IEnumerable<IPaymentItem> payments);
        void PrintResponseData(ResponseData responseData, string description);
        void PrintInfo(string description);
    }
}
