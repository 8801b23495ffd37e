/*
 * Static helpers for byte arrays, gzip, DNS, hashing, time text and Unity objects; each method
 * stands alone and keeps no state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

public static class NetUtils
{
    public static byte[] Concat(params byte[][] parts)
    {
        // Joins the parts in argument order into one new array; with no parts the result is empty.
        return parts.SelectMany(p => p).ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    public static async Task<string> GetIp(string host)
    {
        var addresses = await Dns.GetHostAddressesAsync(host);
        // Prefers the first IPv4 address; with none, the first address of any family is taken, and
        // First throws if DNS returns no address.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        return address.ToString();
    }

    public static string Hash(string text)
    {
        using (var sha = SHA256.Create())
        {
            // Gives the SHA-256 of the text's bytes as 64 lowercase hex digits, with the dashes of
            // BitConverter's format removed.
            return BitConverter.ToString(sha.ComputeHash(text.ToBytes())).Replace("-", "").ToLowerInvariant();
        }
    }

    public static string HumanTime(float seconds)
    {
        var time = TimeSpan.FromSeconds(seconds);
        // Minutes are not wrapped at an hour; for example 75.5 seconds gives 1:15.500.
        return (int)time.TotalMinutes + ":" + time.Seconds.ToString("00") + "." + time.Milliseconds.ToString("000");
    }

    public static void SetActiveFast(this GameObject go, bool active)
    {
        if (go.activeSelf != active)
        {
            go.SetActive(active);
        }
    }

    public static double TimestampSeconds()
    {
        return (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds / 1000.0;
    }
}
