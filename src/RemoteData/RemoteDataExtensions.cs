using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Collection helpers, and copies and comparisons of models through their JSON form, where only
    /// the serialised members take part.
    /// </summary>
    public static class RemoteDataExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Position of the first item that matches, or -1.
        /// </summary>
        public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Deep copy made from the JSON of the source.
        /// </summary>
        public static T CloneAsJsonObject<T>(this T source)
        {
            return source == null ? default : JToken.FromObject(source).ToObject<T>();
        }

        public static bool EqualsAsJsonObject<T>(this T source, T other)
        {
            if (source == null || other == null)
            {
                return source == null && other == null;
            }
            return JToken.DeepEquals(JToken.FromObject(source), JToken.FromObject(other));
        }

        /// <summary>
        /// Sets the serialised members of the target from the JSON of the source. Members that are
        /// objects or collections are replaced, not merged.
        /// </summary>
        public static void SetFromAsJsonObject<T>(this T target, T source)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            using (var reader = JToken.FromObject(source).CreateReader())
            {
                serializer.Populate(reader, target);
            }
        }

        /// <summary>
        /// Materialises items read from a response into a list without null entries and without spare
        /// capacity, so that nothing keeps the response's memory alive.
        /// </summary>
        public static IEnumerable<T> CleanExtra<T>(this IEnumerable<T> items) where T : class
        {
            var result = items.Where(i => i != null).ToList();
            result.TrimExcess();
            return result;
        }
    }
}
