/*
 * Starts and stops the BRANOREX plug-in inside the host. On construction it reads the excluded
 * product categories, fills the discounts and checks the config file. It then creates the payment
 * processor and registers with the host the payment system, an order-screen button and two
 * payment-screen handlers. Next it starts the waiter web API and the RPC and websocket objects.
 * Every registration goes into one CompositeDisposable, so Dispose undoes them together. The
 * static properties hold state that other code reads and sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.NotificationLogic;
using LormeDor.Front.Branorex.WaiterApi;
using Microsoft.Owin.Hosting;
using Resto.Front.Api;

namespace LormeDor.Front.Branorex
{
    /// <summary>
    /// Плагин BRANOREX (платежная система "101 Gourmet"), его создает iikoFront.
    /// </summary>
    public sealed class BranorexPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable subscriptions;

        public static Guid OrderIdBRANOREX { get; set; }

        public static bool? IsRefund { get; set; }

        public static string SlipText { get; set; }

        public static List<string> ExcludedProductCategories { get; private set; }

        internal static BRANOREXPaymentProcessor PaymentProcessor { get; private set; }

        public BranorexPlugin()
        {
            PluginContext.Log.Info("Запуск плагина BRANOREX...");

            // The setting is split on ',' or ';' with empty pieces dropped, then trimmed and
            // lower-cased: "Bar; Kitchen,,Desserts " gives "bar", "kitchen", "desserts". A null
            // setting gives an empty list.
            ExcludedProductCategories = (Settings.Default.ExcludedProductCategories ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().ToLower())
                .ToList();

            IikoDiscountProvider.FillAndInitializeDiscounts();

            // An invalid config is only logged, and start-up goes on with the same config object.
            if (!ConfigFile.Instance.IsValid(out string message))
            {
                PluginLogger.LogMessError(message);
            }

            PaymentProcessor = new BRANOREXPaymentProcessor();

            // Disposing this composite disposes the processor and undoes each registration,
            // including the button and both notification subscriptions.
            subscriptions = new CompositeDisposable
            {
                PaymentProcessor,
                PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor),
                PluginContext.Operations.AddButtonToOrderEditScreen(BranorexHelper.Branorex,
                    x => BranorexHelper.ProcessCardSlidedInput(x.vm, x.order, x.os, false)),
                PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>
                {
                    // UseDualBonus is read each time the payment screen opens, so a changed config
                    // takes effect without a restart.
                    if (ConfigFile.Instance.UseDualBonus)
                    {
                        BranorexPaymentHandler.ProcessWrpPointsPayment(x);
                    }
                }),
                PluginContext.Notifications.NavigatingFromPaymentScreen.Subscribe(BranorexHelper.CancelPreChequeStatus)
            };

            try
            {
                // The waiter API listens on every host name at the configured port, and the
                // returned handle is added so that Dispose stops the server.
                subscriptions.Add(WebApp.Start<IikoWaiterApi>($"http://+:{Settings.Default.IikoWaiterWebServerPort}/"));
            }
            catch
            {
                // If the web server fails to start, everything registered so far is undone before
                // the exception is rethrown. Otherwise the host would keep a payment system and
                // handlers from a plug-in that never finished starting.
                subscriptions.Dispose();
                throw;
            }

            // The object is created and dropped at once, so only its constructor's effects matter.
            new RpcMethods();
            WebSocketClient.GetInstance();

            PluginContext.Log.Info("Плагин BRANOREX запущен.");
        }

        public void Dispose()
        {
            subscriptions?.Dispose();
            // The web client is not in the composite, so it is released here separately.
            BranorexWebClient.DisposeClient();
        }
    }
}
