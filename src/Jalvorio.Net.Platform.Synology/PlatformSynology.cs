/*
 * Supplies the Synology-specific platform services: directory locations chosen from the DSM major
 * version, OS and runtime descriptions, clock setting through the date command, and login and
 * admin checks. The constructor reads /etc/VERSION once through SynoVersionParser, then derives
 * and creates the application, log and database directories from its major version, so that parser
 * must exist before the directory helpers run. Authentication and admin checks go to one
 * SynoUserManager per instance, which caches users and groups across calls, while the token
 * parameters play no part.
 */
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Jalvorio.Net.Platform;

public class PlatformSynology : ISystemPlatform
{
    public PlatformSynology(bool userMode = true)
    {
        Platform = PlatformType.Synology;
        // Must come first, because GetAppDir, GetLogDir and GetDatabaseDir all read its
        // MajorVersion.
        m_SynoVersion = new SynoVersionParser();
        UserMode = userMode;
        AppDir = GetAppDir();
        LogDir = GetLogDir();
        DatabaseDir = GetDatabaseDir();
        MajorVersion = m_SynoVersion.MajorVersion;
    }

    public string AppDir { get; }

    public string EmptyDataBasePath
    {
        get
        {
            // Resolves a db folder beside the running assembly; for example, an assembly in
            // /opt/app gives /opt/app/db/.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            return assemblyDir + Path.DirectorySeparatorChar + "db" + Path.DirectorySeparatorChar;
        }
    }

    public string LogDir { get; }

    public PlatformType Platform { get; }

    public int MajorVersion { get; }

    public string DatabaseDir { get; }

    public bool UserMode { get; }

    public string GetRunTimeInfo()
    {
        var runtimeInfo = RuntimeInformation.FrameworkDescription;
        s_Logger.Debug("PlatformSynology.GetRunTimeInfo: " + runtimeInfo);
        return runtimeInfo;
    }

    public string GetFriendlyOsName()
    {
        var friendlyOsName = $"Synology DSM {m_SynoVersion.Version}";
        s_Logger.Debug("PlatformSynology.GetFriendlyOsName: " + friendlyOsName);
        return friendlyOsName;
    }

    public bool SetDate(DateTime date)
    {
        s_Logger.Debug($"SetDate: now={DateTime.Now}, date={date}");
        // Only moves the clock forward by more than 15 minutes; for example, at 10:00 a target of
        // 10:10 is rejected and logged as invalid, while 10:20 is set.
        if (date > DateTime.Now.AddMinutes(15))
        {
            // These strings serve only the log messages; the processes below get the same values
            // through ArgumentList, so no shell quoting takes part.
            string syncDateStr = "+%Y%m%d -s \"" + date.ToString("yyyyMMdd") + "\"";
            string syncTimeStr = "+%T -s \"" + date.ToString("HH:mm:ss") + "\"";

            try
            {
                s_Logger.Debug("PlatformSynology.SetDate: " + syncDateStr);
                // Sets the date part first, then the time part with a second call, each wait
                // capped at 2000 ms.
                Process? process = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = "date",
                        ArgumentList = { "+%Y%m%d", "-s", $"{date:yyyyMMdd}" }
                    });
                if (process != null)
                {
                    bool result = process.WaitForExit(2000);
                    s_Logger.Debug($"PlatformSynology.SetDate: {syncDateStr} result={result}");
                    process.Dispose();
                }

                s_Logger.Debug("PlatformSynology.SetDate: " + syncTimeStr);
                process = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = "date",
                        ArgumentList = { "+%T", "-s", date.ToString("HH:mm:ss") }
                    });
                if (process != null)
                {
                    bool result = process.WaitForExit(2000);
                    s_Logger.Debug($"PlatformSynology.SetDate: {syncTimeStr} result={result}");
                    process.Dispose();
                }

                // Returns true once both commands were started without an exception, whether or
                // not they finished within the wait.
                return true;
            }
            catch (Exception ex)
            {
                s_Logger.Error("PlatformSynology.SetDate: call to date failed with " + ex.Message);
            }
        }
        else
        {
            s_Logger.Error($"PlatformSynology.SetDate: new date {date} is invalid");
        }

        s_Logger.Debug($"PlatformSynology.SetDate: now={DateTime.Now}");
        return false;
    }

    public Task<LoginResult> AuthenticateUserAsync(string user, string password, string oneTimeCode, out nint token)
    {
        // There is no OS token on this platform, so callers always get zero, and FreeUserToken has
        // nothing to release.
        token = IntPtr.Zero;
        return m_SynoUserManager.ValidateUserAsync(user, password, oneTimeCode);
    }

    public bool IsAdminUser(string user, nint token)
    {
        return m_SynoUserManager.IsAdminUser(user);
    }

    public void FreeUserToken(nint token)
    {
    }

    public string GetNameFromIp(string ip)
    {
        // Reverse DNS lookup; an address that cannot be resolved makes GetHostEntry throw to the
        // caller.
        return Dns.GetHostEntry(ip).HostName;
    }

    private string GetAppDir()
    {
        // DSM 7 and later use the package's own folders, while any lower value, including 0 when
        // /etc/VERSION could not be read, selects the older paths.
        string appDir = m_SynoVersion.MajorVersion >= 7 ? "/var/packages/milanix-Manager/etc" : "/etc/milanix";

        Console.WriteLine("AppDir=" + appDir);
        // CreateDirectory does nothing if the folder already exists, and the check after it only
        // writes a console message.
        Directory.CreateDirectory(appDir);
        if (!Directory.Exists(appDir))
        {
            Console.WriteLine("can't create AppDir=" + appDir);
        }

        return appDir;
    }

    private string GetDatabaseDir()
    {
        string db = m_SynoVersion.MajorVersion >= 7 ? "/var/packages/milanix-Manager/var/db" : "/var/lib/milanix/db/";

        Console.WriteLine("DB-Dir=" + db);
        Directory.CreateDirectory(db);
        if (!Directory.Exists(db))
        {
            Console.WriteLine("can't create DB-Dir=" + db);
        }

        return db;
    }

    private string GetLogDir()
    {
        string log = m_SynoVersion.MajorVersion >= 7 ? "/var/packages/milanix-Manager/var/log" : "/var/log/milanix";

        Console.WriteLine("Log-Dir=" + log);
        Directory.CreateDirectory(log);
        if (!Directory.Exists(log))
        {
            Console.WriteLine("can't create Log-Dir=" + log);
        }

        return log;
    }

    private const string SynoPackageName = "milanix-Manager";

    private readonly SynoUserManager m_SynoUserManager = new();

    private readonly SynoVersionParser m_SynoVersion;

    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
}
