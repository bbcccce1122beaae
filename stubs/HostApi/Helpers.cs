// Stand-in for the host's API: small helpers the plug-ins call.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ManicTime.Api.Lib
{
    /// <summary>
    /// Keeps at most <c>recordLimit</c> entries (the least recently used go first) and forgets an
    /// entry <c>recordLifetime</c> after it was written. A null limit or lifetime means none.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? recordLimit;
        private readonly TimeSpan? recordLifetime;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Written)>> index;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Written)> order = new();

        public LruCache(int? recordLimit, TimeSpan? recordLifetime, IEqualityComparer<TKey> comparer)
        {
            this.recordLimit = recordLimit;
            this.recordLifetime = recordLifetime;
            index = new Dictionary<TKey, LinkedListNode<(TKey, TValue, DateTime)>>(comparer);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (order)
                {
                    if (index.Remove(key, out var old))
                        order.Remove(old);
                    index[key] = order.AddFirst((key, value, DateTime.UtcNow));
                    while (recordLimit != null && order.Count > recordLimit)
                    {
                        index.Remove(order.Last.Value.Key);
                        order.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (order)
            {
                if (!index.TryGetValue(key, out var node))
                    return default;
                if (recordLifetime != null && DateTime.UtcNow - node.Value.Written > recordLifetime)
                {
                    index.Remove(key);
                    order.Remove(node);
                    return default;
                }
                order.Remove(node);
                order.AddFirst(node);
                return node.Value.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>There is no COM here, so no running instance is ever found.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"No running instance of {progId}: operation unavailable (MK_E_UNAVAILABLE)",
                unchecked((int)0x800401E3));
    }

    /// <summary>Late-bound member access on COM objects; its members are named only in hidden strings.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
    }
}
