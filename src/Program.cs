using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;

internal static class Base32Decoder
{
    private static readonly Dictionary<char, byte> HexDictionary =
        "0123456789ABCDEF".Select((c, i) => new { Char = c, Value = (byte)i })
            .ToDictionary(c => c.Char, c => c.Value);
    
    public static byte[] Decode(string hex)
    {
        // Null input returns null rather than throwing; an empty string yields an empty array.
        if (hex == null) return null;

        // Odd length ignores the trailing character, so "ABC" yields the single byte 0xAB.
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length * 2; i+=2)
        {
            bytes[i / 2] = (byte)((HexCharToByte(hex[i]) << 4) | HexCharToByte(hex[i + 1]));
        }

        return bytes;
    }
    
    private static byte HexCharToByte(char hex)
    {
        // Upper-casing first lets lowercase digits like "a" through "f" decode too.
        if (!HexDictionary.TryGetValue(char.ToUpper(hex), out var value))
        {
            throw new ArgumentException($"'{hex}' is not a valid hexademical number.", nameof(hex));
        }

        return value;
    }
}
