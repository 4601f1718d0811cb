/*
 * Storage record linking an order's Guid to an integer number.
 */
using System;

namespace Resto.Front.Api.TitanPosPlugin
{ 
    public class StorageData : IStorageItem
    {
        public Guid orderId { get; set; }
        public int number { get; set; }
    }
}
