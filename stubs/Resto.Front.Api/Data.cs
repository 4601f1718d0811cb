// Stand-in for the front program's plug-in API (Resto.Front.Api.Data.*): only the members the
// plug-in uses. Orders, users and payments are filled by the host program (stubs/Host).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class ChequeExtensions
    {
        public XElement BeforeHeader { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
        WaitingForPreliminaryPayment
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        Guid? StornedOrderId { get; }
        bool WasPrepaid { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderProductItem
    {
        string Name { get; }
    }

    public interface IOrderModifierItem
    {
        string Name { get; }
    }

    public class OrderItemIdentifierCode
    {
        public string Code { get; set; }
    }

    public interface ICafeSession
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Credit
    }

    public interface IPaymentType
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IRole
    {
        string Name { get; }
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
        IEnumerable<IRole> GetUserRoles();
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Number,
        String
    }

    public enum NumericInputMode
    {
        None,
        Integer
    }

    public class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public abstract class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number) => Number = number;
        public int Number { get; }
    }

    public class StringInputDialogResult : InputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }
}
