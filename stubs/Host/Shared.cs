// Stand-in for the host's shared helpers: its read-only dictionary, collection extensions and debug log.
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
}

namespace Finkit.ManicTime.Shared.Helpers
{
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
