/*
 * Implements the system-platform interface for Linux. The constructor resolves the app, log and
 * database directories and creates each one. OS naming prefers /etc/os-release through
 * OsVersionParser and falls back to the older distribution release files. Login and admin checks
 * go to one UserManager, which reads the local passwd, shadow and group files. Tokens carry
 * nothing on this platform and are always zero. SetDate runs the date command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using NLog;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

public class PlatformLinux : ISystemPlatform
{
    private const string CentosRelease = "/etc/centos-release";
    private const string FedoraRelease = "/etc/fedora-release";
    private const string OsRelease = "/etc/os-release";
    private const string RedHatRelease = "/etc/redhat-release";

    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
    private readonly UserManager m_UserManager = new();

    public PlatformLinux(bool userMode)
    {
        Platform = PlatformType.Linux;

        UserMode = userMode;
        // Order matters: in user mode GetLogDir and GetDatabaseDir build their paths under AppDir,
        // so AppDir must be assigned first.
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

    public string EmptyDataBasePath
    {
        get
        {
            // Returns the executing assembly's directory plus "db" and a trailing separator, so
            // /opt/app gives /opt/app/db/ and callers can append a file name directly.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                   + Path.DirectorySeparatorChar
                   + "db"
                   + Path.DirectorySeparatorChar;
        }
    }

    public string GetRunTimeInfo()
    {
        string runtime = RuntimeInformation.FrameworkDescription;
        s_Logger.Debug("PlatformLinux.GetRunTimeInfo: " + runtime);

        return runtime;
    }

    public string GetFriendlyOsName()
    {
        string friendly = LinuxFriendlyName();
        s_Logger.Debug("PlatformLinux.GetFriendlyOsName: " + friendly);
        return friendly;
    }

    public bool SetDate(DateTime date)
    {
        s_Logger.Debug($"SetDate: now={DateTime.Now}, date={date}");

        // see if date is ok
        if (date > DateTime.Now.AddMinutes(15))
        {
            // Only a date more than 15 minutes ahead of the local clock reaches this point. An
            // earlier or equal date is logged as invalid, and the method returns false.
            try
            {
                // These strings are used only for logging. The processes get the same values
                // through ArgumentList, so no shell quoting is involved.
                string dateArgs = "+%Y%m%d -s \"" + date.ToString("yyyyMMdd") + "\"";
                string timeArgs = "+%T -s \"" + date.ToString("HH:mm:ss") + "\"";

                s_Logger.Debug("PlatformLinux.SetDate: " + dateArgs);
                // Date and time are set by two separate date runs. Each wait lasts at most 2
                // seconds and its result is only logged, so the method returns true once both
                // processes start without throwing, whatever their exit codes.
                using var p1 = System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "date", ArgumentList = { "+%Y%m%d", "-s", date.ToString("yyyyMMdd") } });
                if (p1 != null)
                {
                    bool r = p1.WaitForExit(2000);
                    s_Logger.Debug($"PlatformLinux.SetDate: {dateArgs} result={r}");
                }

                s_Logger.Debug("PlatformLinux.SetDate: " + timeArgs);
                using var p2 = System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "date", ArgumentList = { "+%T", "-s", date.ToString("HH:mm:ss") } });
                if (p2 != null)
                {
                    bool r = p2.WaitForExit(2000);
                    s_Logger.Debug($"PlatformLinux.SetDate: {timeArgs} result={r}");
                }

                return true;
            }
            catch (Exception ex)
            {
                s_Logger.Error("PlatformLinux.SetDate: call to date failed with " + ex.Message);
            }
        }
        else
        {
            s_Logger.Error($"PlatformLinux.SetDate: new date {date} is invalid");
        }

        s_Logger.Debug($"PlatformLinux.SetDate: now={DateTime.Now}");

        return false;
    }

    public Task<LoginResult> AuthenticateUserAsync(string user, string password, string oneTimeCode, out nint token)
    {
        // The zero token is what FreeUserToken later receives, and that method does nothing. The
        // one-time code is ignored, and the task is already complete when returned.
        token = IntPtr.Zero;
        return Task.FromResult(m_UserManager.ValidateUser(user, password));
    }

    public bool IsAdminUser(string user, nint token) => m_UserManager.IsAdminUser(user);

    public void FreeUserToken(nint token)
    {
    }

    public string GetNameFromIp(string ip)
    {
        IPHostEntry hostEntry = Dns.GetHostEntry(ip);
        return hostEntry.HostName;
    }

    private string GetAppDir()
    {
        string appDir;
        if (UserMode)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            appDir = Path.Combine(localAppData, "jalvorio");
        }
        else
        {
            appDir = "/etc/milanix";
        }

        Console.WriteLine("AppDir=" + appDir);

        // create
        Directory.CreateDirectory(appDir);
        // Directory.CreateDirectory does nothing if the directory already exists. It throws on
        // errors such as denied permission, and that exception propagates out of the constructor.
        if (!Directory.Exists(appDir))
            Console.WriteLine("can't create AppDir=" + appDir);

        return appDir;
    }


    private string GetDatabaseDir()
    {
        // In user mode the db folder sits under AppDir; otherwise a fixed path with a trailing
        // slash is used.
        string dbDir = UserMode ? Path.Combine(AppDir, "db") : "/var/lib/milanix/db/";
        Console.WriteLine("DB-Dir=" + dbDir);

        Directory.CreateDirectory(dbDir);
        if (!Directory.Exists(dbDir))
            Console.WriteLine("can't create DB-Dir=" + dbDir);

        return dbDir;
    }

    private string GetLogDir()
    {
        string logDir = UserMode ? Path.Combine(AppDir, "logs") : "/var/log/milanix";
        Console.WriteLine("Log-Dir=" + logDir);

        Directory.CreateDirectory(logDir);
        if (!Directory.Exists(logDir))
            Console.WriteLine("can't create Log-Dir=" + logDir);

        return logDir;
    }

    private string LinuxFriendlyName()
    {
        // os-release is checked first. The older release files are returned verbatim, including
        // any trailing newline.
        if (File.Exists(OsRelease))
        {
            OsVersionParser parser = new();
            return parser.GetVersion();
        }

        if (File.Exists(CentosRelease))
            return File.ReadAllText(CentosRelease);

        if (File.Exists(FedoraRelease))
            return File.ReadAllText(FedoraRelease);

        if (File.Exists(RedHatRelease))
            return File.ReadAllText(RedHatRelease);

        return "Unknown Platform Linux";
    }
}
