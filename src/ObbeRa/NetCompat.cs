/*
 * Small independent helpers with no shared state: a lower-case hex SHA-256 digest, numeric clamps,
 * character and number tests, and extension methods for dictionaries, key-value pairs and
 * comparison-aware string replacement.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ObbeRa;

/// <summary>
/// The .NET Framework 4.8 equivalents of the newer framework calls the projects use.
/// </summary>
public static class NetCompat
{
    /// <summary>
    /// The 32 digest bytes become 64 lower-case hex characters, two per byte; for example, byte 10
    /// gives "0a".
    /// </summary>
    public static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var builder = new StringBuilder(64);
        foreach (var b in sha.ComputeHash(bytes))
        {
            builder.Append(b.ToString("x2"));
        }
        return builder.ToString();
    }

    /// <summary>
    /// The lower bound is tested first, so with min above max the result is min: Clamp(5, 10, 0)
    /// returns 10.
    /// </summary>
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;

    public static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Returns false and keeps the existing value when the key is already present.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        if (dictionary.ContainsKey(key))
        {
            return false;
        }
        dictionary.Add(key, value);
        return true;
    }

    public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default!) =>
        dictionary.TryGetValue(key, out var value) ? value : defaultValue;

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    /// <summary>
    /// An empty oldValue skips the loop and returns the text unchanged. Each search resumes after
    /// the previous match, so matches never overlap: replacing "aa" with "b" in "aaa" gives "ba".
    /// </summary>
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        var builder = new StringBuilder();
        var start = 0;
        int index;
        while (oldValue.Length > 0 && (index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.Append(value, start, value.Length - start).ToString();
    }
}
