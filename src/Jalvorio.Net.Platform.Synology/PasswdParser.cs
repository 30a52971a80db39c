/*
 * Parses one colon-separated passwd line into user name, user and group ids and info field; Groups
 * starts empty for the caller to fill, and short lines or bad user ids are invalid.
 */
using System;
using System.Collections.Generic;

namespace Jalvorio.Net.Platform;

public class PasswdParser
{
    public PasswdParser(string passwordLine)
    {
        UserInfo = UserName = string.Empty;
        Groups = new HashSet<string>();

        string[] tokens = passwordLine.Split(':');
        if (tokens.Length >= 5)
        {
            UserName = tokens[0];
            UserId = int.TryParse(tokens[2], out int userId) ? userId : -1;
            // A bad group id becomes -1, which keeps the entry valid but makes the primary-group
            // merge skip it later.
            GroupId = int.TryParse(tokens[3], out int groupId) ? groupId : -1;
            UserInfo = tokens[4];
            // Strips the empty sub-fields, so "Alice,,," becomes "Alice".
            UserInfo = UserInfo.Replace(",,,", "");
            IsValid = UserId >= 0;
        }
        else
        {
            IsValid = false;
        }
    }

    public int GroupId { get; }

    public HashSet<string> Groups { get; }

    public bool IsDisabled { get; set; }

    public bool IsValid { get; }

    public int UserId { get; }

    public string UserInfo { get; }

    public string UserName { get; }
}
