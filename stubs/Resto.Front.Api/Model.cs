// Stand-in for iikoFront's data objects: the in-memory entities that InMemoryFront keeps and hands
// to the plug-in through the Resto.Front.Api interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public class Entity : ITerminal, ITerminalsGroup, IProductCategory, ICafeSession, ICashRegisterInfo, IPointOfSale, IUser, ICredentials, IReceiptPrinter, ITable, IGuest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public decimal Price { get; set; }
        public ProductType Type { get; set; }
        [JsonProperty("category")] public string CategoryName { get; set; }
        [JsonIgnore] public IProductCategory Category { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public bool Deleted { get; set; }
        public decimal Percent { get; set; }
    }

    public class Catalog
    {
        public Entity Terminal { get; set; }
        public Entity TerminalsGroup { get; set; }
        public List<Entity> Categories { get; set; }
        public List<Product> Products { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<DiscountType> DiscountTypes { get; set; }
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<Phone> PhoneList { get; set; } = new List<Phone>();
        public IReadOnlyList<IPhone> Phones { get { lock (InMemoryFront.Sync) return PhoneList.ToList(); } }
    }

    public class ItemBase
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Cost { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Cost * Amount;
    }

    public class ModifierItem : ItemBase, IOrderModifierItem { }

    public class ProductItem : ItemBase, IOrderProductItem
    {
        public List<ModifierItem> Modifiers { get; } = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get { lock (InMemoryFront.Sync) return Modifiers.ToList(); } }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        public string RollbackData { get; set; }
        public string CustomData { get; set; }
        public void SetRollbackData(string data) => RollbackData = data;
        public string GetRollbackData() => RollbackData;
        public void SetCustomData(string data) => CustomData = data;
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public PaymentDataContext Context { get; set; } = new PaymentDataContext();
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal? FlexibleSum { get; set; }
    }

    public class AppliedDiscount : IAppliedDiscount
    {
        public IDiscountItem Discount { get; set; }
        public decimal DiscountSum { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public Guid? StornedOrderId { get; set; }
        public Guid CafeSessionId { get; set; }
        public List<Guid> Customers { get; } = new List<Guid>();
        public List<ProductItem> ProductItems { get; } = new List<ProductItem>();
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public List<DiscountItem> DiscountItems { get; } = new List<DiscountItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        private decimal ItemsSum => ProductItems.Where(i => !i.Deleted).Sum(i => i.ResultSum + i.Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum));

        public IReadOnlyList<IAppliedDiscount> AppliedDiscounts
        {
            get
            {
                lock (InMemoryFront.Sync)
                    return DiscountItems.Select(d => (IAppliedDiscount)new AppliedDiscount
                    {
                        Discount = d,
                        DiscountSum = d.FlexibleSum ?? Math.Round(ItemsSum * ((DiscountType)d.DiscountType).Percent / 100, 2)
                    }).ToList();
            }
        }

        public decimal ResultSum { get { lock (InMemoryFront.Sync) return Math.Max(0, ItemsSum - AppliedDiscounts.Sum(d => d.DiscountSum)); } }
        public IReadOnlyList<Guid> CustomerIds { get { lock (InMemoryFront.Sync) return Customers.ToList(); } }
        public IReadOnlyList<IOrderItem> Items { get { lock (InMemoryFront.Sync) return ProductItems.ToList(); } }
        public IReadOnlyList<IPaymentItem> Payments { get { lock (InMemoryFront.Sync) return PaymentItems.ToList(); } }
        public IReadOnlyList<IDiscountItem> Discounts { get { lock (InMemoryFront.Sync) return DiscountItems.ToList(); } }
        /// <summary>
        /// Each order in this stub gets one fixed guest and one fixed table when it is built, and
        /// nothing here adds or changes them, unlike the real front, where an order's guests and
        /// tables follow what the waiter enters.
        /// </summary>
        public IReadOnlyList<IGuest> Guests { get; } = new List<IGuest> { new Entity { Name = "Гость 1", Number = 1 } };
        public IReadOnlyList<ITable> Tables { get; } = new List<ITable> { new Entity { Name = "Стол 1", Number = 1 } };
    }
}
