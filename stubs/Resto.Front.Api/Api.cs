// Stand-in for iikoFront's plug-in API (Resto.Front.Api): only the types and members that the
// plug-in's files call, written from those calls. InMemoryFront (beside this file) plays the host.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, object arg);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<Guid> CashChequePrinting { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> NavigatingFromPaymentScreen { get; }
    }

    public interface IOperationService
    {
        ICredentials GetCredentials();
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByPin(string pin);

        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        PastOrder GetPastOrder(Guid orderId);
        void CancelBill(IOrder order, ICredentials credentials);

        IReadOnlyList<IClient> SearchClients(string value, ICredentials credentials, SearchType searchType, ClientFields fields);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        void ChangeClientPhones(List<PhoneDto> phones, IClient client, ICredentials credentials);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient GetClientById(Guid clientId);
        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDiscountType GetDiscountTypeById(Guid id);
        IDiscountType TryGetDiscountTypeById(Guid id);
        void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);

        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal? secondSum, decimal? thirdSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);

        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData(string data);
        string GetRollbackData();
        void SetCustomData(string data);
    }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager vm, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService os, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService os, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static bool AddClientToOrder(this IOperationService os, ICredentials credentials, IOrder order, IClient client) => os.AddClientToOrder(order, client, credentials);

        public static void RemoveOrderClient(this IOperationService os, ICredentials credentials, IOrder order, IClient client) => os.RemoveOrderClient(order, client, credentials);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool sendTransactionError = false) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Операция отменена") { }
    }

    public class EntityAlreadyInUseException : Exception { }

    public class EntityModifiedException : Exception { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser { string Name { get; } }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone { string Value { get; } bool IsMain { get; } }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { ByCard, ByPhone }
    public enum ClientFields { CardNumber, Phone }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque { }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICafeSession { Guid Id { get; } int Number { get; } }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { Guid Id { get; } }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeSale
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    public class CashRegisterChequeExtensions
    {
        public Guid? PastOrderId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Devices
{
    public class BeforeDoCheckActionResult
    {
        public List<Document> AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { Guid Id { get; } }
    public interface ITerminal { Guid Id { get; } string Name { get; } }
    public interface ITerminalsGroup { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash = 0, Card = 1, Credit = 2, External = 3 }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum ProductType { Dish, Modifier, Service }

    public interface IProductCategory { Guid Id { get; } string Name { get; } }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Cost { get; }
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Cost { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool Deleted { get; }
    }

    public interface IDiscountItem { IDiscountType DiscountType { get; } }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
    }

    public interface ITable { int Number { get; } }
    public interface IGuest { Guid Id { get; } }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        Guid? StornedOrderId { get; }
        decimal ResultSum { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
    }

    public class PastOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int CafeSessionNumber { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { }

    public interface IEditSession
    {
        void AddDiscount(IDiscountType discountType, IOrderStub order);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult { }

    public class CardInputDialogResult : IInputDialogResult
    {
        public string FullCardTrack { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        public string Track3 { get; set; }
    }

    public class DecimalInputDialogResult : IInputDialogResult
    {
        public decimal Decimal { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    [Flags]
    public enum InputDialogTypes { Card = 1, CardSlideOrInput = 2, Number = 4 }

    public enum NumericInputMode { Integer, Decimal }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public decimal MaxDecimalValue { get; set; }
        public decimal MinDecimalValue { get; set; }
        public decimal DefaultDecimalValue { get; set; }
    }

    public interface IReceiptPrinter { }

    /// <summary>Dialogs shown to the cashier; the caller of InMemoryFront supplies it.</summary>
    public interface IViewManager
    {
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialValue = null, string hint = null, string tabTitle = null);
        IInputDialogResult ShowExtendedInputDialog(string title, string text, ExtendedInputDialogSettings settings);
        bool ShowYesNoPopup(string title, string text);
        void ShowErrorPopup(string text);
    }
}
