using NLog;

/*
 ProductName: macOS
 ProductVersion: 10.12.6
 BuildVersion: 16G29
 */

namespace Jalvorio.Net.Platform
{
    public class SwVersionParser
    {
        private const string ProductName = "ProductName";
        private const string ProductVersion = "ProductVersion";
        private const string BuildVersion = "BuildVersion";
        private readonly Dictionary<string, string> m_Version;

        private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

        public SwVersionParser()
        {
            m_Version = new Dictionary<string, string>();
            ParseSwVersOutput();
        }

        public string GetVersion()
        {
            if (m_Version.ContainsKey(ProductName) && m_Version.ContainsKey(ProductVersion) && m_Version.ContainsKey(BuildVersion))
            {
                // With the sample output above, this gives "macOS 10.12.6 Build 16G29".
                return $"{m_Version[ProductName]} {m_Version[ProductVersion]} Build {m_Version[BuildVersion]}";
            }

            if (m_Version.ContainsKey(ProductName) && m_Version.ContainsKey(ProductVersion))
            {
                return m_Version[ProductName] + " " + m_Version[ProductVersion];
            }

            return string.Empty;
        }

        private void ParseLine(string line)
        {
            // Splitting at the first colon only keeps any later colons inside the value. A line
            // without a colon becomes a key with an empty value, and a repeated key keeps its last
            // value.
            var parts = line.Split(new[] {':'}, 2);
            var key = parts[0].Trim();
            var value = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            m_Version[key] = value;
        }

        private void ParseSwVersOutput()
        {
            var capture = new CaptureProgram("sw_vers", string.Empty);
            capture.Run();
            // Stderr lines are only logged and never parsed.
            foreach (var line in capture.StandardError)
            {
                s_Logger.Error("Capture sw_vers: " + line);
            }

            foreach (var line in capture.StandardOut)
            {
                ParseLine(line);
            }
        }
    }
}
