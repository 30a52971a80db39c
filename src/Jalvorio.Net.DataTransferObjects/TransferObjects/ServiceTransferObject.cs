/*
 * Stores a service's registration data and derives two keys from DId and DLoc. Setting either
 * property recomputes Key and ShortKey.
 */
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.DataTransferObjects;

internal class ServiceTransferObject : IServiceTransferObject
{
    public ServiceTransferObject()
    {
        // The DLoc and DId assignments below run UpdateKeys. So a new object ends with Key set to
        // ten spaces, a slash and ten spaces, and ShortKey set to "/".
        Key = ShortKey = string.Empty;
        Version = string.Empty;
        Description = string.Empty;
        DLoc = string.Empty;
        DId = string.Empty;
    }

    private const int DidDLocLength = 10;

    /// <summary>
    /// Pads or cuts a value to exactly 10 characters and treats null as empty. For example, "ABC"
    /// gains seven trailing spaces, and a 12-character value keeps only its first 10.
    /// </summary>
    private static string TrimDidDLoc(string value)
    {
        value ??= string.Empty;
        if (value.Length >= DidDLocLength)
        {
            return value[..DidDLocLength];
        }
        return value + new string(' ', DidDLocLength - value.Length);
    }

    private string m_DId = string.Empty;
    public string DId
    {
        get { return m_DId; }
        set { m_DId = value; UpdateKeys(); }
    }

    private string m_DLoc = string.Empty;
    public string DLoc
    {
        get { return m_DLoc; }
        set { m_DLoc = value; UpdateKeys(); }
    }

    public int DPrio { get; set; }

    public string Description { get; set; }

    public int IdOfLastRecordSent { get; set; }

    public int InputQuality { get; set; }

    public string Key { get; private set; }

    public string KeyUc
    {
        get { return Key.ToUpper(); }
    }

    public int OutputQuality { get; set; }

    public string ShortKey { get; set; }

    public DateTime TimeOfLastLogin { get; set; }

    public DateTime TimeOfLastLogout { get; set; }

    public DateTime TimeOfLastRecordSent { get; set; }

    public string Version { get; set; }

    /// <summary>
    /// Key joins both padded parts, so it is always 21 characters long. ShortKey trims the padding:
    /// DId "ABC" and DLoc "X1" give "ABC/X1".
    /// </summary>
    private void UpdateKeys()
    {
        Key = TrimDidDLoc(m_DId) + "/" + TrimDidDLoc(DLoc);
        ShortKey = TrimDidDLoc(m_DId).Trim() + "/" + TrimDidDLoc(DLoc).Trim();
    }
}
