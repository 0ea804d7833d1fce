/*
 * Stand-in for the terminal vendor's cloud proxy (SPIn REST API) and the payment terminals behind
 * it, which can't be reached here. It serves POST v2/Payment/{Sale,Return,TipAdjust,Status,
 * StatusList,Settle} on a loopback URL and keeps every terminal's transactions and batches in
 * memory. Answers are computed from the requests: "0000" approves, any other code refuses with a
 * DetailedMessage that says why.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SpinServer
{
    /// <summary>
    /// Main reads option pairs into a URL, a TPN-to-Authkey map, a card number and tip and fee
    /// percentages, then Start runs Listen on a background thread that serves one request at a
    /// time. Listen hands the last path segment and the parsed JSON body to Handle under a lock on
    /// the terminal map; a null answer becomes 404, and an exception becomes 400 with its message
    /// as the body. Answer checks the TPN and Authkey, then finds the latest transaction with the
    /// request's ReferenceId. Sales and returns, including those refused for a non-positive amount,
    /// are appended to the terminal's list with the open batch number. Settle just increments that
    /// number, which lets a ReferenceId be used again and stops TipAdjust on sales from the closed
    /// batch.
    /// </summary>
    public sealed class SpinServer : IDisposable
    {
        private sealed class Terminal
        {
            public string Authkey;
            public int Batch = 1;
            public int LastTransaction;
            public readonly List<JObject> Transactions = new();
        }

        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, Terminal> _terminals;
        private readonly string _card;
        private readonly decimal _tipPercent;
        private readonly decimal _feePercent;
        private readonly Random _random = new();

        public SpinServer(string url, IDictionary<string, string> terminals, string card, decimal tipPercent, decimal feePercent)
        {
            _listener.Prefixes.Add(url);
            _terminals = terminals.ToDictionary(item => item.Key, item => new Terminal { Authkey = item.Value });
            _card = card;
            _tipPercent = tipPercent;
            _feePercent = feePercent;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var route = context.Request.Url.AbsolutePath.TrimEnd('/');
                string answer;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    lock (_terminals)
                    {
                        answer = Handle(route.Substring(route.LastIndexOf('/') + 1), JObject.Parse(reader.ReadToEnd()))?.ToString();
                    }

                    context.Response.StatusCode = answer == null ? 404 : 200;
                }
                catch (Exception e)
                {
                    answer = e.Message;
                    context.Response.StatusCode = 400;
                }

                var bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Handle(string route, JObject request)
        {
            var tpn = (string) request["Tpn"];
            var reference = (string) request["ReferenceId"];
            var amount = (decimal?) request["Amount"] ?? 0;
            var answer = Answer(route, request, tpn, reference, amount);
            Console.WriteLine($"{route} TPN:{tpn} Ref:{reference} Amount:{amount} -> {answer?["GeneralResponse"]?["StatusCode"]}");
            return answer;
        }

        private JObject Answer(string route, JObject request, string tpn, string reference, decimal amount)
        {
            if (!new[] { "Sale", "Return", "TipAdjust", "Status", "StatusList", "Settle" }.Contains(route))
            {
                return null;
            }

            if (tpn == null || !_terminals.TryGetValue(tpn, out var terminal))
            {
                return Refusal("1015", $"Unknown terminal {tpn}");
            }

            if ((string) request["Authkey"] != terminal.Authkey)
            {
                return Refusal("1015", "Wrong Authkey");
            }

            var recorded = terminal.Transactions.LastOrDefault(item => (string) item["ReferenceId"] == reference);
            switch (route)
            {
                case "Sale":
                case "Return":
                    if (recorded != null && (int) recorded["BatchNumber"] == terminal.Batch)
                    {
                        return Refusal("1017", $"ReferenceId {reference} was already used");
                    }

                    var isSale = route == "Sale";
                    var tip = (decimal?) request["TipAmount"] ?? (isSale ? Round(amount * _tipPercent / 100) : 0);
                    var answer = amount > 0
                        ? Approved(new JObject
                        {
                            ["Amounts"] = new JObject { ["Amount"] = amount, ["TipAmount"] = tip, ["FeeAmount"] = isSale ? Round(amount * _feePercent / 100) : 0 },
                            ["CardData"] = new JObject { ["CardType"] = CardType(), ["Last4"] = _card.Substring(_card.Length - 4) },
                            ["AuthCode"] = _random.Next(0, 1000000).ToString("D6"),
                            ["TransactionNumber"] = (++terminal.LastTransaction).ToString()
                        })
                        : Refusal("1016", $"Amount {amount} must be above zero");
                    answer["TransactionType"] = route;
                    answer["BatchNumber"] = terminal.Batch.ToString();
                    answer["PaymentType"] = request["PaymentType"];
                    answer["ReferenceId"] = reference;
                    answer["InvoiceNumber"] = request["InvoiceNumber"];
                    terminal.Transactions.Add(answer);
                    return answer;
                case "TipAdjust":
                    if (recorded == null || (string) recorded["TransactionType"] != "Sale" || (int) recorded["BatchNumber"] != terminal.Batch
                        || (string) recorded["GeneralResponse"]["StatusCode"] != "0000")
                    {
                        return Refusal("1018", $"No approved sale with ReferenceId {reference} in the open batch");
                    }

                    recorded["Amounts"]["TipAmount"] = (decimal?) request["TipAmount"] ?? 0;
                    return recorded;
                case "Status":
                    return recorded ?? Refusal("1018", $"Unknown ReferenceId {reference}");
                case "StatusList":
                    var from = Math.Max((int) request["TransactionFromIndex"], 1);
                    var to = Math.Min((int) request["TransactionToIndex"], terminal.Transactions.Count);
                    return Approved(new JObject { ["Transactions"] = new JArray(terminal.Transactions.Skip(from - 1).Take(Math.Max(to - from + 1, 0))) });
                default:
                    terminal.Batch++;
                    return Approved(new JObject());
            }
        }

        private string CardType()
        {
            switch (_card[0])
            {
                case '4': return "Visa";
                case '5': return "Mastercard";
                case '3': return "Amex";
                case '6': return "Discover";
                default: return "Unknown";
            }
        }

        private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        private static JObject Approved(JObject answer)
        {
            answer["GeneralResponse"] = new JObject { ["StatusCode"] = "0000", ["Message"] = "Approved", ["DetailedMessage"] = "Approved" };
            return answer;
        }

        private static JObject Refusal(string code, string detailedMessage)
        {
            return new JObject { ["GeneralResponse"] = new JObject { ["StatusCode"] = code, ["Message"] = "Declined", ["DetailedMessage"] = detailedMessage } };
        }

        public static void Main(string[] args)
        {
            string url = null, card = "4111111111111111";
            decimal tipPercent = 0, feePercent = 0;
            var terminals = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--url": url = value; break;
                    case "--card": card = value; break;
                    case "--tip-percent": tipPercent = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--fee-percent": feePercent = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--terminal":
                        var parts = value.Split(':');
                        terminals[parts[0]] = parts[1];
                        break;
                    default: throw new ArgumentException($"Unknown option {args[i]}");
                }
            }

            if (url == null || terminals.Count == 0)
            {
                Console.Error.WriteLine("Usage: SpinServer.exe --url http://127.0.0.1:PORT/ --terminal TPN:AUTHKEY [--terminal ...] [--card NUMBER] [--tip-percent P] [--fee-percent P]");
                Environment.Exit(2);
            }

            new SpinServer(url, terminals, card, tipPercent, feePercent).Start();
            Console.WriteLine($"Listening on {url} for {string.Join(", ", terminals.Keys)}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
