// Stand-in for the BRANOREX loyalty service: its HTTP API (card info, transactions,
// pre-transactions, CRM look-ups, bank-card check) and its wss notifications, with the
// guests' state in memory, loaded from branorex-data.json. Requests are parsed here with
// XDocument / JObject, not with the plug-in's classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace BranorexServer
{
    /// <summary>Transaction kinds (the Kind attribute of TransactionsEx).</summary>
    public static class TransType
    {
        public const int Начисление = 0;
        public const int Списание = 1;
    }

    public class Guest
    {
        public int Account { get; set; }
        public string Holder { get; set; }
        public string Phone { get; set; }
        public long UserId { get; set; }
        public decimal Balance { get; set; }
        public int BonusLimit { get; set; }
        public decimal Accrual { get; set; }
        public int Discount { get; set; }
        public bool Locked { get; set; }
        public int InternalBonus { get; set; }
        public int ExternalBonus { get; set; }
        public List<int> Tags { get; set; } = new List<int>();
        public List<string> Dishes { get; set; } = new List<string>();
        public List<string> Beverages { get; set; } = new List<string>();
        /// <summary>QR codes of the guest: code -> still valid.</summary>
        public Dictionary<string, bool> Codes { get; set; } = new Dictionary<string, bool>();
    }

    public class Data
    {
        public string ApiKey { get; set; }
        public List<Guest> Guests { get; set; }
        public Dictionary<int, string> Tags { get; set; }
        /// <summary>Bank-card PAN -> its Visa code.</summary>
        public Dictionary<string, int> BankCards { get; set; }
    }

    public sealed class Server : IDisposable
    {
        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _orderGuids = new HashSet<string>();
        private WebSocketServer _wss;
        private bool _duplicateNextOrder;

        public Server(string dataPath)
        {
            Data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataPath));
        }

        public Data Data { get; }

        /// <summary>What the terminals sent with "Authentication".</summary>
        public List<JToken> Authentications { get; } = new List<JToken>();

        /// <summary>The terminals' answers to pushed calls.</summary>
        public List<string> Replies { get; } = new List<string>();

        public event Action<string> Logged;

        private void Log(string text) => Logged?.Invoke(text);

        public void Start(int httpPort, int wssPort = 0, string pfxPath = null, string pfxPassword = null)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
            _listener.Start();
            Task.Run(Listen);
            if (wssPort == 0)
                return;
            _wss = new WebSocketServer(IPAddress.Loopback, wssPort, true);
            _wss.SslConfiguration.ServerCertificate = new X509Certificate2(pfxPath, pfxPassword);
            _wss.AddWebSocketService<Terminal>("/", terminal => terminal.Server = this);
            _wss.Start();
        }

        public Guest FindByCode(string code, out bool valid)
        {
            lock (_sync)
            {
                var guest = Data.Guests.FirstOrDefault(g => g.Codes.ContainsKey(code ?? ""));
                valid = guest != null && guest.Codes[code];
                return guest;
            }
        }

        /// <summary>A guest's QR code runs out (console: expire CODE).</summary>
        public bool Expire(string code)
        {
            lock (_sync)
            {
                var guest = FindByCode(code, out _);
                if (guest != null)
                    guest.Codes[code] = false;
                return guest != null;
            }
        }

        /// <summary>The next order guid that arrives counts as one already used (console: duplicate).</summary>
        public void DuplicateNextOrder()
        {
            lock (_sync) _duplicateNextOrder = true;
        }

        /// <summary>Pushes SendMessage to every connected terminal (console: send TEXT).</summary>
        public void Send(string text)
        {
            var request = new JObject { ["jsonrpc"] = "2.0", ["method"] = "SendMessage", ["params"] = new JObject { ["text"] = text }, ["id"] = Guid.NewGuid().ToString() };
            _wss?.WebSocketServices["/"].Sessions.Broadcast(request.ToString(Formatting.None));
        }

        private sealed class Terminal : WebSocketBehavior
        {
            public Server Server { private get; set; }

            protected override void OnMessage(MessageEventArgs e)
            {
                var data = e.IsBinary ? Encoding.UTF8.GetString(e.RawData) : e.Data;
                var message = JObject.Parse(data);
                if ((string)message["method"] == "Authentication")
                {
                    lock (Server._sync) Server.Authentications.Add(message["params"]);
                    Server.Log("Authentication: " + message["params"].ToString(Formatting.None));
                    Send(new JObject { ["jsonrpc"] = "2.0", ["result"] = new JObject { ["result"] = "OK" }, ["id"] = message["id"] }.ToString(Formatting.None));
                }
                else if (message["method"] == null)
                {
                    lock (Server._sync) Server.Replies.Add(data);
                    Server.Log("Reply: " + data);
                }
            }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var status = 200;
            string body;
            try
            {
                string request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = reader.ReadToEnd();
                Log($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {request}");
                if (context.Request.Headers["x-api-key"] != Data.ApiKey)
                {
                    status = 401;
                    body = "Unauthorized";
                }
                else
                {
                    lock (_sync)
                        body = Route(context.Request.Url.AbsolutePath.Trim('/'), context.Request.QueryString, request);
                    if (body == null)
                    {
                        status = 404;
                        body = "Not found";
                    }
                }
            }
            catch (Exception e)
            {
                status = 400;
                body = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = body.StartsWith("<") ? "application/xml" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Route(string path, System.Collections.Specialized.NameValueCollection query, string request)
        {
            switch (path)
            {
                case "api/ext/rkeeper/card": return CardInfo(XDocument.Parse(request));
                case "api/ext/rkeeper/transactions": return Transactions(XDocument.Parse(request));
                case "api/ext/rkeeper/pretransactions": return PreTransactions(XDocument.Parse(request));
                case "api/v1/crm/client": return Ok(Info(Data.Guests.FirstOrDefault(g => g.UserId.ToString() == query["user_id"])));
                case "api/v1/crm/client/search":
                    var phone = (string)JObject.Parse(request)["phone"];
                    return Ok(new JArray(Data.Guests.Where(g => g.Phone == phone).Select(Info)));
                case "api/v1/crm/tags2":
                    var ids = (query["tag_id"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
                    return Ok(new JArray(ids.Where(Data.Tags.ContainsKey).Select(id => new JObject { ["tag_id"] = id, ["description"] = Data.Tags[id], ["color"] = "#000000" })));
                case "api/v1/crm/client/top":
                    var guest = Data.Guests.FirstOrDefault(g => g.UserId.ToString() == query["user_id"]);
                    return Ok(guest == null ? null : new JObject { ["topDishes"] = Dishes(guest.Dishes), ["topBeverages"] = Dishes(guest.Beverages) });
                case "api/v1/card/check":
                    var pan = (string)JObject.Parse(request)["bankPan"];
                    return Ok(new JObject { ["code"] = Data.BankCards.TryGetValue(pan ?? "", out var code) ? code : (int?)null });
                default: return null;
            }
        }

        private static string Ok(JToken data) => new JObject { ["status"] = data == null ? "error" : "ok", ["data"] = data }.ToString(Formatting.None);

        private static JArray Dishes(IEnumerable<string> names) =>
            new JArray(names.Select((name, i) => new JObject { ["id"] = i + 1, ["name"] = name }));

        private static JObject Info(Guest guest) => guest == null ? null : new JObject
        {
            ["name"] = guest.Holder.Split(' ')[0],
            ["surname"] = guest.Holder.Split(' ').Last(),
            ["phone"] = guest.Phone,
            ["balance"] = guest.Balance,
            ["tags"] = new JArray(guest.Tags),
            ["user_id"] = guest.UserId,
            ["client_id"] = guest.Account
        };

        private static string Kopecks(decimal roubles) => ((long)Math.Round(roubles * 100)).ToString();

        private string CardInfo(XDocument request)
        {
            var code = (string)request.Root.Element("QRY").Attribute("Card");
            var guest = FindByCode(code, out var valid);
            var info = new XElement("GetCardInfoEx", new XAttribute("CardCode", decimal.TryParse(code, out var number) ? number : 0));
            if (guest == null || !valid)
                info.Add(new XAttribute("Account", 0), new XAttribute("Result", 1));
            else
                info.Add(new XAttribute("Account", guest.Account), new XAttribute("Holder", guest.Holder), new XAttribute("Summa", Kopecks(guest.Balance)),
                    new XAttribute("BonusLimit", guest.BonusLimit), new XAttribute("Discount", guest.Discount), new XAttribute("Locked", guest.Locked ? 1 : 0),
                    new XAttribute("Deleted", 0), new XAttribute("CanPay", 1), new XAttribute("InternalBonus", guest.InternalBonus),
                    new XAttribute("ExternalBonus", guest.ExternalBonus), new XAttribute("PrinterInfo", $"Баланс: {guest.Balance}"), new XAttribute("Result", 0));
            return new XElement("Root", info).ToString();
        }

        private static string Failure(string message) =>
            new XElement("Root", new XElement("TransactionsEx", new XAttribute("Result", 1)), new XElement("message", message)).ToString();

        private string Transactions(XDocument request)
        {
            var transactions = request.Root.Element("Transactions").Elements("TransactionsEx").ToList();
            var code = (string)transactions.First().Attribute("Card");
            var writeOff = transactions.Where(t => (int)t.Attribute("Kind") == TransType.Списание).Sum(t => (decimal)t.Attribute("Summa")) / 100;
            var accrualBase = transactions.Where(t => (int)t.Attribute("Kind") == TransType.Начисление).Sum(t => (decimal)t.Attribute("Summa")) / 100;
            var isCancel = accrualBase < 0 || writeOff > 0;
            var checkData = request.Root.Element("INPBUF")?.Element("CHECK")?.Element("CHECKDATA");
            var orderGuid = (string)checkData?.Attribute("orderguid") ?? "";
            var restaurant = (string)transactions.First().Attribute("Restaurant");

            var guest = FindByCode(code, out var valid);
            if (guest == null || !valid)
                return Failure($"Random code not found for {(isCancel ? "cancel" : "payment")} operation");
            if (_duplicateNextOrder || !_orderGuids.Add(orderGuid))
            {
                _duplicateNextOrder = false;
                return Failure($"Order with guid {orderGuid} in restaurant {restaurant} already exists");
            }
            var withDiscountCode = checkData?.Element("CHECKDISCOUNTS")?.Elements("DISCOUNT").Any(d => (int)d.Attribute("code") != 0) ?? false;
            if (writeOff < 0 && withDiscountCode)
                return Failure("You cannot combo bonuses with this action discount");
            if (-writeOff > guest.Balance)
                return Failure($"Not enough bonuses: {guest.Balance}");

            var accrued = Math.Round(accrualBase * guest.Accrual / 100, 2);
            guest.Balance += writeOff + accrued;
            var slip = $"Списано баллов: {Math.Max(0, -writeOff)}\nВозвращено баллов: {Math.Max(0, writeOff)}\nНачислено баллов: {accrued}\nБаланс: {guest.Balance}";
            Log($"{guest.Holder}: {slip.Replace('\n', ' ')}");
            return new XElement("Root",
                new XElement("TransactionsEx", new XAttribute("Result", 0)),
                new XElement("message", "OK"),
                new XElement("OutBuf", new XAttribute("OutKind", 0),
                    new XElement("TRRESPONSE", new XElement("TRANSACTION", new XAttribute("holder", guest.Holder), new XAttribute("slip", slip), new XAttribute("value", (int)guest.Balance))))).ToString();
        }

        private string PreTransactions(XDocument request)
        {
            var transaction = request.Root.Element("Transactions").Element("TransactionsEx");
            var code = (string)transaction.Attribute("Card");
            var points = -(int)transaction.Attribute("Summa");
            var guest = FindByCode(code, out var valid);
            var info = new XElement("CardBonusInfoEx", new XAttribute("CardCode", code));
            if (guest == null || !valid || points <= 0)
                info.Add(new XAttribute("Result", 1));
            else
            {
                var internalBonus = Math.Min(points, guest.InternalBonus);
                var externalBonus = Math.Min(points - internalBonus, guest.ExternalBonus);
                info.Add(new XAttribute("Holder", guest.Holder), new XAttribute("Result", 0), new XAttribute("InternalBonus", internalBonus),
                    new XAttribute("ExternalBonus", externalBonus), new XAttribute("Currency", "RUB"));
            }
            return new XElement("Root", info).ToString();
        }

        public void Dispose()
        {
            _listener.Close();
            _wss?.Stop();
        }
    }
}
