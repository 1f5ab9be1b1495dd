/*
 * Adds List-style helpers to any sequence. ConvertAll and FindAll first copy the whole source into
 * a new List, so it is enumerated once and eagerly, and then use the List method of the same name.
 * ForEach runs an action on each element in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlexDiskMessages.Extensions
{
    public static class EnumerableExtensions
    {
        public static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter)
        {
            return source.AsEnumerable<TS>().ToList().ConvertAll(converter);
        }
        public static List<T> FindAll<T>(this IEnumerable<T> source, Predicate<T> predicate)
        {
            return source.AsEnumerable().ToList().FindAll(predicate);
        }
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var t in source)
            {
                action(t);
            }
        }
        /// <summary>
        /// The same t2 value is passed to every call, so one extra argument reaches the action
        /// without a closure.
        /// </summary>
        public static void ForEach<T1, T2>(this IEnumerable<T1> source, T2 t2, Action<T1, T2> action)
        {
            foreach (var t in source)
            {
                action(t, t2);
            }
        }
    }
}
