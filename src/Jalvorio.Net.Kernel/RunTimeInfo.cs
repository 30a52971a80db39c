using Jalvorio.Net.Interfaces.Configuration;

namespace Jalvorio.Net.Kernel;

/// <summary>
/// Runtime information of the kernel: which DIds may not log in.
/// </summary>
public class RunTimeInfo : IRuntimeInfo
{
    /// <summary>
    /// A DId is blocked when it is in <see cref="InvalidServices.InvalidDIds"/>, or its first five characters are a five-character entry there.
    /// </summary>
    public bool IsInvalidForLogin(string DId)
    {
        // For example, entry "NETMN" blocks "NETMN12345"; entries of any other length must equal
        // the whole DId.
        return InvalidServices.InvalidDIds.Any(invalid => invalid.Length == 5 ? DId.StartsWith(invalid, StringComparison.Ordinal) : DId == invalid);
    }
}
