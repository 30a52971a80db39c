using System.Collections.Immutable;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Collections;

/// <summary>
/// All known service contexts, keyed by <see cref="IServiceTransferObject.KeyUc"/>.
/// </summary>
public interface IContextCollection
{
    int Count { get; }

    /// <summary>
    /// Keys are KeyUc values, not Key, so lookups must pass that form.
    /// </summary>
    IServiceContext this[string key] { get; }

    void Add(IServiceContext context);

    bool Contains(string key);

    bool Remove(string key);

    ImmutableArray<IServiceContext> ToImmutableArray();

    bool Update(IServiceContext context);
}
