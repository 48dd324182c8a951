using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib
{
    /// <summary>
    /// In-memory cache; it is empty in every new process. Task callbacks write it from worker
    /// threads, so every access takes the lock.
    /// </summary>
    public class CacheService<K, V>
    {
        private Dictionary<K, V> cache = new Dictionary<K, V>();

        private object cacheLock = new object();

        public V this[K key]
        {
            get
            {
                lock (cacheLock)
                {
                    return cache[key];
                }
            }
            set
            {
                lock (cacheLock)
                {
                    cache[key] = value;
                }
            }
        }

        public bool ContainsKey(K key)
        {
            lock (cacheLock)
            {
                return cache.ContainsKey(key);
            }
        }

        public void Add(K key, V value)
        {
            lock (cacheLock)
            {
                cache.Add(key, value);
            }
        }
    }
}
