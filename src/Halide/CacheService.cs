/*
 * Keeps values by key in a thread-safe in-memory dictionary. Set overwrites any existing entry,
 * and Get returns the default of T both when the key is missing and when the stored value is not a
 * T.
 */
using System.Collections.Concurrent;

namespace Halide
{
    public interface ICacheService
    {
        T Get<T>(string key);
        void Set(string key, object value);
        void Delete(string key);
    }

    // an in-memory cache for the application's lifetime
    public class CacheService : ICacheService
    {
        private readonly ConcurrentDictionary<string, object> items = new ConcurrentDictionary<string, object>();

        public T Get<T>(string key)
        {
            return items.TryGetValue(key, out object value) && value is T item ? item : default;
        }

        public void Set(string key, object value)
        {
            items[key] = value;
        }

        public void Delete(string key)
        {
            items.TryRemove(key, out _);
        }
    }
}
