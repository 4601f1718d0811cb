using System;

namespace Resto.Front.Api.TitanPosPlugin
{
    /// <summary>
    /// Storage entries are keyed by the order they belong to.
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; set; }

    }
}
