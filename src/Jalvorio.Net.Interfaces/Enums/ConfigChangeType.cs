namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// What a settings change touched.
/// </summary>
[Flags]
public enum ConfigChangeType
{
    /// <summary>
    /// Each member is a distinct bit, so changes combine with the | operator.
    /// </summary>
    None = 0,
    Authentication = 1,
    Aging = 2,
    DataStorage = 4,
    Language = 8,
    LogLevel = 16,
    NonUnicodeEncoding = 32,
    Role = 64,
    TimeSync = 128,
    /// <summary>
    /// 255 = 1+2+4+...+128, so a new flag needs All raised too.
    /// </summary>
    All = 255,

    // names of the newer settings model, set for the same settings
    RestartService = Authentication,
    RestartDatabase = Aging,
    RestartProtocolEngine = DataStorage,
    LanguageChange = Language,
    EncodingChange = NonUnicodeEncoding,
    ChangeRole = Role,
    RestartServices = TimeSync,
    RestartAll = All
}
