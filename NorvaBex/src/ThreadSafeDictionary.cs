using System.Collections.Generic;

/// <summary>
/// Writes, the indexer get, ContainsKey, Remove and TryGetValue take the lock. Enumeration goes
/// straight to the base Dictionary. The methods hide rather than override, so calls through a
/// Dictionary or IDictionary reference skip the lock.
/// </summary>
internal class ThreadSafeDictionary<TKey, TValue> : Dictionary<TKey, TValue>
{
    private object _lock = new object();

    public object Lock { get { return this._lock; } }

    public new TValue this[TKey key]
    {
        get
        {
            lock (_lock)
            {
                return base[key];
            }
        }
        set
        {
            lock (_lock)
            {
                base[key] = value;
            }
        }
    }

    public new void Add(TKey key, TValue value)
    {
        lock (_lock)
        {
            base.Add(key, value);
        }
    }

    public new void Clear()
    {
        lock (_lock)
        {
            base.Clear();
        }
    }

    public new bool ContainsKey(TKey key)
    {
        lock (_lock)
        {
            return base.ContainsKey(key);
        }
    }

    public new bool Remove(TKey key)
    {
        lock (_lock)
        {
            return base.Remove(key);
        }
    }

    public new bool TryGetValue(TKey key, out TValue value)
    {
        lock (_lock)
        {
            return base.TryGetValue(key, out value);
        }
    }
}
