/*
 * Serializes a collection of service contexts into a byte buffer of semicolon-separated,
 * fixed-width text lines, one line per context. CreateConfigQuery picks the output encoding, then
 * hands a StreamWriter over a MemoryStream to one of two writers. WriteActiveServices emits a
 * longer record for connected or file-based services only. WriteAllKnownServices emits a shorter
 * record for every context. The writer is flushed before the stream's bytes are copied out.
 */
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;
using System.Text;
using System.Net;

namespace Jalvorio.Net.DataHandler
{
    public static class ConfigQuery
    {
        public static byte[] CreateConfigQuery(Encoding encoding, IContextCollection contexts, bool onlyActive)
        {
            var writeEncoding = encoding;
            var codePage = encoding.CodePage;
            // For UTF-16 LE (1200), UTF-16 BE (1201) and UTF-8 (65001), the encoding is replaced
            // with an equivalent that has no byte-order mark, so the buffer starts with the first
            // record. Other code pages are used exactly as passed in.
            switch (codePage)
            {
                case 1200:
                    writeEncoding = new UnicodeEncoding(false, false); // UTF-16 LE
                    break;
                case 1201:
                    writeEncoding = new UnicodeEncoding(true, false);  // UTF-16 BE
                    break;
                case 65001:
                    writeEncoding = new UTF8Encoding(false);           // UTF-8
                    break;
            }

            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream, writeEncoding))
            {
                if (onlyActive)
                {
                    WriteActiveServices(writer, contexts);
                }
                else
                {
                    WriteAllKnownServices(writer, contexts);
                }

                // StreamWriter buffers characters internally, so without this flush ToArray could
                // miss the final lines.
                writer.Flush();
                stream.Flush();

                return stream.ToArray();
            }
        }

        private static void WriteActiveServices(StreamWriter writer, IContextCollection contexts)
        {
            // A context counts as active when it has a socket, or when its type is FilenameOnly,
            // which needs no socket.
            contexts.ToImmutableArray()
                .Where(c => c.Socket != null || c.Type == ServiceType.FilenameOnly)
                .ToList().ForEach(s =>
                {

                    // Negative widths left-align and positive widths right-align, so DId is padded
                    // to 10 characters and Version to 5. Dates are written as 14-digit
                    // yyyyMMddHHmmss. The final field holds the remote IP only for TcpSocket
                    // services and is empty otherwise.
                    writer.WriteLine("{0,-10};{1,-10};{2,14:yyyyMMddHHmmss};{3,1};{4,1};{5,1};{6,14:yyyyMMddHHmmss};{7,14:yyyyMMddHHmmss};{8,-80};{9,5};{10,1};{11,1};{12,15}",
                        s.DId,
                        s.DLoc,
                        s.TimeOfLastLogin,
                        s.DPrio,
                        s.OutputQuality,
                        s.InputQuality,
                        s.TimeOfLastRecordSent,
                        s.TimeOfLastReady,
                        s.Description,
                        s.Version,
                        (int)s.State,
                        s.CanReceive ? "1" : "0",
                        s.Type == ServiceType.TcpSocket ? ((IPEndPoint)s.Socket?.RemoteEndPoint)?.Address.ToString() : ""
                    );
                });
        }

        private static void WriteAllKnownServices(StreamWriter writer, IContextCollection contexts)
        {
            var arr = contexts.ToImmutableArray();
            foreach (var s in arr)
            {
                // Writes the same first nine fields as the active format, without version, state,
                // receive flag or address.
                writer.WriteLine("{0,-10};{1,-10};{2,14:yyyyMMddHHmmss};{3,1};{4,1};{5,1};{6,14:yyyyMMddHHmmss};{7,14:yyyyMMddHHmmss};{8,-80}",
                    s.DId,
                    s.DLoc,
                    s.TimeOfLastLogin,
                    s.DPrio,
                    s.OutputQuality,
                    s.InputQuality,
                    s.TimeOfLastRecordSent,
                    s.TimeOfLastReady,
                    s.Description);
            }
        }
    }
}
