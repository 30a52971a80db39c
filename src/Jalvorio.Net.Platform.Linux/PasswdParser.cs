/*
 * Parses one /etc/passwd line into name, uid, gid and the GECOS text. Groups and IsDisabled start
 * empty and false; UserManager fills them later from the group and shadow data.
 */
using System.Collections.Generic;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

 /**
 passwd is in the form: user:x:uid:gid:gecos:directory:shell
 The password is stored in the shadow file, hence the x
 */
public class PasswdParser
{
    public PasswdParser(string passwordLine)
    {
        UserName = string.Empty;
        UserInfo = string.Empty;
        Groups = [];

        string[] fields = passwordLine.Split(':');
        if (fields.Length >= 5)
        {
            UserName = fields[0];
            // A non-numeric id becomes -1, and a uid of -1 makes the entry invalid.
            UserId = int.TryParse(fields[2], out int userId) ? userId : -1;
            GroupId = int.TryParse(fields[3], out int groupId) ? groupId : -1;
            UserInfo = fields[4];

            // Strips the ",,," left by empty GECOS subfields, so "Backup,,," becomes "Backup".
            UserInfo = UserInfo.Replace(",,,", "");

            IsValid = UserId >= 0;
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
