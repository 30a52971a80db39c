/*
 * Keeps a TurboDB database file in working order. It checks the tables on open, marks the file
 * dirty while it is open and clean on close, packs it periodically, upgrades schemas and deletes
 * aged rows. Each operation opens its own short-lived TurboDBConnection from ConnectionString
 * instead of holding one open. SysInfo row 1 carries the Dirty flag, LastPacked time and schema.
 * OpenDatabase sets Dirty and CloseDatabase clears it, so a session that ends without
 * CloseDatabase triggers checks and compression on the next open. Cleanup saves table counts
 * before deleting so it can report the share of rows removed afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using Dataweb.TurboDBManaged;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.TurboDbAdapter;

namespace Jalvorio.Net.TurboDBAdapter;

public class TurboDBAdapter : IDatabaseAdapter
{
    /// <summary>
    /// Header and Data row counts saved by ShowStatistics(true) at the start of Cleanup;
    /// PercentageOfRemovedRecords measures the drop against them.
    /// </summary>
    private long m_DataRecords;
    private long m_HeaderRecords;
    private readonly NLog.ILogger m_Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Every one of these must exist for OpenDatabase to continue; CheckAllTablesExist matches them
    /// case-insensitively against the table names in the file.
    /// </summary>
    private readonly string[] m_TableNames =
        [
            "Data", "Header", "Messages", "Services", "SysInfo"
        ];

    /// <summary>
    /// Initializes a new instance of the <see cref="TurboDBAdapter"/> class.
    /// </summary>
    public TurboDBAdapter(ITransferFactory transferFactory, ISystemPlatform platform, string? dataBaseName = null)
    {
        TransferFactory = transferFactory;
        DatabaseDirectory = platform.DatabaseDir;
        // Combined with platform.DatabaseDir to form ConnectionString, which for TurboDB is simply
        // the full file path.
        DataBaseName = dataBaseName ?? "jalvorio.net.v3.tdbd";
        // Makes the code-page encodings from System.Text.Encoding.CodePages resolvable in this
        // process, since .NET Core does not provide them by default.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        m_Logger.Info("ctor");
    }

    public string OldDataBaseName => "Jalvorio.Net.tdbd";
    public ITransferFactory TransferFactory { get; }

    /// <summary>
    /// Same value as FullDataBasePath; connections are opened directly on the database file path.
    /// </summary>
    public string ConnectionString => Path.Combine(DatabaseDirectory, DataBaseName);
    public string DataBaseName { get; }
    public string DatabaseDirectory { get; set; }

    /// <summary>
    /// Deletes aged rows on one connection and returns the larger of the Header and Data removal
    /// percentages. The statistics before and after are taken on their own connections.
    /// </summary>
    public int Cleanup(IRuntimeSettings agingConfiguration)
    {
        int res;

        m_Logger.Debug("- run db cleanup -");
        // Must run before any deletion so that m_HeaderRecords and m_DataRecords hold the
        // pre-cleanup counts.
        ShowStatistics(true);
        using (var con = new TurboDBConnection(ConnectionString))
        {
            con.Open();
            CleanUpServices(agingConfiguration, con);
            // Header runs before Data, so the orphan-header delete in CleanUpHeaderTable only sees
            // Data rows removed by earlier runs; headers orphaned in this run go on the next
            // Cleanup.
            CleanUpHeaderTable(agingConfiguration, con);
            CleanUpDataTable(agingConfiguration, con);
        }

        ShowStatistics(false);
        // Example: Header 200 to 150 is 25%, Data 1000 to 900 is 10%, so 25 is returned.
        res = PercentageOfRemovedRecords();
        m_Logger.Info($"Finished, removed {res}%");
        return res;
    }

    /// <summary>
    /// Close Database, clear dirty flag
    /// </summary>
    public void CloseDatabase()
    {
        // A missing row 1 leaves the file marked dirty, so the next OpenDatabase runs checks.
        var dbAdapter = GetDatabaseAdapterFactory().GetSystemAdapter();
        ISystemTransferObject? systemInfo = dbAdapter.Read(1);

        if (systemInfo != null)
        {
            systemInfo.Dirty = false;
            systemInfo.LastClosed = DateTime.Now;

            int res = dbAdapter.Update(systemInfo);
            m_Logger.Info($"Update {res}");
        }
    }

    public IDatabaseAdapterFactory GetDatabaseAdapterFactory()
    {
        return new TurboDbAdapterFactory(this);
    }

    /// <summary>
    /// Open database, check database
    /// </summary>
    /// <returns></returns>
    public DatabaseSchema OpenDatabase()
    {
        // Fails with DataException if a table is missing. Runs checks and compression when the
        // last session left Dirty set, and packs again if LastPacked is over 14 days old. It then
        // stores Dirty=true and LastOpened and returns the stored schema. Returns
        // DatabaseSchema.v0 when SysInfo has no row 1; any exception is logged and rethrown.
        try
        {
            // Besides checking, this drops every table whose name starts with "~".
            if (CheckAllTablesExist() == false) throw new DataException("DB is corrupt, table(s) are missing");

            IDbSystemAdapter dbAdapter = GetDatabaseAdapterFactory().GetSystemAdapter();
            ISystemTransferObject? systemInfo = dbAdapter.Read(1);
            if (systemInfo != null)
            {
                if (systemInfo?.Dirty == true)
                {
                    m_Logger.Info("DB is dirty, checking database now...");
                    RunChecks();
                    CompressDatabase();
                }

                // Written by the Update below, so the flag stays true on disk until CloseDatabase
                // clears it.
                systemInfo!.Dirty = true;
                systemInfo.LastOpened = DateTime.Now;

                // Example: packed 15 days ago, so LastPacked+14 days lies in the past and a pack
                // runs. LastPacked becomes now, so the next pack waits another 14 days. A dirty
                // and stale file is checked and compressed twice in one open.
                if (systemInfo.LastPacked.AddDays(14) < DateTime.Now)
                {
                    m_Logger.Info($"Last pack was on {systemInfo.LastPacked}, checking and packing DB now...");
                    systemInfo.LastPacked = DateTime.Now;
                    RunChecks();
                    CompressDatabase();
                }

                ShowStatistics(false);
                // Dirty, LastOpened and any new LastPacked reach the file only here; if a check
                // throws earlier, the row keeps its previous values.
                int res = dbAdapter.Update(systemInfo!);
                m_Logger.Info($"DB is clean, update successful ({res})");
                return systemInfo!.Schema;
            }
        }
        catch (Exception ex)
        {
            m_Logger.Error($"DB open failed: {ex}");
            throw;
        }

        return DatabaseSchema.v0;
    }

    public void RebuildDatabase()
    {
        // Runs the same compress repair as CompressDatabase, without size logging or exception
        // handling.
        RepairDatabase();
    }

    /// <summary>
    /// Upgrades the tables in a fixed chain: Messages, Header, Services through the context
    /// adapter, then Data. It stops at the first adapter that returns false. Tables upgraded before
    /// a failure are not rolled back here. The schema in SysInfo is written only after all four
    /// succeed.
    /// </summary>
    public bool UpgradeSchema(DatabaseSchema schema, System.Text.Encoding encoding)
    {
        IDatabaseAdapterFactory factory = GetDatabaseAdapterFactory();

        if (factory.GetMessageAdapter().UpgradeSchema(schema, encoding))
        {
            m_Logger.Info("Message table upgraded");
            if (factory.GetHeaderAdapter().UpgradeSchema(schema, encoding))
            {
                m_Logger.Info("Header table upgraded");
                if (factory.GetContextAdapter().UpgradeSchema(schema, encoding))
                {
                    m_Logger.Info("Service table upgraded");
                    if (factory.GetDataAdapter().UpgradeSchema(schema, encoding))
                    {
                        m_Logger.Info("Data table upgraded");
                        IDbSystemAdapter systemAdapter = factory.GetSystemAdapter();
                        ISystemTransferObject? system = systemAdapter.Read(1);
                        if (system != null)
                        {
                            system.Schema = schema;
                            // Update returns the affected row count; anything other than exactly
                            // one row falls through to the failure log and false.
                            if (systemAdapter.Update(system) == 1)
                            {
                                m_Logger.Info("System table upgraded, success!");
                                return true;
                            }
                        }

                        m_Logger.Error("System table upgrade failed!");
                    }
                    else
                    {
                        m_Logger.Error("Data table upgrade failed!");
                    }
                }
                else
                {
                    m_Logger.Error("Service table upgrade failed!");
                }
            }
            else
            {
                m_Logger.Error("Header table upgrade failed!");
            }
        }
        else
        {
            m_Logger.Error("Message table upgrade failed!");
        }

        return false;
    }

    public string FullDataBasePath => Path.Combine(DatabaseDirectory, DataBaseName);

    /// <summary>
    /// Checks the tables are all present
    /// </summary>
    /// <returns>True if all tables present otherwise false</returns>
    private bool CheckAllTablesExist()
    {
        // Returns false on the first missing required table, or on any exception, which is logged.
        // The comparison uses the current culture, ignoring case.
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();

        try
        {
            string[] dbTableName = con.GetTableNames();

            foreach (string tableName in m_TableNames)
            {
                bool foundTable = false;

                foreach (string dbTable in dbTableName)
                {
                    if (string.Compare(tableName, dbTable, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        foundTable = true;
                        break;
                    }
                }

                if (foundTable == false)
                {
                    m_Logger.Fatal("Table " + tableName + " is missing in database!");
                    con.Close();
                    con.CloseDatabase();
                    return false;
                }

                m_Logger.Info("Table " + tableName + " exists in database");
            }

            // Runs only once all required tables are found; each table named with a leading "~" is
            // dropped, and the result is only logged.
            foreach (string dbTable in dbTableName)
            {
                if (dbTable.StartsWith("~"))
                {
                    m_Logger.Info("Drop table [" + dbTable + "]");
                    using var command = con.CreateCommand();
                    command.CommandText = "DROP TABLE [" + dbTable + "]";
                    int res = command.ExecuteNonQuery();
                    m_Logger.Info($"Drop table [{dbTable}] returned {res}");
                }
            }
        }
        catch (Exception e)
        {
            m_Logger.Error($"{e}");
            return false;
        }

        con.Close();
        return true;
    }

    /// <summary>
    /// Runs six independent DELETEs on Data, each on TimeStmp older than a cutoff. A row goes if
    /// any statement matches it.
    /// </summary>
    private void CleanUpDataTable(IRuntimeSettings agingConfiguration, TurboDBConnection con)
    {
        m_Logger.Debug("data");

        using (var cmd = con.CreateCommand())
        {
            // With DataAging of 7 days every Data row older than 7 days is removed here, before
            // the narrower statements run.
            DateTime cleanTime = DateTime.Now - agingConfiguration.DataAging;
            cmd.CommandText = "DELETE FROM [Data] WHERE (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} data rows cleaned before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now - agingConfiguration.OrderAging;
            // Removes extra rows only when OrderAging is shorter than DataAging, since anything
            // older than the DataAging cutoff is already gone; the same holds for M2mAging below.
            cmd.CommandText = "DELETE FROM [Data] WHERE (TimeStmp < :DeleteTime) AND (DId like '%%%%%00000')";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} order rows cleaned before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now - agingConfiguration.M2mAging;
            cmd.CommandText = "DELETE FROM [Data] WHERE (TimeStmp < :DeleteTime) AND (DId like '%%%%%M2M%%')";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} m2m rows cleaned before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            // Fixed five-minute window, independent of the settings.
            DateTime cleanTime = DateTime.Now.AddMinutes(-5);
            cmd.CommandText = "DELETE FROM [Data] WHERE (DId like '%%%%%%%CFG') AND (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} cfg rows cleaned from cfg before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            // Fixed 30-day window; with no wildcard the LIKE pattern matches only that exact DId.
            DateTime cleanTime = DateTime.Now.AddDays(-30);
            cmd.CommandText = "DELETE FROM [Data] WHERE (DId like 'AWNIJ') AND (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} info rows cleaned before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now.AddMinutes(-5);
            // Rows with Reference 'R' are kept for only five minutes, whatever their DId.
            cmd.CommandText = "DELETE FROM [Data] WHERE (Reference = 'R') AND (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} remote rows cleaned from cfg before {cleanTime}");
        }
    }

    /// <summary>
    /// Header rows age by OrderAging, followed by the five-minute rules and an unconditional orphan
    /// delete.
    /// </summary>
    private void CleanUpHeaderTable(IRuntimeSettings agingConfiguration, TurboDBConnection con)
    {
        m_Logger.Debug("header");

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now - agingConfiguration.OrderAging;
            cmd.CommandText = "DELETE FROM [Header] WHERE (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} header rows cleaned before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now.AddMinutes(-5);
            cmd.CommandText = "DELETE FROM [Header] WHERE (TypeId like '%%CFG') AND (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} cfg rows cleaned from cfg before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now.AddMinutes(-5);
            cmd.CommandText = "DELETE FROM [Header] WHERE (Reference = 'R') AND (TimeStmp < :DeleteTime)";
            cmd.Parameters.AddWithValue("DeleteTime", cleanTime);
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} remote rows cleaned from cfg before {cleanTime}");
        }

        using (var cmd = con.CreateCommand())
        {
            // No age limit here: each header with TypeId '00000' whose DataId has no matching Data
            // Id is removed.
            cmd.CommandText = "DELETE FROM [Header] WHERE (TypeId = '00000') AND DataId NOT IN (SELECT Id from [Data])";
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} rows cleaned which are no longer referenced");
        }
    }

    private void CleanUpServices(IRuntimeSettings agingConfiguration, TurboDBConnection con)
    {
        m_Logger.Debug("services");

        using (var cmd = con.CreateCommand())
        {
            DateTime cleanTime = DateTime.Now - agingConfiguration.ServiceAging;
            // Services age by TimeOfLastLogin against ServiceAging, not by a TimeStmp column.
            cmd.CommandText = "DELETE FROM [Services] WHERE (TimeOfLastLogin < :DeleteTime)";
            cmd.Parameters.Add(new TurboDBParameter("DeleteTime", cleanTime));
            int res = cmd.ExecuteNonQuery();
            if (res > 0) m_Logger.Info($"{res} rows cleaned before {cleanTime}");
        }
    }

    /// <summary>
    /// Compression failures are logged and rethrown, which makes OpenDatabase fail too.
    /// </summary>
    private void CompressDatabase()
    {
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();

        try
        {
            var fileInfo = new FileInfo(FullDataBasePath);
            // Integer division, so 2,560,000 bytes logs as 2500 kb.
            m_Logger.Info($"Started, old size {fileInfo.Length / 1024} kb");
            con.RepairDatabase(RepairOptions.Compress);
            // FileInfo caches Length from its first read; without Refresh the new size would
            // repeat the old value.
            fileInfo.Refresh();
            m_Logger.Info($"Compress finished, no errors, new size {fileInfo.Length / 1024} kb");
        }
        catch (Exception e)
        {
            m_Logger.Error("Compress unsuccessful: " + e.Message);
            throw;
        }

        con.Close();
    }

    /// <summary>
    /// Returns true only if CheckDatabase and the three COUNT queries all complete without
    /// throwing; the counts are discarded, so they matter only by succeeding or failing.
    /// </summary>
    private bool DatabaseIsValid()
    {
        var res = false;
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();

        try
        {
            m_Logger.Info("Check started");
            con.CheckDatabase();
            GetHeaderTableCount(con);
            GetDataTableCount(con);
            GetServiceTableCount(con);
            m_Logger.Info("Check finished, no errors");
            res = true;
        }
        catch (Exception e)
        {
            m_Logger.Error("Check found error(s): " + e.Message);
            con.Close();
            con.CloseDatabase();
        }

        con.Close();
        return res;
    }

    private long GetDataTableCount(TurboDBConnection con)
    {
        // get number of records in data table
        using var command = con.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM [Data]";
        // The unboxing cast requires the provider to return COUNT(*) as a boxed long; any other
        // type throws InvalidCastException.
        return (long)command.ExecuteScalar();
    }

    private long GetHeaderTableCount(TurboDBConnection con)
    {
        // get number of records in header table
        using var command = con.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM [Header]";
        return (long)command.ExecuteScalar();
    }

    private long GetServiceTableCount(TurboDBConnection con)
    {
        // get number of records in services table
        using var command = con.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM [Services]";
        return (long)command.ExecuteScalar();
    }

    /// <summary>
    /// Uses the counts saved by ShowStatistics(true); if a table did not shrink, it contributes 0.
    /// </summary>
    private int PercentageOfRemovedRecords()
    {
        int res = 0;
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();

        long header = GetHeaderTableCount(con);
        long data = GetDataTableCount(con);

        con.Close();

        if (header < m_HeaderRecords)
        {
            // Multiplying before dividing keeps integer precision: 400 saved and 300 now gives
            // 100*100/400 = 25. The guard implies m_HeaderRecords is above zero, so no division by
            // zero.
            res = (int)((m_HeaderRecords - header) * 100 / m_HeaderRecords);
        }

        if (data < m_DataRecords)
        {
            int percent = (int)((m_DataRecords - data) * 100 / m_DataRecords);
            if (percent > res)
            {
                res = percent;
            }
        }

        return res;
    }

    private void RepairDatabase()
    {
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();
        m_Logger.Info("Repair and rebuild started");
        con.RepairDatabase(RepairOptions.Compress);
        m_Logger.Info("Repair and rebuild finished");
    }

    /// <summary>
    /// On failure it waits 500 ms, repairs, waits again and validates once more, then throws
    /// InvalidDataException if the file is still invalid. The first call only logs and drops "~"
    /// tables here, since DatabaseIsValid decides whether a repair runs.
    /// </summary>
    private void RunChecks()
    {
        CheckAllTablesExist();

        if (DatabaseIsValid())
        {
            return;
        }

        Thread.Sleep(500);
        RepairDatabase();
        Thread.Sleep(500);

        if (DatabaseIsValid())
        {
            return;
        }

        throw new InvalidDataException("DB is damaged, repair failed, call support!");
    }

    /// <summary>
    /// Logs all three counts, but with saveNumbers true stores only the Header and Data counts as
    /// the baseline for PercentageOfRemovedRecords.
    /// </summary>
    private void ShowStatistics(bool saveNumbers)
    {
        using var con = new TurboDBConnection(ConnectionString);
        con.Open();

        long header = GetHeaderTableCount(con);
        long data = GetDataTableCount(con);
        long service = GetServiceTableCount(con);

        m_Logger.Info($"{header} record(s) in table Header");
        m_Logger.Info($"{data} record(s) in table Data");
        m_Logger.Info($"{service} record(s) in table Service");

        if (saveNumbers)
        {
            m_HeaderRecords = header;
            m_DataRecords = data;
        }
    }
}
