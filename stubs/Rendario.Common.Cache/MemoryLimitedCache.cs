// Stand-in for the host's size-limited cache (Rendario.Common.Cache).
using System;
using System.Collections.Generic;

namespace Rendario.Common.Cache
{
    /// <summary>
    /// A keyed cache whose entries together may not exceed a size limit. When an addition goes past
    /// the limit, the least recently used entries are evicted and disposed.
    /// </summary>
    /// <typeparam name="T">The cached resource.</typeparam>
    public abstract class MemoryLimitedCache<T>
        where T : class, IDisposable
    {
        private readonly long limit;
        private readonly object sync = new object();
        private readonly Dictionary<string, LinkedListNode<CacheEntry<T>>> entries = new Dictionary<string, LinkedListNode<CacheEntry<T>>>();

        /// <summary>
        /// The entries, least recently used first.
        /// </summary>
        private readonly LinkedList<CacheEntry<T>> usage = new LinkedList<CacheEntry<T>>();

        private long totalSize;

        /// <summary>
        /// Creates the cache with the given limit, in the unit of <see cref="SizeOf"/>.
        /// </summary>
        protected MemoryLimitedCache(long limit)
        {
            this.limit = limit;
        }

        /// <summary>
        /// True when the key has an entry.
        /// </summary>
        public bool IsCached(string key)
        {
            lock (this.sync)
            {
                return this.entries.ContainsKey(key);
            }
        }

        /// <summary>
        /// Adds the resource under the key, replacing (and disposing) any other resource there, then
        /// evicts the least recently used entries while the total size exceeds the limit. The new
        /// entry itself is never evicted.
        /// </summary>
        public void Add(string key, T resource)
        {
            lock (this.sync)
            {
                if (this.entries.TryGetValue(key, out LinkedListNode<CacheEntry<T>> old))
                {
                    this.Drop(old, !ReferenceEquals(old.Value.Resource, resource));
                }

                var entry = new CacheEntry<T>(key, resource, this.SizeOf(resource));
                this.entries[key] = this.usage.AddLast(entry);
                this.totalSize += entry.Size;
                while (this.totalSize > this.limit && this.usage.First.Value != entry)
                {
                    this.Drop(this.usage.First, true);
                }
            }
        }

        /// <summary>
        /// Removes and disposes the entry of the key, if any.
        /// </summary>
        public void Remove(string key)
        {
            lock (this.sync)
            {
                if (this.entries.TryGetValue(key, out LinkedListNode<CacheEntry<T>> node))
                {
                    this.Drop(node, true);
                }
            }
        }

        /// <summary>
        /// The entry of the key, marked as most recently used; null when there is none.
        /// </summary>
        public CacheEntry<T> Get(string key)
        {
            lock (this.sync)
            {
                if (!this.entries.TryGetValue(key, out LinkedListNode<CacheEntry<T>> node))
                {
                    return null;
                }

                this.usage.Remove(node);
                this.usage.AddLast(node);
                return node.Value;
            }
        }

        /// <summary>
        /// The size of the resource, in the unit of the limit.
        /// </summary>
        protected abstract long SizeOf(T item);

        private void Drop(LinkedListNode<CacheEntry<T>> node, bool dispose)
        {
            this.usage.Remove(node);
            this.entries.Remove(node.Value.Key);
            this.totalSize -= node.Value.Size;
            if (dispose)
            {
                node.Value.Resource.Dispose();
            }
        }
    }

    /// <summary>
    /// A cached resource and its key.
    /// </summary>
    /// <typeparam name="T">The cached resource.</typeparam>
    public class CacheEntry<T>
        where T : class, IDisposable
    {
        internal CacheEntry(string key, T resource, long size)
        {
            this.Key = key;
            this.Resource = resource;
            this.Size = size;
        }

        internal string Key { get; }

        /// <summary>
        /// The cached resource.
        /// </summary>
        public T Resource { get; }

        internal long Size { get; }
    }
}
