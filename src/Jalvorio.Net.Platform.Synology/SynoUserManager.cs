/*
 * Checks logins against the local DSM web API and decides admin rights from the /etc/passwd and
 * /etc/group files. Users and groups are cached in two dictionaries that are rebuilt together
 * (passwd, then group, then a merge) whenever a name is missing from the user cache. The merge
 * writes every group a user belongs to into that user's Groups set, and the admin check then just
 * looks for root or administrators in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalvorio.Net.Interfaces.Enums;
using Synology.Api.Client;
using Synology.Api.Client.Exceptions;
using NLog;

namespace Jalvorio.Net.Platform;

public class SynoUserManager
{
    public SynoUserManager()
    {
        m_Groups = new Dictionary<int, GroupParser>();
        m_Users = new Dictionary<string, PasswdParser>();
    }

    public bool IsAdminUser(string userName)
    {
        bool isAdmin = false;
        // A cache miss triggers a full reload, so users added since the last read are found; a
        // name still absent afterwards is reported as not admin.
        if (!m_Users.ContainsKey(userName))
        {
            s_Logger.Debug(userName + " not found, updating users and groups");
            UpdateUsers();
        }

        if (m_Users.TryGetValue(userName, out PasswdParser? user))
        {
            isAdmin = MapGroupToAdmin(user.UserName, user.Groups);
        }
        else
        {
            s_Logger.Error(userName + " not found in /etc/passwd");
        }

        s_Logger.Debug($"IsAdminUser={isAdmin} for {userName}");
        return isAdmin;
    }

    public async Task<LoginResult> ValidateUserAsync(string user, string pwd, string oneTimeCode)
    {
        // Credentials go to the DSM web API on the local machine, and Ok here depends only on
        // LoginAsync completing without an exception.
        var synologyClient = new SynologyClient("http://localhost:5000");

        // This reload only refreshes the cache for a later IsAdminUser call; the login below does
        // not use it.
        if (!m_Users.ContainsKey(user))
        {
            s_Logger.Debug(user + " not found, updating users and groups");
            UpdateUsers();
        }

        try
        {
            s_Logger.Debug("account {user} otc supplied {hasOneTimeCode}", user, !string.IsNullOrEmpty(oneTimeCode));
            await synologyClient.LoginAsync(user, pwd, oneTimeCode);

            s_Logger.Info("account {user} is valid", user);
            return LoginResult.Ok;
        }
        catch (SynologyApiException ue)
        {
            s_Logger.Error("UnexpectedResponseStatusException: {statuscode}, {ue}", ue.ErrorCode, ue.Message);
            // 403 - 2-factor code required/failed, false 2-factor code entered, or failed to authenticate 2-factor code
            // see https://academy.synology.com/developer/api/webapi_error_codes
            if(ue.ErrorCode == 403)
            {
                return LoginResult.TwoFactorFail;
            }
        }
        catch (Exception ex)
        {
            s_Logger.Error("Exception: {ex}", ex.Message);
        }

        s_Logger.Info("account " + user + " is not valid");

        return LoginResult.Fail;
    }


    private bool MapGroupToAdmin(string user, HashSet<string> groups)
    {
        s_Logger.Trace("user " + user);
        foreach (var member in groups)
        {
            s_Logger.Trace(member ?? "");
        }

        // Membership in root or administrators grants admin, whether it came from the primary
        // group or a member list.
        if (groups.Contains("root"))
        {
            return true;
        }

        if (groups.Contains("administrators"))
        {
            return true;
        }

        s_Logger.Debug(user + " is not an admin");
        return false;
    }

    private void MergeGroups()
    {
        // First pass adds supplementary groups from each group's member list, skipping members
        // that have no passwd entry.
        foreach (var group in m_Groups)
        {
            foreach (var member in group.Value.GroupMembers)
            {
                if (!m_Users.TryGetValue(member, out PasswdParser? memberUser))
                {
                    continue;
                }

                var found = memberUser.Groups.Contains(group.Value.GroupName);
                if (!found)
                {
                    memberUser.Groups.Add(group.Value.GroupName);
                    s_Logger.Trace(member + " is member of " + group.Value.GroupName);
                }
            }
        }

        // Second pass adds the primary group from the passwd group id; for example, alice with gid
        // 100 and the line users:x:100: gains users, while a gid of -1 or one without a group
        // entry adds nothing.
        foreach (var user in m_Users)
        {
            if (user.Value.GroupId >= 0 && m_Groups.TryGetValue(user.Value.GroupId, out GroupParser? group))
            {
                bool add = user.Value.Groups.Add(group.GroupName);
                if (add)
                {
                    s_Logger.Trace(user.Value.UserName + " is member of " + group.GroupName);
                }
            }
        }
    }

    private void ParseGroups()
    {
        try
        {
            string[] entries = File.ReadAllLines(GroupFile);
            // The dictionary is cleared only after the file was read, so a read failure keeps the
            // previous groups.
            m_Groups.Clear();
            foreach (string entry in entries)
            {
                if (!entry.StartsWith("#"))
                {
                    s_Logger.Trace(entry ?? "");
                    var group = new GroupParser(entry);
                    if (group.IsValid)
                    {
                        s_Logger.Trace($"{group.GroupId} - {group.GroupName}");
                        // On a repeated id the first group line is kept.
                        if (!m_Groups.TryAdd(group.GroupId, group))
                        {
                            s_Logger.Warn($"{group.GroupId} already exists!");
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
            string[] entries = File.ReadAllLines(PasswdFile);
            // As with groups, the previous users stay when the file cannot be read.
            m_Users.Clear();
            foreach (string entry in entries)
            {
                if (!entry.StartsWith("#"))
                {
                    s_Logger.Trace(entry ?? "");
                    var user = new PasswdParser(entry);
                    if (user.IsValid)
                    {
                        s_Logger.Trace($"{user.UserName} - {user.UserId} {user.UserInfo}");
                        // A repeated user name makes Add throw, which ends parsing in the catch
                        // below with only the users read so far.
                        m_Users.Add(user.UserName, user);
                    }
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
        // The static lock serialises reloads across all instances. The order matters because
        // MergeGroups needs both fresh dictionaries, and the new PasswdParser objects start with
        // empty Groups sets.
        using (s_Guard.EnterScope())
        {
            ParsePasswd();
            ParseGroups();
            MergeGroups();
        }
    }

    private const string GroupFile = "/etc/group";

    private const string PasswdFile = "/etc/passwd";

    private static readonly Lock s_Guard = new();

    private readonly Dictionary<int, GroupParser> m_Groups;

    private readonly Dictionary<string, PasswdParser> m_Users;

    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
}
