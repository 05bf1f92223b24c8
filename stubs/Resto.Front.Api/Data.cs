// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the data a plug-in reads.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Update
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemCourse
    {
        Undefined
    }

    public enum PaymentStatus
    {
        New,
        Processed
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        bool WasPrepaid { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        Guid LastChangedTerminalId { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string OriginName { get; }
    }

    public interface IOrderProductItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Sum { get; }
        string Comment { get; }
        IReadOnlyList<IProduct> Modifiers { get; }
    }

    public interface IOrderGuestItem
    {
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
    }

    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IPhone> Phones { get; }
        string CardNumber { get; }
    }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Sku { get; }
        decimal Price { get; }
    }

    public interface IProductSize
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class BillCheque
    {
        /// <summary>Printed before the bill's footer; null prints nothing.</summary>
        public XElement BeforeFooter { get; set; }
    }
}
