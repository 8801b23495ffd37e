using System;

/// <summary>
/// Reads the values that ping packets carry: little-endian doubles, one after another.
/// </summary>
public static class MultiplayerHelper
{
    public static double BufferReadDouble(byte[] buffer, ref int index)
    {
        double value = BitConverter.ToDouble(buffer, index);
        index += 8;
        return value;
    }
}
