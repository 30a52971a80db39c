/*
 * Sets up the local database, seeds the id counter and checks key material, then routes incoming
 * data to the first handler that accepts it. The constructor fixes the order: the database file is
 * put in place, then opened, upgraded and cleaned, then the highest stored id is read, and key
 * checks run last. While opening, the shared info state moves step by step and each change is
 * announced through OnUpdateStatus. Every handler accessor and GetAllHandlers builds new handler
 * instances on each call, passing this engine and the infrastructure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;
namespace Jalvorio.Net.DataHandler
{
public class DataEngine : IDataEngine
{
private static readonly NLog.ILogger s_Logger = NLog.LogManager.GetCurrentClassLogger ();

private readonly IInfrastructure m_Infrastructure;

public DataEngine (IInfrastructure infrastructure, IMilanixAdapter adapter, IDatabaseAdapter databaseAdapter,
	IInvalidDIdHandler invalidDIdHandler)
{
	m_Infrastructure = infrastructure;
	MilanixAdapter = adapter;
	DatabaseAdapter = databaseAdapter;
	InvalidDIdHandler = invalidDIdHandler;
	
	// InitIdNumber queries the stored tables, so it runs only after the file exists and has been
	// opened and upgraded.
	PrepareDatabase ();
	OpenDataBase ();
	InitIdNumber ();
	
	ValidateKeys ();
}

public IMilanixAdapter MilanixAdapter { get; }

public IDatabaseAdapter DatabaseAdapter { get; }

/// <summary>
/// Each missing dependency throws ArgumentNullException naming it, before any handler is built.
/// </summary>
public IDataHandler CanHandle (IMilanixBase data)
{
	if (DatabaseAdapter == null)
	{
		throw new ArgumentNullException ("DatabaseAdapter", "Database adapter");
	}
	
	if (m_Infrastructure.DomainFactory == null)
	{
		throw new ArgumentNullException ("DomainFactory", "DomainFactory");
	}
	
	if (m_Infrastructure.Settings == null)
	{
		throw new ArgumentNullException ("Settings", "ConfigAdapter");
	}
	
	if (MilanixAdapter == null)
	{
		throw new ArgumentNullException ("MilanixAdapter", "MilanixAdapter");
	}
	
	// List order sets priority, because First stops at the earliest match and throws
	// InvalidOperationException if no handler matches.
	return GetAllHandlers ().First (o => o.CanHandle (data));
}

public IEnumerable<IDataHandler> GetAllHandlers ()
{
	return new List<IDataHandler> ()
	{
		new HandleConfigQuery (this, m_Infrastructure),
		new HandleLogin (this, m_Infrastructure),
		new HandleMessage (this, m_Infrastructure),
		new ReadyLogic (this, m_Infrastructure),
		new HandleSend (this, m_Infrastructure),
		new NullHandler ()
	};
}

public IDataHandler GetConfigQueryHandler ()
{
	return new HandleConfigQuery (this, m_Infrastructure);
}

public int GetCurrentId ()
{
	return IdNumberCreator.GetCurrentId ();
}

public IDataHandler GetLoginHandler ()
{
	return new HandleLogin (this, m_Infrastructure);
}

public IDataHandler GetMessageHandler ()
{
	return new HandleMessage (this, m_Infrastructure);
}

public int GetNextId ()
{
	return IdNumberCreator.GetNextId ();
}

public IDataHandler GetReadyHandler ()
{
	return new ReadyLogic (this, m_Infrastructure);
}

public IDataHandler GetSendDataHandler ()
{
	return new HandleSend (this, m_Infrastructure);
}

public IInvalidDIdHandler InvalidDIdHandler { get; }

/// <summary>
/// Seeds the counter from the larger of both tables' maximum ids; for example, headers 120 and
/// datas 95 give Init(120).
/// </summary>
private void InitIdNumber ()
{
	int maxIdFromHeaders = DatabaseAdapter.GetDatabaseAdapterFactory ().GetHeaderAdapter ().GetMaxId ();
	int maxIdFromDatas = DatabaseAdapter.GetDatabaseAdapterFactory ().GetDataAdapter ().GetMaxId ();
	
	int max = maxIdFromDatas > maxIdFromHeaders ? maxIdFromDatas : maxIdFromHeaders;
	
	IdNumberCreator.Init (max);
	
	s_Logger.Info ($"DataEngine.InitIdNumber: max={max} [maxIdH={maxIdFromHeaders}, maxIdD={maxIdFromDatas}]");
}

private void OpenDataBase ()
{
	try
	{
		s_Logger.Info ("DataEngine.OpenDataBase");
		DatabaseSchema targetSchema = DatabaseSchema.Version3;
		m_Infrastructure.JalvorioInfo.State = JalvorioState.OpenDatabase;
		m_Infrastructure.OnUpdateStatus ();
		
		// Any schema other than Version3 triggers an upgrade; a failed upgrade is only logged, and
		// startup goes on to cleanup.
		if (DatabaseAdapter.OpenDatabase () != targetSchema)
		{
			m_Infrastructure.JalvorioInfo.State = JalvorioState.UpgradeDatabase;
			m_Infrastructure.OnUpdateStatus ();
			s_Logger.Info ("DataEngine.OpenDataBase: Upgrade started!");
			if (UpgradeDataBaseToSchema (targetSchema))
			{
				s_Logger.Info ("DataEngine.OpenDataBase: Upgrade finished!");
			}
			else
			{
				s_Logger.Error ("DataEngine.OpenDataBase: Upgrade failed!");
			}
		}
		else
		{
			s_Logger.Info ($"DataEngine.OpenDataBase: Database is already on schema {targetSchema}");
		}
		
		m_Infrastructure.JalvorioInfo.State = JalvorioState.CleanUpDatabase;
		m_Infrastructure.OnUpdateStatus ();
		// The cleanup result is compared as a percentage of removed records; for example, 45 leads
		// to a rebuild, while exactly 30 does not, since the test is strictly greater.
		if (DatabaseAdapter.Cleanup (m_Infrastructure.Settings) > 30)
		{
			s_Logger.Info ("DataEngine.OpenDataBase: Removed records >30%, running DB rebuild");
			m_Infrastructure.JalvorioInfo.State = JalvorioState.RebuildDatabase;
			m_Infrastructure.OnUpdateStatus ();
			DatabaseAdapter.RebuildDatabase ();
		}
		
		m_Infrastructure.JalvorioInfo.State = JalvorioState.Connecting;
		m_Infrastructure.OnUpdateStatus ();
	}
	catch (Exception exc)
	{
		// Any exception above, including one from cleanup or rebuild, lands here. After a
		// one-second pause the file is replaced by the empty template and opened once more,
		// without upgrade, cleanup or the Connecting state. A second failure is rethrown and stops
		// construction.
		s_Logger.Error ($"DataEngine.OpenDataBase: First attempt to open DB failed: {exc}");
		Thread.Sleep (1000);
		PrepareDatabase (true); // Recreate DB from empty
		try
		{
			DatabaseAdapter.OpenDatabase ();
		}
		catch (Exception retryExc)
		{
			s_Logger.Error ($"DataEngine.OpenDataBase: Second attempt to open DB failed: {retryExc}");
			throw;
		}
	}
}

/// <summary>
/// Handles three cases. If the current file exists and forceNew is false, nothing is copied. If
/// only the old-named file exists, it is copied over the current name. Otherwise the folder is
/// created, any existing file is backed up, and the empty template is copied in.
/// </summary>
private void PrepareDatabase (bool forceNew = false)
{
	s_Logger.Info ("-------------------------------------");
	string source = m_Infrastructure.Platform.EmptyDataBasePath;
	string name = DatabaseAdapter.DataBaseName;
	string oldName = DatabaseAdapter.OldDataBaseName;
	string sourceFile = Path.Combine (source, name);
	string target = m_Infrastructure.Platform.DatabaseDir;
	string targetFile = Path.Combine (target, name);
	string targetOldFile = Path.Combine (target, oldName);
	s_Logger.Info ("DB name  : " + name);
	s_Logger.Info ("DB folder: " + target);
	s_Logger.Info ("Empty DB : " + sourceFile);
	s_Logger.Info ("-------------------------------------");
	// The backup name has a suffix down to the second. That copy does not allow overwrite, so a
	// backup with the same name already present makes it throw.
	string dest = targetFile + ".backup-" + DateTime.Now.ToString ("yyyy-MM-dd-HH-mm-ss");
	bool dbExists = File.Exists (targetFile);
	bool oldDbExists = File.Exists (targetOldFile);
	if (dbExists && !forceNew)
	{
		s_Logger.Info ("Target data base " + targetFile + " exists");
	}
	else if (oldDbExists && !forceNew)
	{
		s_Logger.Info ("Old target data base " + oldName + " exists, upgrade necessary...");
		File.Copy (targetOldFile, targetFile, true);
		s_Logger.Info ("Old data base successfully copied to " + targetFile);
	}
	else
	{
		s_Logger.Info (dbExists
			? "Target data base exists, overwrite with empty data base"
			: "Target data base is missing, init with empty data base");
		s_Logger.Info ("Empty DB : " + sourceFile);
		s_Logger.Info ("Target DB: " + targetFile);
		try
		{
			Directory.CreateDirectory (target);
			
			if (dbExists)
			{
				File.Copy (targetFile, dest);
				s_Logger.Info ("Existing data base copied to " + dest);
			}
			
			File.Copy (sourceFile, targetFile, true);
			s_Logger.Info ("New empty data base successfully copied to " + targetFile);
		}
		catch (Exception exc)
		{
			s_Logger.Error ("Can't create new target DB: " + exc.Message);
			throw;
		}
	}
}

/// <summary>
/// Closes the database and waits one second before the upgrade, using the encoding named in
/// settings for non-Unicode text. The result is true only if the upgrade succeeds and the reopened
/// database reports the target schema. On upgrade failure the &amp;&amp; skips the reopen, so the
/// database stays closed.
/// </summary>
private bool UpgradeDataBaseToSchema (DatabaseSchema schema)
{
	DatabaseAdapter.CloseDatabase ();
	Thread.Sleep (1000);
	return DatabaseAdapter.UpgradeSchema (
		       schema,
		       Encoding.GetEncoding (m_Infrastructure.Settings.NonUnicodeEncoding)) &&
		       DatabaseAdapter.OpenDatabase () == schema;
}

/// <summary>
/// Starts at NotSecured and raises the level one step per key found. The M2M key is looked up with
/// the private key's PEM, so it is checked only when the private key exists.
/// </summary>
private void ValidateKeys ()
{
	m_Infrastructure.JalvorioInfo.SecurityInformation = KeySecurity.NotSecured;
	
	JalvorioPrivateKeyHandler jalvorioKeyHandler = new JalvorioPrivateKeyHandler (m_Infrastructure);
	if (jalvorioKeyHandler.PrivateKeyExists ())
	{
		s_Logger.Info ("DataEngine.ValidateKeys: JALVORIO private key exists");
		m_Infrastructure.JalvorioInfo.SecurityInformation = KeySecurity.JalvorioIsKeySecure;
		
		M2MPublicKeyHandler m2MPublicKeyHandler = new M2MPublicKeyHandler (m_Infrastructure);
		if (m2MPublicKeyHandler.GetM2MPublicKey (jalvorioKeyHandler.GetJalvorioPrivateKeyPem ()) != null)
		{
			s_Logger.Info ("DataEngine.ValidateKeys: M2M public key exists");
			m_Infrastructure.JalvorioInfo.SecurityInformation = KeySecurity.M2MIsKeySecure;
		}
		else
		{
			s_Logger.Info ("DataEngine.ValidateKeys: M2M public key is missing");
		}
	}
	else
	{
		s_Logger.Info ("DataEngine.ValidateKeys: JALVORIO private key is missing");
	}
}
}
}
