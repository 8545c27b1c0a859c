/*
 * Holds the BRANOREX state for an order and handles card input at the POS. Card data is stored as
 * JSON in the order's external data under the BRANOREX key, and later steps read it back from
 * there. Sent-transaction results are kept in two stores, an in-memory dictionary and a JSON file
 * cache. Card input starts in ProcessCardSlidedInput: an all-digit Track2 goes to
 * ProcessQrCodeInput, which links a guest and card to the order, and any other input is checked as
 * a bank card against the configured BINs. AvailableBonusesToWriteOff computes how many points may
 * pay for an order, and CancelPreChequeStatus with TryCancelBill cancels a pre-cheque in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using LormeDor.Front.Branorex.BinCardDiscount;

using Get.Common.Cache;

using Newtonsoft.Json;

using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;

namespace LormeDor.Front.Branorex.Extra
{
    static class BranorexHelper
    {
        /// <summary>
        /// Shared web client, taken from BranorexWebClient.Instance in the static constructor and
        /// used for every card lookup here.
        /// </summary>
        private static readonly BranorexWebClient _webClient;

        /// <summary>
        /// File-backed store of sent-transaction results keyed by order id, saved as
        /// sendedTransactionsResult.json in the plugin's data storage directory.
        /// </summary>
        public static readonly SerializableCache<Guid, TransactionsResultCl> SendedTransactionsResults = new SerializableCache<Guid, TransactionsResultCl>(Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(),
            "sendedTransactionsResult.json"));

        /// <summary>
        /// In-memory copy of the same results. It is written together with the file cache and read
        /// only when the file cache has no entry.
        /// </summary>
        public static Dictionary<Guid, TransactionsResultCl> SendedTransactionsResultsInMemory = new Dictionary<Guid, TransactionsResultCl>();

        /// <summary>
        /// Key under which the serialized CardInfo is stored in an order's external data.
        /// </summary>
        public const string Branorex = "BRANOREX";

        private const string _sendedTransaction = "BRANOREX_Sended";

        #region Properties

        static BranorexHelper()
        {
            _webClient = BranorexWebClient.Instance;
        }
        #endregion

        #region Methods
        public static bool IsQrExpired(CardInfo card, out string message)
        {
            // An Account of zero is the only case treated as an expired QR code; the message then
            // asks for a fresh code from the guest app.
            if (card.Account == 0)
            {
                message = "Обновите QR-код гостя в приложении, и считайте повторно.";
                return true;
            }
            message = string.Empty;
            return false;
        }

        /// <summary>
        /// Добавление информации о карте BRANOREX к заказу
        /// </summary>
        public static void AddCardInfoToOrder(CardInfo cardInfo, IOrder order, IOperationService os)
        {
            // Stores the whole CardInfo as JSON under the BRANOREX key. Callers re-read the order
            // first so the write uses its current state.
            os.AddOrderExternalData(Branorex, JsonConvert.SerializeObject(cardInfo), false, order, os.GetCredentials());
        }

        /// <summary>
        /// Получение информации о карте BRANOREX из заказа
        /// </summary>
        public static CardInfo GetCardInfoFromOrder(this IOrder order)
        {
            var data = PluginContext.Operations.TryGetOrderExternalDataByKey(order, Branorex);
            // Returns null when the order has no BRANOREX entry or the entry is empty, so callers
            // must handle a missing card.
            return string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<CardInfo>(data);
        }

        /// <summary>
        /// Добавление баланса пользователя на момент отправки транзакции в BRANOREX к заказу
        /// </summary>
        public static void AddSendedTransactionToOrder(TransactionsResultCl sendedTransactionResponse, Guid orderId)
        {
            // Removes any earlier entry first so that Dictionary.Add cannot throw on a duplicate
            // order id; the last result for an order wins.
            if (SendedTransactionsResultsInMemory.ContainsKey(orderId))
            {
                SendedTransactionsResultsInMemory.Remove(orderId);
            }

            SendedTransactionsResultsInMemory.Add(orderId, sendedTransactionResponse);
            SendedTransactionsResults.AddOrUpdate(orderId, sendedTransactionResponse);
        }

        /// <summary>
        /// Извлечение результата об отправленной в BRANOREX транзакции
        /// </summary>
        public static TransactionsResultCl GetSendedTransactionFromOrder(Guid orderId)
        {
            // The file cache is checked first. The in-memory dictionary is a fallback, used only
            // when the file cache has no entry for this id.
            if (SendedTransactionsResults.TryGetById(orderId, out var sendedTransaction) || SendedTransactionsResultsInMemory.TryGetValue(orderId, out sendedTransaction))
            {
                return sendedTransaction;
            }

            PluginContext.Log.Info($"GetSendedTransactionFromOrder для заказа '{orderId}' вернул null.");
            return null;
        }

        /// <summary>
        /// Обработка ввода номера карты.
        /// </summary>
        /// <param name="vm">ViewManager.</param>
        /// <param name="order">Текущий заказ</param>
        /// <param name="os">Сервис операции.</param>
        /// <param name="payscreen">Происходит ли ввод на экране оплаты.</param>
        /// <returns>Была ли введена банковская карта (даже если не по бинам из конфига).</returns>
        public static bool ProcessCardSlidedInput(IViewManager vm, IOrder order, IOperationService os, bool payscreen)
        {
            // Shows the card swipe or input dialog itself. The overload below takes a result that
            // was already read.
            var cardinp = vm.ShowInputDialog("BRANOREX:", InputDialogTypes.CardSlideOrInput);
            if (cardinp == null)
            {
                PluginContext.Log.Info("Не удалось распознать (прокатанный) введеный номер карты.");
                return false;
            }

            // Track2 decides the path: all digits means a BRANOREX QR code, anything else is
            // treated as a swiped bank card.
            var card = cardinp as CardInputDialogResult;
            PluginContext.Log.Info($"Введен номер карты:\nFullTrack: {PluginLogger.MaskCard(card.FullCardTrack)}\nTrack1: {PluginLogger.MaskCard(card.Track1)}\nTrack2: {PluginLogger.MaskCard(card.Track2)}\nTrack3: {PluginLogger.MaskCard(card.Track3)}");

            //// Обработка прокатанной банковской карты.
            if (!IsQrCodePattern(card.Track2))
            {
                PluginContext.Log.Info("Прокатана банковская карта. Проверка ее бина по конфигу.");

                // A bank card counts only if its BIN is in the config. On a match the discount is
                // applied to the order and the method returns true.
                if (DiscountHandler.IsBankCardWithDiscount(card.FullCardTrack))
                {
                    PluginContext.Log.Info("Бин банковской карты найден в конфиге.");

                    DiscountHandler.ProcessBankCardDiscount(card.FullCardTrack, order);
                    return true;
                }

                // This overload shows the error in the POS UI as well as the log. The overload
                // below only writes it to the log.
                PluginLogger.LogMessError("Не удалось найти бин банковской карты в конфиге.");
                return false;
            }

            return ProcessQrCodeInput(vm, order, os, card, payscreen);
        }

        /// <summary>
        /// Same flow as the overload above, but for a dialog result the caller has already read.
        /// Here a missing BIN is only logged.
        /// </summary>
        public static bool ProcessCardSlidedInput(IViewManager vm, IOrder order, IOperationService os, CardInputDialogResult cardinp, bool payscreen)
        {
            if (cardinp == null)
            {
                PluginContext.Log.Info("Не удалось распознать (прокатанный) введеный номер карты.");
                return false;
            }

            PluginContext.Log.Info($"Введен номер карты:\nFullTrack: {PluginLogger.MaskCard(cardinp.FullCardTrack)}\nTrack1: {PluginLogger.MaskCard(cardinp.Track1)}\nTrack2: {PluginLogger.MaskCard(cardinp.Track2)}\nTrack3: {PluginLogger.MaskCard(cardinp.Track3)}");

            //// Обработка прокатанной банковской карты.
            if (!IsQrCodePattern(cardinp.Track2))
            {
                PluginContext.Log.Info("Прокатана банковская карта. Проверка ее бина по конфигу.");

                if (DiscountHandler.IsBankCardWithDiscount(cardinp.FullCardTrack))
                {
                    PluginContext.Log.Info("Бин банковской карты найден в конфиге.");

                    DiscountHandler.ProcessBankCardDiscount(cardinp.FullCardTrack, order);
                    return true;
                }

                PluginContext.Log.Error("Не удалось найти бин банковской карты в конфиге.");
                return false;
            }

            return ProcessQrCodeInput(vm, order, os, cardinp, payscreen);
        }

        /// <summary>
        /// Проверка наличия гостя BRANOREX в заказе.
        /// </summary>
        /// <param name="order">Текущий заказ.</param>
        /// <returns></returns>
        public static bool IsBranorexInOrder(IOrder order)
        {
            var operation = PluginContext.Operations;
            // A Bonus Club guest may be added shortly after the order is created, so an empty
            // guest list gets one retry.
            if (order.CustomerIds.Count == 0)
            {
                PluginContext.Log.Info($"Количество гостей в заказе {order.Number}[{order.Id}]: {order.CustomerIds.Count}");
                // Blocks the calling thread for a second before reading the order again, once
                // only.
                Thread.Sleep(1000); // на случай если гость добавляется скриптом или задерживается прохождение карты.
                order = operation.GetOrderById(order.Id);
            }

            foreach (var customerId in order.CustomerIds)
            {
                var client = operation.GetClientById(customerId);
                // True as soon as any guest in the order passes ClientHelper.IsBranorexClient;
                // later guests are not checked.
                if (ClientHelper.IsBranorexClient(client))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the points that may pay for the order, rounded to whole points. The base is the
        /// order sum, optionally reduced to items outside excluded categories, then capped by the
        /// guest's bonus limit percentage, then by the card balance.
        /// </summary>
        public static decimal AvailableBonusesToWriteOff(this IOrder order, CardInfo info)
        {
            #region Abatement of the order amount by excluded categories + modifiers

            decimal orderAmount = order.ResultSum;

            // The category filter applies only when the excluded list is non-empty; otherwise the
            // full ResultSum is the base.
            if (BranorexPlugin.ExcludedProductCategories != null && BranorexPlugin.ExcludedProductCategories.Count > 0)
            {
                decimal includedSum = 0;

                // Deleted items are skipped. Each kept item adds only the parts whose category is
                // missing or not excluded, so an excluded dish can still bring in its allowed
                // modifiers.
                foreach (var item in order.Items.Where(x => x.Deleted == false))
                {
                    switch (item)
                    {
                        case IOrderProductItem productItem:
                            // Category names are lowercased before the comparison, so the excluded
                            // list only matches entries written in lowercase.
                            if (productItem.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(x => x == productItem.Product.Category.Name.ToLower()))
                            {
                                includedSum += productItem.ResultSum;
                            }

                            if (productItem.AssignedModifiers != null && productItem.AssignedModifiers.Count() > 0)
                            {
                                var availableModifiers = productItem.AssignedModifiers.Where(x => x.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(y => y == x.Product.Category.Name.ToLower()));

                                includedSum += availableModifiers.Sum(x => x.ResultSum);
                            }

                            break;
                        // For a compound item, each component and the common modifiers are checked
                        // on their own, and only their own ResultSum is added.
                        case IOrderCompoundItem compoundItem:
                            if (compoundItem.PrimaryComponent != null)
                            {
                                if (compoundItem.PrimaryComponent.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(x => x == compoundItem.PrimaryComponent.Product.Category.Name.ToLower()))
                                {
                                    includedSum += compoundItem.PrimaryComponent.ResultSum;
                                }
                            }
                            if (compoundItem.SecondaryComponent != null)
                            {
                                if (compoundItem.SecondaryComponent.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(x => x == compoundItem.SecondaryComponent.Product.Category.Name.ToLower()))
                                {
                                    includedSum += compoundItem.SecondaryComponent.ResultSum;
                                }
                            }

                            if (compoundItem.CommonModifiers != null && compoundItem.CommonModifiers.Count() > 0)
                            {
                                var availableModifiers = compoundItem.CommonModifiers.Where(x => x.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(y => y == x.Product.Category.Name.ToLower()));

                                includedSum += availableModifiers.Sum(x => x.ResultSum);
                            }

                            break;
                        case IOrderServiceItem serviceItem:
                            if (serviceItem.Service.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(x => x == serviceItem.Service.Category.Name.ToLower()))
                            {
                                includedSum += serviceItem.ResultSum;
                            }

                            break;
                        case IOrderModifierItem modifierItem:
                            if (modifierItem.Product.Category == null || !BranorexPlugin.ExcludedProductCategories.Any(x => x == modifierItem.Product.Category.Name.ToLower()))
                            {
                                includedSum += modifierItem.ResultSum;
                            }

                            break;
                        // Any other item type adds nothing to the base and is only logged.
                        default:
                            PluginContext.Log.Warn($"Unsupported order item type - item {item.Id} ({item.GetType()})");
                            break;
                    }
                }

                orderAmount = includedSum;
            }

            #endregion

            if (Settings.Default.UseBonusLimit)
            {
                // A limit outside 1–100 only raises a warning and applies no cap; the base is left
                // as it was.
                if (info.BonusLimit <= 0 || info.BonusLimit > 100)
                {
                    var warn = $"Некорректное значение бонусного лимита: {info.BonusLimit}.";
                    PluginContext.Operations.AddWarningMessage(warn, "BranorexPlugin");
                    PluginContext.Log.Warn(warn);
                }
                else
                {
                    var warn = $"Бонусный лимит {info.BonusLimit}% для данного гостя.";
                    // Example: base 800 with a 50% limit gives 400.
                    orderAmount = (orderAmount * info.BonusLimit) / 100;

                    PluginContext.Operations.AddNotificationMessage(warn, "BranorexPlugin");
                    PluginContext.Log.Warn(warn);
                }
            }
            else
            {
                PluginContext.Log.Info($"Бонусный лимит не используется.");
            }

            // Example: base 400 and balance 350.6 gives min 350.6, rounded to 351. A .5 value is
            // rounded up.
            var availableSum = Math.Round(Math.Min(orderAmount, info.Summa), 0, MidpointRounding.AwayFromZero);

            var mess = $"Итоговая сумма баллов, доступная для оплаты: {availableSum}";
            PluginContext.Operations.AddNotificationMessage(mess, "BranorexPlugin");
            PluginContext.Log.Warn(mess);

            return availableSum;
        }

        /// <summary>
        /// Отмена пречека
        /// </summary>
        /// <param name="tuple">Параметры, полученные из RSM.</param>
        public static void CancelPreChequeStatus((IOrder order, IReadOnlyCollection<IPaymentItem>, IOperationService os, IViewManager vm) tuple)
        {
            if (!ExpiredQrStatus.ShouldCancelBill)
            {
                return;
            }

            PluginContext.Log.Warn($"[CancelPreChequeStatus] Заказ #{tuple.order.Number} ({tuple.order.Id})");
            string codeCard = GetCardNumberFromOrder(tuple.order);
            // Blocks on the async lookup. When no card is stored, an empty code is sent.
            var response = _webClient.GetCardInfo(codeCard).Result;
            if (!response.IsSuccess)
            {
                PluginLogger.LogMessError(response.Error);
                TryCancelBill(tuple.order.Id);
            }
        }

        /// <summary>
        /// Получение номера карты из заказа.
        /// </summary>
        public static string GetCardNumberFromOrder(IOrder order)
        {
            var cardInfo = GetCardInfoFromOrder(order);
            // Truncate drops any fractional part before formatting. For example, 12345.0 becomes
            // "12345". Returns an empty string when the order has no card info.
            return cardInfo == null ? string.Empty : Math.Truncate(cardInfo.CardCode).ToString();
        }

        /// <summary>
        /// Returns true when input was handled, including when the card lookup fails and the error
        /// is shown, and false when nothing was read or an exception occurred.
        /// </summary>
        private static bool ProcessQrCodeInput(IViewManager vm, IOrder order, IOperationService os, CardInputDialogResult cardinp, bool payscreen)
        {
            PluginContext.Log.Warn($"[ProcessQrCodeInput] Заказ #{order.Number} ({order.Id})");

            // When a BRANOREX guest is already in the order, no new guest is added.
            if (IsBranorexInOrder(order))
            {
                if (cardinp != null)
                {
                    // Sends the scanned Track2 for visa data. If both that data and stored card
                    // info exist, the VizaCode is saved into the order's card info.
                    var vizainfo = _webClient.Vizainfo(cardinp.Track2).Result;

                    if (vizainfo != null && GetCardInfoFromOrder(order) is CardInfo info)
                    {
                        info.VizaCode = vizainfo;

                        order = os.GetOrderById(order.Id);
                        AddCardInfoToOrder(info, order, os);

                        PluginContext.Log.Info("Информация о бонусной карте виза успешно добавлена");
                        return true;
                    }
                }
                // On the payment screen this returns false so the caller keeps processing;
                // elsewhere the existing guest ends the input with true.
                if (payscreen)
                {
                    return false;
                }
                PluginContext.Log.Warn("К заказу уже прривязан гость Bonus Club\nДля привязки нового гостя удалите текущего.");
                return true;
            }

            // Uses the passed input if there is one; otherwise it asks for a QR scan.
            var input = cardinp ?? vm.ShowInputDialog("Просканируйте QR-Код Bonus Club",
                InputDialogTypes.CardSlideOrInput, null, null, null);

            if (input != null)
            {
                var card = input as CardInputDialogResult;
                try
                {
                    var response = _webClient.GetCardInfo(card.Track2).Result;

                    if (!response.IsSuccess)
                    {
                        PluginLogger.LogMessError(response.Error);
                        return true;
                    }

                    CardInfo cardInfo = response.Data;
                    IClient client = ClientHelper.GetOrCreateClientByCard(cardInfo);

                    // The order is read again before each change, because each operation changes
                    // the order and the next step needs its current state.
                    order = os.GetOrderById(order.Id);
                    os.AddClientToOrder(order, client, os.GetDefaultCredentials());
                    order = os.GetOrderById(order.Id);
                    AddCardInfoToOrder(cardInfo, order, os);

                    PluginContext.Log.Info($"Гость BRANOREX {cardInfo.Holder} успешно привязан к заказу {order.Number}\n{cardInfo.PrinterInfo}");
                    return true;
                }
                catch (Exception e)
                {
                    // Exceptions are shown to the cashier, and the method then falls through to
                    // return false.
                    PluginLogger.LogMessError(e, string.Empty);
                }
            }

            return false;
        }

        private static void TryCancelBill(Guid orderId)
        {
            // Runs on a background task so the caller is not blocked while the order is locked.
            Task.Run(() =>
            {
                PluginContext.Log.Info("Попытка отменить пречек.");
                while (true)
                {
                    ICredentials creds = PluginContext.Operations.AuthenticateByPin("<PIN>");
                    IOrder order = PluginContext.Operations.GetOrderById(orderId);

                    // A deleted order ends the loop without a cancel and leaves ShouldCancelBill
                    // set.
                    if (order.Status == OrderStatus.Deleted)
                    {
                        PluginContext.Log.Info("Пречек не будет отменен, потому что у заказа статус 'Deleted'.");
                        return;
                    }

                    try
                    {
                        PluginContext.Operations.CancelBill(order, creds);
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        Task.Delay(500).Wait();
                        continue;
                    }
                    break;
                }
                PluginContext.Log.Info("Пречек отменен.");
                // Cleared only after a successful cancel, so CancelPreChequeStatus stops acting on
                // later calls.
                ExpiredQrStatus.ShouldCancelBill = false;
            });
        }

        /// <summary>
        /// True only when the whole string is one or more digits. An empty string gives false, so
        /// it takes the bank-card path.
        /// </summary>
        private static bool IsQrCodePattern(string cardNumber) => Regex.IsMatch(cardNumber, @"^\d+$");
        #endregion
    }
}
