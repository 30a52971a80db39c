using System;
using System.Text;

namespace Jalvorio.Dictionaries
{
    internal partial class ProcessListDic
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string DecodeBase64Unicode(string m)
        {
            var data = Convert.FromBase64String(m);
            return Encoding.Unicode.GetString(data, 0, data.Length);
        }
    }
}
