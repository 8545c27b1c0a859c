/*
 * Drives the cashier-side loyalty flows of the plug-in end to end against the in-memory front and
 * the fake server held by the shared PluginFixture. The flows are attaching a guest by QR or card
 * code, card swipes, paying with points, accrual on close, refunds, the Z-report backup,
 * dual-bonus payments and an expired QR at payment. Each test acts through _f.Front (PressButton,
 * AddPayment, CloseOrder, Refund and so on), then checks the order's external data, the guest's
 * balance on the fake server and the messages the front showed. Messages are read only from a mark
 * taken on Front.Shown just before the step, so output from earlier steps or tests cannot satisfy
 * an assertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using LormeDor.Front.Branorex.Extra;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace LormeDor.Front.Branorex.Tests
{
    /// <summary>
    /// Being in the xUnit collection named plugin means one PluginFixture is shared with every
    /// class in that collection and their tests never run in parallel. That matters because the
    /// orders, the guests, the shown-message list and static caches such as RefundedOrders are all
    /// shared.
    /// </summary>
    [Collection("plugin")]
    public class CashierTests
    {
        private readonly PluginFixture _f;

        public CashierTests(PluginFixture fixture) => _f = fixture;

        /// <summary>
        /// Parses the JSON card record the plug-in stores on the order under its external-data key;
        /// where no record is stored the value is null and JsonConvert throws, so use it only where
        /// a card is expected.
        /// </summary>
        private CardInfo Card(IOrder order) => JsonConvert.DeserializeObject<CardInfo>(_f.Front.TryGetOrderExternalDataByKey(order, "BRANOREX"));

        [Fact]
        public void J2_QrAttachesBranorexGuestAndVisaScanIsStored()
        {
            var order = _f.Attach("100100100", "1");

            // Single fails unless the attach put exactly one customer on the order, and that
            // client must carry the plug-in's marker phone entry.
            var client = _f.Front.GetClientById(order.CustomerIds.Single());
            Assert.Contains(client.Phones, p => p.Value == "BRANOREX");
            Assert.Equal(1001, Card(order).Account);
            Assert.Equal("Анна Смирнова", Card(order).Holder);

            // A scripted card number entered through the button is stored as a visa code in the
            // card record, while the number itself must never reach the log file.
            Assert.True(_f.Front.PressButton("BRANOREX", order.Id, new ScriptedViewManager("4276123412341234")));
            Assert.Equal(7, Card(order).VizaCode);
            Assert.DoesNotContain("4276123412341234", File.ReadAllText(_f.Front.LogPath));

            // A client added by hand with AddClientToOrder, not through a scan, gets no card
            // record, so the same button press still returns true but leaves the external data
            // null.
            var manual = _f.NewOrder("1");
            _f.Front.AddClientToOrder(manual, client, null);
            Assert.True(_f.Front.PressButton("BRANOREX", manual.Id, new ScriptedViewManager("4276123412341234")));
            Assert.Null(_f.Front.TryGetOrderExternalDataByKey(manual, "BRANOREX"));
        }

        [Fact]
        public void J2_ExpiredQrAndLockedCardAttachNothing()
        {
            var mark = _f.Front.Shown.Count;
            // The fake server refuses this code as an expired QR and the next one as a locked
            // card; in both cases no customer and no card record may be attached, only the message
            // shown.
            var expired = _f.Attach("100100199", "1");
            Assert.Empty(expired.CustomerIds);
            Assert.Contains("Обновите QR-код гостя в приложении", _f.ShownSince(mark));

            mark = _f.Front.Shown.Count;
            var locked = _f.Attach("300300300", "1");
            Assert.Empty(locked.CustomerIds);
            Assert.Null(_f.Front.TryGetOrderExternalDataByKey(locked, "BRANOREX"));
            Assert.Contains("Карта 300300300 заблокирована", _f.ShownSince(mark));
        }

        [Fact]
        public void J3_BankCardBinRules()
        {
            var order = _f.NewOrder("1");
            // After each swipe below, the order must still hold exactly one discount, whether the
            // BIN matches, maps to an inactive discount or is missing from the config.
            _f.Front.AddDiscount(_f.Front.GetDiscountTypeById(Guid.Parse(PluginFixture.BankDiscountId)), order, null);
            // The scripted input has the track-2 shape ';' card number '=' expiry '?'.
            Assert.True(_f.Front.PressButton("BRANOREX", order.Id, new ScriptedViewManager(";5280411234567890=2512?")));
            Assert.Single(_f.Front.GetOrderById(order.Id).Discounts);

            var mark = _f.Front.Shown.Count;
            _f.Front.PressButton("BRANOREX", order.Id, new ScriptedViewManager(";1112223334445556=2512?"));
            Assert.Contains("Скидка Неактивная скидка", _f.ShownSince(mark));
            Assert.Single(_f.Front.GetOrderById(order.Id).Discounts);

            mark = _f.Front.Shown.Count;
            _f.Front.PressButton("BRANOREX", order.Id, new ScriptedViewManager(";4111111111111111=2512?"));
            Assert.Contains("Не удалось найти бин банковской карты в конфиге.", _f.ShownSince(mark));
            Assert.Single(_f.Front.GetOrderById(order.Id).Discounts);
        }

        [Fact]
        public void J4_J5_PayWithPointsThenRefundReturnsThem()
        {
            // Guest gives the server-side account, so its Balance shows every write-off, accrual
            // and reversal made by the plug-in.
            var guest = _f.Guest(1001);
            var before = guest.Balance;
            var order = _f.Attach("100100100", "1", "4");
            var vm = new ScriptedViewManager();

            // The points payment is prefilled with the most the guest may spend: the excluded set
            // is left out of the 2400 total, leaving 1500, and the 50 % bonus limit gives 750.
            var points = _f.Front.AddPayment(order.Id, "101 Gourmet", null, vm);
            Assert.Equal(750m, points.Sum); // 1500 without the excluded set, bonus limit 50 %
            _f.Front.AddPayment(order.Id, "Наличные", null, vm);
            var mark = _f.Front.Shown.Count;
            Assert.True(_f.Front.CloseOrder(order.Id, vm));
            Assert.Equal(before - 750 + 120, guest.Balance); // accrual 5 % of 2400
            Assert.Contains("Списано баллов: 750", _f.ShownSince(mark));

            // Refund must undo both the 750 write-off and the 120 accrual and record the order in
            // RefundedOrders; a second refund of the same order must leave the balance unchanged.
            Assert.True(_f.Front.Refund(order.Id, vm));
            Assert.Equal(before, guest.Balance);
            Assert.Contains(order.Id, BRANOREXPaymentProcessor.RefundedOrders);
            _f.Front.Refund(order.Id, vm);
            Assert.Equal(before, guest.Balance);
        }

        [Fact]
        public void J4_PaymentRefusals()
        {
            var mark = _f.Front.Shown.Count;
            var zero = _f.Attach("200200200", "1");
            Assert.Null(_f.Front.AddPayment(zero.Id, "101 Gourmet", null, new ScriptedViewManager()));
            Assert.Contains("Баланс в системе лояльности '0', оплата заказа невозможна.", _f.ShownSince(mark));

            var paid = _f.Attach("100100100", "1");
            var vm = new ScriptedViewManager();
            // With a cash payment already on the order, adding points is refused through a popup
            // on the view manager rather than through Shown, and the order keeps its single
            // payment.
            _f.Front.AddPayment(paid.Id, "Наличные", null, vm);
            Assert.Null(_f.Front.AddPayment(paid.Id, "101 Gourmet", null, vm));
            Assert.Contains("Добавление типа оплаты BRANOREX невозможно", Assert.Single(vm.Popups));
            Assert.Single(_f.Front.GetOrderById(paid.Id).Payments);

            // An order holding only the excluded set gets a points payment of 0, which can be
            // added, but closing with it is refused.
            var onlySet = _f.Attach("100100100", "4");
            Assert.Equal(0m, _f.Front.AddPayment(onlySet.Id, "101 Gourmet", null, vm).Sum);
            _f.Front.AddPayment(onlySet.Id, "Наличные", null, vm);
            mark = _f.Front.Shown.Count;
            Assert.False(_f.Front.CloseOrder(onlySet.Id, vm));
            Assert.Contains("Сумма оплаты бонусам BRANOREX должна быть больше 0", _f.ShownSince(mark));
        }

        [Fact]
        public void AvailableBonuses_BonusLimitOutsideRangeIsWarnedAndIgnored()
        {
            var order = _f.Attach("400400400", "1", "4");
            var mark = _f.Front.Shown.Count;
            // The bonus limit of 0 on this account is out of range, so it is warned about and
            // ignored, and the whole balance, rounded to a whole number away from zero, becomes
            // the payment sum.
            var balance = Math.Round(_f.Guest(1004).Balance, MidpointRounding.AwayFromZero); // about 400, sent as kopecks
            Assert.Equal(balance, _f.Front.AddPayment(order.Id, "101 Gourmet", null, new ScriptedViewManager()).Sum);
            Assert.Contains("Некорректное значение бонусного лимита: 0.", _f.ShownSince(mark));
        }

        [Fact]
        public void J6_AccrualOnceOnChequeAndTakenBackOnRefundCheque()
        {
            var guest = _f.Guest(1004);
            var before = guest.Balance;
            var order = _f.Attach("400400401", "2");
            var vm = new ScriptedViewManager();
            _f.Front.AddPayment(order.Id, "Наличные", null, vm);
            Assert.True(_f.Front.CloseOrder(order.Id, vm));
            Assert.Equal(before + 21, guest.Balance); // 3 % of 700
            // Closing records the sent transaction under the order id, and the later refund cheque
            // works from that record.
            Assert.NotNull(BranorexHelper.GetSendedTransactionFromOrder(order.Id));

            _f.Front.CloseOrder(_f.NewOrder().Id, vm); // another cheque between, so the refund is not taken for a repeat
            Assert.True(_f.Front.Refund(order.Id, vm));
            Assert.Equal(before, guest.Balance);
            // After a second cheque in between, refunding the same order again must not take the
            // accrual back a second time.
            _f.Front.CloseOrder(_f.NewOrder().Id, vm);
            _f.Front.Refund(order.Id, vm);
            Assert.Equal(before, guest.Balance);

            // The order built from product 7 closes without any accrual and without a recorded
            // transaction.
            var prepay = _f.Attach("400400401", "7");
            _f.Front.AddPayment(prepay.Id, "Наличные", null, vm);
            Assert.True(_f.Front.CloseOrder(prepay.Id, vm));
            Assert.Equal(before, guest.Balance);
            Assert.Null(BranorexHelper.GetSendedTransactionFromOrder(prepay.Id));
        }

        [Fact]
        public void J7_ZReportBacksUpSentTransactionsAndClearsCache()
        {
            var order = _f.Attach("400400401", "3");
            var vm = new ScriptedViewManager();
            _f.Front.AddPayment(order.Id, "Наличные", null, vm);
            Assert.True(_f.Front.CloseOrder(order.Id, vm));
            // The session is read before the Z-report because its id names the backup file,
            // BackupsTransactions\<session id>.json under the data storage directory.
            var session = _f.Front.TryGetCafeSessionByCashRegister(null);

            Assert.True(_f.Front.ZReport(vm));

            var backup = File.ReadAllText(_f.Front.GetDataStorageDirectoryPath() + $@"\BackupsTransactions\{session.Id}.json");
            Assert.Contains(order.Id.ToString(), backup);
            // The Z-report empties the static cache of sent transactions once their backup is
            // written.
            Assert.Empty(BranorexHelper.SendedTransactionsResults.KeyValuePair);
        }

        [Fact]
        public void J8_DualBonusAddsInternalAndExternalPaymentsThatGoTogether()
        {
            var guest = _f.Guest(1005);
            var before = guest.Balance;
            // UseDualBonus lives on the config singleton shared by every test, so the finally
            // block turns it off again even when an assertion fails.
            ConfigFile.Instance.UseDualBonus = true;
            try
            {
                var order = _f.Attach("500500500", "1");
                // With dual bonus on, the scripted 400 on the payment screen is split into an
                // internal and an external payment of 200 each.
                Assert.True(_f.Front.GoToPaymentScreen(order.Id, new ScriptedViewManager(true, 400m)));
                var payments = _f.Front.GetOrderById(order.Id).Payments;
                Assert.Equal(200m, payments.Single(p => p.Type.Id == PluginFixture.InternalPaymentId).Sum);
                Assert.Equal(200m, payments.Single(p => p.Type.Id == PluginFixture.ExternalPaymentId).Sum);

                var vm = new ScriptedViewManager();
                // Deleting either payment of the pair removes both, as the empty Payments list
                // afterwards shows.
                Assert.True(_f.Front.DeletePayment(order.Id, payments.First(), vm));
                Assert.Empty(_f.Front.GetOrderById(order.Id).Payments);

                _f.Front.GoToPaymentScreen(order.Id, new ScriptedViewManager(true, 300m));
                _f.Front.AddPayment(order.Id, "Наличные", null, vm);
                Assert.True(_f.Front.CloseOrder(order.Id, vm));
                Assert.Equal(before - 300 + 75, guest.Balance); // one transaction for both, accrual 5 % of 1500
            }
            finally
            {
                ConfigFile.Instance.UseDualBonus = false;
            }
        }

        [Fact]
        public void J9_ExpiredQrAtPaymentCancelsTheBill()
        {
            var order = _f.Attach("100100103", "2");
            var vm = new ScriptedViewManager();
            _f.Front.AddPayment(order.Id, "101 Gourmet", null, vm);
            _f.Front.AddPayment(order.Id, "Наличные", null, vm);
            // The bill is printed before the QR expires on the fake server, so the order is in
            // Bill status when closing fails.
            _f.Front.PrintBill(order.Id);
            _f.Server.Expire("100100103");

            var mark = _f.Front.Shown.Count;
            Assert.False(_f.Front.CloseOrder(order.Id, vm));
            Assert.Contains("Скорее всего QR истек", _f.ShownSince(mark));

            // Leaving the payment screen cancels the bill asynchronously; the loop polls up to 50
            // times at 100 ms, about 5 s, for the status to leave Bill before New is asserted.
            _f.Front.LeavePaymentScreen(order.Id, vm);
            for (var i = 0; i < 50 && _f.Front.GetOrderById(order.Id).Status == OrderStatus.Bill; i++)
                Thread.Sleep(100);
            Assert.Equal(OrderStatus.New, _f.Front.GetOrderById(order.Id).Status);
        }

        [Fact]
        public void PayOrReturn_RetriesUsedOrderGuidAndTranslatesRefusals()
        {
            var guest = _f.Guest(1004);
            var before = guest.Balance;
            var order = _f.Attach("400400401", "3");
            var card = BranorexHelper.GetCardInfoFromOrder(order);
            // The fake server answers the next request as if the order GUID had been used already;
            // the call must still succeed, and the balance shows the guest is credited only once,
            // 9 being 3 % of 300.
            _f.Server.DuplicateNextOrder();
            var result = BranorexWebClient.Instance.PayOrReturn(order, 0, card, false, "test").Result;
            Assert.Equal(0, result.TransactionsEx.Result);
            Assert.Equal(before + 9, guest.Balance); // once, 3 % of 300

            // Writing discountsConfig.json and reloading the discounts makes this GUID a discount
            // the plug-in knows, so adding it and then writing off 10 points must be refused as a
            // forbidden combination.
            File.WriteAllText($@"{_f.Front.GetConfigsDirectoryPath()}\discountsConfig.json", "{\"11.0\": \"7a9c1c2e-2b7d-4f0e-8c11-000000000011\"}");
            IikoDiscountProvider.FillAndInitializeDiscounts();
            _f.Front.AddDiscount(_f.Front.GetDiscountTypeById(Guid.Parse("7a9c1c2e-2b7d-4f0e-8c11-000000000011")), order, null);
            // Result wraps a failed task in AggregateException, so GetBaseException is needed to
            // reach the plug-in's own message.
            var combo = Assert.ThrowsAny<Exception>(() => BranorexWebClient.Instance.PayOrReturn(_f.Front.GetOrderById(order.Id), 10, card, false, "test").Result);
            Assert.Contains("Нельзя комбинировать списание бонусов и скидку BRANOREX", combo.GetBaseException().Message);

            _f.Server.Expire("400400401");
            // Once the QR has expired, the call with true must fail, asking the cashier to remove
            // the guest from the order.
            var cancel = Assert.ThrowsAny<Exception>(() => BranorexWebClient.Instance.PayOrReturn(order, 0, card, true, "test").Result);
            Assert.Equal("Удалите гостя из заказа.", cancel.GetBaseException().Message);
        }
    }
}
