namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The severity of a message telegram (valid: "123456789MWEF").
/// </summary>
public enum MessageSeverity
{
    /// <summary>
    /// Only M, W, E and F are named; digit severities arrive as plain casts.
    /// </summary>
    Message = 'M',
    Warning = 'W',
    Error = 'E',
    Fatal = 'F',

    // Validator's messages 6 and 7 have error texts (Error6/7) without parameter
    EndOfMessage = Error
}
