/*
 * Stores a list of items tied to orders in one JSON file through Storage, saving after each add or
 * removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.TitanPosPlugin
{    
    public class ListStorage<T> where T: IStorageItem
    {
        Storage<List<T>> storage;

        public ListStorage(String filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item)
        {
            storage.Update(list => list.Add(item));
        }

        public void RemoveData(Guid OrderId)
        {
            // Removes every entry with this orderId, not just the first.
            storage.Update(list => list.RemoveAll(a=>a.orderId == OrderId));

        }

        internal T GetData(Guid OrderId)
        {
            // AddData doesn't check for duplicates, so several entries can share an orderId; the
            // last one added is returned, or default(T) if none matches.
            return storage.GetData().LastOrDefault(a =>a.orderId == OrderId);
        }

        internal void Save()
        {
            storage.Save();
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
