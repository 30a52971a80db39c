/*
 * Holds a login form's name, password and one-time code, each null until entered.
 */
namespace Jalvorio.Net.Service.Model;

public class UserLogin
{
    public string? Name { get; set; }
    public string? Password { get; set; }
    public string? OneTimeCode { get; set; }
}
