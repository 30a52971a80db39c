using Jalvorio.Net.Interfaces.Collections;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Fills the given collection from the database, or saves it back.
/// </summary>
public interface IDbContextCollectionAdapter
{
    void ReadContextCollection(IContextCollection contexts);

    void SaveContextCollection(IContextCollection contexts);
}
