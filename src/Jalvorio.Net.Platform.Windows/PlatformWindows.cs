using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using NLog;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net;

namespace Jalvorio.Net.Platform
{
    [SupportedOSPlatform("windows")]
    public partial class PlatformWindows : ISystemPlatform
    {
        private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
        public PlatformWindows(bool userMode)
        {
            Platform = PlatformType.Windows;
            // Order matters here: UserMode must be set before GetAppDir reads it, and AppDir must
            // be set before GetLogDir and GetDatabaseDir, which build their paths under it.
            UserMode = userMode;
            AppDir = GetAppDir();
            LogDir = GetLogDir();
            DatabaseDir = GetDatabaseDir();
            // Read once from Environment.OSVersion and kept for the object's lifetime.
            MajorVersion = Environment.OSVersion.Version.Major;
        }

        /// <summary>
        /// Get runtime info
        /// </summary>
        /// <returns></returns>
        public string GetRunTimeInfo()
        {
            string res;

            // Describes the .NET runtime in use, not the operating system.
            res = RuntimeInformation.FrameworkDescription;
            s_Logger.Trace(res);
            return (res);
        }

        /// <summary>
        /// Get OS friendly name
        /// </summary>
        /// <returns></returns>
        public string GetFriendlyOsName()
        {
            return (WindowsFriendlyName());
        }

        /// <summary>
        /// Set date and time in OS
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool SetDate(DateTime date)
        {
            bool res = false;

            s_Logger.Debug($"now={DateTime.Now}, date={date}");
            // Only a jump more than 15 minutes ahead of the current local time is applied. With
            // now at 10:00, a date of 10:10 or any earlier time is logged as invalid and false is
            // returned, while 10:20 is passed on.
            if (date > DateTime.Now.AddMinutes(15))
            {
                // Win32Time copies the DateTime fields into the native call, and its bool becomes
                // the result here.
                res = Win32Time.SetSystemTime(date);
            }
            else
            {
                s_Logger.Error($"date {date} is invalid");
            }
            s_Logger.Debug($"result={res}, now={DateTime.Now}");

            return (res);
        }

        /// <summary>
        /// Authenticate user and get token
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>

        public Task<LoginResult> AuthenticateUserAsync(string userName, string password, string oneTimeCode, out nint token)
        {
            s_Logger.Info("AuthenticateUserAsync {user}", userName);

            string domainOrComputer;
            // A name with '@' gets a null domain, so LogonUserW takes it as a user principal name;
            // a plain name gets ".", the local account database.
            if (userName.Contains("@")) // Just user or user@domain
                domainOrComputer = null;
            else
                domainOrComputer = ".";

            // An explicit domain overrides the choice above. Example: "CORP\alice" becomes user
            // "alice" with domain "CORP".
            if (userName.Contains("\\")) // Take domain if we have domain\user
            {
                string[] userdomain = userName.Split("\\");
                // With more than one backslash the split gives three or more parts; the error is
                // logged and the original name goes on with the domain chosen above.
                if (userdomain.Length == 2)
                {
                    userName = userdomain[1];
                    domainOrComputer = userdomain[0];
                }
                else
                {
                    s_Logger.Error("Can't split {user} into user/domain'", userName);
                }
            }

            token = IntPtr.Zero;
            // A nonzero return means the credentials were accepted. The handle written to token
            // belongs to the caller, and FreeUserToken is the method here that closes it.
            int result = LogonUserW(userName, domainOrComputer, password, 3, 0, out token);
            s_Logger.Info($">> user={userName}, domain={domainOrComputer}, token={token}, result={result}");

            // The logon call is synchronous; its outcome is only wrapped in a completed Task.
            return Task.FromResult(result != 0 ? LoginResult.AccessGranted : LoginResult.LoginFailed);
        }

        /// <summary>
        /// Is authenticated user an admin user
        /// </summary>
        /// <param name="user"></param>
        /// <param name="token"></param>
        /// <returns>true if admin user</returns>

        public bool IsAdminUser(string user, IntPtr token)
        {
            s_Logger.Info($"IsAdminUser: user={user}, token={token}");

            // A zero token, such as one left by a failed logon, can't back a WindowsIdentity, so
            // the check ends here.
            if (token == IntPtr.Zero)
            {
                s_Logger.Error("Token is zero");
                return false;
            }

            // Get users name from the primary domain and user name
            if (user.Contains('\\'))
            {
                try
                {
                    var name = GetUpnForDomainName(user);
                    if (name != null)
                    {
                        user = name;
                        s_Logger.Debug("user=" + user);
                    }
                }
                catch (Exception ex)
                {
                    s_Logger.Error("Error getting UPN for user " + user + ": " + ex.Message);
                }
            }

            // Check if the user is a power user or local admin
            using var identity = new WindowsIdentity(token);
            WindowsPrincipal wp = new WindowsPrincipal(identity);
            // Roles are tested in order: PowerUser, local Administrators, then the domain groups.
            // The first match returns true.
            if (wp.IsInRole(WindowsBuiltInRole.PowerUser))
                {
                            s_Logger.Debug("PowerUser");
                            return (true);
                }

            if (wp.IsInRole(WindowsBuiltInRole.Administrator))
            {
                s_Logger.Debug("Local admin");
                return (true);
            }

            // Is the user in the domain admin or enterprise admin group
            if (user.Contains('@'))
            {
                // Only names in user@domain form, given directly or from the UPN lookup, reach
                // this point. GetDomainSid returns null when there is no reachable domain, which
                // skips both domain checks.
                var domainSid = GetDomainSid();
                if (domainSid != null)
                {
                    // The well-known Domain Admins account type is combined with the domain SID to
                    // form that group's full SID; Enterprise Admins is built the same way below.
                    if (wp.IsInRole(new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid)))
                    {
                            s_Logger.Debug("DomainAdmin");
                            return (true);
                        }
                    if (wp.IsInRole(new SecurityIdentifier(WellKnownSidType.AccountEnterpriseAdminsSid, domainSid)))
                    {
                            s_Logger.Debug("EnterpriseAdmin");
                            return (true);
                        }
                }
            }
            // No role matched, or the name had no '@' and held no local role.
            return false;
        }

        /// <summary>
        /// Release user access token
        /// </summary>
        /// <param name="token"></param>

        public void FreeUserToken(IntPtr token)
        {
            // A zero token, as after a failed logon, has nothing to close. CloseHandle's result,
            // nonzero on success, is only logged.
            if (token != IntPtr.Zero)
            {
                int ret = CloseHandle(token);
                s_Logger.Debug(ret);
            }
        }

        /// <summary>
        /// Resolv IP to name
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>

        public string GetNameFromIp(string ip)
        {
            // Given an address string, this does a reverse DNS lookup; resolution failures surface
            // as exceptions from Dns.GetHostEntry.
            return Dns.GetHostEntry(ip).HostName;
        }

        /// <summary>
        /// Get application directory
        /// </summary>
        /// <returns></returns>
        private string GetAppDir()
        {
            string res;

            // User mode keeps data per user under local application data; otherwise it goes under
            // the machine-wide program data folder. Both use the same subpath.
            if (UserMode)
            {
                res = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelteLin\\JALVORIO");
            }
            else
            {
                res = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelteLin\\JALVORIO");
            }
            System.Console.WriteLine("AppDir=" + res);

            // Create it
            Directory.CreateDirectory(res);
            // CreateDirectory does nothing when the folder already exists. This check only reports
            // to the console, and the path is returned either way.
            if (!Directory.Exists(res))
            {
                System.Console.WriteLine("can't create AppDir=" + res);
            }
            return (res);
        }

        /// <summary>
        /// Reads a string value under HKLM. A missing key or value yields an empty string; a
        /// non-string value fails the cast, is logged, and also yields an empty string.
        /// </summary>
        private string GetRegistryString(string path, string key)
        {
            try
            {
                using RegistryKey localMachineSubKey = Registry.LocalMachine.OpenSubKey(path);
                if (localMachineSubKey == null)
                {
                    return "";
                }
                object value = localMachineSubKey.GetValue(key);
                return value == null ? string.Empty : (string)value;
            }
            catch (Exception ex)
            {
                s_Logger.Error($"{ex}");
            }
            return "";
        }

        /// <summary>
        /// Escapes the characters that LDAP search filters treat specially as a backslash plus two
        /// hex digits, so they match literally. Example: "a(b)*" becomes "a\28b\29\2a".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '*':  sb.Append("\\2a"); break;
                    case '(':  sb.Append("\\28"); break;
                    case ')':  sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    case '\\': sb.Append("\\5c"); break;
                    default:  sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Find user principal name for domain user name
        /// </summary>
        /// <param name="domainUserName"></param>
        /// <returns></returns>
        private string GetUpnForDomainName(string domainUserName)
        {
            // Returns null for empty input, or for anything other than exactly one backslash with
            // a nonempty user part. The domain part is not used in the search.
            if (string.IsNullOrEmpty(domainUserName))
            {
                return null;
            }

            var parts = domainUserName.Split('\\');
            if (parts.Length != 2 || string.IsNullOrEmpty(parts[1]))
            {
                return null;
            }

            string userName = parts[1];
            string dnsHostName = null;
            string defaultNamingContext = null;

            // RootDSE supplies the domain controller's host name and the default naming context;
            // together they form the base path of the search below.
            using (var rootDse = new DirectoryEntry("LDAP://RootDSE"))
            {
                var dnsHostNameProperty = rootDse.Properties["dnsHostName"];
                if (dnsHostNameProperty.Value != null)
                {
                    dnsHostName = dnsHostNameProperty.Value.ToString();
                }

                var defaultNamingContextProperty = rootDse.Properties["defaultNamingContext"];
                if (defaultNamingContextProperty.Value != null)
                {
                    defaultNamingContext = defaultNamingContextProperty.Value.ToString();
                }
            }

            using (var entry = new DirectoryEntry($"LDAP://{dnsHostName}/{defaultNamingContext}"))
            using (var searcher = new DirectorySearcher(entry))
            {
                // Searches the whole naming-context subtree for user objects whose samAccountName
                // matches, loading only userPrincipalName.
                searcher.SearchScope = SearchScope.Subtree;
                searcher.PropertiesToLoad.Add("userPrincipalName");
                searcher.Filter = "(&(objectClass=user)(samAccountName=" + EscapeLdapFilterValue(userName) + "))";

                var result = searcher.FindOne();
                // Null is returned when no user matches or the match has no userPrincipalName.
                // Directory errors are not caught here; they reach the caller.
                if (result != null && result.Properties["userPrincipalName"].Count > 0)
                {
                    return result.Properties["userPrincipalName"][0].ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Unicode entry point matching the String parameters. It returns nonzero on success and
        /// writes the token handle to phToken.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true, CharSet = CharSet.Unicode)]
        private static extern int LogonUserW(
            String username,
            [Optional] String domain,
            String password,
            int dwLogonType,
            int dwLogonProvider,
            [Out] out IntPtr phToken);

        /// <summary>
        /// Calculates a nice name for Windows
        /// </summary>
        /// <returns></returns>
        string WindowsFriendlyName()
        {
            string windowsName = string.Empty;
            // All five values come from the same HKLM key; any missing one reads as an empty
            // string.
            string productName = GetRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
            string version = GetRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId");
            string currentBuild = GetRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild");
            string cSDVersion = GetRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion");
            string displayVersion = GetRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion");

            // A nonempty DisplayVersion replaces ReleaseId as the version text.
            if (!string.IsNullOrEmpty(displayVersion))
            {
                version = displayVersion;
            }

            // Example: ProductName "Windows 10 Pro", CurrentBuild "22631", DisplayVersion "23H2"
            // and an empty CSDVersion give "Microsoft Windows 11 Pro 23H2". A space always follows
            // the product name, and an empty ProductName leaves the result empty.
            if (productName != "")
            {
                // Check if it's windows 11
                int build;
                if (Int32.TryParse(currentBuild, out build))
                {
                    // Builds of 22000 and above are named Windows 11. Replace changes every "10"
                    // in the product name, not just the first.
                    if (build >= 22000)
                    {
                        productName = productName.Replace("10", "11");
                    }
                }
                // Create the nice name
                windowsName = (productName.StartsWith("Microsoft") ? "" : "Microsoft ") + productName + " " + (version != "" ? ("" + version) : "") + ((cSDVersion != "") ? (" " + cSDVersion) : "");
            }

            s_Logger.Trace(windowsName);
            return (windowsName);
        }

        /// <summary>
        /// LibraryImport generates its marshalling code at build time, which requires the class to
        /// be declared partial.
        /// </summary>
        [LibraryImport("kernel32.dll", SetLastError = true)]
        private static partial int CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Get domain SID
        /// </summary>
        /// <returns></returns>
        private SecurityIdentifier GetDomainSid()
        {
            try
            {
                // Throws when the machine isn't domain joined or the domain can't be reached; that
                // case is logged at debug level and yields null.
                var sid = Domain.GetCurrentDomain().GetDirectoryEntry().InvokeGet("objectSID");
                if (sid != null)
                {
                    // objectSID holds the binary SID, which is parsed from offset 0.
                    return new SecurityIdentifier((byte[])sid, 0);
                }
            }
            catch (Exception ex) // Just not domain joined || unknow domain causes exception
            {
                s_Logger.Debug("Computer is not domain joined, or can't get domain: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Return directory with where to find database
        /// </summary>
        public string EmptyDataBasePath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar + "db" + Path.DirectorySeparatorChar;

        /// <summary>
        /// Get logger base directory
        /// </summary>
        /// <returns></returns>
        private string GetLogDir()
        {
            string res;

            // Uses the same create-then-report pattern as GetAppDir.
            res = Path.Combine(AppDir, "Logs");
            System.Console.WriteLine("Log-Dir=" + res);

            // Create it
            Directory.CreateDirectory(res);
            if (!Directory.Exists(res))
            {
                System.Console.WriteLine("can't create Log-Dir=" + res);
            }
            return (res);
        }

        /// <summary>
        /// Get database directory
        /// </summary>
        /// <returns></returns>
        private string GetDatabaseDir()
        {
            string res;

            // This DB folder under AppDir is separate from EmptyDataBasePath, which points at a db
            // folder next to the executing assembly.
            res = Path.Combine(AppDir, "DB");
            System.Console.WriteLine("DB-Dir=" + res);

            // Create it
            Directory.CreateDirectory(res);
            if (!Directory.Exists(res))
            {
                System.Console.WriteLine("can't create DB-Dir=" + res);
            }
            return (res);
        }

        /// <summary>
        /// Get application directory
        /// </summary>
        public string AppDir { get; }
        /// <summary>
        /// All these properties are get-only and set once in the constructor.
        /// </summary>
        public string LogDir { get; }
        public PlatformType Platform { get; }
        public int MajorVersion { get; }
        public string DatabaseDir { get; }
        public bool UserMode { get; }
    }
}
