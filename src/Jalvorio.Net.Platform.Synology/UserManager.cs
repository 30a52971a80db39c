/*
 * Decides whether a local account has admin rights, and checks credentials against the local web
 * login service. User and group records are read from /etc/passwd and /etc/group into two
 * dictionaries. These are reloaded lazily whenever a requested user name is not cached. A reload
 * parses passwd, then groups, then merges group membership into each user's group set. An account
 * counts as admin when that set contains "root" or "administrators". Login is checked by a
 * blocking call to a Synology API client on localhost port 5000, and the outcome is mapped to a
 * LoginResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Jalvorio.Net.Interfaces.Enums;
using NLog;
using SynologyClient = Synology.Api.Client.SynologyClient;
using SynologyException = Synology.Api.Client.Exceptions.SynologyApiException;

namespace Jalvorio.Net.Platform
{
    public class UserManager
    {
        private const string GroupFile = "/etc/group";

        private const string PasswdFile = "/etc/passwd";

        /// <summary>
        /// Groups keyed by numeric group id; when two lines share an id, the first one read is
        /// kept.
        /// </summary>
        private readonly Dictionary<int, GroupParser> m_Groups;

        /// <summary>
        /// Users keyed by user name; each entry's Groups set is filled by MergeGroups after
        /// parsing.
        /// </summary>
        private readonly Dictionary<string, PasswdParser> m_Users;

        /// <summary>
        /// Static, so reloads from different UserManager instances are serialized with each other.
        /// </summary>
        private static readonly object s_Guard=new object();

        private static readonly Logger s_Logger=LogManager.GetCurrentClassLogger();

        public UserManager()
        {
            this.m_Groups=new Dictionary<int,GroupParser>();
            this.m_Users=new Dictionary<string,PasswdParser>();
        }

        public bool IsAdminUser(string userName)
        {
            bool isAdmin=false;

            // A miss triggers a full reload, so accounts created after construction are picked up;
            // a name that is in neither file causes a reload on every call.
            if(!this.m_Users.ContainsKey(userName))
            {
                UserManager.s_Logger.Debug("UserManager.IsAdminUser: "+userName+
                    " not found, updating users and groups");

                this.UpdateUsers();
            }

            PasswdParser passwdParser;

            // Second lookup after the possible reload; if the user is still absent, the method
            // returns false.
            if(this.m_Users.TryGetValue(userName,out passwdParser))
            {
                isAdmin=this.MapGroupToAdmin(passwdParser.UserName,passwdParser.Groups);
            }
            else
            {
                UserManager.s_Logger.Error("UserManager.IsAdminUser: "+userName+
                    " not found in /etc/passwd");
            }

            UserManager.s_Logger.Debug($"UserManager.IsAdminUser={isAdmin} for {userName}");

            return isAdmin;
        }

        public LoginResult ValidateUser(string user,string pwd,string oneTimeCode)
        {
            // A new client is created on every call, so no login session is reused between
            // validations.
            var synology=new SynologyClient("http://localhost:5000");

            // This refresh only updates the cached user data; the login result below does not read
            // it.
            if(!this.m_Users.ContainsKey(user))
            {
                UserManager.s_Logger.Debug("UserManager.ValidateUser: "+
                    user+" not found, updating users and groups");
                this.UpdateUsers();
            }

            try
            {
                // Blocks on the async login; any exception it throws leads to the catch blocks
                // rather than Success.
                synology.LoginAsync(user,pwd,oneTimeCode).GetAwaiter().GetResult();

                UserManager.s_Logger.Info("UserManager.ValidateUser: account "+
                    user+" is valid");
                return LoginResult.Success;
            }
            catch(SynologyException sue)
            {
                UserManager.s_Logger.Error("UnexpectedResponseStatusException: {statuscode}, {ue}",
                    sue.ErrorCode,sue.Message);

                // Only API error code 403 is reported as needing a one-time code; every other code
                // falls through to Fail.
                if(sue.ErrorCode==403)
                {
                    return LoginResult.TwoFactorAuthRequired;
                }
            }
            catch(Exception ex)
            {
                UserManager.s_Logger.Error("Exception: {ex}",ex.Message);
            }

            UserManager.s_Logger.Info("UserManager.ValidateUser: account "+
                user+" is not valid");

            return LoginResult.Fail;
        }

        private bool MapGroupToAdmin(string user,HashSet<string> groups)
        {
            UserManager.s_Logger.Trace("UserManager.MapGroupToRole for user "+user);

            foreach(var groupName in groups)
            {
                UserManager.s_Logger.Trace("UserManager.MapGroupToRole: "+groupName);
            }

            // Either group name alone is enough, and they are matched exactly as stored in the
            // user's set.
            if(groups.Contains("root"))
            {
                return true;
            }

            if(groups.Contains("administrators"))
            {
                return true;
            }

            UserManager.s_Logger.Debug("UserManager.MapGroupToRole: "+user+" is not an admin");

            return false;
        }

        /// <summary>
        /// Runs in two passes: first it adds groups that list the user in their member field, then
        /// it adds the user's primary group from the passwd GroupId. For example, a user with
        /// GroupId 101, where group 101 is named "administrators", gets that name even if no member
        /// list includes them.
        /// </summary>
        private void MergeGroups()
        {
            foreach(var group in this.m_Groups)
            {
                foreach(var groupMember in group.Value.GroupMembers)
                {
                    PasswdParser member;

                    // Members named in /etc/group but missing from /etc/passwd are ignored.
                    if(!this.m_Users.TryGetValue(groupMember,out member))
                    {
                        continue;
                    }

                    if(!member.Groups.Contains(group.Value.GroupName))
                    {
                        member.Groups.Add(group.Value.GroupName);

                        UserManager.s_Logger.Trace("UserManager.MergeGroups: "+
                            groupMember+" is member of "+group.Value.GroupName);
                    }
                }
            }

            foreach(var user in this.m_Users)
            {
                // Negative ids and ids with no parsed group are skipped, so such users keep only
                // their supplementary groups.
                if(user.Value.GroupId<0)
                {
                    continue;
                }
                else if(!this.m_Groups.ContainsKey(user.Value.GroupId))
                {
                    continue;
                }

                var group=this.m_Groups[user.Value.GroupId];

                if(!user.Value.Groups.Contains(group.GroupName))
                {
                    user.Value.Groups.Add(group.GroupName);

                    UserManager.s_Logger.Trace("UserManager.MergeGroups: "+user.
                        Value.UserName+" is member of "+group.GroupName);
                }
            }
        }

        private void ParseGroups()
        {
            try
            {
                var groupLines=File.ReadAllLines(UserManager.GroupFile);

                // Cleared only after the read succeeds, so a failed read leaves the previous
                // groups in place.
                this.m_Groups.Clear();

                foreach(var line in groupLines)
                {
                    // Comment lines are skipped, and lines whose parse is not valid are dropped
                    // below.
                    if(line.StartsWith("#"))
                    {
                        continue;
                    }

                    UserManager.s_Logger.Trace(line??"");

                    var group=new GroupParser(line);

                    if(group.IsValid)
                    {
                        UserManager.s_Logger.
                            Trace($"UserManager.ParseGroups: {group.GroupId} - {group.GroupName}");

                        if(!this.m_Groups.ContainsKey(group.GroupId))
                        {
                            this.m_Groups.Add(group.GroupId,group);
                        }
                        else
                        {
                            UserManager.s_Logger.
                                Warn($"UserManager.ParseGroups: {group.GroupId} already exists!");
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                UserManager.s_Logger.Error(ex,"UserManager.ParseGroups: "+
                    "failed to read /etc/group: "+ex.Message);
            }
        }

        private void ParsePasswd()
        {
            try
            {
                var passwdLines=File.ReadAllLines(UserManager.PasswdFile);

                // As with groups, the cache is cleared only after a successful read.
                this.m_Users.Clear();

                foreach(var line in passwdLines)
                {
                    if(line.StartsWith("#"))
                    {
                        continue;
                    }

                    UserManager.s_Logger.Trace(line??"");

                    var passwd=new PasswdParser(line);

                    if(passwd.IsValid)
                    {
                        UserManager.s_Logger.Trace($"UserManager.PasswdParser: {passwd.UserName} "+
                            $"- {passwd.UserId} {passwd.UserInfo}");

                        // A duplicate user name makes Add throw, which ends the loop in the catch
                        // below; users added before that line remain.
                        this.m_Users.Add(passwd.UserName,passwd);
                    }
                }
            }
            catch(Exception ex)
            {
                UserManager.s_Logger.Error(ex,"UserManager.PasswdParser: failed to read /etc/passwd: "+
                    ex.Message);
            }
        }

        /// <summary>
        /// The merge must come after both parses, because it needs complete user and group
        /// dictionaries. Reparsing passwd creates new user entries, so membership is rebuilt rather
        /// than appended to old sets.
        /// </summary>
        private void UpdateUsers()
        {
            lock(UserManager.s_Guard)
            {
                this.ParsePasswd();
                this.ParseGroups();
                this.MergeGroups();
            }
        }
    }
}
