using System;
using System.Runtime.InteropServices;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// The traditional Unix DES crypt(3) of the platform's libcrypt: the result begins with the 2-char salt.
    /// </summary>
    public class DES : HashAlgorithm
    {
        private const string SaltChars = "./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Traditional crypt uses only the first two salt characters. Passing a stored hash as the
        /// salt therefore reproduces that hash for the same password.
        /// </summary>
        public override string Encrypt(string p, string s)
        {
            // crypt returns a pointer into libcrypt's own static buffer. It is copied into a
            // managed string at once, before another call can overwrite it.
            return Marshal.PtrToStringAnsi(crypt(p, s))!;
        }

        public override string Encrypt(string s)
        {
            // Two characters from the 64-character set give 64 × 64 = 4096 possible salts.
            return Encrypt(s, $"{SaltChars[Random.Shared.Next(64)]}{SaltChars[Random.Shared.Next(64)]}");
        }

        [DllImport("libcrypt.so.1", SetLastError = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = false)]
        private static extern nint crypt([MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string salt);
    }
}
