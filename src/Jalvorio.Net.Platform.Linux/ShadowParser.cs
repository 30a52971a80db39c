using System;

#pragma warning disable CA1854

namespace Jalvorio.Net.Platform;

public class ShadowParser
{
    public ShadowParser(string shadowLine)
    {
        UserName = string.Empty;
        Pwd = string.Empty;

        string[] fields = shadowLine.Split(':');
        if (fields.Length >= 2)
        {
            UserName = fields[0];
            Pwd = fields[1];
            // Password fields of three characters or fewer, such as "!" or "*", count as locked or
            // without a password.
            IsDisabled = string.IsNullOrEmpty(Pwd) || !(Pwd.Length > 3);
        }

        /**
        // Last password change (lastchanged): days since Jan 1, 1970 that password was last changed
        // Minimum password age (min): days before password may be changed
        // Maximum password age (max): days after which password must be changed
        // Password warning period (warn): days before password is to expire that user is warned
        // Password inactivity period (inact): days after password expires that account is disabled
        // Account expiration date (expire): days since Jan 1, 1970 that account is disabled
        // A reserved field (flag): this field is reserved for future use
        **/

        if (fields.Length >= 8 && long.TryParse(fields[7], out long expire) && expire <= (DateTime.UtcNow - DateTime.UnixEpoch).Days)
        {
            IsDisabled = true;
        }
    }

    public bool IsDisabled { get; set; }

    public string UserName { get; }

    public string Pwd { get; }
}
