using System;

namespace Jalvorio.Database
{
    internal partial class Watcher
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string DecodeString(string encoded)
        {
            // Invalid Base64 throws FormatException, and null throws ArgumentNullException.
            byte[] bytes = Convert.FromBase64String(encoded);
            // Bytes are read as UTF-16 little-endian, two per character.
            return System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
        }
    }    
}
