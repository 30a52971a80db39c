/*
 * Common base for the protocol objects. It holds its own copy of a given header, or a fresh
 * default one, plus an optional service context, and derives identifying keys from the header's
 * DId and DLoc.
 */
using System.Globalization;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixBase : IMilanixBase
    {
        public MilanixBase(IMilanixHeader? header)
        {
            Header = header != null ? new MilanixHeader(header) : new MilanixHeader();
        }

        public MilanixBase()
            : this(null)
        {
        }

        public IServiceContext? Context { get; set; }

        public IMilanixHeader Header { get; }

        /// <summary>
        /// The header pads DId and DLoc to ten characters, so the key keeps trailing spaces: DId
        /// "AB" yields "AB" plus eight spaces before the slash.
        /// </summary>
        public string Key => Header.DId + "/" + Header.DLoc;

        public string KeyUc => Key.ToUpper();

        public string TraceKey
        {
            get
            {
                // A blank DId, as in a default header, yields this placeholder text with the tag.
                var result = $@"Empty DId/DLoc ({Header.Tag.ToString(CultureInfo.InvariantCulture)})";
                if (!string.IsNullOrWhiteSpace(Header.DId))
                    result = $@"{Header.DId}/{Header.DLoc.Trim()} ({Header.Tag})";
                return result;
            }
        }

        public override string ToString()
        {
            return "Base " + TraceKey;
        }
    }
}
