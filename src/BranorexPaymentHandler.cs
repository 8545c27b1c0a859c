/*
 * Runs a bonus-points write-off for a Resto Front order against a remote loyalty service and
 * records the result as order payment items. ProcessWrpPointsPayment applies its checks in a fixed
 * order: stop if the order is already covered, require a card number, skip if a plugin payment
 * already exists, fetch card info, ask the cashier to confirm, cap and request the amount, then
 * send the transaction and add payments. The static web client is assigned at the start of each
 * run, and the private helpers that call the service rely on that assignment. Payment items of the
 * two configured payment type ids (internal and external) mark this plugin's payments;
 * DeleteBranorexPayment removes them on most abort paths.
 */
using System;
using System.Linq;
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace LormeDor.Front.Branorex
{
    public static class BranorexPaymentHandler
    {
        /// <summary>
        /// Assigned from BranorexWebClient.Instance in ProcessWrpPointsPayment; FetchCardInfo and
        /// ProcessPayment read it, so they must only run after that assignment.
        /// </summary>
        private static BranorexWebClient _webClient;

        public static void ProcessWrpPointsPayment((IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            var (order, pointOfSale, os, vm, context) = tuple;
            _webClient = BranorexWebClient.Instance;

            // Compares the total of existing payment sums with ResultSum, so payments of 1000
            // against a ResultSum of 1000 return without touching the order.
            if (order.Payments.Sum(i => i.Sum) >= order.ResultSum)
            {
                PluginContext.Log.Info($"Order {order.Number}[{order.Id}] already fully paid. Skipping BRANOREX payment.");
                return;
            }

            PluginContext.Log.Info($"Starting payment flow for order #{order.Number} ({order.Id}).");

            string cardNumber = BranorexHelper.GetCardNumberFromOrder(order);
            if (string.IsNullOrWhiteSpace(cardNumber))
            {
                PluginContext.Log.Warn("No card number found. Aborting.");
                // Aborting here also clears any leftover plugin payments from the order.
                DeleteBranorexPayment(order, os);
                return;
            }

            // Guards against adding the write-off twice when the flow is triggered again for the
            // same order.
            if (HasExistingBranorexPayment(order))
            {
                PluginContext.Log.Info($"Payment already added. Skipping. Order {order.Number}[{order.Id}]");
                return;
            }

            var cardInfoResponse = FetchCardInfo(cardNumber);
            // A failed card lookup returns without deleting payments, unlike the other abort
            // paths.
            if (cardInfoResponse == null) return;

            if (!ConfirmWriteOff(vm)) { DeleteBranorexPayment(order, os); return; }

            if (Settings.Default.UseBonusLimit)
            {
                PluginContext.Operations.AddNotificationMessage(
                    $"Бонусный лимит {cardInfoResponse.Data.BonusLimit}% для данного гостя.", "BranorexPlugin");
                PluginContext.Log.Warn($"Бонусный лимит {cardInfoResponse.Data.BonusLimit}% для данного гостя.");
            }

            // The integer cast truncates: ResultSum 1234.50 with BonusLimit 10 gives 123.45,
            // capped at 123; without the limit the cap is ResultSum with its fraction dropped.
            int maxWriteOffSum = Settings.Default.UseBonusLimit ? (int)(order.ResultSum * cardInfoResponse.Data.BonusLimit / 100) : (int)order.ResultSum;

            decimal sum = RequestWriteOffAmount(vm, cardInfoResponse.Data.Summa, maxWriteOffSum);

            if (sum <= 0)
            {
                DeleteBranorexPayment(order, os);
                PluginContext.Log.Info("Write-off amount is zero or invalid. Aborting.");
                return;
            }

            // ProcessPayment reads card info from the order itself rather than from
            // cardInfoResponse, which only feeds the cap and balance above.
            ProcessPayment(order, os, sum, cardInfoResponse);
        }

        public static bool HasExistingBranorexPayment(IOrder order)
        {
            // True if any payment uses either configured payment type id.
            return order.Payments.Any(i =>
                i.Type.Id == ConfigFile.Instance.InternalPaymentId ||
                i.Type.Id == ConfigFile.Instance.ExternalPaymentId);
        }

        public static bool DeleteBranorexPayment(IOrder order, IOperationService os)
        {
            // Returns true even when neither payment exists; false only when a lookup or deletion
            // throws, after logging and showing an error. The order is reloaded before each
            // deletion so the call works on current state, including after the first deletion
            // changed it.
            try
            {
                var internalPayment = GetPaymentItem(order, ConfigFile.Instance.InternalPaymentId);
                var externalPayment = GetPaymentItem(order, ConfigFile.Instance.ExternalPaymentId);

                if (internalPayment != null)
                {
                    order = os.GetOrderById(order.Id);
                    os.DeletePaymentItem(internalPayment, order, os.GetDefaultCredentials());
                }

                if (externalPayment != null)
                {
                    order = os.GetOrderById(order.Id);
                    os.DeletePaymentItem(externalPayment, order, os.GetDefaultCredentials());
                }

                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
                PluginContext.Operations.AddErrorMessage("Не удалось удалить оплату BRANOREX", "BRANOREX");
                return false;
            }
        }

        private static ResponseResult<CardInfo> FetchCardInfo(string cardNumber)
        {
            try
            {
                // Blocks on the async call via Result; a null or unsuccessful response and any
                // exception all yield null, and only the exception message is logged.
                var response = _webClient.GetCardInfo(cardNumber).Result;
                if (response == null || !response.IsSuccess)
                {
                    PluginContext.Log.Warn("Failed to fetch card info or response invalid.");
                    return null;
                }
                return response;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Exception during GetCardInfo: " + ex.Message);
                return null;
            }
        }

        private static bool ConfirmWriteOff(IViewManager vm)
        {
            // A refusal returns false and the caller then deletes plugin payments.
            bool userAgreed = vm.ShowYesNoPopup("BRANOREX", "Гость будет проводить списание баллов?");
            if (!userAgreed)
            {
                PluginContext.Log.Info("User declined write-off.");
                return false;
            }
            return true;
        }

        private static decimal RequestWriteOffAmount(IViewManager vm, decimal available, decimal maxWriteOffSum)
        {
            // Maximum and default are both the smaller of the balance and the cap: a balance of
            // 800 with a cap of 450 pre-fills and limits input to 450.
            ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.Decimal, TabTitleNumericString = "Баллы",
                MaxDecimalValue = Math.Min(available, maxWriteOffSum), MinDecimalValue = 0,
                DefaultDecimalValue = Math.Min(available, maxWriteOffSum),
            };
            var result = vm.ShowExtendedInputDialog("BRANOREX", "Укажите количество баллов к списанию", settings) as
                Resto.Front.Api.Data.View.DecimalInputDialogResult;

            // The as-cast yields null for any other dialog result type; null and zero both return
            // 0, which makes the caller abort.
            if (result == null || result.Decimal == 0)
            {
                PluginContext.Log.Info("No valid numeric input provided.");
                return 0;
            }

            return result.Decimal;
        }

        private static void ProcessPayment(IOrder order, IOperationService os, decimal amount, ResponseResult<CardInfo> cardInfoResponse)
        {
            try
            {
                // Any exception here, including the one thrown for an invalid response, is caught,
                // logged and shown, and no payments are removed.
                CardInfo cardInfo = BranorexHelper.GetCardInfoFromOrder(order);
                if(cardInfo == null)
                {
                    PluginContext.Log.Warn("CardInfo in order is null.");
                    return;
                }

                // The service transaction is sent before payments are added, so a failure while
                // adding payments happens after the remote write-off.
                var branorexPayment = _webClient.SendBranorexPaymentTransaction(order, amount, cardInfo).Result;
                if (branorexPayment == null || branorexPayment.CardBonusInfo == null)
                {
                    throw new Exception("Invalid response from SendBranorexPaymentTransaction.");
                }

                AddBranorexPayments(order, os, branorexPayment.CardBonusInfo);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
                PluginContext.Operations.AddErrorMessage("Не удалось добавить оплату BRANOREX", "BRANOREX");
            }
        }

        private static void AddBranorexPayments(IOrder order, IOperationService os, CardBonusInfo cardEx)
        {
            decimal sum;
            // Both payment types must exist or nothing is added. Each positive bonus part from the
            // service response becomes its own payment item, so the added total follows the
            // response rather than the requested amount.
            var internalPaymentType = GetPaymentType(ConfigFile.Instance.InternalPaymentId);
            var externalPaymentType = GetPaymentType(ConfigFile.Instance.ExternalPaymentId);

            if (internalPaymentType == null || externalPaymentType == null)
            {
                PluginContext.Operations.AddErrorMessage("Типы оплат BRANOREX не найдены.", "BRANOREX");
                PluginContext.Log.Error("Payment types not found.");
                return;
            }

            if (cardEx.InternalBonus > 0)
            {
                sum = cardEx.InternalBonus;
                // The order is reloaded before each operation service call, and the new item's sum
                // is then set again through ChangePaymentItemSum with the same value for all three
                // sum arguments.
                order = os.GetOrderById(order.Id);
                var payment = os.AddPaymentItem(sum, null, internalPaymentType, order, os.GetDefaultCredentials());
                PluginContext.Log.Info($"Added internal bonus payment: {cardEx.InternalBonus}");
                order = os.GetOrderById(order.Id);
                os.ChangePaymentItemSum(sum, sum, sum, payment, order, os.GetDefaultCredentials());
            }

            if (cardEx.ExternalBonus > 0)
            {
                sum = cardEx.ExternalBonus;
                order = os.GetOrderById(order.Id);
                var payment = os.AddPaymentItem(sum, null, externalPaymentType, order, os.GetDefaultCredentials());
                PluginContext.Log.Info($"Added external bonus payment: {cardEx.ExternalBonus}");
                order = os.GetOrderById(order.Id);
                os.ChangePaymentItemSum(sum, sum, sum, payment, order, os.GetDefaultCredentials());
            }
        }

        public static IPaymentItem GetPaymentItem(IOrder order, Guid paymentTypeId)
        {
            // Reloads the order by id and returns the first payment of the given type, or null if
            // there is none.
            order = PluginContext.Operations.GetOrderById(order.Id);
            return order.Payments.FirstOrDefault(pt => pt.Type.Id == paymentTypeId);
        }

        private static IPaymentType GetPaymentType(Guid paymentTypeId)
        {
            // Returns null when no payment type has the given id.
            return PluginContext.Operations.GetPaymentTypes().FirstOrDefault(pt => pt.Id == paymentTypeId);
        }
    }
}
