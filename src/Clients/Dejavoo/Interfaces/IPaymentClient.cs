using Clients.Dejavoo.Models;
using RestSharp;

namespace Clients.Dejavoo.Interfaces
{
    /// <summary>The terminal's cloud proxy (SPIn REST API).</summary>
    public interface IPaymentClient
    {
        RestResponse<ResponseData> Sale(DejavooBody body);
        RestResponse<ResponseData> Return(DejavooBody body);
        RestResponse<ResponseData> TipAdjust(DejavooBody body);
        RestResponse<ResponseData> GetStatus(StatusBody body);
        RestResponse<StatusListResponse> GetStatusList(StatusListBody body);
        RestResponse<ResponseData> Settle(SettleBody body);
    }
}
