using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;

namespace Jalvorio.Net.Platform
{
    public class PlatformMac : ISystemPlatform
    {
        private static readonly NLog.ILogger s_Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly UserManager m_UserManager = new UserManager();

        /// <summary>
        /// AppDir must be set before LogDir and DatabaseDir, because in user mode both are built
        /// under it.
        /// </summary>
        public PlatformMac(bool userMode)
        {
            Platform = PlatformType.PlatformMac;
            UserMode = userMode;
            AppDir = GetAppDir();
            LogDir = GetLogDir();
            DatabaseDir = GetDatabaseDir();
            MajorVersion = Environment.OSVersion.Version.Major;
        }
        
        public string AppDir { get; }
        public string DatabaseDir { get; }
        public string LogDir { get; }
        public PlatformType Platform { get; }
        public int MajorVersion { get; }
        public bool UserMode { get; }
        /// <summary>
        /// The "db" folder next to the running assembly, with a trailing separator.
        /// </summary>
        public string EmptyDataBasePath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "db" + Path.DirectorySeparatorChar;

        public string GetRunTimeInfo()
        {
            var runtime = RuntimeInformation.FrameworkDescription;
            s_Logger.Debug("PlatformMac.GetRunTimeInfo: " + runtime);
            return runtime;
        }

        public string GetFriendlyOsName()
        {
            var parser = new SwVersionParser();
            var friendlyName = parser.GetVersion();
            s_Logger.Debug("PlatformMac.GetFriendlyOsName: " + friendlyName);
            return friendlyName;
        }

        /// <summary>
        /// ignored, the system date is not changed
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool SetDate(DateTime date)
        {
            s_Logger.Debug($"SetDate: now={DateTime.Now}, date={date} IGNORED!");
            return false;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. No OS token exists here, so
        /// token is always zero, and a false result maps to InvalidUserOrPassword.
        /// </summary>
        public Task<LoginResult> AuthenticateUserAsync(string user, string password, string otc, out IntPtr token)
        {
            token = IntPtr.Zero;
            return Task.FromResult(m_UserManager.ValidateUser(user, password) ? LoginResult.Success : LoginResult.InvalidUserOrPassword);
        }

        /// <summary>
        /// The token is ignored. Admin status comes only from cached group membership.
        /// </summary>
        public bool IsAdminUser(string user, IntPtr token)
        {
            return m_UserManager.IsAdminUser(user);
        }

        public void FreeUserToken(IntPtr token)
        {
        }

        /// <summary>
        /// Dns.GetHostEntry throws when the address cannot be resolved, and that exception reaches
        /// the caller.
        /// </summary>
        public string GetNameFromIp(string ip)
        {
            var host = Dns.GetHostEntry(ip);
            return host.HostName;
        }

        /// <summary>
        /// User mode uses a per-user folder. Otherwise a fixed system path is used, which needs
        /// write rights to /etc.
        /// </summary>
        private string GetAppDir()
        {
            string dir;
            if (UserMode)
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalvorio");
            }
            else
            {
                dir = "/etc/milanix";
            }

            Console.WriteLine("AppDir=" + dir);
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("can't create AppDir=" + dir);
            }

            return dir;
        }

        private string GetDatabaseDir()
        {
            var dir = UserMode ? Path.Combine(AppDir, "db") : "/var/lib/milanix/db/";
            Console.WriteLine("DB-Dir=" + dir);
            Directory.CreateDirectory(dir);
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("can't create DB-Dir=" + dir);
            }

            return dir;
        }

        private string GetLogDir()
        {
            var dir = UserMode ? Path.Combine(AppDir, "logs") : "/var/log/milanix";
            Console.WriteLine("Log-Dir=" + dir);
            Directory.CreateDirectory(dir);
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("can't create Log-Dir=" + dir);
            }

            return dir;
        }
    }
}
