using System;
using System.IO;
using System.Security.Cryptography;
using Jalvorio.Net.Interfaces.Infrastructure;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// The public key of the M2M side, kept as a PEM file in the platform's AppDir; it is used only beside our private key.
    /// </summary>
    public class M2MPublicKeyHandler
    {
        private readonly string m_KeyFile;

        public M2MPublicKeyHandler(IInfrastructure infrastructure)
        {
            m_KeyFile = Path.Combine(infrastructure.Platform.AppDir, "m2m.public.pem");
        }

        /// <summary>
        /// Returns null when there is no private key or no stored M2M key, so the public key is
        /// never served without our own key.
        /// </summary>
        public string? GetM2MPublicKey(string privateKeyPem)
        {
            return string.IsNullOrEmpty(privateKeyPem) || !File.Exists(m_KeyFile) ? null : File.ReadAllText(m_KeyFile);
        }

        public bool SaveM2MPublicKeyIfValid(string publicKey, string privateKeyPem)
        {
            // Only the first PEM block is examined, and its label must be exactly "PUBLIC KEY";
            // other labels and input without a PEM block are rejected.
            if (string.IsNullOrEmpty(privateKeyPem) || !PemEncoding.TryFind(publicKey, out var fields) ||
                publicKey[fields.Label] is not "PUBLIC KEY")
            {
                return false;
            }

            // The whole input string is stored, including any text around the PEM block.
            File.WriteAllText(m_KeyFile, publicKey);
            return true;
        }

        public DateTime GetM2MPublicKeyLastModified()
        {
            return File.GetLastWriteTime(m_KeyFile);
        }
    }
}
