/*
 * Checks what the plug-in sets up at start in the shared fixture: the payment system, the cheque
 * task processor, the button, the discounts config and the waiter HTTP API. It also checks how the
 * logger shows text with braces, and that config validation notices a bin discount the Front
 * doesn't know.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using LormeDor.Front.Branorex.Extra;
using Xunit;

namespace LormeDor.Front.Branorex.Tests
{
    [Collection("plugin")]
    public class StartTests
    {
        private readonly PluginFixture _f;

        public StartTests(PluginFixture fixture) => _f = fixture;

        [Fact]
        public void J1_PluginStartRegistersPaymentSystemButtonConfigAndWaiterApi()
        {
            Assert.Contains(_f.Front.PaymentSystems, p => p.PaymentSystemKey == "101 Gourmet" && p.PaymentSystemName == "101 Gourmet");
            // Creating and disposing a processor must not throw.
            new BRANOREXPaymentProcessor().Dispose();
            Assert.IsType<ChequeTaskProcessor>(Assert.Single(_f.Front.ChequeTaskProcessors));
            Assert.Contains("BRANOREX", _f.Front.Buttons);

            var configPath = $@"{_f.Front.GetConfigsDirectoryPath()}\discountsConfig.json";
            Assert.True(File.Exists(configPath));
            Assert.Equal(new[] { 11.0, 22.0 }, IikoDiscountProvider.Discounts.Keys.ToArray());
            // Start reports that no discounts config was found, yet leaves a file whose map holds
            // codes 11 and 22.
            Assert.Contains(_f.Front.Shown, m => m.Contains("Не удалось найти конфигурационный файл скидок"));
            File.WriteAllText(configPath, "{\"33.0\": \"7a9c1c2e-2b7d-4f0e-8c11-000000000011\"}");
            // Reloading replaces the whole map: after this only 33.0 is left, which is why
            // OutsideTests remaps code 11.
            IikoDiscountProvider.FillAndInitializeDiscounts();
            Assert.Equal(33.0, Assert.Single(IikoDiscountProvider.Discounts).Key);

            using (var client = new HttpClient())
            {
                var response = client.GetAsync($"http://127.0.0.1:{_f.WaiterPort}/BRANOREX/ping").Result;
                Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
                // Ping answers 204 and allows any origin.
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
        }

        [Fact]
        public void PluginLogger_ShowsMessagesWithBraces()
        {
            // Braces in the text must come through unchanged, after the level word and the plug-in
            // tag.
            PluginLogger.LogMessError("Ответ BRANOREX: {\"result\":1}");
            PluginLogger.LogMessWarn("Ответ BRANOREX: {\"result\":2}");
            Assert.Contains("Ошибка [BRANOREX Plugin] Ответ BRANOREX: {\"result\":1}", _f.Front.Shown);
            Assert.Contains("Внимание [BRANOREX Plugin] Ответ BRANOREX: {\"result\":2}", _f.Front.Shown);
        }

        [Fact]
        public void ConfigIsValid_FailsOnceABinDiscountIsUnknownToTheFront()
        {
            Assert.True(ConfigFile.Instance.IsValid(out _));
            var discount = _f.Front.Catalog.DiscountTypes.Single(d => d.Id == Guid.Parse(PluginFixture.BankDiscountId));
            // Removing the catalog entry that BankDiscountId points to makes the bin discount
            // setting refer to an unknown type.
            _f.Front.Catalog.DiscountTypes.Remove(discount);
            try
            {
                Assert.False(ConfigFile.Instance.IsValid(out var message));
                Assert.Equal($"В конфигурационном файле указан неправильный id скидки: {PluginFixture.BankDiscountId}", message);
            }
            finally
            {
                // Puts the discount back even if an assert fails, so the other tests sharing the
                // catalog still find it.
                _f.Front.Catalog.DiscountTypes.Add(discount);
            }
        }
    }
}
