using System;
using System.IO;
using Jalvorio.Net.Interfaces.Infrastructure;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// The private key of this Jalvorio, kept as a PEM file in the platform's AppDir.
    /// </summary>
    public class JalvorioPrivateKeyHandler
    {
        /// <summary>
        /// Fixed path inside AppDir; there is only ever one private key file per installation.
        /// </summary>
        private readonly string m_KeyFile;

        public JalvorioPrivateKeyHandler(IInfrastructure infrastructure)
        {
            m_KeyFile = Path.Combine(infrastructure.Platform.AppDir, "jalvorio.private.pem");
        }

        public bool PrivateKeyExists()
        {
            return File.Exists(m_KeyFile);
        }

        public string GetJalvorioPrivateKeyPem()
        {
            // Returns an empty string, never null, when the key file does not exist.
            return PrivateKeyExists() ? File.ReadAllText(m_KeyFile) : string.Empty;
        }

        public DateTime GetPrivateKeyLastModifiedDate()
        {
            // File.GetLastWriteTime does not throw for a missing file; it returns a fixed
            // placeholder time, so check PrivateKeyExists first.
            return File.GetLastWriteTime(m_KeyFile);
        }

        public void StorePrivateKey(string pem)
        {
            // Creates the file or replaces its whole content.
            File.WriteAllText(m_KeyFile, pem);
        }
    }
}
