// Stand-in for the host's shared helpers: its read-only dictionary, collection extensions, LRU cache and logs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared
{
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());

        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }
    }

    public static class CollectionExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static ReadOnlyDictionary<TKey, TValue> ToReadOnlyDictionary<TSource, TKey, TValue>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        {
            return new ReadOnlyDictionary<TKey, TValue>(source.ToDictionary(keySelector, valueSelector));
        }

        public static bool ContainsNoCase(this IEnumerable<string> source, string value)
        {
            return source.Contains(value, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class Logger
    {
        public static void Info(string message, params object[] args)
        {
            Helpers.RtDebug.WriteLine(string.Format(message, args));
        }

        public static void Exception(Exception exception)
        {
            Helpers.RtDebug.Catch(exception);
        }
    }

    // Holds at most `capacity` values, dropping the least recently used; a value older than `maxAge` is gone.
    public class LruCache<TKey, TValue>
    {
        private readonly int capacity;
        private readonly TimeSpan maxAge;
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>> nodes = new Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Added)>>();
        private readonly LinkedList<(TKey Key, TValue Value, DateTime Added)> recentFirst = new LinkedList<(TKey Key, TValue Value, DateTime Added)>();

        public LruCache(int capacity, TimeSpan maxAge)
        {
            this.capacity = capacity;
            this.maxAge = maxAge;
        }

        public TValue Get(TKey key)
        {
            lock (nodes)
            {
                if (!nodes.TryGetValue(key, out var node))
                    return default(TValue);
                recentFirst.Remove(node);
                if (node.Value.Added.Add(maxAge) < DateTime.UtcNow)
                {
                    nodes.Remove(key);
                    return default(TValue);
                }
                recentFirst.AddFirst(node);
                return node.Value.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (nodes)
            {
                if (nodes.TryGetValue(key, out var old))
                    recentFirst.Remove(old);
                nodes[key] = recentFirst.AddFirst((key, value, DateTime.UtcNow));
                if (nodes.Count > capacity)
                {
                    nodes.Remove(recentFirst.Last.Value.Key);
                    recentFirst.RemoveLast();
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte red, byte green, byte blue)
        {
            return (red << 16) | (green << 8) | blue;
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }

    public static class RtDebug
    {
        public static void WriteLine(string message)
        {
            Console.Error.WriteLine(message);
        }

        public static void WriteError(string message, params object[] args)
        {
            Console.Error.WriteLine("Error: " + string.Format(message, args));
        }

        public static void Catch(Exception exception)
        {
            Console.Error.WriteLine("Exception: " + exception);
        }
    }
}
