using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Xunit;
using Front = FrontHost.FrontHost;
using Proxy = SpinServer.SpinServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.App.Tests
{
    /// <summary>
    /// The stand-in proxy on a free loopback port (terminal T1:K1, a Visa card, the given tip and a
    /// 3.5% fee) and the stand-in front, less the payment type named missingType, with the plug-in
    /// started over a fresh configs folder.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Collects everything the front prints, such as receipts and messages; Printed reads it
        /// back.
        /// </summary>
        public readonly StringWriter Output = new();
        public readonly string Url;
        public readonly Proxy Proxy;
        public readonly Front Front;

        public Harness(string authkey = "K1", bool isMain = true, decimal tipPercent = 18, string missingType = null)
        {
            // Binding to port 0 lets the system pick a free loopback port. Its number is read, and
            // then the port is released for the proxy's HttpListener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint) listener.LocalEndpoint).Port}";
            listener.Stop();
            // The proxy always knows T1 with key K1, whatever authkey goes into the config, so any
            // other authkey draws its "Wrong Authkey" refusal. This card gives Last4 "1111" and
            // type Visa, and at 3.5% a 20.00 sale carries a 0.70 fee.
            Proxy = new Proxy(Url + "/", new Dictionary<string, string> { ["T1"] = "K1" }, "4111111111111111", tipPercent, 3.5m);
            Proxy.Start();

            var configs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // bool.ToString gives True or False, so it is lowered to true or false, the spelling
            // of an XML Schema boolean.
            File.WriteAllText(Path.Combine(configs, "dejavoo_config.xml"),
                $"<DejavooConfig><Server>{Url}</Server><Terminals><DejavooTerminal><Tpn>T1</Tpn><AuthKey>{authkey}</AuthKey>" +
                $"<IsMain>{isMain.ToString().ToLower()}</IsMain></DejavooTerminal></Terminals></DejavooConfig>");
            // TextReader.Null gives the front no console input; tests send commands through
            // Front.Execute instead.
            Front = new Front(configs, ["Anna:1111:admin", "Plugin:<user-pin>"], TextReader.Null, Output);
            ((List<FrontHost.PaymentType>) Front.GetPaymentTypes()).RemoveAll(type => type.Name == missingType);
            // Started only after the named payment type is removed, so that type is already absent
            // when the front starts.
            Front.Start();
        }

        public string Printed => Output.ToString();

        public IOrder Order(int number) => Front.GetOrders().Single(order => order.Number == number);

        /// <summary>
        /// The payment's custom data holds JSON. The cast throws for a payment whose additional
        /// data is of another kind.
        /// </summary>
        public static DejavooPayData PayData(IPaymentItem payment) =>
            ((ExternalPaymentItemAdditionalData) payment.AdditionalData).CustomData.GetObjectFromJson<DejavooPayData>();

        /// <summary>
        /// Formats each donation as "Name 0.00", for example "CC Processing Fee 0.70", so tests can
        /// compare plain strings.
        /// </summary>
        public static string[] Donations(IOrder order) => order.Donations.Select(item => $"{item.Type.Name} {item.Sum:F2}").ToArray();

        /// <summary>A request straight to the proxy, as a courier's terminal or curl would send it.</summary>
        public JObject Post(string route, object body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString($"{Url}/v2/Payment/{route}", JObject.FromObject(body).ToString()));
            }
        }

        /// <summary>
        /// The stub clamps the index range to what it holds, so this returns every stored
        /// transaction, up to 500.
        /// </summary>
        public JArray Transactions() => (JArray) Post("StatusList", new { Tpn = "T1", Authkey = "K1", TransactionFromIndex = 1, TransactionToIndex = 500 })["Transactions"];

        /// <summary>
        /// Polls up to 60 times, 250 ms apart, which is about 15 seconds. It returns without
        /// failing, so a miss shows up in the caller's next assertion.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 60 && !condition(); i++)
            {
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            Front.Dispose();
            Proxy.Dispose();
        }
    }
}
