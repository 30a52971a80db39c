/*
 * Checks local Linux logins and admin rights against /etc/passwd, /etc/shadow and /etc/group. The
 * three maps start empty and are filled only by UpdateUsers, which ValidateUser calls when the
 * user has no shadow entry. UpdateUsers parses passwd, shadow and group, then attaches group names
 * to users and copies the shadow disabled flag onto them; the later steps need the user objects
 * built earlier. One static lock serialises access, and UpdateUsers enters it again on the same
 * thread, which Lock allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Jalvorio.Net.Interfaces.Enums;
using NLog;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

public class UserManager
{
    private const string GroupFile = "/etc/group";
    private const string PasswdFile = "/etc/passwd";
    private const string ShadowFile = "/etc/shadow";

    /// <summary>
    /// Static, so all UserManager instances share one lock even though each has its own maps.
    /// </summary>
    private static readonly Lock s_Guard = new();

    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

    private readonly Dictionary<int, GroupParser> m_Groups;

    private readonly Dictionary<string, ShadowParser> m_Shadow;
    private readonly Dictionary<string, PasswdParser> m_Users;

    public UserManager()
    {
        m_Groups = [];
        m_Users = [];
        m_Shadow = [];
    }

    public bool IsAdminUser(string userName)
    {
        using var _ = s_Guard.EnterScope();
        bool isAdmin = false;

        // IsAdminUser never loads data itself. Until ValidateUser has triggered a read, m_Users is
        // empty and every user yields false.
        if (m_Users.TryGetValue(userName, out PasswdParser? value))
        {
            isAdmin = MapGroupToAdmin(value.UserName, value.Groups);
        }

        s_Logger.Debug($"{isAdmin} for {userName}");
        return isAdmin;
    }

    public LoginResult ValidateUser(string user, string pwd)
    {
        using var _ = s_Guard.EnterScope();
        // Files are reread only when the user has no shadow entry. Changes to existing users, such
        // as a new password, appear only after an unknown name triggers a reload.
        if (!m_Shadow.ContainsKey(user))
        {
            s_Logger.Debug(user + " not found, rereading...");
            UpdateUsers();
        }

        if (m_Shadow.TryGetValue(user, out ShadowParser? shadow))
        {
            if (shadow.IsDisabled)
            {
                s_Logger.Debug(user + " is disabled, failed!");
                return LoginResult.Failed;
            }

            try
            {
                // crypt hashes the candidate with the stored hash as salt, since that string
                // carries the algorithm and salt prefix, so an equal result means the password
                // matches. A null pointer from crypt gives null, which never equals the stored
                // string.
                string? hash = Marshal.PtrToStringAnsi(crypt(pwd, shadow.Pwd));
                s_Logger.Trace("comparing password hash for " + user);
                bool isValid = hash == shadow.Pwd;

                s_Logger.Debug($"{user} exists, password validated={isValid}");
                return isValid ? LoginResult.Success : LoginResult.Failed;
            }
            catch (Exception ex)
            {
                s_Logger.Error(ex, user + " failed to validate password: " + ex.Message);
                return LoginResult.Failed;
            }
        }

        s_Logger.Debug(user + " not found, failed!");
        return LoginResult.Failed;
    }

    [DllImport("libcrypt.so.1", SetLastError = false, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, ExactSpelling = false)]
    private static extern nint crypt([MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string salt);

    private void ApplyDisabled()
    {
        foreach (KeyValuePair<string, ShadowParser> shadowKvp in m_Shadow)
        {
            ShadowParser shadowParse = shadowKvp.Value;

            if (m_Users.TryGetValue(shadowParse.UserName, out PasswdParser? user))
                user.IsDisabled = shadowParse.IsDisabled;
        }
    }

    /// <summary>
    /// A user is admin when in any of root, admin, sudo, administrators or wheel. Names must match
    /// exactly, because the HashSet uses the default case-sensitive comparer.
    /// </summary>
    private bool MapGroupToAdmin(string user, HashSet<string> groups)
    {
        s_Logger.Trace("user " + user);
        foreach (string group in groups)
        {
            s_Logger.Trace(group ?? "");
        }

        if (groups.Contains("root"))
            return true;

        // debian/ubunutu
        if (groups.Contains("admin"))
            return true;

        if (groups.Contains("sudo"))
            return true;

        // windows/windows family
        if (groups.Contains("administrators"))
            return true;

        // linux
        if (groups.Contains("wheel"))
            return true;

        s_Logger.Debug(user + " is not an admin");

        return false;
    }

    /// <summary>
    /// Runs two passes: first the supplementary memberships listed in /etc/group, then each user's
    /// primary gid from passwd. HashSet.Add skips a name already present, so a user listed in its
    /// own primary group appears once. Member names absent from passwd, and gids with no group, are
    /// ignored.
    /// </summary>
    private void MergeGroups()
    {
        //groups associated with users
        foreach (KeyValuePair<int, GroupParser> g in m_Groups)
        {
            GroupParser gp = g.Value;
            foreach (string s in gp.GroupMembers)
            {
                //add group members to groups member map
                if (m_Users.TryGetValue(s, out PasswdParser? member) && member.Groups.Add(gp.GroupName))
                {
                    s_Logger.Trace("UserManager.MergeGroups: " + s + " is member of " + gp.GroupName);
                }
            }
        }

        // main group
        foreach (KeyValuePair<string, PasswdParser> kvp in m_Users)
        {
            // merge main gid into users set of groups
            if (kvp.Value.GroupId >= 0 && m_Groups.TryGetValue(kvp.Value.GroupId, out GroupParser? gp) && kvp.Value.Groups.Add(gp.GroupName))
            {
                s_Logger.Trace($"UserManager.MergeGroups: {kvp.Value.UserName} is member of {gp.GroupName}");
            }
        }
    }

    private void ParseGroups()
    {
        try
        {
            // The file is read before Clear, so a failed read keeps the previous groups. A
            // malformed gid throws from GroupParser, is caught below, and leaves the map partly
            // filled.
            string[] allGroupLines = File.ReadAllLines(GroupFile);

            m_Groups.Clear();
            foreach (string line in allGroupLines)
            {
                if (!line.StartsWith('#'))
                {
                    s_Logger.Trace(line ?? "");
                    GroupParser gp = new(line);
                    if (gp.IsValid)
                    {
                        s_Logger.Trace($"{gp.GroupId} - {gp.GroupName}");
                        // With duplicate gids, the first line wins.
                        if (!m_Groups.TryAdd(gp.GroupId, gp))
                        {
                            s_Logger.Warn($"{gp.GroupId} already exists!");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            s_Logger.Error(ex, "failed to read /etc/group: " + ex.Message);
        }
    }

    private void ParsePasswd()
    {
        try
        {
            //name:password:UID:GID:GECOS:directory:shell
            //root:x:0:0:root:/root:/bin/bash
            string[] allUsersLines = File.ReadAllLines(PasswdFile);

            m_Users.Clear();
            foreach (string line in allUsersLines)
            {
                if (!line.StartsWith('#'))
                {
                    s_Logger.Trace(line ?? "");
                    PasswdParser pp = new(line);
                    if (pp.IsValid)
                    {
                        s_Logger.Trace($"{pp.UserName} - {pp.UserId} {pp.UserInfo}");
                        // Dictionary.Add throws on a repeated user name. The catch below then ends
                        // the pass, keeping the users read so far.
                        m_Users.Add(pp.UserName, pp);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            s_Logger.Error(ex, "failed to read /etc/passwd: " + ex.Message);
        }
    }

    private void ParseShadow()
    {
        try
        {
            string[] allUsersLines = File.ReadAllLines(ShadowFile);

            m_Shadow.Clear();
            foreach (string line in allUsersLines)
            {
                if (!line.StartsWith('#'))
                {
                    // Shadow entries are stored without a validity check. A line with fewer than
                    // two fields is stored under an empty name.
                    ShadowParser sp = new(line);
                    s_Logger.Trace(sp.UserName ?? "");
                    m_Shadow.Add(sp.UserName, sp);
                }
            }
        }
        catch (Exception ex)
        {
            s_Logger.Error(ex, "failed to read /etc/passwd: " + ex.Message);
        }
    }

    private void UpdateUsers()
    {
        using var _ = s_Guard.EnterScope();

        ParsePasswd();
        ParseShadow();
        ParseGroups();
        MergeGroups();

        // Runs last so that the user objects just rebuilt by ParsePasswd take the flag from the
        // fresh shadow data.
        ApplyDisabled();
    }
}
