namespace Jalvorio.Net.Interfaces.Constants;

/// <summary>
/// The schema of the database, stored as int in SysInfo.
/// </summary>
public enum DatabaseSchema
{
    v0 = 0,
    Uireq = 1,
    /// <summary>
    /// Version3, Database, Version4_0 and VersionHighRepository4_2 all equal 3, so a stored 3
    /// cannot tell them apart.
    /// </summary>
    Version3 = 3,

    // the steps the TurboDB adapters run on the way to Version3: the Data columns and the header clean-up
    Database = Version3,
    Version4_0 = Version3,
    VersionHighRepository4_2 = Version3
}
