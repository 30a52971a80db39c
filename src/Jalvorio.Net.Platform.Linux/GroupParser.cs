/*
 * Parses one colon-separated /etc/group line into name, numeric gid and a set of member names, and
 * marks it valid only when it has at least four fields and a non-negative gid.
 */
using System.Collections.Generic;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

public class GroupParser
{
    public GroupParser(string groupLine)
    {
        GroupName = string.Empty;
        GroupMembers = [];

        string[] fields = groupLine.Split(':');
        if (fields.Length >= 4)
        {
            // group_name:x:gid:user,user2
            GroupName = fields[0];
            GroupId = int.Parse(fields[2]);
            string group = fields[3];

            // An empty member field, as in "adm:x:4:", leaves the set empty instead of holding one
            // empty name.
            if (!string.IsNullOrEmpty(group))
            {
                string[] members = group.Split(',');
                foreach (string member in members)
                    GroupMembers.Add(member);
            }

            IsValid = GroupId >= 0;
        }
    }

    public int GroupId { get; }

    public HashSet<string> GroupMembers { get; }

    public string GroupName { get; }

    public bool IsValid { get; }
}
