// Stand-in for the DSLCommon library: a small thread-safe cache whose entries expire.
using System;
using System.Collections.Generic;

namespace DSLCommon.Base
{
    /// <summary>
    /// Entries live for the given number of seconds after they were last written (the progress
    /// monitor caches its answers for 5).
    /// </summary>
    public class LocalCache<T>
    {
        private readonly TimeSpan lifetime;
        private readonly Dictionary<string, KeyValuePair<DateTime, T>> items = new Dictionary<string, KeyValuePair<DateTime, T>>();

        public LocalCache(int seconds)
        {
            lifetime = TimeSpan.FromSeconds(seconds);
        }

        public bool TryGet(string key, out T value)
        {
            lock (items)
            {
                KeyValuePair<DateTime, T> item;
                if (items.TryGetValue(key, out item) && item.Key > DateTime.UtcNow)
                {
                    value = item.Value;
                    return true;
                }
                items.Remove(key);
                value = default(T);
                return false;
            }
        }

        public void AddOrUpdate(string key, T value)
        {
            lock (items)
            {
                items[key] = new KeyValuePair<DateTime, T>(DateTime.UtcNow + lifetime, value);
            }
        }
    }
}
