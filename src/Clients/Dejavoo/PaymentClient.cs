using System.Text.Json;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using RestSharp;
using RestSharp.Serializers.Json;

namespace Clients.Dejavoo
{
    /// <summary>
    /// Sends the terminal's requests to the cloud proxy at the configured Server, read at each
    /// request. JSON names are the models' property names as written. A request that reaches no
    /// server comes back with StatusCode 0.
    /// </summary>
    public class PaymentClient : IPaymentClient
    {
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public PaymentClient(BaseConfigurationService<DejavooConfig> configurationService)
        {
            _configurationService = configurationService;
        }

        public RestResponse<ResponseData> Sale(DejavooBody body) => Post<ResponseData>("v2/Payment/Sale", body);

        public RestResponse<ResponseData> Return(DejavooBody body) => Post<ResponseData>("v2/Payment/Return", body);

        public RestResponse<ResponseData> TipAdjust(DejavooBody body) => Post<ResponseData>("v2/Payment/TipAdjust", body);

        public RestResponse<ResponseData> GetStatus(StatusBody body) => Post<ResponseData>("v2/Payment/Status", body);

        public RestResponse<StatusListResponse> GetStatusList(StatusListBody body) => Post<StatusListResponse>("v2/Payment/StatusList", body);

        public RestResponse<ResponseData> Settle(SettleBody body) => Post<ResponseData>("v2/Payment/Settle", body);

        private RestResponse<T> Post<T>(string resource, object body)
        {
            using (var client = new RestClient(new RestClientOptions(_configurationService.Get().Server),
                       configureSerialization: config => config.UseSerializer(() => new SystemTextJsonSerializer(new JsonSerializerOptions()))))
            {
                return client.Execute<T>(new RestRequest(resource, Method.Post).AddJsonBody(body));
            }
        }
    }
}
