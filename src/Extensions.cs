/*
 * Small shared helpers: UTF-8 by default for string and byte conversion, a byte-prefix test, a
 * shallow list copy and joining a sequence into one string.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class Extensions
{
    public static byte[] ToBytes(this string text, Encoding encoding = null)
    {
        return (encoding ?? Encoding.UTF8).GetBytes(text);
    }

    /// <summary>
    /// A call written as data.ToString() with no argument binds to object.ToString; only a passed
    /// encoding or a static call reaches this method.
    /// </summary>
    public static string ToString(this byte[] data, Encoding encoding = null)
    {
        return (encoding ?? Encoding.UTF8).GetString(data);
    }

    public static bool StartsWith(this byte[] data, byte[] prefix)
    {
        return data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);
    }

    public static List<T> Copy<T>(this List<T> list)
    {
        return new List<T>(list);
    }

    public static string Join<T>(this IEnumerable<T> items, string separator)
    {
        return string.Join(separator, items);
    }
}
