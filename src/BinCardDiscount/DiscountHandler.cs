/*
 * Applies a discount to an order when a swiped bank card matches a configured card-number mask.
 * ProcessBankCardDiscount takes the discount type mapped to the first matching mask and stops if
 * that type is missing, inactive, deleted or already on the order. Otherwise it shows a notice
 * window and applies the discount on a background task, which resubmits while the order is
 * reported as in use.
 */
using LormeDor.Front.Branorex.Extra;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LormeDor.Front.Branorex.BinCardDiscount
{
    public static class DiscountHandler
    {
        public static bool IsBankCardWithDiscount(string cardNumber)
        {
            return ConfigFile.Instance.BinCardDiscountMappings.Any(m => IsNumbersMatch(cardNumber, m.Key));
        }

        public static void ProcessBankCardDiscount(string cardNumber, IOrder order)
        {
            PluginContext.Log.Info("Обработка скидки по номеру банковской карты.");

            var orderRefreshed = PluginContext.Operations.GetOrderById(order.Id);

            // Without a matching mask, FirstOrDefault yields a default pair whose Value is null,
            // and the next check treats that like an empty id.
            var discountIdStr = ConfigFile.Instance.BinCardDiscountMappings.FirstOrDefault(m => IsNumbersMatch(cardNumber, m.Key)).Value;
            if (string.IsNullOrEmpty(discountIdStr))
            {
                PluginLogger.LogMessError("В конфигурационном файле отсутствует id скидки.");
                return;
            }

            // Guid.Parse throws here if the configured id is not a GUID.
            var iikoDiscount = PluginContext.Operations.GetDiscountTypeById(Guid.Parse(discountIdStr));

            if (!iikoDiscount.IsActive || iikoDiscount.Deleted)
            {
                PluginLogger.LogMessError($"Скидка {iikoDiscount.Name} - {iikoDiscount.Id} не активна или удалена в iiko Office.");
                return;
            }

            var appliedDiscount = orderRefreshed.Discounts.FirstOrDefault(x => x.DiscountType.Id == iikoDiscount.Id);

            if (appliedDiscount != null && appliedDiscount.DiscountType.Id == iikoDiscount.Id)
            {
                PluginContext.Log.Info($"Данная скидка уже применена: {iikoDiscount.Name} - {iikoDiscount.Id}.");
                return;
            }

            ShowPopup();

            // The edit runs off the calling thread, and any exception it throws is logged by the
            // continuation.
            Task.Run(() =>
            {
                TryApplyDiscount(order, iikoDiscount);
            }).ContinueWith(t => PluginLogger.LogMessError(t.Exception, ""), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static bool IsNumbersMatch(string cardNumber, string cardBin)
        {
            // For bin 4276 the pattern is [;ж](4276\d+)=\d+[\?,]? and may match anywhere in the
            // input. So ';427612345678=2512?' matches, but text with no '=' after the digits does
            // not. The mask is inserted as raw regex text.
            var regex = @"[;ж](" + cardBin + "\\d+)=\\d+[\\?,]?";
            return Regex.IsMatch(cardNumber, regex);
        }

        private static void TryApplyDiscount(IOrder order, IDiscountType iikoDiscount)
        {
            PluginContext.Log.Info("Попытка применить скидку по номеру банковской карты.");

            // Each pass rereads the order and opens a new session, so a retry edits the latest
            // version. The loop repeats until the submission succeeds or fails with some other
            // exception type.
            while (true)
            {
                var orderRefreshed = PluginContext.Operations.GetOrderById(order.Id);

                var session = PluginContext.Operations.CreateEditSession();
                session.AddDiscount(iikoDiscount, orderRefreshed as IOrderStub);

                var credentials = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");

                try
                {
                    PluginContext.Operations.SubmitChanges(session, credentials);
                }
                catch (Exception ex)
                {
                    if (ex is EntityAlreadyInUseException)
                    {
                        //Попробуем подождать и повторить попытку еще раз
                        Task.Delay(2000).Wait();
                        continue;
                    }
                    PluginLogger.LogMessError(ex, "");
                    // Any other failure ends the attempt without writing the success log below.
                    return;
                }
                break;
            }

            PluginContext.Log.Info($"По банковской карте применена скидка: {iikoDiscount.Name} - {iikoDiscount.Id}");
        }

        private static void ShowPopup()
        {
            // A WPF window needs an STA thread with its own dispatcher. Dispatcher.Run pumps
            // messages until the Closed handler shuts the dispatcher down, which ends the thread.
            // As a background thread, it does not keep the process alive.
            Thread thread = new Thread(() =>
            {
                Popup popup = new Popup();
                popup.Closed += (sender, e) => popup.Dispatcher.InvokeShutdown();
                popup.Show();
                System.Windows.Threading.Dispatcher.Run();
            })
            { Name = "Popup thread" };

            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
