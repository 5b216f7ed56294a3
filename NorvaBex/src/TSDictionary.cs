/*
 * Wraps a private Dictionary behind one lock object so that threads take turns on it. Locked
 * members make a single call on the inner dictionary and release the lock in a finally block or
 * lock statement, so an exception from that call, such as a duplicate key, still frees it.
 * LockWholeTimeWhenForeach chooses between two enumeration modes. In one, the returned Enumerator
 * keeps the lock from GetEnumerator until it is disposed. In the other, a List copy is taken under
 * the lock and walked with no lock held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


/// <summary>
/// Every operation tries the lock for up to the configured timeout and throws TimeoutException if
/// it cannot enter. The indexer and TryGetValue wait for the lock with no limit; Count reads
/// without locking.
/// </summary>
[Obsolete("尚未完整測試-20230516")]
internal class TSDictionary<TKey, TValue>
    : IDictionary<TKey, TValue>
{

    #region Enumerator fast-fool external programs who used foreach


    /// <summary>
    /// Enumeration strategy; the LockWholeTimeWhenForeach setter stores one of the two
    /// implementations below in Behavior.
    /// </summary>
    private interface IEnumeratorBehavior
    {
        IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(IDictionary<TKey, TValue> dict, object padlock, int timeoutms = 5000);
    }

    private class NonTSEnumeratorBehavior : IEnumeratorBehavior
    {
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(IDictionary<TKey, TValue> dict, object padlock, int timeoutms = 5000)
        {
            // Returns the inner enumerator with no lock taken.
            return dict.GetEnumerator();
        }
    }
    private class TSEnumeratorBehavior : IEnumeratorBehavior
    {
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(IDictionary<TKey, TValue> dict, object padlock, int timeoutms = 5000)
        {
            // The default 5000 ms becomes a five-second wait.
            TimeSpan myTimeSpan = new TimeSpan(0, 0, 0, 0, timeoutms);
            if (Monitor.TryEnter(padlock,myTimeSpan ))
            {
                // On success the lock stays held and is handed to the Enumerator, whose Dispose
                // releases it.
                return new Enumerator(dict, padlock);
            }
            else
            {
                throw new TimeoutException("超時:執行序鎖超過" + myTimeSpan.TotalSeconds.ToString() + "秒尚未進入");
            }
        }


    }

    /// <summary>
    /// Walks the inner dictionary while the caller's thread holds padlock; it never enters the lock
    /// itself and only leaves it in Dispose.
    /// </summary>
    private class Enumerator : IEnumerator<KeyValuePair<TKey, TValue>>
    {
        private IDictionary<TKey, TValue> dict;
        private object padlock;
        private IEnumerator<KeyValuePair<TKey, TValue>> baseEnumerator;

        public Enumerator(IDictionary<TKey, TValue> dict, object padlock)
        {
            this.dict = dict;
            this.padlock = padlock;
            this.baseEnumerator = dict.GetEnumerator();
        }

        public KeyValuePair<TKey, TValue> Current
        {
            get
            {
                return baseEnumerator.Current;
            }
        }

        object IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }


        public void Dispose()
        {
            baseEnumerator.Dispose();
            // Monitor ownership is per thread, so Dispose has to run on the thread that entered
            // the lock, as foreach does.
            Monitor.Exit(padlock);
        }

        public bool MoveNext()
        {
            return baseEnumerator.MoveNext();
        }

        public void Reset()
        {
            // Restarts the inner enumerator; the lock stays held.
            baseEnumerator.Reset();
        }
    }
    #endregion

    /// <summary>
    /// Guards _baseDic; every locked member and the lock-holding Enumerator use this same object.
    /// </summary>
    private object _locker = new object();
    private Dictionary<TKey, TValue> _baseDic = new Dictionary<TKey, TValue>();
    /// <summary>
    /// How long each TryEnter waits before a TimeoutException is thrown.
    /// </summary>
    private TimeSpan _timeout;
    private bool _lockWholeTimeWhenForeach = true;
    /// <summary>
    /// Both constructors assign LockWholeTimeWhenForeach again, and its setter replaces this
    /// default.
    /// </summary>
    private IEnumeratorBehavior Behavior { get; set; } = new TSEnumeratorBehavior();

    private string GetTimeoutErrorString()
    {
        return "超時:執行序鎖超過" + this._timeout.TotalSeconds.ToString() + "秒尚未進入";
    }

    public TSDictionary(TimeSpan timeout, bool lockWhenForeach = true)
    {
        this._timeout = timeout;
        // Set through the property so that Behavior matches the flag.
        this.LockWholeTimeWhenForeach = lockWhenForeach;
    }
    /// <summary>
    /// The int timeout is in milliseconds, so the default 10000 waits ten seconds.
    /// </summary>
    public TSDictionary(int timeout = 10000, bool lockWhenForeach = true)
    {
        this._timeout = TimeSpan.FromMilliseconds(timeout);
        this.LockWholeTimeWhenForeach = lockWhenForeach;
    }
    /// <summary>
    /// GetEnumerator reads this on each call, so a change affects only enumerations started
    /// afterwards.
    /// </summary>
    public bool LockWholeTimeWhenForeach
    {
        get
        {
            return this._lockWholeTimeWhenForeach;
        }
        set
        {
            this._lockWholeTimeWhenForeach = value;
            if (this._lockWholeTimeWhenForeach)
            {
                this.Behavior = new TSEnumeratorBehavior();
            }
            else
            {
                this.Behavior = new NonTSEnumeratorBehavior();

            }

        }
    }
    public TValue this[TKey key]
    {
        get
        {
            lock (this._locker)
            {
                // A missing key throws KeyNotFoundException; the lock statement still releases the
                // lock.
                return this._baseDic[key];
            }
        }

        set
        {
            lock (this._locker)
            {
                // Adds or overwrites, unlike Add, which throws on an existing key.
                this._baseDic[key] = value;
            }
        }
    }

    public int Count
    {
        get
        {
            return this._baseDic.Count;
        }
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
    {
        get
        {
            return false;
        }
    }

    public ICollection<TKey> Keys
    {
        get
        {
            Dictionary<TKey, TValue>.KeyCollection local;

            // TryEnter with a TimeSpan waits up to _timeout; false means another thread held the
            // lock for that whole time.
            if (Monitor.TryEnter(this._locker, this._timeout))
            {
                try
                {
                    // A KeyCollection is a live view of _baseDic, so the lock covers only getting
                    // it, not later reads through it.
                    local = this._baseDic.Keys;
                }
                finally
                {
                    Monitor.Exit(this._locker);
                }
            }
            else
            {
                throw new TimeoutException(this.GetTimeoutErrorString());
            }

            return local;
        }
    }

    public ICollection<TValue> Values
    {
        get
        {
            Dictionary<TKey, TValue>.ValueCollection local;

            if (Monitor.TryEnter(this._locker, this._timeout))
            {
                try
                {
                    // Like Keys, this is a live view, and only fetching it is locked.
                    local = this._baseDic.Values;
                }
                finally
                {
                    Monitor.Exit(this._locker);
                }
            }
            else
            {
                throw new TimeoutException(this.GetTimeoutErrorString());
            }

            return local;
        }
    }

    /// <summary>
    /// Explicit, so it can be reached only through an ICollection reference; a duplicate key throws
    /// ArgumentException, as in Add.
    /// </summary>
    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
    {
        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)this._baseDic).Add(item);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }
    }

    public void Add(TKey key, TValue value)
    {
        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                this._baseDic.Add(key, value);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }
    }

    public void Clear()
    {
        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                this._baseDic.Clear();
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
    {
        bool _value;

        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                // True only when the key exists and its value equals item.Value by the default
                // comparer.
                _value = ((ICollection<KeyValuePair<TKey, TValue>>)this._baseDic).Contains(item);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }

        return _value;
    }

    public bool ContainsKey(TKey key)
    {
        bool _value;

        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                _value = this._baseDic.ContainsKey(key);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }

        return _value;
    }

    /// <summary>
    /// Throws when the array lacks room from arrayIndex for every pair; the finally still frees the
    /// lock.
    /// </summary>
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                ((ICollection<KeyValuePair<TKey, TValue>>)this._baseDic).CopyTo(array, arrayIndex);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }
    }



    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        if (this.LockWholeTimeWhenForeach)
        {
            // No Exit here on success: the returned Enumerator now owns the lock, so a foreach
            // keeps it until the loop ends, and other threads' locked calls wait or time out
            // meanwhile.
            if (Monitor.TryEnter(this._locker, this._timeout))
            {
                return new Enumerator(this._baseDic, this._locker);
            }
            else
            {
                throw new TimeoutException(this.GetTimeoutErrorString());
            }
        }
        else
        {
            List<KeyValuePair<TKey, TValue>> _temp;

            if (Monitor.TryEnter(this._locker, this._timeout))
            {
                try
                {
                    // A snapshot, so changes made during the loop do not show in it.
                    _temp = this._baseDic.ToList();
                }
                finally
                {
                    Monitor.Exit(this._locker);
                }
            }
            else
            {
                throw new TimeoutException(this.GetTimeoutErrorString());
            }

            return _temp.GetEnumerator();
        }

    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
        bool _value;

        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                // Removes the entry only when both key and value match.
                _value = ((ICollection<KeyValuePair<TKey, TValue>>)this._baseDic).Remove(item);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }

        return _value;
    }

    public bool Remove(TKey key)
    {
        bool _value;

        if (Monitor.TryEnter(this._locker, this._timeout))
        {
            try
            {
                // A missing key gives false rather than an exception.
                _value = this._baseDic.Remove(key);
            }
            finally
            {
                Monitor.Exit(this._locker);
            }
        }
        else
        {
            throw new TimeoutException(this.GetTimeoutErrorString());
        }

        return _value;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (this._locker)
        {
            // An absent key gives false and leaves value at default(TValue).
            return this._baseDic.TryGetValue(key, out value);
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        // Non-generic foreach takes the same path, including the held lock in the default mode.
        return this.GetEnumerator();
    }
}
