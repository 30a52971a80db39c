/*
 * Recovers text from a Base64 string whose bytes hold UTF-16 little-endian characters.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;

namespace Jalvorio.Serialization
{
    internal partial class AttributeOrderSerializer
    {
        #region Serializer

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string DecodeString(string encoded)
        {
            // Malformed Base64 throws FormatException; an odd byte count leaves a stray final
            // byte, which GetString turns into a replacement character.
            var bytes = Convert.FromBase64String(encoded);
            return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
        }

        #endregion
    }
}
