/*
 * Answers iiko Waiter requests about an order with Nancy responses: payment limits and loyalty
 * balance for the card on the order, check-in of a guest by card value, and check-out. Check-in
 * fetches the card through BranorexWebClient, finds or creates the iiko client, and attaches it.
 * It then stores the card data through TryCheckin and maps the card's discount code to an iiko
 * discount type. When the order carries no card data, GetLoyalty removes its guest and rebuilds
 * the earlier discount total as one flexible-sum discount. Most steps re-read the order by id
 * right before changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Get.Component.WebServerComponent.Helpers;
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Nancy;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace LormeDor.Front.Branorex.WaiterApi
{
    public class WaiterApiLogic
    {
        private static readonly BranorexWebClient WebClient = BranorexWebClient.Instance;
        /// <summary>
        /// Each thread keeps its own retry counter, so check-ins running on different threads never
        /// share a count.
        /// </summary>
        [ThreadStatic]
        private static int _retryAttempts;

        public static Response GetPaymentLimits(string orderId)
        {
            // Guid.Parse throws on an id that is not a GUID, before anything is logged.
            var order = PluginContext.Operations.GetOrderById(Guid.Parse(orderId));
            PluginContext.Log.Info($"Пришёл paymentLimits от iiko Waiter по заказу #{order.Number}"); 
            var cardInfo = BranorexHelper.GetCardInfoFromOrder(order);
            // The allowed bonus write-off comes from BranorexHelper, based on the card info read
            // from the order.
            var availableToTransactForOrder = BranorexHelper.AvailableBonusesToWriteOff(order, cardInfo);
            var paymentLimitsResponse = new PaymentLimitsResponse { BonusSum = availableToTransactForOrder };
            PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(paymentLimitsResponse));
            return new Response { StatusCode = HttpStatusCode.OK, ContentType = "application/json", Contents = StreamConvertHelper.GetStringContents(paymentLimitsResponse) };
        }

        public static Response GetLoyalty(string orderId)
        {
            var opService = PluginContext.Operations;
            var order = opService.GetOrderById(Guid.Parse(orderId));
            PluginContext.Log.Info($"Пришёл loyalty от iiko Waiter по заказу #{order.Number}");
            var cardInfo = BranorexHelper.GetCardInfoFromOrder(order);
            var loyaltyResponse = new LoyaltyResponse { UserWallets = new List<UserWallet>() };
            // No card info on the order means that any guest attached to it is handled as a
            // non-BRANOREX guest.
            if (cardInfo == null)
            {
                PluginLogger.LogMessError("В заказ уже добавлен гость не BRANOREX. Он будет удален.");
                var customerId = order.CustomerIds.FirstOrDefault();

                // FirstOrDefault yields Guid.Empty when the order has no customers; the waiter
                // then gets a message instead of a removal.
                if (customerId == default(Guid))
                {
                    PluginLogger.LogMessError($"Не удалось удалить не BRANOREX гостя из заказа. " +
                                                  $"Удалите его вручную в iiko и просканируйте QR снова.");
                    loyaltyResponse.WaiterMessage = $"Не удалось удалить не BRANOREX гостя из заказа. " +
                                                    $"Удалите его вручную в iiko и просканируйте QR снова.";
                    return new Response { StatusCode = HttpStatusCode.OK, Contents = StreamConvertHelper.GetStringContents(loyaltyResponse) };
                }

                // The discount total is read before the guest is removed, because this is the
                // amount added back later as one fixed discount.
                var discountSum = GetAppliedDiscountsSum(order.Id);

                PluginContext.Log.Info($"Сумма скидок в заказе: '{discountSum}'.");

                if (discountSum == decimal.Zero)
                {
                    PluginContext.Log.Info($"В заказе нет скидок. Удаляем гостя не BRANOREX из заказа.");
                    DeleteClientFromOrder(order.Id, customerId);
                    // Waits half a second after each change before the order is read again.
                    Task.Delay(500).Wait(); 
                }
                else
                {
                    PluginContext.Log.Info($"В заказе есть скидки.");

                    PluginContext.Log.Info("Удаляем гостя не BRANOREX.");
                    DeleteClientFromOrder(order.Id, customerId);
                    Task.Delay(500).Wait();

                    // The sum is read again after removal to see whether any discounts are still
                    // left on the order.
                    decimal cardsAppliedDiscount = GetAppliedDiscountsSum(order.Id);

                    if (cardsAppliedDiscount > decimal.Zero)
                    {
                        PluginContext.Log.Info($"В заказе остались скидки на сумму " +
                                               $"'{cardsAppliedDiscount}'. " +
                                               $"Удаление остальных предыдущих скидок, которые получается удалить.");

                        // Removes the remaining discounts except the iikoCard and rounding types,
                        // which DeleteFromOrderRemainedDiscounts leaves alone.
                        DeleteFromOrderRemainedDiscounts(order.Id);
                        Task.Delay(500).Wait();
                    }

                    // This return comes after the guest and discounts have already been removed,
                    // so the order stays without its previous discounts.
                    if (!ConfigFile.Instance.IsPersonalDiscountTypeExistAndActive())
                    {
                        PluginLogger.LogMessError("В Iiko Office верните и включите фиксированную скидку или исправьте конфигурационный файл.");
                        loyaltyResponse.WaiterMessage = "В Iiko Office верните и включите фиксированную скидку или исправьте конфигурационный файл.";
                        return new Response { StatusCode = HttpStatusCode.OK, Contents = StreamConvertHelper.GetStringContents(loyaltyResponse) };
                    }

                    PluginContext.Log.Info($"Сумма фиксированной скидки, которая будет добавлена в заказ " +
                                           $"'{discountSum}'.");

                    var discountType = opService.GetDiscountTypeById(ConfigFile.Instance.PersonalIikoCardDiscountTypeId);

                    Task.Delay(500).Wait();
                    
                    // Re-read so that the discount is added to the current state of the order
                    // after the deletions above.
                    order = opService.GetOrderById(order.Id);

                    // Example: if the guest's discounts totalled 150 before removal, one flexible
                    // discount of 150 is added, whatever discounts remain.
                    opService.AddFlexibleSumDiscount(discountSum, discountType, order, opService.GetCredentials());

                    var message = $"Не BRANOREX гость удален из заказа. Фиксированная скидка " +
                                  $"'{discountSum}' добавлена, но не будет применяться к блюдам, " +
                                  $"которые добавят после. Необходимо повторно запустить checkin на iikoWaiter, " +
                                  $"чтобы добавить нового гостя.";

                    PluginContext.Log.Info(message);
                }

                // Both branches reply 204 with no wallets; the message built above goes only to
                // the log.
                return new Response { StatusCode = HttpStatusCode.NoContent };
            }
            // An order with card info yields exactly one wallet, holding the card's balance and
            // the holder's name.
            var userWallet = new UserWallet { Balance = cardInfo.Summa, Name = cardInfo.Holder };
            loyaltyResponse.UserWallets.Add(userWallet);
            PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(loyaltyResponse));
            return new Response
            {
                StatusCode = HttpStatusCode.OK,
                ContentType = "application/json",
                Contents = StreamConvertHelper.GetStringContents(loyaltyResponse)
            };
        }

        public static Response Checkin(string orderId, CheckinRequest checkinRequest)
        {
            var opService = PluginContext.Operations;
            var order = opService.GetOrderById(Guid.Parse(orderId));
            PluginContext.Log.Info($"Пришёл чекин от iiko waiter, заказ № {order.Number}");
            try
            {
                // Blocks on the web call. A failed result is logged and raised, and the catch
                // below wraps it again.
                var result = WebClient.GetCardInfo(checkinRequest.Value).Result;
                if (!result.IsSuccess)
                {
                    PluginLogger.LogMessError(result.Error);
                    throw new WaiterApiException(result.Error);
                }
                var card = result.Data;

                var client = ClientHelper.GetOrCreateClientByCard(card);

                // Re-read after the client lookup so AddClientToOrder gets the current order.
                order = opService.GetOrderById(order.Id);
                
                PluginContext.Log.Info($"Добавляем гостя к заказу {order.Number}...");
                var isAdded = opService.AddClientToOrder(order, client, opService.GetDefaultCredentials());

                if (isAdded)
                {
                    // Card data is written only after the client was attached; TryCheckin retries
                    // when the order changed in between.
                    TryCheckin(order, opService, card, client);
                    // A discount code of 0 means no discount is applied. Otherwise the code is
                    // looked up in IikoDiscountProvider and must also exist as an iiko discount
                    // type.
                    if (card.Discount != 0)
                    {
                        //Находим в iiko скидку с таким же кодом что у гостя branorex
                        var searchres = IikoDiscountProvider.Discounts.TryGetValue(card.Discount, out Guid iikodisc);
                        //Проверяем, что скидка есть в Iiko
                        if (searchres && PluginContext.Operations.TryGetDiscountTypeById(iikodisc) != null)
                        {
                            IDiscountType discType = PluginContext.Operations.TryGetDiscountTypeById(iikodisc);
                            // Re-read because TryCheckin changed the order after the last read.
                            order = opService.GetOrderById(order.Id);
                            opService.AddDiscount(discType, order, opService.GetCredentials());

                            PluginContext.Log.Info($"Скидка {discType.Name} была добавлена к заказу {order.Number}!");

                            PluginContext.Operations.AddNotificationMessage(
                                $"Скидка {discType.Name} была успешно добавлена к заказу {order.Number}", 
                                messageSource: "BRANOREX Plugin",
                                autoHideTimeout: null);
                        }
                        else
                        {
                            PluginContext.Log.Warn($"Не удается найти скидку в iiko по коду скидки branorex{card.Discount}!");
                            PluginContext.Operations.AddWarningMessage($"Не удается найти скидку в iiko по коду скидки branorex{card.Discount}!" +
                                                                       $"Пожалуйста обратитесь в службу технической поддержки для редактирования сопоставлений скидок",
                                                                        messageSource: "BRANOREX Plugin",
                                                                        autoHideTimeout: null);
                        }
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Не удалось привязать гостя {card.Holder} BRANOREX к заказу {order.Number}!");
                    // This is thrown inside the try, so it also passes through the catch below and
                    // gets wrapped.
                    throw new WaiterApiException($"Не удалось привязать гостя {card.Holder} BRANOREX к заказу {order.Number}!");
                }
            }
            catch (Exception e)
            {
                // Every failure, including the WaiterApiExceptions above, is shown as an error on
                // the front and rethrown wrapped in a new WaiterApiException.
                var message = $"Ошибка на моменте чекина {e.Message}";
                PluginContext.Log.Error(message);
                PluginContext.Operations.AddErrorMessage(message,
                    messageSource: "BRANOREX Plugin",
                    autoHideTimeout: null);
                throw new WaiterApiException(e.Message, e);
            }
            PluginContext.Log.Info($"Успешная привязка гостя в заказ, ответили iiko waiter: {HttpStatusCode.NoContent}");
            return new Response { StatusCode = HttpStatusCode.NoContent };
        }
        
        public static Response CheckOut(string orderId, BaseRequest checkoutRequest)
        {
            var guid = Guid.Parse(orderId);

            var os = PluginContext.Operations;
            var order = os.GetOrderById(guid);

            PluginContext.Log.Info($"Пришёл чекаут от iiko Waiter, заказ № {order.Number} ");

            try
            {
                // The card data under the BRANOREX key is removed first, then every customer, with
                // the order re-read after each change.
                os.DeleteOrderExternalData(BranorexHelper.Branorex, os.GetOrderById(guid), os.GetCredentials());
                order = os.GetOrderById(guid);
                
                foreach (var customerId in order.CustomerIds)
                {                    
                    os.RemoveOrderClient(
                        order, 
                        os.GetClientById(customerId), 
                        os.GetDefaultCredentials());
                    order = os.GetOrderById(guid);
                }
            } 
            catch (Exception e)
            {
                PluginContext.Log.Error("Ошибка при чекауте гостя!", e);
                throw new WaiterApiException(e.Message, e);
            }
            PluginContext.Log.Info($"Успешная отвязка гостя из заказа, ответили iiko waiter: {HttpStatusCode.NoContent}");
            return new Response { StatusCode = HttpStatusCode.NoContent };
        }
       

        /// <summary>
        /// Stores the card data on the order, retrying through recursion on EntityModifiedException
        /// with two seconds between attempts. Example: if calls 1 to 6 all fail, the fifth retry
        /// leaves the counter at 5 and the sixth failure throws WaiterApiException; a success
        /// resets the counter to 0.
        /// </summary>
        private static void TryCheckin(IOrder order, IOperationService os, CardInfo card, IClient client)
        {
            try
            {
                // Each attempt reads the order again so it works on the latest revision.
                order = os.GetOrderById(order.Id);
                
                BranorexHelper.AddCardInfoToOrder(card, order, os);

                PluginContext.Log.Info($"Гость BRANOREX {card.Holder} успешно привязан к заказу {order.Number}\n{card.PrinterInfo}");
                
                _retryAttempts = 0;
            }
            catch (EntityModifiedException e)
            {
                if (_retryAttempts >= 5)
                {
                    var attempts = _retryAttempts;
                    // The counter is reset before throwing so the next check-in on this thread
                    // starts from zero.
                    _retryAttempts = 0;
                    throw new WaiterApiException($"Не удалось зачекинить гостя в результатате {attempts} попыток, так как ревизия заказа отличается от главной кассы!");
                }
                _retryAttempts++;
                PluginContext.Log.Error($"Get entity modifier exception:\n{e}");
                PluginContext.Log.Error($"Try to retry checkin, attempts {_retryAttempts}");
                Task.Delay(2000).Wait();
                PluginContext.Log.Warn("Just wait 2 second before next call...");
                
                TryCheckin(order, os, card, client);
            }
        }

        /// <summary>
        /// Adds up DiscountSum over a fresh read of the order's applied discounts; the result is 0
        /// when there are none.
        /// </summary>
        private static decimal GetAppliedDiscountsSum(Guid orderId)
        {
            decimal sum = default;
            foreach (var appliedDiscount in PluginContext.Operations.GetOrderById(orderId).AppliedDiscounts)
            {
                sum += appliedDiscount.DiscountSum;
            }
            return sum;
        }

        private static void DeleteClientFromOrder(Guid orderId, Guid clientId)
        {
            var client = PluginContext.Operations.GetClientById(clientId);
            var order = PluginContext.Operations.GetOrderById(orderId);

            // Uses the default credentials, like the other client add and remove calls in this
            // class.
            PluginContext.Operations.RemoveOrderClient(order, client, PluginContext.Operations.GetDefaultCredentials());
        }

        /// <summary>
        /// Метод выполняет удаление из заказа всех скидок в цикле пока в возвращаемом списке скидок не будет одна скидка с кодом 'Округление в пользу гостя' или пока удалять больше нечего
        /// </summary>
        private static void DeleteFromOrderRemainedDiscounts(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var appliedDiscounts = order.AppliedDiscounts;

            // Each pass deletes every discount whose type name is neither "iikoCard" nor the
            // rounding name, compared ignoring case. It then reads the list again and stops when
            // it is empty, when only the rounding discount is left, or when a pass deletes
            // nothing.
            while (appliedDiscounts.Count > 0) 
            {
                var anyDeleted = false;
                foreach (var appliedDiscount in appliedDiscounts)
                {
                    if (!string.Equals(appliedDiscount.Discount.DiscountType.Name, "iikoCard", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(appliedDiscount.Discount.DiscountType.Name, "Округление в пользу гостя", StringComparison.OrdinalIgnoreCase))
                    {
                        PluginContext.Log.Info($"Удаление скидки '{appliedDiscount.Discount.DiscountType.Name}' - '{appliedDiscount.DiscountSum}'.");

                        // The order is re-read before each deletion because the previous deletion
                        // changed it.
                        order = PluginContext.Operations.GetOrderById(orderId);

                        PluginContext.Operations.DeleteDiscount(appliedDiscount.Discount, order, PluginContext.Operations.GetCredentials());
                        anyDeleted = true;
                    }
                }

                appliedDiscounts = PluginContext.Operations.GetOrderById(orderId).AppliedDiscounts;

                if (appliedDiscounts.Count == 1 && string.Equals(appliedDiscounts.FirstOrDefault().Discount.DiscountType.Name, "Округление в пользу гостя", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                // Example: if only iikoCard discounts remain, nothing is deleted and the loop ends
                // instead of spinning forever.
                if (!anyDeleted)
                {
                    break;
                }
            }
        }
    }
}
