/*
 * Wraps a HashSet behind a ReaderWriterLockSlim: Contains and Count share a read lock, while Add,
 * Remove and Clear take the write lock. Enumeration and Values copy the set into a new list under
 * the read lock, so callers iterate a snapshot without holding the lock and later changes do not
 * affect it. Each call locks on its own, so a Contains followed by an Add is not atomic; callers
 * that need the pair atomic wrap it in their own lock.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace QStatProcessor.SafeCollections
{
    [DebuggerStepThrough]
    public class ThreadSafeHashSet<T> 
    {
        HashSet<T> _hashSet;

        /// <summary>
        /// NoRecursion makes a thread that re-enters the lock throw; no member here calls another
        /// while holding it.
        /// </summary>
        ReaderWriterLockSlim _dictionaryLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public ThreadSafeHashSet()
        {
            _hashSet = new HashSet<T>();
        }

        /// <summary>
        /// Copies the given collection, collapsing duplicates.
        /// </summary>
        public ThreadSafeHashSet(IEnumerable<T> collection)
        {
            _hashSet = new HashSet<T>(collection);
        }
        public virtual bool Remove(T key)
        {
            _dictionaryLock.EnterWriteLock();
            try
            {
                return _hashSet.Remove(key);
            }
            finally
            {
                _dictionaryLock.ExitWriteLock();
            }
        }
        public virtual bool Contains(T key)
        {
            _dictionaryLock.EnterReadLock();
            try
            {
                return _hashSet.Contains(key);
            }
            finally
            {
                _dictionaryLock.ExitReadLock();
            }
        }
        public virtual void Clear()
        {
            _dictionaryLock.EnterWriteLock();
            try
            {
                _hashSet.Clear();
            }
            finally
            {
                _dictionaryLock.ExitWriteLock();
            }
        }

        public virtual int Count
        {
            get
            {
                _dictionaryLock.EnterReadLock();
                try
                {
                    return _hashSet.Count;
                }
                finally
                {
                    _dictionaryLock.ExitReadLock();
                }
            }
        }

        public virtual void Add(T value)
        {
            _dictionaryLock.EnterWriteLock();
            try
            {
                _hashSet.Add(value);
            }
            finally
            {
                _dictionaryLock.ExitWriteLock();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            try
            {
                _dictionaryLock.EnterReadLock();
                return new List<T>(_hashSet).GetEnumerator();
            }
            finally
            {
                _dictionaryLock.ExitReadLock();
            }
        }

        public List<T> Values
        {
            get
            {
                try
                {
                    _dictionaryLock.EnterReadLock();
                    return new List<T>(_hashSet);
                }
                finally
                {
                    _dictionaryLock.ExitReadLock();
                }
            }
        }
    }
}
