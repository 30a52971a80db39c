/*
 * Declares one yes-or-no check on a DId string, made at login.
 */
namespace Jalvorio.Net.Interfaces.Logic;

public interface IInvalidDIdHandler
{
  bool IsInvalidForLogin(string DId);
}
