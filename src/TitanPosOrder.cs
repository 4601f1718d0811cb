/*
 * Holds one order's id, status, result and discount sums, and a nullable StornedOrderId that stays
 * null when not set.
 */
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class TitanPosOrder
    {
        public Guid Id { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public Guid? StornedOrderId { get; set; }
        public decimal DiscountSum { get; set; }
    }
}
