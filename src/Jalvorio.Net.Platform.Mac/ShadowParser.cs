namespace Jalvorio.Net.Platform;

/// <summary>
/// Parses one /etc/shadow line. With fewer than two fields, UserName and Pwd stay null.
/// </summary>
public class ShadowParser
{
    public ShadowParser(string shadowLine)
    {
        var slice = shadowLine.Split(':');
        if (slice.Length >= 2)
        {
            UserName = slice[0];
            Pwd = slice[1];
            // A hash field of three characters or fewer, such as "*" or "!!", counts as locked.
            IsDisabled = string.IsNullOrEmpty(Pwd) || Pwd.Length <= 3;
        }

        if (slice.Length >= 8)
        {
            // Index 7 is the account expiration field. Any value there disables the account,
            // whatever date it holds.
            if (!string.IsNullOrEmpty(slice[7]))
            {
                IsDisabled = true;
            }
        }
    }

    public bool IsDisabled { get; set; }
    public string UserName { get; }
    public string Pwd { get; }
}
