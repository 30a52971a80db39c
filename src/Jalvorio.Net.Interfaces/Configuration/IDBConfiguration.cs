/*
 * Exposes two read-only strings: a database directory and an empty-database path.
 */
namespace Jalvorio.Net.Interfaces.Configuration;

public interface IDBConfiguration
{
    string DataBaseDirectory { get;}
    string EmptyDataBasePath { get; }
}
