namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The operation of a data telegram (valid: "DIUEQ").
/// </summary>
public enum Operation
{
    /// <summary>
    /// Many aliases share one char, so a switch may name only one per char, and ToString may print
    /// any of the names that share it.
    /// </summary>
    Delete = 'D',
    Insert = 'I',
    Update = 'U',
    Entry = 'E',
    Query = 'Q',

    // Validator's names: Blob "[O=D]" and IsPresentInformation "[O=Q]" (ReadyLogic log texts), the others by elimination
    Blob = Delete,
    Add = Insert,
    Notification = Update,
    AddEnd = Entry,
    IsPresentInformation = Query,

    // Change: the only one left beside Update in DatabaseLogic's switch
    Change = Entry,

    // Error: marks the last row of a query answer (TurboDBDataAdapter), like a single Entry answer
    Error = Entry,

    // config answer to a login query: the data path copies the query's operation
    Execute = Query,

    // constructor default only, the decoder always overwrites it; a query alters no stored record
    UnknownOperation = Query
}
