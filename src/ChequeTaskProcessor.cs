/*
 * Runs a loyalty accrual or refund for an order through the web client just before its cheque
 * prints, and appends a stored slip text after the cheque. When a Z-report ends the session, it
 * backs up the record of sent transactions and resets it. BeforeDoCheckAction stores each accrual
 * through BranorexHelper and each refund in an in-memory list. AfterZReport writes those accruals
 * to a JSON file named after the session id and then clears both the accrual record and the refund
 * list. Both hooks share one static id-and-time pair, so a repeat call for the same id within five
 * seconds is ignored.
 */
using LormeDor.Front.Branorex.Extra;
using LormeDor.Front.Branorex.BranorexApi;
using LormeDor.Front.Branorex.BranorexApi.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Task = System.Threading.Tasks.Task;

namespace LormeDor.Front.Branorex
{
    internal sealed class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => false;
        private readonly BranorexWebClient _webClient;
        /// <summary>
        /// Last order or session id handled and when; static, so it is shared by every instance and
        /// by both hooks, and an order id and a session id overwrite each other.
        /// </summary>
        private static KeyValuePair<Guid, DateTime> _lastProcessed = new KeyValuePair<Guid, DateTime>(Guid.Empty, DateTime.Now);

        /// <summary>
        /// All calls go through the one shared web client instance.
        /// </summary>
        public ChequeTaskProcessor() => _webClient = BranorexWebClient.Instance;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager) { }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            ICafeSession cafeSessionInfo = PluginContext.Operations.TryGetCafeSessionByCashRegister(device);
            // Nothing is cleared when no session is found; a second call for the same session at
            // t+3 s returns, while one at t+6 s runs again.
            if (cafeSessionInfo == null || _lastProcessed.Key == cafeSessionInfo.Id && DateTime.Now < _lastProcessed.Value.AddSeconds(5)) return;

            // The backup comes before clearing: WriteDataToBackupFile rethrows on failure, so an
            // exception here skips the clearing and the stamp below and keeps the records.
            if (Settings.Default.BackupTransactionsResultCl)
                WriteDataToBackupFile(cafeSessionInfo);

            BranorexHelper.SendedTransactionsResults.Clear();
            _refundedTransactionsList.Clear();
            _lastProcessed = new KeyValuePair<Guid, DateTime>(cafeSessionInfo.Id, DateTime.Now);
        }

        /// <summary>
        /// Ids of orders whose refund went through this session; checked so a second refund cheque
        /// for the same order sends nothing, and emptied on Z-report.
        /// </summary>
        private readonly List<Guid> _refundedTransactionsList = new List<Guid>();
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                IOperationService op = PluginContext.Operations;
                XElement paymentSplit = null;

                IOrder order = op.TryGetOrderById(chequeTask.OrderId);
                // The five-second check runs before the order null check, so the stamp is also set
                // for orders that are not found.
                if (_lastProcessed.Key == chequeTask.OrderId && DateTime.Now < _lastProcessed.Value.AddSeconds(5))
                    return null;
                _lastProcessed = new KeyValuePair<Guid, DateTime>(chequeTask.OrderId, DateTime.Now);

                if (order == null)
                {
                    // A missing current order is treated as a closed-session order; the cast
                    // throws if PastOrderId has no value.
                    PastOrder pastOrder = op.GetPastOrder((Guid)chequeExtensions.PastOrderId);
                    PluginContext.Log.Error($"Заказ находится в закрытой кассовой смены. Отсутствует информация о госте. № кассовой смены: {pastOrder.CafeSessionNumber}, Заказ: {pastOrder.Number}");
                    return null;
                }

                PluginContext.Log.Info($"Вызвано событие перед печатью чека по заказу #{order.Number}");

                // A sale whose name contains "предоплата" in any letter case returns null at once,
                // so nothing is sent and SlipText is left as it is.
                if (chequeTask.Sales.Any(c => c.Name.ToLower().Contains("предоплата"))) return null;

                if (BranorexHelper.IsBranorexInOrder(order))
                {
                    // Collects the payment types bound to this plugin's payment processor key; an
                    // order already paid with one of them gets no separate accrual here.
                    List<Guid> paymentTypesIds = new List<Guid>();
                    foreach (IPaymentType pt in PluginContext.Operations.GetPaymentTypes())
                        if (PluginContext.Operations.GetPaymentSystemKey(pt) == BranorexPlugin.PaymentProcessor.PaymentSystemKey)
                            paymentTypesIds.Add(pt.Id);

                    if (!order.Payments.Any(p => paymentTypesIds.Contains(p.Type.Id)))
                    {
                        // Skips the send when this same order was last handled in the same
                        // sale-or-refund direction.
                        if (!(order.Id == BranorexPlugin.OrderIdBRANOREX && BranorexPlugin.IsRefund == chequeTask.IsRefund))
                        {
                            TransactionsResultCl transaction = BranorexHelper.GetSendedTransactionFromOrder(order.Id);
                            // A sale sends only when no transaction is stored for the order, and a
                            // refund sends only when the order is not in the refund list;
                            // otherwise the repeat is just logged.
                            if ((!chequeTask.IsRefund && transaction is null) || (chequeTask.IsRefund && !_refundedTransactionsList.Contains(order.Id)))
                            {
                                CardInfo cardInfo = BranorexHelper.GetCardInfoFromOrder(order);
                                if (cardInfo is null)
                                {
                                    PluginLogger.LogMessError("cardwrf вернуло null выходим из BeforeDoCheckAction, ");
                                    // Logged and rethrown by the catch below, so the caller
                                    // receives this exception.
                                    throw new PaymentActionFailedException($"Клиент не является гостем BRANOREX!", false);
                                }

                                //Способ при котором оплата не приостанавливается. Чек не будет печататься пока не завершиться функция PayOrReturn
                                Task.Run(() => transaction = this._webClient.PayOrReturn(order, 0, cardInfo, chequeTask.IsRefund, "BeforeDoCheckAction").Result).Wait();
                                // The response slip is only logged here; what gets appended to the
                                // cheque comes from BranorexPlugin.SlipText.
                                string slip = transaction.OutBuf.TrResponse.Transaction.Slip;
                                if (!chequeTask.IsRefund)
                                {
                                    BranorexHelper.AddSendedTransactionToOrder(transaction, order.Id);
                                    PluginContext.Log.Info("Для гостя " + cardInfo.Holder + " успешно прошло накопление бонусов\n" + slip);
                                }
                                else
                                {
                                    PluginContext.Log.Info("Для гостя " + cardInfo.Holder + " успешно прошел возврат бонусов\n" + slip);
                                    _refundedTransactionsList.Add(order.Id);
                                }
                            }
                            else
                                PluginContext.Log.Info("Повторная попытка отправить заказ");

                            // Set on both the send and the repeat path, feeding the check at the
                            // top of this block.
                            BranorexPlugin.OrderIdBRANOREX = order.Id;
                            BranorexPlugin.IsRefund = chequeTask.IsRefund;
                        }
                        else
                            PluginContext.Log.Info("Повторная обработка заказа");
                    }
                    else
                        PluginContext.Log.Info("В заказе присутствует тип оплаты BRANOREX");
                }
                else
                    PluginContext.Log.Info("Гость не является гостем BRANOREX");

                // SlipText is read once and then cleared, so it is appended to one cheque only.
                string paymentSplitText = BranorexPlugin.SlipText;
                if (paymentSplitText != null)
                    paymentSplit = new XElement("split", paymentSplitText + "\n");
                BranorexPlugin.SlipText = null;


                // A result with one after-cheque document is returned even when no slip exists, in
                // which case its markup is null.
                return new BeforeDoCheckActionResult()
                {
                    AfterCheque = new List<Document>()
                                        {new Document() {Markup = paymentSplit}}
                };
            }
            catch (Exception e)
            {
                // Every failure is logged and rethrown unchanged.
                PluginLogger.LogMessError(e, "");
                throw;
            }
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier,
                                IViewManager viewManager)
        { }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
                                 bool isCloseSession, IUser cashier, IViewManager viewManager)
        { }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        { }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        { }

        private void CheckBackupDirectory()
        {
            // The backup folder lives under the plugin data storage directory.
            string backupDir = PluginContext.Integration.GetDataStorageDirectoryPath() + @"\BackupsTransactions";
            // Only the last path segment is kept, and it is used only in log messages.
            string dirName = backupDir.Split(new char[] { '\\' }).Last().Replace(@"\", string.Empty);
            try
            {
                // An existing folder is only reported as a warning; any I/O failure is logged and
                // rethrown.
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                    PluginContext.Log.Info("The Directory \"" + dirName + "\" successfully created.");
                }
                else
                    PluginContext.Log.Warn("The Directory \"" + dirName + "\" already exists. Data will be written to it.");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error in method {nameof(CheckBackupDirectory)}. " +
                                        $"Failed to create directory \"{dirName}\".\n {e}");
                throw;
            }
        }

        private void WriteDataToBackupFile(ICafeSession cafeSessionInfo)
        {
            try
            {
                CheckBackupDirectory();
                // Same path as in CheckBackupDirectory, rebuilt here.
                string dir = PluginContext.Integration.GetDataStorageDirectoryPath() + @"\BackupsTransactions";

                // One file per session id; a later write for the same session overwrites it.
                string fullFileNameBackup = dir + $@"\{cafeSessionInfo.Id}.json";

                // With no stored transactions, a JSON string message is written instead, so a file
                // exists for every backed-up session.
                if (BranorexHelper.SendedTransactionsResults.KeyValuePair.Count != 0)
                {
                    File.WriteAllText(fullFileNameBackup, JsonConvert.SerializeObject(BranorexHelper.SendedTransactionsResults));
                    PluginContext.Log.Info($"Backup for cafe session number: {cafeSessionInfo.Number} successfully created. " +
                                           $"Name File: \"{cafeSessionInfo.Id}.json\".");
                }
                else
                {
                    File.WriteAllText(fullFileNameBackup, JsonConvert.SerializeObject("Нет данных для записи в backup файл."));
                    PluginContext.Log.Warn($"Backup for cafe session number: {cafeSessionInfo.Number} has been created. " +
                                           $"But there is no data to write to the file.");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Error in method {nameof(WriteDataToBackupFile)}. " +
                                        $"Failed to write transaction in file.\n{e}");
                throw;
            }
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        { }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        { }

    }
}
