/*
 * Keeps one object of type T in memory and mirrors it to a JSON file in the plugin's data storage
 * directory. The constructor loads the file or starts from a new T, then writes it back at once;
 * Update and RemoveAllData change the object under a lock and save after each change.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Resto.Front.Api.TitanPosPlugin
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        private readonly object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename; 
            var fullPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

            if (!File.Exists(fullPath))
            {
                data = new T();
            }                
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(fullPath));
                // A file holding the JSON literal null deserializes to null, so a fresh T is used
                // instead.
                if (data == null)
                    data = new T();
            }

            // Saving right away creates the file on first use.
            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    JsonConvert.SerializeObject(data, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            }
        }

        public void RemoveAllData()
        {
            lock (lock_obj)
            {
                data = new T();
                Save();
            }
        }

        public void Update(Action<T> update)
        {
            lock (lock_obj)
            {
                update(data);
                Save();
            }
        }

        /// <summary>
        /// Returns a deep copy made by a JSON round trip, so callers can change it without touching
        /// the stored object.
        /// </summary>
        public T Snapshot()
        {
            lock(lock_obj)
            {
                var settings = new JsonSerializerSettings() { ReferenceLoopHandling=ReferenceLoopHandling.Ignore};
                var json = JsonConvert.SerializeObject(data,settings);
                return JsonConvert.DeserializeObject<T>(json,settings);
            }
        }

        /// <summary>
        /// Unlike Snapshot, returns the live object; the lock covers only the read, so changes made
        /// through it bypass the lock and reach the file only on a later Save.
        /// </summary>
        public T GetData()
        {
            lock (lock_obj)
            {
                return data;
            }
        }

    }
}
