// Stand-in for Get.Common's SerializableCache: a dictionary kept in its JSON file and read back when created.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _path;

        public SerializableCache(string path)
        {
            _path = path;
            KeyValuePair = File.Exists(path)
                ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(path)) ?? new Dictionary<TKey, TValue>()
                : new Dictionary<TKey, TValue>();
        }

        public Dictionary<TKey, TValue> KeyValuePair { get; }

        public void AddOrUpdate(TKey key, TValue value)
        {
            lock (KeyValuePair)
            {
                KeyValuePair[key] = value;
                Save();
            }
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            lock (KeyValuePair) return KeyValuePair.TryGetValue(key, out value);
        }

        public void Clear()
        {
            lock (KeyValuePair)
            {
                KeyValuePair.Clear();
                Save();
            }
        }

        private void Save() => File.WriteAllText(_path, JsonConvert.SerializeObject(KeyValuePair, Formatting.Indented));
    }
}
