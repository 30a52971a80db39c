/*
 * Abstract base declaring two Encrypt overloads, one taking an extra string argument.
 */
namespace Jalvorio.Net.DataHandler
{
    public abstract class HashAlgorithm
    {
        public abstract string Encrypt(string p, string s);
        public abstract string Encrypt(string s);
    }
}
