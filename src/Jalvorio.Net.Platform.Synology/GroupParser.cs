/*
 * Parses one colon-separated group line (name, password, numeric id, comma-separated members). For
 * example, "users:x:100:alice,bob" gives name users, id 100 and members alice and bob; short lines
 * or negative ids are invalid.
 */
using System;
using System.Collections.Generic;

namespace Jalvorio.Net.Platform;

public class GroupParser
{
    public GroupParser(string groupLine)
    {
        GroupName = string.Empty;
        GroupMembers = new HashSet<string>();

        string[] tokens = groupLine.Split(':');
        if (tokens.Length >= 4)
        {
            GroupName = tokens[0];
            // int.Parse throws on a non-numeric id, so such a line fails the whole constructor
            // instead of yielding an invalid entry.
            GroupId = int.Parse(tokens[2]);
            string members = tokens[3];

            if (!string.IsNullOrEmpty(members))
            {
                string[] tokenMembers = members.Split(',');
                foreach (string member in tokenMembers)
                {
                    GroupMembers.Add(member);
                }
            }

            IsValid = GroupId >= 0;
        }
        else
        {
            IsValid = false;
        }
    }

    public int GroupId { get; }

    public HashSet<string> GroupMembers { get; }

    public string GroupName { get; }

    public bool IsValid { get; }
}
