/*
 * Builds the one plug-in instance that every "plugin" collection test shares. It starts the local
 * Server on free ports, then an InMemoryFront with its catalog and a fresh temp directory, fills
 * Settings, and only then constructs BranorexPlugin. Tests run one at a time, so they can take
 * turns changing the shared catalog, config files and shown messages. ScriptedViewManager answers
 * the plug-in's dialogs from a queue, so a button press can run without a cashier.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BranorexServer;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Front.Branorex.Tests
{
    /// <summary>One plug-in for the whole run (its statics read Settings once), in InMemoryFront, against the BRANOREX stand-in.</summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// The payment ids and BankDiscountId are public so that tests can assert against the same
        /// values the settings hold.
        /// </summary>
        public static readonly Guid InternalPaymentId = Guid.Parse("a2f1c7d0-5b1e-4c21-9a3e-101000000002");
        public static readonly Guid ExternalPaymentId = Guid.Parse("a2f1c7d0-5b1e-4c21-9a3e-101000000003");
        public const string BankDiscountId = "5d183564-f919-4fb7-9149-2a44b18deca0";

        public PluginFixture()
        {
            var here = AppDomain.CurrentDomain.BaseDirectory;
            var root = here;
            // Walks up from the output directory until it finds the solution file, so the
            // certificate path under stubs/ resolves wherever the tests are built.
            while (!File.Exists(Path.Combine(root, "LormeDor.Front.Branorex.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // A unique directory per run, so configs written by one run never reach the next.
            Dir = Path.Combine(Path.GetTempPath(), "branorex-tests-" + Guid.NewGuid().ToString("N"));

            Server = new Server(Path.Combine(here, "branorex-data.json"));
            int httpPort = FreePort(), wssPort = FreePort();
            WaiterPort = FreePort();
            // Serves HTTP and secure WebSocket on separate ports, the second with the localhost
            // certificate found above.
            Server.Start(httpPort, wssPort, Path.Combine(root, "stubs/BranorexServer/certs/localhost.pfx"), "branorex");

            Front = new InMemoryFront(Path.Combine(here, "catalog.json"), Dir);
            var settings = Settings.Default;
            settings.WfrUri = $"http://127.0.0.1:{httpPort}";
            settings.ApiKey = Server.Data.ApiKey;
            settings.OrgId = "lorme-dor";
            settings.WebSocketUrl = $"wss://localhost:{wssPort}/";
            settings.IikoWaiterWebServerPort = WaiterPort;
            settings.FixedDiscountTypeIdForNonBranorexGuest = "e8da3851-64c8-45c8-9fb4-9dd61cda1f63";
            settings.ExcludedProductCategories = "Сеты";
            // Each entry is a number and a discount type id joined by ';'; the first uses
            // BankDiscountId, which ConfigIsValid test removes from the catalog.
            settings.BinsDiscount = new StringCollection { "528041;" + BankDiscountId, "111222;7a9c1c2e-2b7d-4f0e-8c11-000000000099" };
            settings.UseBonusLimit = true;
            settings.UseDualBonus = false;
            settings.BackupTransactionsResultCl = true;
            settings.InternalPaymentId = InternalPaymentId;
            settings.ExternalPaymentId = ExternalPaymentId;

            // Created last, after every Settings value above is in place.
            Plugin = new BranorexPlugin();
        }

        public string Dir { get; }
        public Server Server { get; }
        public InMemoryFront Front { get; }
        public BranorexPlugin Plugin { get; }
        public int WaiterPort { get; }

        /// <summary>
        /// Products are added by catalog number in the given order; with no numbers the order stays
        /// empty.
        /// </summary>
        public IOrder NewOrder(params string[] productNumbers)
        {
            var order = Front.NewOrder();
            foreach (var number in productNumbers)
                Front.AddProduct(order.Id, number);
            return order;
        }

        /// <summary>A new order with the products, its guest attached by the "BRANOREX" button.</summary>
        public IOrder Attach(string qr, params string[] productNumbers)
        {
            var order = NewOrder(productNumbers);
            // The scripted manager feeds the QR to the first input dialog the button opens; the
            // assert fails if the press isn't handled.
            Assert.True(Front.PressButton("BRANOREX", order.Id, new ScriptedViewManager(qr)));
            return Front.GetOrderById(order.Id);
        }

        /// <summary>
        /// Single throws unless exactly one guest in the Server data has the account.
        /// </summary>
        public Guest Guest(int account) => Server.Data.Guests.Single(g => g.Account == account);

        /// <summary>What was shown to the cashier since the mark (a count of Front.Shown taken before).</summary>
        public string ShownSince(int mark) => string.Join("\n", Front.Shown.Skip(mark));

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped again so that the
            // Server or plug-in can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Binds the "plugin" name to one PluginFixture, which is made once and disposed after the last
    /// test class in the collection.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }

    /// <summary>The cashier's answers, in the order the dialogs ask for them: a card line, a bool or a decimal; null cancels.</summary>
    public sealed class ScriptedViewManager : IViewManager
    {
        private readonly Queue<object> _answers;

        public ScriptedViewManager(params object[] answers) => _answers = new Queue<object>(answers);

        public List<string> Popups { get; } = new List<string>();

        /// <summary>
        /// Once the queue is empty, every later dialog gets null and is treated as cancelled.
        /// </summary>
        private object Next() => _answers.Count > 0 ? _answers.Dequeue() : null;

        /// <summary>
        /// An answer of the wrong type is still used up and cancels the dialog, so the queue must
        /// follow the order in which the dialogs ask.
        /// </summary>
        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialValue = null, string hint = null, string tabTitle = null) =>
            Next() is string line ? InMemoryFront.CardInput(line) : null;

        public IInputDialogResult ShowExtendedInputDialog(string title, string text, ExtendedInputDialogSettings settings) =>
            Next() is decimal value ? new DecimalInputDialogResult { Decimal = value } : null;

        /// <summary>
        /// A missing or non-bool answer counts as "no".
        /// </summary>
        public bool ShowYesNoPopup(string title, string text) => Next() is bool answer && answer;

        /// <summary>
        /// Error popups are only recorded and don't use up an answer.
        /// </summary>
        public void ShowErrorPopup(string text) => Popups.Add(text);
    }
}
