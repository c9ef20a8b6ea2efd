/*
 * Encodes bytes as unpadded RFC 4648 Base32 and decodes it back, each direction feeding an int
 * accumulator and emitting a symbol or byte whenever enough bits are pending.
 */
using System.Collections.Generic;
using System.Text;

namespace DalbeDor.Commun;

/// <summary>
/// Base32 RFC 4648 (sans remplissage, insensible à la casse), celle des identifiants du produit.
/// </summary>
public static class Base32
{
    private const string A = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(A[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are padded with zeros on the right: one byte gives 5 bits, then 3 left,
        // shifted up by 2, so 2 characters.
        if (bits > 0)
            sb.Append(A[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Decode(string s)
    {
        s = s.Trim().ToUpperInvariant();
        var octets = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in s)
        {
            var idx = A.IndexOf(ch);
            if (idx < 0) continue;   // tirets, espaces, caractères inconnus : ignorés
            buffer = (buffer << 5) | idx;
            bits += 5;
            // Bits short of a full byte are dropped, which discards the zero padding written by
            // Encode.
            if (bits >= 8)
            {
                octets.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return octets.ToArray();
    }
}
