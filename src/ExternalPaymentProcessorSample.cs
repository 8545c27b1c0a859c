/*
 * Handles payment with BRANOREX loyalty bonuses inside the Resto Front payment flow. The
 * constructor registers a cheque task processor and a cash-cheque-printing subscription and keeps
 * both in one CompositeDisposable, which Dispose releases. CollectData gets the guest card from
 * the order or from a scanned QR code, saves the scan as rollback data and checks the card balance
 * through the shared web client. OnPaymentAdded reads that scan back, applies it to the order and
 * sets the payment item to the bonuses that can be written off. Pay and ReturnPayment send the
 * transaction through PayOrReturn and keep the returned slip; silent and orderless operations are
 * refused.
 */
using System;
using System.Net.NetworkInformation;
using System.Reactive.Disposables;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using LormeDor.Front.Branorex.XmlSettings;
using Leaf.xNet;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using LormeDor.Front.Branorex.Extra;

namespace LormeDor.Front.Branorex
{
    internal sealed class ExternalPaymentProcessorSample : IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Singleton client from BranorexWebClient.Instance, used for card lookups and for the pay
        /// and return calls.
        /// </summary>
        [NotNull]
        private readonly BranorexApi.BranorexWebClient _webClient;

        private string paymentSystemKey = "101 Gourmet";

        private string paymentSystemName = "101 Gourmet";

        /// <summary>
        /// Holds the two registrations made in the constructor, so one Dispose call undoes both.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        public ExternalPaymentProcessorSample()
        {
            var chequeTaskProcessor = new ChequeTaskProcessor();
            subscriptions = new CompositeDisposable()
            {
                PluginContext.Operations.RegisterChequeTaskProcessor(chequeTaskProcessor),
                PluginContext.Notifications.CashChequePrinting.Subscribe(x => CashChequePrinting(x))
            };

            _webClient = BranorexWebClient.Instance;
        }

        /// <summary>
        /// Runs on each cash cheque printing notification: it puts a new Guid in the static
        /// BranorexPlugin.OrderIdBRANOREX, clears IsRefund and returns a new CashCheque with no
        /// fields set.
        /// </summary>
        private CashCheque CashChequePrinting(Guid arg)
        {
            BranorexPlugin.OrderIdBRANOREX = Guid.NewGuid();
            BranorexPlugin.IsRefund = null;
            return new CashCheque();
        }

        public string PaymentSystemKey
        {
            get
            {
                return paymentSystemKey;
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return paymentSystemName;
            }
        }

        /// <summary>
        /// Always false, so the front does not pay silently with this type; PaySilently throws to
        /// match.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId,
            [NotNull] IPaymentDataContext context)
        {
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, [NotNull] IUser cashier, [NotNull] IReceiptPrinter printer,
            [NotNull] IViewManager vm,
            [NotNull] IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            // If the order already carries a BRANOREX card, no scan is needed and only the balance
            // is checked.
            if (order.IsBranorexInOrder())
            {
                CheckIsBonusExistToWriteOff(order);
                return;
            }

            // A null result means the cashier cancelled the dialog, which is handled below.
            IInputDialogResult inputDialogResult = vm.ShowInputDialog("Просканируйте QR-Код BRANOREX", InputDialogTypes.Card);

            if (inputDialogResult != null)
            {
                // If the dialog returns another result type, the cast gives null; Json.NET then
                // stores the text null, and OnPaymentAdded turns that back into null.
                var cardInputDialogResult = inputDialogResult as CardInputDialogResult;
                try
                {
                    // Rollback data carries the scan to OnPaymentAdded, which runs in a later
                    // call.
                    context.SetRollbackData(JsonConvert.SerializeObject(cardInputDialogResult));
                }
                catch (Exception e)
                {
                    // Serialization errors are only logged, so the balance check still runs.
                    e.LogMessError();
                }
            }
            if (inputDialogResult == null) throw new PaymentActionCancelledException();

            // Checks the order as it was loaded at the start of this method, before the scan.
            CheckIsBonusExistToWriteOff(order);
        }

        public void Dispose()
        {
            subscriptions?.Dispose();
        }

        /// <summary>
        /// The empty body means an emergency cancel does nothing and reports no error.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale,
            [CanBeNull] IUser cashier, [NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager,
            [NotNull] IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, [CanBeNull] IUser cashier, IReceiptPrinter printer,
            [NotNull] IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentAdded([NotNull] IOrder order, [NotNull] IPaymentItem paymentItem, [NotNull] IUser cashier,
            [NotNull] IOperationService os,
            [NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager, [NotNull] IPaymentDataContext context)
        {
            CardInputDialogResult resultDialog = null;
            // With no stored scan, resultDialog stays null and the helper is called without card
            // input.
            if (context.GetRollbackData() != null)
            {
                resultDialog = JsonConvert.DeserializeObject<CardInputDialogResult>(context.GetRollbackData());
            }

            BranorexHelper.ProcessCardSlidedInput(viewManager, order, os, resultDialog, true);

            // Reloaded so that the card check sees any change the helper made through os.
            var paymentOrder = os.GetOrderById(order.Id);
            if (paymentOrder.IsBranorexInOrder())
            {
                var cardNumber = paymentOrder.GetCardNumberFromOrder();
                // If the lookup fails, the error is logged and the payment is stopped with the
                // server's message.
                var dataResult = _webClient.GetCardInfo(cardNumber);
                if (!dataResult.IsSuccess)
                {
                    dataResult.Error.LogMessError();
                    throw new PaymentActionFailedException(dataResult.Error);
                }

                // The computed amount goes into the first and third arguments and 0 into the
                // second.
                var availablePay = paymentOrder.AvailableBonusesToWriteOff(dataResult.Data);
                os.ChangePaymentItemSum(availablePay, 0, availablePay, paymentItem, paymentOrder, os.GetCredentials());
                PluginLogger.LogInfo($"В заказе {order.Number} перешли к оплате, выставлена {availablePay} к оплате");
            }
        }

        public bool OnPreliminaryPaymentEditing([NotNull] IOrder order, [NotNull] IPaymentItem paymentItem, [NotNull] IUser cashier,
            [NotNull] IOperationService operationService, [NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager,
            [NotNull] IPaymentDataContext context)
        {
            return true;
        }

        public void Pay(decimal sum, [NotNull] IOrder order, [NotNull] IPaymentItem paymentItem, Guid transactionId,
            [NotNull] IPointOfSale pointOfSale, [CanBeNull] IUser cashier, [NotNull] IOperationService os, [NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager,
            [NotNull] IPaymentDataContext context)
        {
            // Only an exact zero is rejected: a sum of 0 fails here, while a sum of 150 goes on to
            // the web call.
            if (sum == 0)
            {
                var msgError = "Сумма оплаты бонусам BRANOREX должна быть больше 0";

                msgError.LogMessError();
                throw new PaymentActionFailedException(msgError);
            }

            PluginLogger.LogInfo($"Оплата заказа {order.Number} на сумму {sum}");
            try
            {
                var cardInfo = order.GetCardInfoFromOrder();

                // The false flag marks a payment; ReturnPayment passes true for the same call.
                TransactionsResultCl tResult = _webClient.PayOrReturn(order, sum, cardInfo, false);
                order = os.GetOrderById(order.Id); // боремся с рейсингом - получаем последнюю версию заказа, т.к. мог поменяться после списания

                // The slip is kept as custom data for the payment. A null anywhere in this
                // property chain throws and is caught below.
                context.SetCustomData(tResult.OutBuf.TrResponse.Transaction.Slip);

                PluginLogger.LogInfo(cardInfo.Holder);
                tResult.OutBuf.TrResponse.Transaction.Slip.LogMessInfo();
            }
            catch (Exception ex)
            {
                ex.LogMessError();
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, [CanBeNull] IUser cashier,
            IReceiptPrinter printer, [NotNull] IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            [NotNull] IPointOfSale pointOfSale, [CanBeNull] IUser cashier, [NotNull] IReceiptPrinter printer,
            [NotNull] IViewManager viewManager, [NotNull] IPaymentDataContext context)
        {
            var os = PluginContext.Operations;
            try
            {
                // A null orderId makes .Value throw InvalidOperationException, which the catch
                // below turns into a failed payment.
                var order = os.GetOrderById(orderId.Value);
                PluginLogger.LogInfo($"Возврат оплаты заказа {order.Number} на сумму {sum}");
                var cardInfo = order.GetCardInfoFromOrder();

                TransactionsResultCl tResult = _webClient.PayOrReturn(order, sum, cardInfo, true);

                // Unlike Pay, a return stores its slip as rollback data, not custom data.
                context.SetRollbackData(tResult.OutBuf.TrResponse.Transaction.Slip);

                PluginLogger.LogInfo(cardInfo.Holder);
                tResult.OutBuf.TrResponse.Transaction.Slip.LogMessInfo();
            }
            catch (Exception ex)
            {
                ex.LogMessError();
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            [NotNull] IPointOfSale pointOfSale,
            [CanBeNull] IUser cashier, [NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stops the payment in three cases: the order has no card number, the card lookup fails,
        /// or the balance is not positive.
        /// </summary>
        private void CheckIsBonusExistToWriteOff(IOrder order)
        {
            var cardNumber = order.GetCardNumberFromOrder();

            if (string.IsNullOrEmpty(cardNumber))
            {
                // The message tells the cashier to leave the payment screen, scan the guest QR on
                // the order screen and pay again.
                throw new PaymentActionFailedException("Выйдите из экрана оплаты, просканируйте QR гостя на экране заказа и попробуйте оплатить снова.");
            }
            var dataResult = _webClient.GetCardInfo(cardNumber);
            if (!dataResult.IsSuccess)
            {
                dataResult.Error.LogMessError();
                throw new PaymentActionFailedException(dataResult.Error);
            }

            // A balance of 0 or less blocks payment: Summa 0 fails, while Summa 0.01 passes.
            if (dataResult.Data.Summa <= 0)
            {
                string msgError =
                    $"Баланс в системе лояльности '{dataResult.Data.Summa}', оплата заказа невозможна.";
                msgError.LogMessError();
                throw new PaymentActionFailedException(msgError);
            }
        }

    }
}
