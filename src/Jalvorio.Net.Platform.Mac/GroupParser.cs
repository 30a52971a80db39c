namespace Jalvorio.Net.Platform;

public class GroupParser
{
    public GroupParser(string groupLine)
    {
        GroupMembers = new HashSet<string>();
        var slice = groupLine.Split(':');
        // Fewer than four colon-separated fields leaves IsValid false and GroupName null. A
        // non-numeric third field makes int.Parse throw.
        if (slice.Length >= 4)
        {
            GroupName = slice[0];
            GroupId = int.Parse(slice[2]);
            var members = slice[3];
            if (!string.IsNullOrEmpty(members))
            {
                foreach (var member in members.Split(','))
                {
                    GroupMembers.Add(member);
                }
            }

            IsValid = GroupId >= 0;
        }
    }

    public int GroupId { get; }
    public HashSet<string> GroupMembers { get; }
    public string GroupName { get; }
    public bool IsValid { get; }
}
