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
    using System.Globalization;
    using System.Threading;
    using Finkit.ManicTime.Shared.Logging;

    public static class UriParserHelper
    {
        public static Uri TryParse(string text) =>
            Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on the thread pool and logs what it throws.</summary>
        public static void QueueUserWorkItem(Action work) =>
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            });
    }

    /// <summary>Colours are ints 0xRRGGBB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" (or "#AARRGGBB") to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;

        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same text gives the same colour in every process.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17u;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            return (int)(hash & 0xFFFFFF);
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.GetEnumerator().MoveNext();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// The host's protection of stored passwords. Stand-in: a stored password is its UTF-8 bytes in
    /// base64, which hides it from a glance and from nothing else.
    /// </summary>
    public class IPE
    {
        public string Decrypt(string protectedText) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary>Stores timelines for the host and answers each save with a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public ConcurrentDictionary<string, Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            Saved[timeline.TimelineKey] = timeline;
            return Task.FromResult(new Timeline(timeline.TimelineType, timeline.TypeName, timeline.GenericTypeName, t => timeline.DisplayName)
            {
                TimelineKey = timeline.TimelineKey,
                Timestamp = Interlocked.Increment(ref lastTimestamp)
            });
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Keeps what was logged and writes it to standard error.</summary>
    public static class ApplicationLog
    {
        public static System.Collections.Concurrent.ConcurrentQueue<Exception> Errors { get; } = new();

        public static void WriteError(Exception exception)
        {
            Errors.Enqueue(exception);
            Console.Error.WriteLine("logged: " + exception.GetBaseException().Message);
        }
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
