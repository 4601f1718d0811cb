// Stand-in for the front program's data: users, orders and payments that the host program makes
// from typed commands and hands to the plug-in through the API's interfaces.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Host
{
    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        [JsonIgnore]
        public bool IsSessionOpen { get; set; }
        public List<Role> Roles { get; } = new List<Role>();
        public IEnumerable<IRole> GetUserRoles() => Roles;
    }

    public class PaymentType : IPaymentType
    {
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public Guid? StornedOrderId { get; set; }
        public bool WasPrepaid { get; set; }
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
    }

    public class OrderItem : IOrderProductItem, IOrderModifierItem
    {
        public string Name { get; set; }
    }

    public class CafeSession : ICafeSession
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }
}
