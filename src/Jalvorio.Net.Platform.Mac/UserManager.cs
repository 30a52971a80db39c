using System.Runtime.InteropServices;
using NLog;

namespace Jalvorio.Net.Platform
{
    /// <summary>
    /// Caches /etc/passwd, /etc/shadow and /etc/group. They are reloaded only when ValidateUser
    /// misses a user in the shadow cache.
    /// </summary>
    public class UserManager
    {
        private const string GroupFile = "/etc/group";
        private const string PasswdFile = "/etc/passwd";
        private const string ShadowFile = "/etc/shadow";
        private readonly Dictionary<int, GroupParser> m_Groups;
        private readonly Dictionary<string, ShadowParser> m_Shadow;
        private readonly Dictionary<string, PasswdParser> m_Users;
        /// <summary>
        /// Static and shared by all instances. Only UpdateUsers takes it.
        /// </summary>
        private static readonly object s_Guard = new object();
        private static readonly NLog.Logger s_Logger = NLog.LogManager.GetCurrentClassLogger();

        public UserManager()
        {
            m_Groups = new Dictionary<int, GroupParser>();
            m_Users = new Dictionary<string, PasswdParser>();
            m_Shadow = new Dictionary<string, ShadowParser>();
        }

        /// <summary>
        /// No reload happens here, so a user is found only after an earlier ValidateUser call has
        /// loaded the caches.
        /// </summary>
        public bool IsAdminUser(string userName)
        {
            var isAdmin = false;
            if (m_Users.ContainsKey(userName))
            {
                var user = m_Users[userName];
                isAdmin = MapGroupToAdmin(user.UserName, user.Groups);
            }
            s_Logger.Debug($"UserManager.IsAdminUser={isAdmin} for {userName}");
            return isAdmin;
        }

        public bool ValidateUser(string user, string pwd)
        {
            // Reload only on a miss. Changes to a user who is already cached are not seen.
            if (!m_Shadow.ContainsKey(user))
            {
                s_Logger.Debug("UserManager.ValidateUser: " + user + " not found, rereading...");
                UpdateUsers();
            }

            if (m_Shadow.ContainsKey(user))
            {
                var shadow = m_Shadow[user];
                // Checked before crypt, so a locked or expired account fails whatever password is
                // given.
                if (shadow.IsDisabled)
                {
                    s_Logger.Debug("UserManager.ValidateUser: " + user + " is disabled, failed!");
                    return false;
                }

                // The stored hash is passed as the salt. crypt takes the salt from it and returns
                // the same string only when the password matches.
                var result = Marshal.PtrToStringAnsi(crypt(pwd, shadow.Pwd));
                var validated = result == shadow.Pwd;
                s_Logger.Debug($"UserManager.ValidateUser: {user} exists, password validated={validated}");
                return validated;
            }

            s_Logger.Debug("UserManager.ValidateUser: " + user + " not found, failed!");
            return false;
        }

        /// <summary>
        /// Shadow entries with no matching passwd entry are skipped, so this must run after both
        /// parses.
        /// </summary>
        private void ApplyDisabled()
        {
            foreach (var kv in m_Shadow)
            {
                if (m_Users.ContainsKey(kv.Value.UserName))
                {
                    m_Users[kv.Value.UserName].IsDisabled = kv.Value.IsDisabled;
                }
            }
        }

        /// <summary>
        /// Admin means membership in any one of these exact, case-sensitive group names.
        /// </summary>
        private bool MapGroupToAdmin(string user, HashSet<string> groups)
        {
            s_Logger.Trace("UserManager.MapGroupToRole for user " + user);
            foreach (var group in groups)
            {
                s_Logger.Trace("UserManager.MapGroupToRole: " + group);
            }

            if (groups.Contains("root")) return true; //groupadmin
            if (groups.Contains("admin")) return true; //ubuntu desktop
            if (groups.Contains("sudo")) return true; //ubuntu server
            if (groups.Contains("administrators")) return true; //RPI
            if (groups.Contains("wheel")) return true; //FreeBSD 

            s_Logger.Debug("UserManager.MapGroupToRole: " + user + " is not an admin");
            return false;
        }

        /// <summary>
        /// First adds the groups that list the user as a member, then the group of the user's
        /// primary GID.
        /// </summary>
        private void MergeGroups()
        {
            foreach (var g in m_Groups)
            {
                foreach (var m in g.Value.GroupMembers)
                {
                    if (m_Users.ContainsKey(m) && !m_Users[m].Groups.Contains(g.Value.GroupName))
                    {
                        m_Users[m].Groups.Add(g.Value.GroupName);
                        s_Logger.Trace("UserManager.MergeGroups: " + m + " is member of " + g.Value.GroupName);
                    }
                }
            }

            foreach (var u in m_Users)
            {
                // A GroupId of -1 means the GID field did not parse.
                if (u.Value.GroupId >= 0 && m_Groups.ContainsKey(u.Value.GroupId))
                {
                    var g = m_Groups[u.Value.GroupId];
                    if (!u.Value.Groups.Contains(g.GroupName))
                    {
                        u.Value.Groups.Add(g.GroupName);
                        s_Logger.Trace("UserManager.MergeGroups: " + u.Value.UserName + " is member of " + g.GroupName);
                    }
                }
            }
        }

        private void ParseGroups()
        {
            try
            {
                var groups = File.ReadAllLines(GroupFile);
                m_Groups.Clear();
                foreach (var g in groups)
                {
                    if (!g.StartsWith("#"))
                    {
                        s_Logger.Trace(g);
                        var group = new GroupParser(g);
                        if (group.IsValid)
                        {
                            s_Logger.Trace($"UserManager.ParseGroups: {group.GroupId} - {group.GroupName}");
                            // If two lines share a GID, the first one wins.
                            if (!m_Groups.ContainsKey(@group.GroupId))
                            {
                                m_Groups.Add(group.GroupId, group);
                            }
                            else
                            {
                                s_Logger.Warn($"UserManager.ParseGroups: {group.GroupId} already exists!");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_Logger.Error(e, "UserManager.ParseGroups: failed to read /etc/group: " + e.Message);
            }
        }

        /// <summary>
        /// parses /etc/passwd and creates users dictionary. 
        /// </summary>
        private void ParsePasswd()
        {
            try
            {
                var users = File.ReadAllLines(PasswdFile);
                m_Users.Clear();
                foreach (var s in users)
                {
                    if (!s.StartsWith("#"))
                    {
                        s_Logger.Trace(s);
                        var user = new PasswdParser(s);
                        if (user.IsValid)
                        {
                            s_Logger.Trace($"UserManager.PasswdParser: {user.UserName} - {user.UserId} {user.UserInfo}");
                            // A duplicate user name throws here. The catch below ends parsing,
                            // keeping only the users read so far.
                            m_Users.Add(user.UserName, user);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_Logger.Error(e, "UserManager.PasswdParser: failed to read /etc/passwd: " + e.Message);
            }
        }

        private void ParseShadow()
        {
            try
            {
                var shadow = File.ReadAllLines(ShadowFile);
                m_Shadow.Clear();
                foreach (var s in shadow)
                {
                    if (!s.StartsWith("#"))
                    {
                        var shadowParser = new ShadowParser(s);
                        s_Logger.Trace("UserManager.ParseShadow: " + shadowParser.UserName);
                        // Lines with fewer than two fields have no user name and are skipped.
                        if (shadowParser.UserName != null)
                        {
                            m_Shadow.Add(shadowParser.UserName, shadowParser);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_Logger.Error(e, "UserManager.ParseShadow: failed to read /etc/shadow: " + e.Message);
            }
        }

        /// <summary>
        /// Order matters: MergeGroups and ApplyDisabled look users up in m_Users, so all three
        /// files must be loaded first.
        /// </summary>
        private void UpdateUsers()
        {
            lock (s_Guard)
            {
                ParsePasswd();
                ParseShadow();
                ParseGroups();
                MergeGroups();
                ApplyDisabled();
            }
        }

        /// <summary>
        /// On macOS, crypt is provided by libSystem.
        /// </summary>
        [DllImport("/usr/lib/libSystem.dylib", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, EntryPoint = "crypt")]
        private static extern IntPtr crypt(string key, string salt);
    }
}
