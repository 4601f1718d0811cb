/*
 * Declares a contract for stored items that carry an order identifier.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
