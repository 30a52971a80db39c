namespace Jalvorio.Net.Platform;

public class PasswdParser
{
    public PasswdParser(string passwordLine)
    {
        Groups = new HashSet<string>();
        var slice = passwordLine.Split(':');
        if (slice.Length >= 5)
        {
            UserName = slice[0];
            UserId = int.Parse(slice[2]);
            GroupId = int.Parse(slice[3]);
            UserInfo = slice[4]; //fullname, room, workphone, homephone, other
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
