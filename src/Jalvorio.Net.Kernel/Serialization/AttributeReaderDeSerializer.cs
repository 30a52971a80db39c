/*
 * Decodes Base64 text to bytes, then reads those bytes as UTF-16 little-endian characters.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jalvorio.Net.Kernel.Serialization;

internal partial class AttributeReaderDeSerializer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string DecodeBase64Unicode(string encoded)
    {
        // Throws FormatException when the input is not valid Base64.
        byte[] bytes = Convert.FromBase64String(encoded);
        return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
    }
}
