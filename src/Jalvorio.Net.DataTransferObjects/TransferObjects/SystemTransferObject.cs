/*
 * Holds database status: a dirty flag, the schema, and when the database was last opened, closed
 * and packed.
 */
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.DataTransferObjects;

internal class SystemTransferObject : ISystemTransferObject
{
	public bool Dirty { get; set; }

	public int Id { get; set; }

	public DateTime LastClosed { get; set; }

	public DateTime LastOpened { get; set; }

	public DateTime LastPacked { get; set; }

	public DatabaseSchema Schema { get; set; }
}
