/*
 * Stores, reads and deletes rows of the [Messages] table in a TurboDB database for the
 * IDbMessageAdapter contract. Each database call opens its own connection from the injected
 * database adapter's connection string and disposes it before returning. An insert leaves the Id
 * to the database, then fetches the new record Id on the same connection and writes it back into
 * the passed message. A read maps the row by ordinal through ReadMessageTransferObject.
 */
using System.Data;
using System.Text;
using Dataweb.TurboDBManaged;


using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.TurboDBAdapter
{
    public class TurboDBMessageAdapter : IDbMessageAdapter
    {
        // this data member is needed by all adapters and the Logger to access configuration infos 
        private readonly IDatabaseAdapter m_DatabaseAdapter;

        // Constructor
        public TurboDBMessageAdapter(IDatabaseAdapter databaseAdapter)
        {
            // save given parameter in data member            
            m_DatabaseAdapter = databaseAdapter;
        }

        /// <summary>
        /// Deletes by the message's Id alone and returns the affected row count, which is 0 if no
        /// row has that Id. The message's other fields are ignored.
        /// </summary>
        public int Delete(IMessageTransferObject message)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM [Messages] WHERE (Id = :Id)";
                    command.Parameters.AddWithValue("Id", message.Id);
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// No Id column is inserted, so the database assigns it. The return value is the affected
        /// row count.
        /// </summary>
        public int Insert(IMessageTransferObject message)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                int rowsAffected;
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO [Messages] (Version, DId, DLoc, TimeStmp, Number, Severity, Text)" +
                        "VALUES (:Version, :DId, :DLoc, :TimeStmp, :Number, :Severity, :Text)";

                    command.Parameters.AddWithValue("Version", message.Version);
                    command.Parameters.AddWithValue("DId", message.DId);
                    command.Parameters.AddWithValue("DLoc", message.DLoc);
                    command.Parameters.AddWithValue("TimeStmp", message.TimeStamp);
                    command.Parameters.AddWithValue("Number", message.Number);
                    command.Parameters.AddWithValue("Severity", message.Severity.ToAwnString());
                    command.Parameters.AddWithValue("Text", message.Text);
                    rowsAffected = command.ExecuteNonQuery();
                }
                // The new Id is fetched only after exactly one row was inserted.
                // CURRENTRECORDID(Messages) runs on the same still-open connection right after the
                // insert. If the insert did not add exactly one row, message.Id keeps its previous
                // value.
                if (rowsAffected == 1)
                {
                    using (TurboDBCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT CURRENTRECORDID(Messages) AS Id";
                        // The scalar is cast directly to int, and the caller's message object is
                        // changed in place.
                        message.Id = (int)command.ExecuteScalar();
                    }
                }
                return rowsAffected;
            }
        }

        /// <summary>
        /// Returns the message with the given Id, or null when none exists.
        /// </summary>
        public IMessageTransferObject Read(int id)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                IMessageTransferObject messageTransferObject = null;
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    // SELECT * returns columns in table order, which ReadMessageTransferObject
                    // expects to be Id, Version, DId, DLoc, TimeStmp, Number, Severity, Text.
                    command.CommandText = $"SELECT * FROM [Messages] WHERE (Id = :Id)";
                    command.Parameters.AddWithValue("Id", id);
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            messageTransferObject = ReadMessageTransferObject(reader);
                        }
                        return messageTransferObject;
                    }
                }
            }
        }

		/// <summary>
		/// Reports success for every target schema without touching the database.
		/// </summary>
		public bool UpgradeSchema(DatabaseSchema schema, Encoding encoding)
		{
			return true;
		}
		
		/// <summary>
		/// Fills a factory-created transfer object from ordinals 0 to 7 in ascending order, as the
		/// SequentialAccess reader requires. Severity is converted back from its stored string with
		/// ToSeverity, the counterpart of the ToAwnString used by Insert.
		/// </summary>
		private IMessageTransferObject ReadMessageTransferObject(IDataRecord reader)
        {
            IMessageTransferObject messageTransferObject = m_DatabaseAdapter.TransferFactory.GetMessageTransferObject();
            messageTransferObject.Id = reader.GetInt32(0);
            messageTransferObject.Version = reader.GetString(1);
            messageTransferObject.DId = reader.GetString(2);
            messageTransferObject.DLoc = reader.GetString(3);
            messageTransferObject.TimeStamp = reader.GetDateTime(4);
            messageTransferObject.Number = reader.GetInt32(5);
            messageTransferObject.Severity = reader.GetString(6).ToSeverity();
            messageTransferObject.Text = reader.GetString(7);
            return messageTransferObject;
        }
    }
}
