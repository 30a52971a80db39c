namespace Jalvorio.Net.Platform;

/// <summary>
/// Parses one /etc/passwd line. With fewer than five fields, IsValid stays false and the name
/// fields stay null.
/// </summary>
public class PasswdParser
{
    public PasswdParser(string passwordLine)
    {
        Groups = new HashSet<string>();
        var slice = passwordLine.Split(':');
        if (slice.Length >= 5)
        {
            UserName = slice[0];
            // A UID that does not parse becomes -1, which makes the entry invalid.
            UserId = int.TryParse(slice[2], out var userId) ? userId : -1;
            GroupId = int.TryParse(slice[3], out var groupId) ? groupId : -1;
            UserInfo = slice[4]; //fullname, room, workphone, homephone, other
            // Removes empty GECOS subfields, e.g. "John Doe,,," becomes "John Doe".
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
