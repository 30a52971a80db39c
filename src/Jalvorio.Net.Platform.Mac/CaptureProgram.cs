using System.Diagnostics;
using NLog;

namespace Jalvorio.Net.Platform
{
    /// <summary>
    /// Runs an executable without a shell and collects its non-empty stdout and stderr lines.
    /// </summary>
    public class CaptureProgram
    {
        private readonly string m_ExePath;
        private readonly string m_Parameters;
        private readonly List<string> m_Output;
        private readonly List<string> m_Error;
        private readonly bool m_SetWorkingDir;
        private readonly string m_WorkingDir;

        /// <summary>
        /// Returns copies, so callers get a snapshot and never the live lists.
        /// </summary>
        public string[] StandardOut => m_Output.ToArray();
        public string[] StandardError => m_Error.ToArray();

        private static readonly NLog.ILogger s_Logger = NLog.LogManager.GetCurrentClassLogger();

        public CaptureProgram(string exePath, string parameters, bool setWorkingDir = false)
        {
            m_ExePath = exePath;
            m_SetWorkingDir = setWorkingDir;
            m_WorkingDir = Path.GetDirectoryName(exePath);
            m_Parameters = parameters;
            m_Output = new List<string>();
            m_Error = new List<string>();
        }

        /// <summary>
        /// waitForExit is in milliseconds, and -1 waits without limit. Returns false on timeout or
        /// exception. Output from an earlier run is cleared first.
        /// </summary>
        public bool Run(int waitForExit = -1)
        {
            var success = true;
            m_Output.Clear();
            m_Error.Clear();

            s_Logger.Trace("******** CaptureProgram.Run {0} {1} ********", m_ExePath, m_Parameters);
            try
            {
                using var process = new Process();
                var startInfo = new ProcessStartInfo(m_ExePath)
                {
                    Arguments = m_Parameters,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // The working directory is the executable's own folder, and it is set only when
                // asked for.
                if (m_SetWorkingDir)
                {
                    startInfo.WorkingDirectory = m_WorkingDir;
                }

                process.StartInfo = startInfo;
                process.OutputDataReceived += OutputDataReceived;
                process.ErrorDataReceived += ErrorDataReceived;

                process.Start();
                // The pipes are read asynchronously, so a child that fills one pipe cannot block
                // while the other is waited on.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                if (process.WaitForExit(waitForExit))
                {
                    process.WaitForExit(); // required to ensure output is flushed
                }
                else
                {
                    success = false;
                    // Lines received before the kill stay in the output lists.
                    process.Kill();
                    s_Logger.Warn($"CaptureProgram.Run: Process has not finished within {waitForExit} milliseconds, killed!");
                }

                process.Close();
            }
            catch (Exception e)
            {
                // The exception is logged, not rethrown, so callers only see the false result.
                s_Logger.Error(e, "CaptureProgram.Run: Exception {0}", e.Message);
                if (e.InnerException != null)
                {
                    s_Logger.Error(e.InnerException, "RunProgram: InnerException {0}", e.InnerException.Message);
                }

                return false;
            }

            s_Logger.Trace("******** finished {0} {1}, {2} lines ********", m_ExePath, m_Parameters, m_Output.Count);

            return success;
        }

        /// <summary>
        /// Data is null when the stream closes. Empty lines are dropped as well.
        /// </summary>
        private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                s_Logger.Error("!! {0}", e.Data);
                m_Error.Add(e.Data);
            }
        }

        private void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                s_Logger.Trace("** {0}", e.Data);
                m_Output.Add(e.Data);
            }
        }
    }
}
