/*
 * Drives the plug-in through its outside entry points: HTTP calls to the waiter port under
 * /BRANOREX/orders/{id}/..., messages pushed by the test Server over the notification channel, and
 * the web client's guest look-ups. Every test shares one PluginFixture with the other "plugin"
 * collection classes. So each test makes its own order, and the tests that need discount code 11
 * remap it first rather than rely on the config that another test left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.Extra;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Xunit;

namespace LormeDor.Front.Branorex.Tests
{
    /// <summary>Jobs that reach the plug-in from outside iikoFront's screens: iikoWaiter, notifications, guest look-up.</summary>
    [Collection("plugin")]
    public class OutsideTests
    {
        /// <summary>
        /// One client serves every call; the fixture stays up for the whole run, and the waiter
        /// port is fixed for that time.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly PluginFixture _f;

        public OutsideTests(PluginFixture fixture) => _f = fixture;

        /// <summary>
        /// The body is optional: GET and DELETE calls leave Content null, and POST bodies are sent
        /// as UTF-8 JSON; the call blocks until the response arrives.
        /// </summary>
        private HttpResponseMessage Call(HttpMethod method, Guid orderId, string name, string body = null) =>
            Http.SendAsync(new HttpRequestMessage(method, $"http://127.0.0.1:{_f.WaiterPort}/BRANOREX/orders/{orderId}/{name}")
            {
                Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json")
            }).Result;

        /// <summary>
        /// Checks for 200 before parsing, so a refused call fails on its status code rather than as
        /// a JSON parse error.
        /// </summary>
        private JObject Json(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Rewrites the discounts config so that only code 11.0 is mapped, then reloads the
        /// provider; StartTests replaces this file with a 33.0-only map, so the mapping has to be
        /// restored here.
        /// </summary>
        private void MapDiscountCode11()
        {
            System.IO.File.WriteAllText($@"{_f.Front.GetConfigsDirectoryPath()}\discountsConfig.json", "{\"11.0\": \"7a9c1c2e-2b7d-4f0e-8c11-000000000011\"}");
            IikoDiscountProvider.FillAndInitializeDiscounts();
        }

        [Fact]
        public void J10_WaiterCheckinLoyaltyLimitsAndCheckout()
        {
            MapDiscountCode11();
            var order = _f.NewOrder("1");

            // The QR value goes in as {"Value": ...}; the reply names the attached client, and the
            // order is then re-read to see what the check-in changed.
            var checkin = Json(Call(HttpMethod.Post, order.Id, "checkin", "{\"Value\":\"400400402\"}"));
            order = _f.Front.GetOrderById(order.Id);
            Assert.Equal(order.CustomerIds.Single(), (Guid)checkin["Client"]["Id"]);
            Assert.Equal("Глеб Нулев", (string)checkin["Client"]["Name"]);
            // Code 11 was mapped just above, so check-in is expected to add exactly one discount,
            // of that mapped type.
            Assert.Equal("Скидка BRANOREX 11%", order.Discounts.Single().DiscountType.Name);

            var wallet = Json(Call(HttpMethod.Get, order.Id, "loyalty"))["UserWallets"].Single();
            Assert.Equal("Глеб Нулев", (string)wallet["Name"]);
            Assert.True((decimal)wallet["Balance"] > 0);

            var limits = Json(Call(HttpMethod.Get, order.Id, "paymentLimits"));
            // Bonus payment is capped by both the order total and the guest's balance, rounded to
            // whole units away from zero; for example, a total of 1335.5 against a balance of 2000
            // gives 1336.
            Assert.Equal(Math.Round(Math.Min(order.ResultSum, _f.Guest(1004).Balance), MidpointRounding.AwayFromZero), (decimal)limits["BonusSum"]);

            // Undoing the check-in answers 204 with no body, and must clear both the customer and
            // the order's external data stored under "BRANOREX".
            Assert.Equal(HttpStatusCode.NoContent, Call(HttpMethod.Delete, order.Id, "checkin").StatusCode);
            order = _f.Front.GetOrderById(order.Id);
            Assert.Empty(order.CustomerIds);
            Assert.Null(_f.Front.TryGetOrderExternalDataByKey(order, "BRANOREX"));

            // A name the waiter API doesn't know gives 404, not an error body.
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Get, order.Id, "unknown").StatusCode);
        }

        [Fact]
        public void J10_CheckinRefusalsAndUnmappedDiscount()
        {
            MapDiscountCode11();
            var order = _f.NewOrder("1");
            // For this QR the plug-in answers with a waiter message asking for a fresh QR code and
            // attaches nobody.
            Assert.Contains("Обновите QR-код", (string)Json(Call(HttpMethod.Post, order.Id, "checkin", "{\"Value\":\"100100199\"}"))["WaiterMessage"]);
            Assert.Empty(_f.Front.GetOrderById(order.Id).CustomerIds);

            // Taking the count of shown messages here lets the check below see only what this
            // check-in showed, not messages left by earlier tests.
            var mark = _f.Front.Shown.Count;
            Json(Call(HttpMethod.Post, order.Id, "checkin", "{\"Value\":\"200200201\"}"));
            Assert.Single(_f.Front.GetOrderById(order.Id).CustomerIds);
            Assert.Empty(_f.Front.GetOrderById(order.Id).Discounts);
            // Only code 11 is mapped, so this guest's code 22 has no discount type: the guest is
            // still attached, but no discount is added and the cashier is told so.
            Assert.Contains("Не удается найти скидку в iiko по коду скидки branorex22", _f.ShownSince(mark));
        }

        [Fact]
        public void J10_LoyaltyReplacesNonBranorexGuestByFixedDiscount()
        {
            var order = _f.NewOrder("1");
            var guest = _f.Front.CreateClient(Guid.NewGuid(), "Обычный гость", new List<PhoneDto> { new PhoneDto { PhoneValue = "79990001122", IsMain = true } }, "777", DateTime.Now, null);
            _f.Front.AddClientToOrder(order, guest, null);
            // Makes an order that has an outside guest and a manual discount, which the loyalty
            // call should replace.
            _f.Front.AddDiscount(_f.Front.GetDiscountTypeById(Guid.Parse("7a9c1c2e-2b7d-4f0e-8c11-000000000005")), order, null);

            // For a guest the plug-in doesn't know, loyalty answers with an empty wallet list and,
            // as a side effect, rewrites the order.
            Assert.Empty(Json(Call(HttpMethod.Get, order.Id, "loyalty"))["UserWallets"]);

            order = _f.Front.GetOrderById(order.Id);
            Assert.Empty(order.CustomerIds);
            var applied = order.AppliedDiscounts.Single();
            // The guest is removed, and the only applied discount becomes the fixed type set as
            // FixedDiscountTypeIdForNonBranorexGuest in the fixture.
            Assert.Equal(Guid.Parse("e8da3851-64c8-45c8-9fb4-9dd61cda1f63"), applied.Discount.DiscountType.Id);
            Assert.Equal(75m, applied.DiscountSum); // 5 % of 1500
        }

        [Fact]
        public void J11_NotificationClientAuthenticatesAndAnswersSendMessage()
        {
            // The notification client authenticates while the plug-in starts, so the first message
            // recorded by the Server already carries this terminal's group id and name.
            var authentication = _f.Server.Authentications.First();
            Assert.Equal(_f.Front.Catalog.TerminalsGroup.Id, (Guid)authentication["terminalGroupId"]);
            Assert.Equal(_f.Front.Catalog.Terminal.Name, (string)authentication["terminal"]["Name"]);

            var replies = _f.Server.Replies.Count;
            _f.Server.Send("Гость за столом 5 ждет счет");
            // Polls up to 50 times at 100 ms, about 5 seconds in all, and stops as soon as the
            // plug-in's reply arrives; if none comes, the asserts below fail.
            for (var i = 0; i < 50 && _f.Server.Replies.Count == replies; i++)
                Thread.Sleep(100);

            Assert.Contains("[BRANOREX message] Гость за столом 5 ждет счет", _f.Front.Shown);
            Assert.Equal("OK", (string)JObject.Parse(_f.Server.Replies.Last())["result"]);
        }

        [Fact]
        public void J12_GuestLookUpByPhoneAndUserId()
        {
            var byPhone = BranorexWebClient.Instance.GetTelephoneInfo("+7 916 123 45 67").Result;
            Assert.Equal("Анна", byPhone.Name);
            Assert.Equal(new[] { "Постоянный гость", "Любит острое" }, byPhone.TagsDescriptions);
            Assert.Equal(new[] { "Стейк рибай", "Паста карбонара" }, byPhone.FavouriteDishes);
            Assert.Equal(new[] { "Лимонад" }, byPhone.FavouriteBeverages);

            // Going through .Result wraps the failure in an AggregateException, so
            // GetBaseException reaches the message the client raised for an unknown number.
            var unknown = Assert.ThrowsAny<Exception>(() => BranorexWebClient.Instance.GetTelephoneInfo("+7 000 000 00 00").Result);
            Assert.Equal("Информация по номеру +7 000 000 00 00 не найдена", unknown.GetBaseException().Message);

            // Looking up id 501 must give the same guest as the phone look-up, which is compared
            // by phone and tags.
            var byId = BranorexWebClient.Instance.GetIdInfo("501").Result;
            Assert.Equal(byPhone.Phone, byId.Phone);
            Assert.Equal(byPhone.TagsDescriptions, byId.TagsDescriptions);
        }
    }
}
