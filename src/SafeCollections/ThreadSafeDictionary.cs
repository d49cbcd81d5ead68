/*
 * Wraps a Dictionary behind a ReaderWriterLockSlim, so lookups from many threads run together
 * while an insert, replace or removal runs alone. Each member holds the lock for its one operation
 * only and releases it in a finally block. That way an exception from the inner dictionary, such
 * as one for a missing or null key, still frees the lock. A check followed by a write, such as
 * ContainsKey and then the indexer setter, takes two separate lock holds, and another thread may
 * change the entry in between. TryGetValue checks and reads under one hold.
 */
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace QStatProcessor.SafeCollections
{
    [DebuggerStepThrough]
    public class ThreadSafeDictionary<TKey, TValue>
    {
        /// <summary>
        /// Every public member takes the lock before touching this dictionary, so callers never
        /// see it mid-update.
        /// </summary>
        Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        /// <summary>
        /// With NoRecursion, a thread that already holds this lock and enters it again gets a
        /// LockRecursionException. No member, and no override, may therefore call another member
        /// while holding the lock.
        /// </summary>
        ReaderWriterLockSlim _dictionaryLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public virtual TValue this[TKey key]
        {
            get
            {
                _dictionaryLock.EnterReadLock();
                try
                {
                    // Throws KeyNotFoundException when the key is absent, so callers that may miss
                    // a key should use TryGetValue instead.
                    return _dictionary[key];
                }
                finally
                {
                    _dictionaryLock.ExitReadLock();
                }
            }
            set
            {
                _dictionaryLock.EnterWriteLock();
                try
                {
                    // Adds the key, or replaces its value when the key is already present; a
                    // duplicate never throws here.
                    _dictionary[key] = value;
                }
                finally
                {
                    _dictionaryLock.ExitWriteLock();
                }
            }
        }

        public virtual bool ContainsKey(TKey key)
        {
            _dictionaryLock.EnterReadLock();
            try
            {
                return _dictionary.ContainsKey(key);
            }
            finally
            {
                _dictionaryLock.ExitReadLock();
            }
        }

        public virtual bool Remove(TKey key)
        {
            _dictionaryLock.EnterWriteLock();
            try
            {
                return _dictionary.Remove(key);
            }
            finally
            {
                _dictionaryLock.ExitWriteLock();
            }
        }

        public virtual bool TryGetValue(TKey key, out TValue value)
        {
            _dictionaryLock.EnterReadLock();
            try
            {
                return _dictionary.TryGetValue(key, out value);
            }
            finally
            {
                _dictionaryLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns a fresh list each call, taken under the read lock, so a foreach over it can run
        /// while other threads add or remove.
        /// </summary>
        public List<TValue> Values
        {
            get
            {
                _dictionaryLock.EnterReadLock();
                try
                {
                    // The copy is taken while the read lock is held, so it never reflects a
                    // half-finished write.
                    return new List<TValue>(_dictionary.Values);
                }
                finally
                {
                    _dictionaryLock.ExitReadLock();
                }
            }
        }
    }
}
