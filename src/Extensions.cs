using System.Text;

public static class Extensions
{
    public static byte[] ToBytes(this string text, Encoding encoding = null)
    {
        return (encoding ?? Encoding.UTF8).GetBytes(text);
    }

    public static string ToString(this byte[] data, Encoding encoding = null)
    {
        return (encoding ?? Encoding.UTF8).GetString(data);
    }
}
