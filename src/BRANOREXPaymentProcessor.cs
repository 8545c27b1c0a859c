using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace LormeDor.Front.Branorex
{
    /// <summary>
    ///     Представляет процессор платежей.
    ///     Реализует интерфейс IPaymentProcessor.
    /// </summary>
    sealed internal class BRANOREXPaymentProcessor : IPaymentProcessor
    {
        private readonly BranorexWebClient _webClient;
        private readonly CompositeDisposable subscriptions;

        private string paymentSystemKey = "101 Gourmet";
        private string paymentSystemName = "101 Gourmet" ;
        
        public BRANOREXPaymentProcessor()
        {
            var chequeTaskProcessor = new ChequeTaskProcessor();

            // The cheque task processor registration and the printing subscription are kept in one
            // CompositeDisposable, so Dispose releases both.
            subscriptions = new CompositeDisposable()
            {
                PluginContext.Operations.RegisterChequeTaskProcessor(chequeTaskProcessor),
                PluginContext
                    .Notifications
                    .CashChequePrinting
                    .Subscribe(x => CashChequePrinting(x))
            };
            // This is the shared singleton client. Dispose here does not release it.
            _webClient = BranorexWebClient.Instance;     

        }

        /// <summary>
        /// Each printed cash cheque starts a new BRANOREX order id and clears the refund flag. The
        /// returned CashCheque is empty.
        /// </summary>
        private CashCheque CashChequePrinting(Guid arg)    
        {
            BranorexPlugin.OrderIdBRANOREX = Guid.NewGuid();
            BranorexPlugin.IsRefund = null;
            return new CashCheque();
        }

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        ///     Режим автоматического уточнения данных платежа может включать возможность полной автоматической оплаты без задействия GUI.
        ///     Может быть удобно для платежных процессоров, которые содержат UI для уточнения данных оплаты, но есть возможность отключить
        ///     применение этого GUI и проводить оплату в фоне, например, на основании результата отработки предыдущего платежного процессора.
        /// </summary>
        /// <param name="sum">
        ///     Требуемая сумма платежного поступления
        /// </param>
        /// <param name="orderId">
        ///     Заказ, 
        ///     ИД заказа может быть не задан при отмене в быстром платеже
        /// </param>
        /// <param name="paymentTypeId">Тип оплаты.</param>
        /// <param name="context">Данные авторизации</param>
        /// <returns></returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // This always returns false, so silent payment is not offered. PaySilently and
            // EmergencyCancelPaymentSilently throw NotSupportedException.
            return false;
        }

        /// <summary>
        ///     Собирает данные для работы процессора.
        ///     Вызывается до открытия транзакции на сервере iikoFront.
        ///     Если кассир отменит ввод карты, выбрасывается
        ///     исключение PaymentActionCancelledException.
        /// </summary>
        /// <param name="orderId">Заказ.</param>
        /// <param name="paymentTypeId">Тип оплаты.</param>
        /// <param name="cashier">Кассир.</param>
        /// <param name="printer">Принтер для печати чеков.</param>
        /// <param name="vm">Менеджер для чтения</param>
        /// <param name="context">Данные авторизации</param>        
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager vm, IPaymentDataContext context)
        {
            // In dual bonus mode no QR is requested and no balance is checked here. Pay takes its
            // sum from the dual bonus payment items instead.
            if (ConfigFile.Instance.UseDualBonus)
            {
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            // When a BRANOREX guest is already on the order, the QR prompt is skipped and only the
            // balance is checked.
            if (BranorexHelper.IsBranorexInOrder(order))
            {
                CheckIsBonusExistToWriteOff(order);
                return;
            }

            // Запрашиваем у кассира карту (считываем магнитную карту). 
            // При этом указываем текст для вывода на экран оператора и заголовок окна.

            IInputDialogResult dialogRes = vm.ShowInputDialog(@"Просканируйте QR-Код BRANOREX", InputDialogTypes.Card);
            
            if (dialogRes == null)
            {
                // Кассир отказался от ввода карты.
                // Выбрасываем исключение PaymentActionCancelledException, 
                // тем самым вызывая прерывание оплаты.
                throw new PaymentActionCancelledException();
            }
            else
            {
                // Результат является CardInputDialogResult, 
                // поскольку мы указали тип диалога Card.
                var cardRes = dialogRes as CardInputDialogResult;

                try
                {
                    // The card result is saved as rollback data so OnPaymentAdded can restore it
                    // and attach the card to the order.
                    context.SetRollbackData(JsonConvert.SerializeObject(cardRes));
                    PluginContext.Log.Info("Added QR code data to payment contex:\n" + PluginLogger.MaskCard(cardRes?.FullCardTrack));
                }
                catch (Exception ex)
                {
                    // A failure to store the card data is only logged, and the balance check below
                    // still runs.
                    PluginLogger.LogMessError(ex);
                }
            }

            // Проверяем, достаточно ли на карте бонусов для проведения оплаты.
            CheckIsBonusExistToWriteOff(order);
        }

        public void Dispose()
        {
            subscriptions?.Dispose();
        }

        /// <summary>
        ///     Отмена платежа
        /// </summary>
        /// <param name="sum">Сумма платежа.</param>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="paymentTypeId">Id типа оплаты.</param>
        /// <param name="transactionId">TransactionId.</param>
        /// <param name="pointOfSale">Платежный терминал.</param>
        /// <param name="cashier">Кассир.</param>
        /// <param name="printer">Принтер чеков.</param>
        /// <param name="viewManager">Менеджер отображения</param>
        /// <param name="context">Данные авторизации</param>
        ///         
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }


        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// В плагине используются результат выполнения операций на BRANOREX, из сессии не были придуманы варианты временных транзакций и оплаты по тем же пути что в плагинах iiko 
        /// Используется <seealso cref="BranorexWebClient"/>
        /// Сам Вызов BRANOREX происходит в методе <seealso cref="CollectData(Guid, Guid, IUser, IReceiptPrinter, IViewManager, IPaymentDataContext)"/>
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="cashier"></param>
        /// <param name="os"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService os, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                CardInputDialogResult card = null;
                var orderBranorexData = os.TryGetOrderExternalDataByKey(order, BranorexHelper.Branorex);
                // Card data that CollectData stored as JSON is restored here and applied to the
                // order before the guest check.
                if (context.GetRollbackData() != null)
                {
                    card = JsonConvert.DeserializeObject<CardInputDialogResult>(context.GetRollbackData());
                    PluginContext.Log.Info("Get back QR code data from payment contex:\n" + PluginLogger.MaskCard(card.FullCardTrack));
                    BranorexHelper.ProcessCardSlidedInput(viewManager, order, os, card, true);
                }

                PluginContext.Log.Warn($"[OnPaymentAdded] Заказ #{order.Number} ({order.Id})");
                // The order is re-read so the guest check below sees it as it is after the card
                // data above was processed, not as the instance that was passed in.
                order = os.GetOrderById(order.Id);

                if (BranorexHelper.IsBranorexInOrder(order))
                {
                    var cardNumber = BranorexHelper.GetCardNumberFromOrder(order);

                    // The balance is fetched again for every added payment, and a failed lookup
                    // stops the payment from being added.
                    var cardBranorex = _webClient.GetCardInfo(cardNumber).Result;
                    if (!cardBranorex.IsSuccess)
                    {
                        PluginLogger.LogMessError(cardBranorex.Error);
                        throw new PaymentActionFailedException(cardBranorex.Error, false);
                    }

                    var maxSumForPayment = BranorexHelper.AvailableBonusesToWriteOff(order, cardBranorex.Data);

                    // This is the order total minus every payment already in it. With no Payments
                    // collection the result is 0 and the item is removed. For example, ResultSum
                    // 1000 with payments of 600 and 400 leaves 0, so BRANOREX cannot be added.
                    var remainingSum = (order.ResultSum - order.Payments?.Sum(payment => payment.Sum)) ?? 0;
                    if (remainingSum <= 0)
                    {
                        viewManager.ShowErrorPopup(
                            "В заказ добавлен(-ы) тип(-ы) оплаты на всю сумму заказа. Добавление типа оплаты BRANOREX невозможно.");
                        os.DeletePaymentItem(paymentItem, order, os.GetCredentials());
                        return;
                    }

                    // The item sum is set to the amount available for write-off, not to
                    // remainingSum.
                    ChangePaymentSum(maxSumForPayment, order, paymentItem, os);

                    PluginContext.Log.Info($"В заказе {order.Number} перешли к оплате, выставлено {maxSumForPayment} к оплате");
                }
                else
                {
                    PluginContext.Log.Warn($"В заказе нет гостя BRANOREX");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"[{nameof(OnPaymentAdded)}] - Error:\n {e}");
                // Every failure above, including PaymentActionFailedException, is rewrapped here
                // with only its message.
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// The sum change is tried up to 10 times, 100 ms apart. The order is re-read after each
        /// failure so the next attempt uses its current state. After the tenth failure the last
        /// exception is rethrown, which adds about 1 s of waiting in the worst case.
        /// </summary>
        private void ChangePaymentSum(decimal maxsumm, IOrder order, IPaymentItem paymentItem, IOperationService os)
        {
            var errorCount = 0;
            while (true)
            {
                errorCount++;
                try
                {
                    os.ChangePaymentItemSum(maxsumm, 0, maxsumm, paymentItem, order, os.GetCredentials());
                    break;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                    order = os.GetOrderById(order.Id);
                    if (errorCount < 10)
                        continue;
                    else
                        throw;
                }
            }
        }

        /// <summary>
        /// Данный метод вызывается после нажатия кнопки "назад" на экране редактирования ввода суммы оплаты.
        /// В данный момент не используется.
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">платеж</param>
        /// <param name="cashier">кассир</param>
        /// <param name="operationService">основной рабочий объект</param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Оплата заказа (проведение оплаты)
        /// </summary>
        /// <param name="order">Оплачиваемый заказ.</param>
        /// <param name="sum">Сумма оплаты.</param>
        /// <param name="paymentType">Тип оплаты.</param>
        /// <param name="transactionId">Идентификатор транзакции.</param>
        /// <param name="pointOfSale">Платежный терминал.</param>
        /// <param name="cashier">Кассир.</param>
        /// <param name="printer">Принтер.</param>
        /// <param name="viewManager">Менеджер окон.</param>
        /// <param name="context">Данные авторизации, полученные методом CollectData.</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService os, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only exactly 0 is rejected here.
            if (sum == 0)
            {
                var message = "Сумма оплаты бонусам BRANOREX должна быть больше 0";
                PluginLogger.LogMessError(message);
                throw new PaymentActionFailedException(message);
            }

            // In dual bonus mode the sum passed in is ignored and rebuilt from the internal and
            // external bonus payment items, with a missing item counting as 0. For example, 200 +
            // 150 gives 350.
            if (ConfigFile.Instance.UseDualBonus)
            {
                var internalPayment = BranorexPaymentHandler.GetPaymentItem(order, ConfigFile.Instance.InternalPaymentId);
                var externalPayment = BranorexPaymentHandler.GetPaymentItem(order, ConfigFile.Instance.ExternalPaymentId);

                PluginContext.Log.Info($"Internal payment amount {internalPayment?.Sum ?? 0}");
                PluginContext.Log.Info($"External payment amount {externalPayment?.Sum ?? 0}");

                sum = (internalPayment?.Sum ?? 0) + (externalPayment?.Sum ?? 0);
            }

            PluginContext.Log.Info($"Оплата заказа {order.Number} на сумму {sum}");

            try
            {
                var cardInfo = BranorexHelper.GetCardInfoFromOrder(order);
                // A transaction already recorded for this order is reused instead of being sent
                // again, so repeating Pay for the same order charges the card once. Only the first
                // call sends the transaction and caches the response.
                var sendedTransactionResponse = BranorexHelper.GetSendedTransactionFromOrder(order.Id);
                if (sendedTransactionResponse == null)
                {
                    // Wait blocks until the server answers. Failures then arrive wrapped in
                    // AggregateException, which is why the catch below builds its message with
                    // GetAggregateMessage.
                    Task.Run(
                        async () =>
                            sendedTransactionResponse = await _webClient.PayOrReturn(order, sum, cardInfo, false, nameof(Pay)))
                        .Wait();
                    order = os.GetOrderById(order.Id);
                    BranorexHelper.AddSendedTransactionToOrder(sendedTransactionResponse, order.Id);
                }
                else
                {
                    PluginContext.Log.Info(
                        "Транзакция по заказу была отправлена \u200B\u200Bранее, информация из кеша добавлена \u200B\u200Bв контекст платежа.");
                }

                order = os.GetOrderById(order.Id);
                // The slip from the sent or cached response becomes the payment's custom data.
                context.SetCustomData(sendedTransactionResponse.OutBuf.TrResponse.Transaction.Slip);
                PluginContext.Log.Info(cardInfo.Holder);
                PluginContext.Log.Info(sendedTransactionResponse.OutBuf.TrResponse.Transaction.Slip);

                // After a successful payment the order's id is taken off RefundedOrders, so a
                // later ReturnPayment for it is not skipped. The id of the order it storns is
                // removed only when the order's own id was not in the list.
                if (!RefundedOrders.Remove(order.Id) && order.StornedOrderId != null)
                    RefundedOrders.Remove(order.StornedOrderId.Value);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
                throw new PaymentActionFailedException(PluginLogger.GetAggregateMessage(e), sendTransactionError: true);
            }
        }
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        ///     Проводит возвращение оплаты.
        ///     Значения Guid, определяемые методом CollectData, передаются вместе с параметром context в каждый вызов метода.
        ///     В случае возникновения сбоя выбрасывает исключение с типом PaymentActionFailedException.
        /// </summary>
        /// <param name="sum">Сумма поступления.</param>
        /// <param name="orderId">Заказ, к которому относится поступление, null - при возврате в быстром платеже</param>
        /// <param name="paymentTypeId">Тип поступления.</param>
        /// <param name="transactionId">Идентификатор продажи, введенный в методе CollectData.</param>
        /// <param name="pointOfSale">Платежный терминал.</param>
        /// <param name="context">Данные авторизации</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null orderId, as in a quick-payment refund, makes this cast throw. The catch
                // below turns that into PaymentActionFailedException.
                var order = PluginContext.Operations.GetOrderById((Guid)orderId);
                // The refund is skipped when this order, or the order it storns, was already
                // refunded here. Pay removes the entry again.
                if (RefundedOrders.Contains(order.Id) || order.StornedOrderId != null && RefundedOrders.Contains(order.StornedOrderId.Value))
                {
                    PluginContext.Log.Warn($"CancelPayment skipped: Order #{order.Number}[{order.Id}] is already refunded or has a refunded related order.");
                    return;
                }

                // In dual bonus mode the incoming sum is replaced by the internal plus the
                // external bonus payment items, and a missing item counts as 0. For example,
                // internal 300 with no external item gives 300.
                if (ConfigFile.Instance.UseDualBonus)
                {
                    var internalPayment = BranorexPaymentHandler.GetPaymentItem(order, ConfigFile.Instance.InternalPaymentId);
                    var externalPayment = BranorexPaymentHandler.GetPaymentItem(order, ConfigFile.Instance.ExternalPaymentId);

                    PluginContext.Log.Info($"Internal payment amount {internalPayment?.Sum ?? 0}");
                    PluginContext.Log.Info($"External payment amount {externalPayment?.Sum ?? 0}");

                    sum = (internalPayment?.Sum ?? 0) + (externalPayment?.Sum ?? 0);
                }

                PluginContext.Log.Info($"Возврат оплаты заказа {order.Number} на сумму {sum}");

                var cardInfo = BranorexHelper.GetCardInfoFromOrder(order);

                var sendedTransactionResponse = _webClient.PayOrReturn(order, sum, cardInfo, true, nameof(ReturnPayment)).Result;
                context.SetRollbackData(sendedTransactionResponse.OutBuf.TrResponse.Transaction.Slip);
                PluginContext.Log.Info(cardInfo.Holder);
                PluginContext.Log.Info(sendedTransactionResponse.OutBuf.TrResponse.Transaction.Slip);
                // The id is recorded only after the server call succeeded, so a failed refund can
                // be tried again.
                RefundedOrders.Add(order.Id);
            }
            catch (Exception e)
            {
                PluginLogger.LogMessError(e);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// This list is shared by every processor instance for the life of the process. An id stays
        /// in it until Pay runs for that order, or for an order that storns it.
        /// </summary>
        public static readonly List<Guid> RefundedOrders = new List<Guid>();

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        /// <summary>
        ///     Проверяет бонус на карте. Если бонусов нет, выводит уведомление, и прерывает транзакцию.
        /// </summary>
        /// <param name="order">Оплачиваемый заказ.</param>
        private void CheckIsBonusExistToWriteOff(IOrder order)
        {
            // The balance checked here was already converted from hundredths by GetCardInfo.
            try
            {
                var cardNumber = BranorexHelper.GetCardNumberFromOrder(order);
                // An empty card number means no guest is attached to the order, so the cashier is
                // told to leave payment and scan the QR on the order screen.
                if (string.IsNullOrEmpty(cardNumber))
                {
                    throw new PaymentActionFailedException($"Выйдите из экрана оплаты, просканируйте QR гостя на экране заказа и попробуйте оплатить снова.");
                }

                PluginContext.Log.Warn($"[{nameof(CheckIsBonusExistToWriteOff)}] Заказ #{order.Number} ({order.Id})");
                var cardBranorex = _webClient.GetCardInfo(cardNumber).Result;
                if (!cardBranorex.IsSuccess)
                {
                    PluginLogger.LogMessError(cardBranorex.Error);
                    throw new PaymentActionFailedException(cardBranorex.Error, false);
                }

                // A zero or negative balance blocks the payment.
                if (cardBranorex.Data.Summa <= 0)
                {
                    var message = $"Баланс в системе лояльности '{cardBranorex.Data.Summa}', оплата заказа невозможна.";
                    PluginLogger.LogMessError(message);
                    throw new PaymentActionFailedException(message);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"[{nameof(CheckIsBonusExistToWriteOff)}] - Error:\n {e}");
                // Throw without an argument keeps the original exception and its stack.
                throw;
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Deleting this payment also removes the BRANOREX payment held through
            // BranorexPaymentHandler, when one exists.
            if (BranorexPaymentHandler.HasExistingBranorexPayment(order))
            {
                BranorexPaymentHandler.DeleteBranorexPayment(order, operationService);
            }
        }
    }
}
