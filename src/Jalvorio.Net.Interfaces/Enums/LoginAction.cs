namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The action of a login telegram (valid: "CDIQV").
/// </summary>
public enum LoginAction
{
    /// <summary>
    /// The values are the raw action chars; a char outside "CDIQV" casts to an unnamed value.
    /// </summary>
    Connect = 'C',
    Disconnect = 'D',
    Identification = 'I',
    Query = 'Q',
    Query2 = 'V',

    Login = Connect,
    Logout = Disconnect,
    Hello = Identification,
    QueryAllConfig = Query,
    QueryActiveConfig = Query2,

    // LoginState's fallback, for which qualities and repeat are not checked: a config query needs none of them
    Status = Query
}
