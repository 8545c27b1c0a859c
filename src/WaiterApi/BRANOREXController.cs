/*
 * Serves the HTTP calls that reach this plugin through the convention route, with the action and
 * name picked by the last two path segments. GET orders returns either the card wallet for an
 * order or its bonus payment limit. POST orders/{id}/checkin looks up a card with the shared web
 * client, attaches a client, stores the card info and adds the mapped discount. DELETE
 * orders/{id}/checkin removes the stored data and every client. Each edit first fetches the order
 * again by id so the change is made against its latest copy, and the retry counter is instance
 * state used by TryCheckin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.WaiterApi.Models;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace LormeDor.Front.Branorex.WaiterApi
{
    /// <summary>
    /// Requests reach this class through the route set up in IikoWaiterApi, where the controller
    /// segment matches the class name without its Controller suffix.
    /// </summary>
    [Route("[BRANOREX]")]
    public class BRANOREXController : ApiController
    {
        /// <summary>
        /// Counts consecutive EntityModifiedException retries in TryCheckin; it goes back to 0
        /// after a successful attempt and lives only as long as this controller instance.
        /// </summary>
        private int _retryAttempts;
        /// <summary>
        /// Shared singleton client, used here only for the card lookup during checkin.
        /// </summary>
        private readonly BranorexWebClient _webClient;

        public BRANOREXController()
        {
            _webClient = BranorexWebClient.Instance;
        }

        /// <summary>
        /// Only the names "loyalty" and "paymentLimits" give a body; any other name, or any
        /// exception caught below, ends in the 404 thrown after the try.
        /// </summary>
        [HttpGet]
        [ActionName("orders")]
        public object Loyalty(Guid id, string name)
        {
            try
            {
                var os = PluginContext.Operations;
                var order = os.GetOrderById(id);
                // Starts with an empty wallet list, so every early return below serializes an
                // empty UserWallets array instead of null.
                var result = new LoyalityResponse { UserWallets = new List<UserWallet>() };
                if (name == "loyalty")
                {
                    PluginContext.Log.Info($"Пришёл loyalty от iikoWaiter http://localhost:3000/BRANOREX/orders/{id}/loyalty");
                    // A null card means no card info was stored on the order by checkin, so any
                    // guest already on it is treated as a foreign one and removed.
                    var card = order.GetCardInfoFromOrder();
                    if (card == null)
                    {
                        PluginLogger.LogMessError("В заказ уже добавлен гость не BRANOREX. Он будет удален.");
                        // FirstOrDefault on the Guid list yields Guid.Empty when the order has no
                        // clients, which is caught here.
                        var clientId = order.CustomerIds.FirstOrDefault();
                        if (clientId == default(Guid))
                        {
                            PluginLogger.LogMessError("Не удалось удалить не BRANOREX гостя из заказа. Удалите его вручную в iiko и просканируйте QR снова.");
                            return result;
                        }

                        // The total is taken before the guest is removed so it can be put back
                        // later as one flexible discount; for example, discounts of 100 and 50
                        // give 150, the sum passed to AddFlexibleSumDiscount.
                        var discountSum = GetAppliedDiscountsSum(id);
                        PluginLogger.LogInfo($"Сумма скидок в заказе: '{discountSum}'.");
                        if (discountSum == 0)
                        {
                            PluginLogger.LogInfo("В заказе нет скидок. Удаляем гостя не BRANOREX из заказа.");
                            DeleteClientFromOrder(id, clientId);
                            // Blocks the request thread for half a second between order edits;
                            // every later step reads the order again by id.
                            Task.Delay(500).Wait();
                        }
                        else
                        {
                            PluginLogger.LogInfo("В заказе есть скидки.");
                            PluginLogger.LogInfo("Удаляем гостя не BRANOREX.");
                            DeleteClientFromOrder(id, clientId);
                            Task.Delay(500).Wait();

                            // Read again after the guest is gone; anything left above zero is
                            // deleted, except the type names kept by
                            // DeleteFromOrderRemainedDiscounts.
                            var remainedDiscountSum = GetAppliedDiscountsSum(id);
                            if (remainedDiscountSum > 0)
                            {
                                PluginLogger.LogInfo($"В заказе остались скидки на сумму '{remainedDiscountSum}'. Удаление остальных предыдущих скидок, которые получается удалить.");
                                DeleteFromOrderRemainedDiscounts(id);
                                Task.Delay(500).Wait();
                            }

                            // Checked only after the guest and discounts are removed, so on
                            // failure the order is left without them and the empty result is
                            // returned.
                            if (!ConfigFile.Instance.IsPersonalDiscountTypeExistAndActive())
                            {
                                PluginLogger.LogMessError("В Iiko Office верните и включите фиксированную скидку или исправьте конфигурационный файл.");
                                return result;
                            }

                            PluginLogger.LogInfo($"Сумма фиксированной скидки, которая будет добавлена в заказ '{discountSum}'.");

                            var discount = os.GetDiscountTypeById(ConfigFile.Instance.PersonalIikoCardDiscountTypeId);
                            Task.Delay(500).Wait();
                            // Fetched again right before the edit so the discount is added to the
                            // current copy of the order.
                            order = os.GetOrderById(id);
                            // Restores the original total as a single fixed sum, for example 150
                            // from the trace above.
                            os.AddFlexibleSumDiscount(discountSum, discount, order, os.GetCredentials());
                            PluginLogger.LogMessInfo($"Не BRANOREX гость удален из заказа. Фиксированная скидка '{discountSum}' добавлена, но не будет применяться к блюдам, которые добавят после. Необходимо повторно запустить checkin на iikoWaiter, чтобы добавить нового гостя.");
                        }

                        return result;
                    }

                    // The wallet Id is the order id, not a client id; Balance and Name come
                    // straight from the stored card.
                    var wallet = new UserWallet { Balance = card.Summa, Id = id, Name = card.Holder };
                    result.UserWallets.Add(wallet);

                    PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(result));

                    return result;
                }

                if (name == "paymentLimits")
                {
                    PluginContext.Log.Info($"Пришёл paymentLimits от iikoWaiter http://localhost:3000/BRANOREX/orders/{id}/paymentLimits");
                    order = os.GetOrderById(id);
                    // The card may be null here; it is passed to AvailableBonusesToWriteOff as is,
                    // and DepositSum stays 0.
                    var card = order.GetCardInfoFromOrder();
                    var availableBonuses = order.AvailableBonusesToWriteOff(card);
                    var response = new PaymentLimitsResponse { BonusSum = availableBonuses };
                    PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(response));
                    return response;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; control then falls through to the 404 below.
                PluginLogger.LogError($"{ex}");
            }

            throw new HttpResponseException(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// With no return value Web API answers 204 No Content; the call only writes a log line.
        /// </summary>
        [HttpGet]
        [ActionName("ping")]
        public void Get()
        {
            PluginContext.Log.Info("Пришёл пинг iikoWaiter http://localhost:3000/BRANOREX/ping - всё ок");
        }

        /// <summary>
        /// Only the name "checkin" is handled; other names get 404. A failed lookup, a failed
        /// attach or any exception inside the try still returns 200 with WaiterMessage set.
        /// </summary>
        [HttpPost]
        [ActionName("orders")]
        public CheckinResponse Post(Guid id, string name, [FromBody] CheckInRequest checkin)
        {
            if (name == "checkin")
            {
                var os = PluginContext.Operations;
                // This fetch is outside the try, so an exception here escapes instead of being
                // turned into WaiterMessage.
                var order = os.GetOrderById(id);
                var resp = new CheckinResponse();
                PluginContext.Log.Info($"Пришёл чекин от iikoWaiter http://localhost:3000/BRANOREX/orders/{id}/checkin , заказ № {order.Number}");
                try
                {
                    // Blocks on the async lookup; an unsuccessful result sends its error text back
                    // with no Client set.
                    var response = _webClient.GetCardInfo(checkin.Value).Result;
                    if (!response.IsSuccess)
                    {
                        PluginLogger.LogMessError(response.Error);
                        resp.WaiterMessage = response.Error;
                        return resp;
                    }

                    var card = response.Data;

                    // The order is fetched again after the client is found or created, before it
                    // is attached.
                    var client = ClientHelper.GetOrCreateClientByCard(card);
                    order = os.GetOrderById(order.Id);
                    PluginContext.Log.Info($"Trying to added client to order {order.Number}...");

                    if (os.AddClientToOrder(os.GetCredentials(), order, client))
                    {
                        // Stores the card on the order and fills resp.Client; after too many
                        // revision conflicts it throws, and the catch below turns that into
                        // WaiterMessage.
                        TryCheckin(order, os, card, resp, client);
                        // A discount code of 0 adds nothing; otherwise the code must both map to a
                        // discount type id and that id must resolve to an existing type.
                        if (card.Discount != 0)
                        {
                            Guid discountType;
                            if (IikoDiscountProvider.Discounts.TryGetValue(card.Discount, out discountType)
                                && PluginContext.Operations.TryGetDiscountTypeById(discountType) != null)
                            {
                                // Looked up a second time only to get the object; the check above
                                // already made sure it is not null.
                                var discount = PluginContext.Operations.TryGetDiscountTypeById(discountType);
                                order = os.GetOrderById(order.Id);
                                os.AddDiscount(discount, order, os.GetCredentials());
                                PluginContext.Log.Info($"Discount {discount.Name} was added to order {order.Number}!");
                                PluginContext.Operations.AddNotificationMessage($"Скидка {discount.Name} была успешно добавлена к заказу {order.Number}", "BRANOREX");
                            }
                            else
                            {
                                // A missing mapping only warns; the guest stays attached and the
                                // checkin still succeeds.
                                PluginContext.Log.Warn($"Can't find discount by branorex discount code in iiko {card.Discount}!");
                                PluginContext.Operations.AddWarningMessage($"Не удается найти скидку в iiko по коду скидки branorex{card.Discount}!Пожалуйста обратитесь в службу технической поддержки для редактирования сопоставлений скидок", "BRANOREX");
                            }
                        }
                    }
                    else
                    {
                        PluginLogger.LogMessInfo($"Не удалось привязать гостя {card.Holder} BRANOREX к заказу {order.Number}!");
                        resp.WaiterMessage = $"Не удалось привязать гостя {card.Holder} BRANOREX к заказу {order.Number}!";
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged, raised as an on-screen error and returned as
                    // WaiterMessage in a 200 response.
                    var errorMessage = $"Ошибка на моменте чекина {ex.Message}";
                    PluginContext.Log.Error($"{ex}");
                    PluginContext.Operations.AddErrorMessage(errorMessage, "BMS");
                    resp.WaiterMessage = ex.Message;
                }
                PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(resp));
                return resp;

            }

            throw new HttpResponseException(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Each attempt reads the order again, since a conflict means the held copy is out of date.
        /// Only EntityModifiedException is retried, waiting 2 seconds and calling itself again;
        /// other exceptions go to the caller. Trace: failures with the counter at 0 through 4 raise
        /// it to 5, and the sixth failure sees 5 and throws, so there are six attempts in all.
        /// </summary>
        private void TryCheckin(IOrder order, IOperationService os, CardInfo card, CheckinResponse response, IClient client)
        {
            try
            {
                order = os.GetOrderById(order.Id);
                BranorexHelper.AddCardInfoToOrder(card, order, os);
                PluginLogger.LogMessInfo($"Гость BRANOREX {card.Holder} успешно привязан к заказу {order.Number}\n{card.PrinterInfo}");
                response.Client = new Client
                {
                    Id = client.Id,
                    Name = card.Holder,
                    Comment = card.Summa.ToString()
                };
                // Reset so the next successful checkin on this instance starts counting from zero.
                _retryAttempts = 0;
            }
            catch (EntityModifiedException exc)
            {
                if (_retryAttempts >= 5)
                {
                    throw new ApplicationException($"Не удалось зачекинить гостя в результатате {_retryAttempts} попыток, так как ревизия заказа отличается от главной кассы!", exc);
                }

                _retryAttempts++;
                PluginContext.Log.Error($"Get entity modifier exception:\n{exc}");
                PluginContext.Log.Error($"Try to retry checkin, attemps {_retryAttempts}");
                Task.Delay(2000).Wait();

                PluginContext.Log.Warn("Just wait 2 second before next call...");
                TryCheckin(order, os, card, response, client);
            }
        }

        /// <summary>
        /// Success is reported as 204 by throwing HttpResponseException, because the return type is
        /// CheckOut; only on failure is a body returned, with 200 and the exception message.
        /// </summary>
        [HttpDelete]
        [ActionName("orders")]
        public CheckOut CheckOut(Guid id, string name, [FromBody] CheckInRequest checkin)
        {
            if (name == "checkin")
            {
                var response = new CheckOut();
                PluginContext.Log.Info($"Пришёл чекаут от iikoWaiter http://localhost:3000/BRANOREX/orders/{id}/checkin ");
                try
                {
                    var os = PluginContext.Operations;
                    // The external data stored under the BranorexHelper.Branorex key goes first,
                    // then the clients.
                    os.DeleteOrderExternalData(BranorexHelper.Branorex, os.GetOrderById(id), os.GetCredentials());
                    // The id list is read once, while the order is fetched again before each
                    // removal.
                    var clientIds = os.GetOrderById(id).CustomerIds;
                    foreach (var customer in clientIds)
                    {
                        var order = os.GetOrderById(id);
                        os.RemoveOrderClient(os.GetCredentials(), order, os.GetClientById(customer));
                    }
                }
                catch (Exception ex)
                {
                    response.WaiterMessage = ex.Message;
                    PluginContext.Log.Info("Ответили " + JsonConvert.SerializeObject(response));
                    return response;
                }

                PluginContext.Log.Info("Ответили NoContent");
                throw new HttpResponseException(HttpStatusCode.NoContent);
            }

            throw new HttpResponseException(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Reads the order fresh each call; an order with no applied discounts gives 0.
        /// </summary>
        private decimal GetAppliedDiscountsSum(Guid orderId)
        {
            var sum = decimal.Zero;
            foreach (var discount in PluginContext.Operations.GetOrderById(orderId).AppliedDiscounts)
            {
                sum += discount.DiscountSum;
            }

            return sum;
        }

        private void DeleteClientFromOrder(Guid orderId, Guid clientId)
        {
            var client = PluginContext.Operations.GetClientById(clientId);
            var order = PluginContext.Operations.GetOrderById(orderId);
            PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetCredentials(), order, client);
        }

        /// <summary>
        /// Works in passes: each pass deletes every applied discount whose type name is neither
        /// "iikoCard" nor the rounding type compared below, ignoring case, then reads the list
        /// again. It stops when the list is empty, when only the rounding discount is left, or when
        /// a pass deletes nothing. Example: [A, iikoCard] loses A in pass one; the second pass
        /// deletes nothing and the loop ends.
        /// </summary>
        private void DeleteFromOrderRemainedDiscounts(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var discounts = order.AppliedDiscounts;
            while (discounts.Count > 0)
            {
                var anyDeleted = false;
                // Iterates the list read before the pass; deletions go through the service, with
                // the order fetched again before each one.
                foreach (var discount in discounts)
                {
                    if (!discount.Discount.DiscountType.Name.Equals("iikoCard", StringComparison.OrdinalIgnoreCase)
                        && !discount.Discount.DiscountType.Name.Equals("Округление в пользу гостя", StringComparison.OrdinalIgnoreCase))
                    {
                        PluginLogger.LogInfo($"Удаление скидки '{discount.Discount.DiscountType.Name}' - '{discount.DiscountSum}'.");
                        order = PluginContext.Operations.GetOrderById(orderId);
                        PluginContext.Operations.DeleteDiscount(discount.Discount, order, PluginContext.Operations.GetCredentials());
                        anyDeleted = true;
                    }
                }

                discounts = PluginContext.Operations.GetOrderById(orderId).AppliedDiscounts;
                // FirstOrDefault cannot return null here because the count was just checked to be
                // 1.
                if (discounts.Count == 1 && discounts.FirstOrDefault().Discount.DiscountType.Name.Equals("Округление в пользу гостя", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (!anyDeleted)
                {
                    break;
                }
            }
        }
    }
}
