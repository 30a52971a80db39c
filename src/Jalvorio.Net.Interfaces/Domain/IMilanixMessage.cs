using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

public interface IMilanixMessage : IMilanixBase
{
    string Message { get; set; }

    int Number { get; set; }

    /// <summary>
    /// Digits 1..9 are valid severities too, though no member names them.
    /// </summary>
    MessageSeverity Severity { get; set; }
}
