/*
 * Connects a backup-agent plugin to one SQL Server instance. It loads connection settings from a
 * SQLServerConfig and lists the server's databases as a tree. It backs a chosen database up to a
 * temp file and serializes the database object next to that file, then later rebuilds databases
 * from such serialized configs. One shared SqlConnection, created by Init, is opened and closed
 * around almost every operation, and the databases list acts as a cache for path lookups, backups
 * and name-clash checks. Restores run in two phases: LoadRestoreConfig collects configs, then
 * DoRestore picks a target name and runs InitializeRestore followed by Restore.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BackupAgent.Utils.System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data;
using System.Data.SqlClient;
using BackupAgent.Plugins.Common;
using BackupAgent.Logging;
using BackupAgent.Utils.Common;
using BackupAgent.Diagnostics.Interfaces;
using BackupAgent.Plugins.Device;
using BackupAgent.Known.Objects;


namespace BackupAgent.Plugins.SQLServer
{
	public class SQLServerBackend : PluginBackupItem, IBackupAgentPlugin
	{
		#region "Constants"
		/// <summary>
		/// Suffix for restored copies: GenerateNewDatabaseName turns "Sales" into "Sales_copy",
		/// then "Sales_copy(1)", "Sales_copy(2)" and so on.
		/// </summary>
		private const string Copy = "_copy";
		private const string CopyWithBracket = Copy +"(";
        /// <summary>
        /// Appended to the original name before formatting, so "Sales" plus this, formatted with 2,
        /// gives "Sales_copy(2)".
        /// </summary>
        private const string NumberedCopy = Copy + "({0})";
		#endregion

		#region "Fields"
		private string serverName;
		private string sqlHost;
		private string sqlUserId;
		private string sqlUserPass;
		private bool sqlIntegratedSecurity;
		private bool sqlActive;
		private bool createCopy;

		private string sqlConnectionString;
		/// <summary>
		/// Every query method opens and closes this same object, so one method closing it ends
		/// another's use; GetLastBackupDateForDatabase does exactly that inside
		/// Backup(SQLServerDatabase).
		/// </summary>
		private SqlConnection sqlConnection;

		/// <summary>
		/// Cache of SQLServerDatabase entries read from sp_databases; null until first loaded, and
		/// a refresh clears the old list before replacing it, so references to the old list end up
		/// empty.
		/// </summary>
		private ArrayList databases;
		/// <summary>
		/// Databases that InitializeRestore and Restore process, in execution order; the DoRestore
		/// helpers reset it to one or two entries before each run.
		/// </summary>
		private ArrayList restoreDatabases;
		private string tempLocation;

		/// <summary>
		/// Set by InitializeBackup and never cleared, so later calls to Backup() reuse the commands
		/// built the first time.
		/// </summary>
		private bool backupInitialized = false;

		/// <summary>
		/// Set by InitializeRestore and never cleared; because Restore() only builds commands while
		/// this is false, the DoRestore helpers call InitializeRestore explicitly every time.
		/// </summary>
		private bool restoreInitialized = false;

		/// <summary>
		/// Configs gathered by LoadRestoreConfig; DoRestore reads index 0 and, when that one is
		/// differential, index 1 as well.
		/// </summary>
		private ArrayList restoreConfigs;
		#endregion

		#region "Constructor"
		public SQLServerBackend()
		{
		}
		#endregion

		#region "Properties"

		/// <summary>
		/// Defaults to true, so progress and error messages go to the console unless a caller turns
		/// this off.
		/// </summary>
		private bool nUnitTesting = true;
		public bool NUnitTesting
		{
			get {return nUnitTesting;}
			set {nUnitTesting = value;}
		}

		/// <summary>
		/// Starts true so lookups work before Initialize; Initialize overwrites it with its
		/// connection test result, and GetDatabases and GetBackupItems return nothing while it is
		/// false.
		/// </summary>
		private bool SQLServerAvailable = true;

		public string SqlHost
		{
			get {return sqlHost;}
			set {sqlHost = value;}
		}

		public string ServerName
		{
			get {return serverName;}
			set {serverName = value;}
		}

		public string SqlUserId
		{
			get {return sqlUserId;}
			set {sqlUserId = value;}
		}
	
		public string SqlUserPass
		{
			get {return sqlUserPass;}
			set {sqlUserPass = value;}
		}

		public bool SqlUseIntegratedSecurity
		{
			get {return sqlIntegratedSecurity;}
			set {sqlIntegratedSecurity = value;}
		}

		public bool SqlActive
		{
			get {return sqlActive;}
			set {sqlActive = value;}
		}

		public string SqlConnectionString
		{
			get {return sqlConnectionString;}
		}

		public string TempLocation
		{
			// Reading this property creates the directory when missing; LoadConfig and GetConfig
			// use the field, so loading or saving settings creates nothing.
			get {
				// verifica se diretorio existe
				if ( !Directory.Exists(tempLocation) )
					Directory.CreateDirectory(tempLocation);
				return tempLocation;
			}
			set{tempLocation = value;}
		}

		public ConnectionState State
		{
			// Throws NullReferenceException until Init has created the connection.
			get {return sqlConnection.State;}
		}

		public ArrayList Databases
		{
			get {return databases;}
			set {databases = value;}
		}

		public ArrayList RestoreDatabases
		{
			get {return restoreDatabases;}
			set {restoreDatabases = value;}
		}

		public ArrayList RestoreConfigs
		{
			get {return restoreConfigs;}
			set {restoreConfigs = value;}
		}

		public bool CreateCopy
		{
			get { return createCopy; }
			set { createCopy = value; }
		}

		public override bool IsBackupable
		{
			get 
			{
				return true;
			}
		}

		public string ServerPath
		{
			get
			{
				// Example: SqlHost "DBHOST" on machine "DBHOST" with ServerName "SQLEXPRESS" gives
				// "DBHOST\SQLEXPRESS", while a different host is returned unchanged; the
				// comparison ignores case, and SqlHost must not be null.
				string returnvalue = this.SqlHost;
				if (returnvalue.ToUpper().Equals(System.Environment.MachineName.ToUpper()))
				{
					returnvalue += "\\" + this.ServerName;
				}
				return returnvalue;
			}
		}

		public string ServerVersion
		{
			get 
			{
				string result;
				// open connection
				try
				{
					// Any failure falls to the catch and yields "Unknown SQL", including a
					// connection Init never created or one that is already open; a successful open
					// is closed again before returning.
					sqlConnection.Open();
					result = GetSqlName(sqlConnection.ServerVersion);
					sqlConnection.Close();
				}
				catch
				{
					result = "Unknown SQL";
				}
				return result;
			}
		}
		#endregion

		#region IBackupAgentPlugin Members

		public bool LoadConfig(PluginConfig cfg)
		{
			// Only SQLServerConfig instances are accepted; anything else returns false and leaves
			// every field unchanged.
			SQLServerConfig scfg = cfg as SQLServerConfig;
			if (scfg == null)
				return false;

			this.ServerName = scfg.ServerName;
			this.SqlHost = scfg.HostName;
			this.SqlUserId = scfg.UserName;
			this.SqlUserPass = scfg.UserPass;
			this.SqlActive = scfg.Active;
			this.SqlUseIntegratedSecurity = scfg.UseIntegratedSecurity;
			this.tempLocation = scfg.TempDir;
			// ServerPath reads SqlHost and ServerName, so this must follow their assignments;
			// FullPath then becomes e.g. "\DBHOST\SQLEXPRESS", the exact string GetItemFromPath
			// matches against.
			this.Text = this.ServerPath;
			this.FullPath = "\\" + this.Text;
			this.Type = PluginBackupItemType.SQLServer;

			return true;
		}

		public PluginConfig GetConfig()
		{
			// Mirrors LoadConfig, so passing the result back to LoadConfig restores the same
			// connection settings and temp directory.
			return new SQLServerConfig() {
											HostName = this.SqlHost,
											UserName = this.SqlUserId,
											UserPass = this.SqlUserPass,
											Active = this.SqlActive,
											UseIntegratedSecurity = this.SqlUseIntegratedSecurity,
											TempDir = this.tempLocation,
											ServerName = this.ServerName
											};
		}

		public bool Initialize(PluginConfig config)
		{
			// Settings are loaded first because Init builds the connection string from them.
			if  ( !this.LoadConfig(config) )
				return false;
			return Initialize();
		}

		public bool Initialize()
		{
			// initialize
			this.Init();
			if ( this.sqlConnection == null )
				return false;

			// test connection

			bool connected = this.Connect();
			// This one connection test decides whether GetDatabases and GetBackupItems do anything
			// until the next Initialize; the connection is closed again right away.
			SQLServerAvailable = connected;
			this.Disconnect();
			return connected;
		}

		public System.Windows.Forms.TreeNode GetBackupItems()
		{
			TreeNode result = null;
			try
			{
				// Returns null rather than an empty node when the server is unavailable, inactive
				// or cannot be opened.
				if (SQLServerAvailable && this.SqlActive )
				{
					this.Connect();
					if (ConnectionState.Open == this.sqlConnection.State )
					{
						result = new TreeNode(this.Text);
						result.Tag = this;

						// GetDatabases reuses the connection opened above and closes it in its own
						// finally; a cached list is returned without any query.
						this.GetDatabases(false);
						if (databases != null)
						{
						foreach(SQLServerDatabase db in this.Databases)
						{
							db.Text = db.Name;
							db.Server = this.Text;
							// Each child node is tagged with its SQLServerDatabase so a selected
							// node maps back to the object; Length is copied from the size read by
							// GetDatabases.
							db.FullPath = Win32.MapPath(this.FullPath,db.Text);
							db.Type = PluginBackupItemType.SQLDatabase;
							db.Length = db.Size;

							TreeNode node = new TreeNode(db.Text);
							node.Tag = db;
							result.Nodes.Add(node);
						}
						}
					}
				}
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
				// Errors are reported and rethrown, and the finally still closes the connection.
				throw;

			}
			finally
			{
				this.Disconnect();
			}
			return result;
		}

		public System.Windows.Forms.TreeNode GetRestoreItems()
		{
			// No restore tree is offered; callers always get null here.
			TreeNode result = null;
			return result;
		}

		public System.Collections.ArrayList GetValidPaths(string fullpath)
		{
			// Returns null for a path that matches neither this server nor a cached database. A
			// database path yields its own path if backupable, and the server path yields the path
			// of every backupable database.
			Object o = this.GetItemFromPath(fullpath);
			if (o == null)
				return null;

			ArrayList result = new ArrayList();

			// database
			if (((PluginBackupItem)(o)).Type == PluginBackupItemType.SQLDatabase || o.GetType().Equals(typeof(SQLServerDatabase)))
			{
				if (((SQLServerDatabase)o).IsBackupable) 
					result.Add(((SQLServerDatabase)(o)).FullPath);
			}

			// server
			if (((PluginBackupItem)(o)).Type == PluginBackupItemType.SQLServer || o.GetType().Equals(typeof(SQLServerBackend)))
			{
				// get databases
				if (((SQLServerBackend)(o)).Databases == null)
					((SQLServerBackend)(o)).GetDatabases(false);
				
				// GetDatabases still returns null while the server is unavailable, in which case
				// the server path yields an empty list.
				if (((SQLServerBackend)(o)).Databases != null)
				{
				foreach(SQLServerDatabase sd in ((SQLServerBackend)(o)).Databases)
				{
					if (sd.IsBackupable) result.Add(sd.FullPath);
				}
				}
			}

			return result;
		}

		public object GetItemFromPath(string fullpath)
		{
			// server
			if ( fullpath.Equals(this.FullPath) )
			{
				return this;
			}

			// database
			if (this.Databases == null)
			{
				// Database paths need the cache, so it is loaded on first use; path comparisons
				// are exact and case-sensitive.
				this.GetDatabases(false);
			}

			if (Databases != null)
			{
				foreach(SQLServerDatabase sd in this.Databases)
				{
					if (fullpath.Equals(sd.FullPath)) return sd;
				}
			}

			return null;
		}

		// backup for DBs
		public ArrayList Backup (string fullpath)
		{
			// Only database paths are accepted here; the server path or an unknown path returns
			// null. The database's own BackupMethod picks the SQL method, and every value other
			// than DIFFERENTIAL maps to FULL.
			SQLServerDatabase sd = this.GetItemFromPath(fullpath) as SQLServerDatabase;
			if ( sd != null )
			{
				SQLBackupMethod method;
				switch (sd.BackupMethod)
				{
					case PluginBackupMethod.DIFFERENTIAL:
						method = SQLBackupMethod.DIFFERENTIAL;
						break;
					default:
						method = SQLBackupMethod.FULL;
						break;
				}

				return Backup(fullpath, method);
			}

			return null;
		}

		// backup for servers and DBs
		public ArrayList Backup (string fullpath, SQLBackupMethod method)
		{
			// Server paths resolve here too, but the object overload below returns null for
			// anything that is not a database.
			object o = this.GetItemFromPath(fullpath);
			if ( o == null )
				return null;

			return Backup(o,method);
		}

		public ArrayList Backup (object item)
		{
			SQLBackupMethod method;
			// Uses this server's BackupMethod rather than the item's, with anything but
			// DIFFERENTIAL becoming FULL.
			switch (this.BackupMethod)
			{
				case PluginBackupMethod.DIFFERENTIAL:
					method = SQLBackupMethod.DIFFERENTIAL;
					break;
				default:
					method = SQLBackupMethod.FULL;
					break;
			}

			return Backup(item, method);
		}

        public ArrayList Backup(object item, SQLBackupMethod method)
        {
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { item, method },"Thread name: " + Thread.CurrentThread.Name);
            // check for Database
            if (!item.GetType().Equals(typeof(SQLServerDatabase)))
            {
                // Only an object whose runtime type is exactly SQLServerDatabase is backed up; a
                // subclass or the server object returns null.
                return null;
            }

            ArrayList filelist = new ArrayList();
            SQLServerDatabase db = (SQLServerDatabase)(item);

            // set tempdir
            db.TempDirectoryBase = this.TempLocation;
            // TempLocation is read through the property, which creates the directory; the
            // Differential flag is stored on the object, so it travels into the serialized config
            // that LoadRestoreConfig checks later.
            if (SQLBackupMethod.DIFFERENTIAL == method)
            {
                db.Differential = true;
            }
            else
            {
                db.Differential = false;
            }

            // backup
            bool created;

            try
            {
                // Errors are reported, written to the event log as a warning and rethrown; a false
                // result, which happens when the connection cannot be opened, makes this method
                // return null.
                created = Backup(db);
            }
            catch (Exception e)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error, new object[] { item, method }, string.Empty, e.ToString(), e.StackTrace);
                EventLogWriter.WriteWarning(e.Message, e, LogAction.Backup, LogType.SQLServer);
                throw;
            }

            if (!created)
                return null;
            // set length
            db.Length = db.Size;

            // create fileinfo
            FileInfo fi = new FileInfo(Win32.MapPath(db.TempLocation, db.TempFile));

            // add complete path to filelist
            filelist.Add(fi.FullName);

            // write config
            Serialize(db);
            // The returned list holds two entries in this order: the backup file under the
            // database's temp location, then the serialized database file that LoadRestoreConfig
            // reads back.
            fi = new FileInfo(db.SerializedFilename);

            // dda config path to Volume list
            filelist.Add(fi.FullName);

            return filelist;
        }


		public bool LoadRestoreConfig(string serializedfile)
		{
			// By default any collected configs are replaced, and the restore uses this backend's
			// temp directory.
			return LoadRestoreConfig(serializedfile,true,false);
		}
		public bool LoadRestoreConfig(string serializedfile, bool reset)
		{
			return LoadRestoreConfig(serializedfile,reset,false);
		}

		public bool LoadRestoreConfig(string serializedfile, bool reset, bool useTempDirFromSerializedFile)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { serializedfile, reset },"Thread name: " + Thread.CurrentThread.Name);
			// Deserialize returns null on any read failure, so a missing or unreadable file only
			// yields false here.
			SQLServerDatabase database = this.Deserialize(serializedfile);
			if (database == null) 
			{
				if(NUnitTesting)
					Console.WriteLine("Could not deserialize!!");
				return false;
			}

			// set restore path for database file back
			if (!useTempDirFromSerializedFile)
			{
				// By default the database file is expected under this backend's TempLocation
				// rather than the directory stored at backup time.
				database.TempLocation = this.TempLocation;
			}

			// reset
			if ((this.RestoreConfigs == null) || (reset))
			{
				// With reset false, configs accumulate, which is how a differential and a full
				// backup end up together for DoRestore.
				this.RestoreConfigs = new ArrayList();
			}

			// add database config
			this.RestoreConfigs.Add(database);

			// return false if transaction level log
			if (database.Differential) 
			{
				// The differential config stays in the list but false is returned; a full backup
				// must then be loaded with reset false before DoRestore can run both.
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { serializedfile, reset },"DIFF offered to restore; waiting for FULL");
				if (NUnitTesting)
					Console.WriteLine("DIFF offered to restore; waiting for FULL");
				return false;
			}

			if (NUnitTesting)
				Console.WriteLine("Restoring [{0}]", database.Name);
			return true;
		}

		public bool DoRestore()
		{
			// Keeps the original name unless CreateCopy is set, and passes no callback for name
			// clashes.
			return DoRestore(null, null);
		}

		public bool DoRestore(string newName, NewDatabaseNameCallback newDatabaseNameCallback)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			// check if we have restore config
			if ( (this.RestoreConfigs == null) || (this.RestoreConfigs.Count < 1) )
				return false;

			// Rebuilds the connection and refreshes the database list so the clash checks below
			// see the server's current databases.
			this.Init();
			this.GetDatabases(true);

			SQLServerDatabase full = this.RestoreConfigs[0] as SQLServerDatabase;
			// Example: with CreateCopy set, no newName and a config named "Sales" where
			// "Sales_copy" exists, the target becomes "Sales_copy(1)". Without CreateCopy and
			// without a callback, the original name is used even when a database of that name
			// exists.
			string targetDatabaseName = full.Name;
			if (createCopy) 
			{
                targetDatabaseName = string.IsNullOrEmpty(newName) ? GenerateNewDatabaseName(targetDatabaseName) : newName;
			}

            if(GetDatabase(targetDatabaseName) != null && newDatabaseNameCallback != null)
            {
                // The callback receives the clashing name and this backend and returns the name to
                // use; null or empty makes DoRestore return false without restoring.
                targetDatabaseName = newDatabaseNameCallback(targetDatabaseName, this);
            }

            if (!String.IsNullOrEmpty(targetDatabaseName))
            {
                // DoMove makes InitializeRestore read the backup's file list and relocate its
                // files.
                full.DoMove = true;
                full.RestoreName = targetDatabaseName;
                 
				if (!full.Differential)
				{
					return this.DoRestoreFULL(full);
				}
				else
				{
					// Reached when the first loaded config is differential, so the second must be
					// non-differential or false is returned. The second config is passed first, so
					// it runs first without recovery and the differential follows with recovery.
					if (this.RestoreConfigs.Count < 2) return false;
					SQLServerDatabase diff = this.RestoreConfigs[1] as SQLServerDatabase;
					diff.DoMove = true;
					diff.RestoreName = targetDatabaseName;

					// should not happen
					if (diff.Differential)	return false;
					
					return this.DoRestoreFULLDIFF(diff,full);
				}
			}
			else
			{
				// should not happen
				return false;
			}
		}

		private bool DoRestoreFULL(SQLServerDatabase database)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { database },"Thread name: " + Thread.CurrentThread.Name);
			// set restore value
			database.DoRestore = true;
			// The single step gets Recovery true, whereas DoRestoreFULLDIFF sets it false on its
			// first step.
			database.Recovery = true;

			// set restore list
			if (this.RestoreDatabases != null) 
				this.RestoreDatabases.Clear();
			else
				this.RestoreDatabases = new ArrayList();
			// RestoreDatabases is reduced to this one entry, so InitializeRestore and Restore
			// touch nothing else.
			this.RestoreDatabases.Add(database);

			try
			{
				// SqlExceptions from either phase are reported and rethrown after closing the
				// connection; other exception types, such as the ApplicationException
				// InitializeRestore raises, pass through uncaught.
				this.InitializeRestore();
			}
			catch (SqlException ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { database },"Could not initialize restore!",ex.ToString(),ex.StackTrace);
				if (NUnitTesting)
					Console.WriteLine("Could not initialize restore!\n{0}", ex.ToString());
				this.Disconnect();
				throw;
			}

			try
			{
				this.Restore();		
			}
			catch(SqlException ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { database }, "Could not complete restore!",ex.ToString(),ex.StackTrace);
				if (NUnitTesting)
					Console.WriteLine("Could not complete restore!\n{0}", ex.ToString());
				this.Disconnect();
				throw;

			}
			finally
			{
				this.Disconnect();
			}

			return true;
		}

		private bool DoRestoreFULLDIFF(SQLServerDatabase full, SQLServerDatabase diff)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { full, diff },"Thread name: " + Thread.CurrentThread.Name);
			// set restore value
			full.DoRestore = true;
			// The first entry restores with Recovery false and the second with true; Restore
			// executes them in list order, so this order must be kept.
			full.Recovery = false;

			diff.DoRestore = true;
			diff.Recovery = true;

			// set restore list
			if (this.RestoreDatabases != null) 
				this.RestoreDatabases.Clear();
			else
				this.RestoreDatabases = new ArrayList();
			this.RestoreDatabases.Add(full);
			this.RestoreDatabases.Add(diff);

			try
			{
				this.InitializeRestore();
			}
			catch (SqlException ex)
			{
				// Same handling as DoRestoreFULL, except that errors are reported without a
				// message and nothing is printed to the console.
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { full, diff },string.Empty,ex.ToString(),ex.StackTrace);
				this.Disconnect();
				throw;
			}
			
			try
			{
				this.Restore();		
			}
			catch(SqlException ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { full, diff },string.Empty,ex.ToString(),ex.StackTrace);
				this.Disconnect();
				throw;
			}
			finally
			{
				this.Disconnect();
			}

			return true;
		}

		public void Serialize(SQLServerDatabase database)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { database },"Thread name: " + Thread.CurrentThread.Name);
			// check filename
			if (database.SerializedFilename == null) 
			{
				// The file name is rendered once and kept on the object, so repeated calls write
				// the same file; FileMode.Create overwrites an existing one.
				database.SerializedFilename = database.RenderSerializedFileName();
				if (NUnitTesting)
					Console.WriteLine("Serialized file: [{0}]", database.SerializedFilename);
			}

			// serialize database
			try
			{
				using (Stream stream = new FileStream(database.SerializedFilename,FileMode.Create))
				{
					IFormatter formatter = new BinaryFormatter();
					// The whole object is written with BinaryFormatter, including the Differential
					// flag and temp settings that LoadRestoreConfig relies on; failures are
					// reported and rethrown.
					formatter.Serialize(stream,database);
					stream.Close();
				}
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { database }, "Could not serialize!",ex.ToString(),ex.StackTrace);
				if (NUnitTesting)
					Console.WriteLine("Could not serialize!\n{0}",ex.ToString());
				throw;
			}
		}

		public SQLServerDatabase Deserialize(string filename)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { filename },"Thread name: " + Thread.CurrentThread.Name);
			SQLServerDatabase database = null;
			// deserialize database
			try
			{
				// A missing file, or any failure opening it, is reported and yields null instead
				// of throwing.
				using (FileStream stream = new FileStream(filename,FileMode.Open))
				{
					database = Deserialize (stream);
				} 
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { filename }, "Could not deserialize!",ex.ToString(),ex.StackTrace);
			}
			return database;
		}

		public SQLServerDatabase Deserialize(FileStream stream)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[] { stream },"Thread name: " + Thread.CurrentThread.Name);
			try
			{
				IFormatter formatter = new BinaryFormatter();
				// Type resolution goes through SQLServerDatabaseBinder; a stream holding another
				// type yields null through the as cast, and any exception is reported and also
				// yields null.
				formatter.Binder = new SQLServerDatabaseBinder();
				SQLServerDatabase db = formatter.Deserialize(stream) as SQLServerDatabase;
				return db;
			}
			catch(Exception ex)
			{
				
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[] { stream },"Could not deserialize!",ex.ToString(),ex.StackTrace);
			}
			return null;
		}

		#endregion

		#region Custom methods 


		public void SetSqlConnectionString(string host, string user, string pass,bool useIntegratedSecurity)
		{
			this.sqlHost = host;
			this.sqlUserId = user;
			this.sqlUserPass = pass;
			this.SetSqlConnectionString(useIntegratedSecurity);
		}

		public void SetSqlConnectionString()
		{
			this.SetSqlConnectionString(this.SqlUseIntegratedSecurity);
		}

		public void SetSqlConnectionString(bool useIntegratedSecurity)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			// Null settings become empty strings, and the five-second connect timeout makes an
			// unreachable host fail faster than the default would.
			builder.DataSource = sqlHost ?? string.Empty;
			builder.ConnectTimeout = 5;
			// With integrated security, the stored user name and password are left out of the
			// string entirely.
			if ( !useIntegratedSecurity) 
			{
				builder.UserID = sqlUserId ?? string.Empty;
				builder.Password = sqlUserPass ?? string.Empty;
			}
			else 
			{
				builder.IntegratedSecurity = true;
			}
			sqlConnectionString = builder.ConnectionString;
		}

		public void Init(string host, string user, string pass)
		{
			// Keeps the integrated-security flag already set; only the host and credentials
			// change.
			this.SetSqlConnectionString(host,user,pass,this.sqlIntegratedSecurity);
			this.Init();
		}

		public void Init()
		{
			// Set SQL connection strings...
			this.SetSqlConnectionString();
			// Each call creates a new connection object from the current settings, so settings
			// changed afterwards take effect only at the next Init.
			this.sqlConnection = new SqlConnection(SqlConnectionString);
			Tracing.Instance.TraceStack();
		}


		public bool Connect()
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			// Creates the connection on first use. Opening an already open connection throws,
			// which lands in the catch and returns false, so callers check State first where it
			// may be open.
			if (sqlConnection == null) this.Init();
			// open connection
			try
			{
				sqlConnection.Open();
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
				return false;
			}
			return true;
		}

		public void Disconnect()
		{
			// Closing an already closed connection does nothing, so every method can call this in
			// finally however far it got.
			if (sqlConnection != null) sqlConnection.Close();
		}

		public ArrayList GetDatabases(bool refresh)
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			// Returns null while the last Initialize test failed, without touching the cache.
			if (!this.SQLServerAvailable)
				return null;

			// Without refresh an existing list is returned with no query, even when it is empty.
			if ( (databases != null) && (!refresh) ) return databases;
			if (databases != null) databases.Clear();
			// The new list is assigned before connecting, so a failed Connect returns null now but
			// leaves an empty list that later non-refresh calls return.
			databases = new ArrayList();

			try
			{
				if ( (ConnectionState.Open != this.State ) && ( !Connect() ) )
					return null;

				// sp_databases returns one row per database, with the name in column 0 and the
				// size in kilobytes in column 1.
				SqlCommand cmd = new SqlCommand("sp_databases", sqlConnection);
				cmd.CommandType = CommandType.StoredProcedure;
				SqlDataReader reader = cmd.ExecuteReader();
			
				while (reader.Read())
				{
					SQLServerDatabase db = new SQLServerDatabase();
					db.Name = reader.GetString(0);
					db.FullPath = "\\"+this.ServerPath+"\\"+reader.GetString(0);
					// Kilobytes become bytes through a long multiplier, so 2048 becomes 2,097,152.
					// FullPath follows the server's pattern, e.g. "\DBHOST\SQLEXPRESS\Sales".
					db.Size = reader.GetInt32(1) * 1024L;
					db.Server = this.ServerName;
					databases.Add(db);
				}
				reader.Close();
				return databases;
			}
			catch(SqlException ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
				// A SqlException part way through returns the rows read so far; the finally closes
				// the connection in every case, even when the caller had opened it.
				return databases;
			}
			finally
			{
				Disconnect();
			}
		}

		public SQLServerDatabase GetDatabaseByFullPath(string fullPath)
		{
			// Searches only the cache and never loads it; returns null when nothing is cached or
			// no FullPath matches exactly.
			if (databases == null)
				return null;
			foreach(SQLServerDatabase db in databases)
			{
                if (db.FullPath.Equals(fullPath))
                    return db;
			}
			return null;
		}

        public SQLServerDatabase GetDatabase(string name)
        {
            if (databases == null)
            {
                // Loads with refresh when nothing is cached; a list still null afterwards means
                // the server is marked unavailable.
                GetDatabases(true);
            }
            if (databases == null)
                return null;

            foreach (SQLServerDatabase db in databases)
            {
                // Exact, case-sensitive comparison, so "sales" does not match "Sales".
                if (db.Name.Equals(name))
                    return db;
            }
            return null;
        }

		public SqlConnection GetConnection()
		{
			// Returns the shared connection itself, which is null before Init and is replaced by
			// the next Init.
			return this.sqlConnection;
		}
		public bool TestConnection (string hostname, string username, string password, bool useIntegratedSecurity)
		{
			// Applies the same rules as SetSqlConnectionString but on a separate connection,
			// leaving this backend's settings and shared connection untouched.
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = hostname ?? string.Empty;
			builder.ConnectTimeout = 5;
			if ( !useIntegratedSecurity) 
			{
				builder.UserID = username ?? string.Empty;
				builder.Password = password ?? string.Empty;
			}
			else 
			{
				builder.IntegratedSecurity = true;
			}
			string connectionString = builder.ConnectionString;

			SqlConnection conn = new SqlConnection(connectionString);
			bool connected = true;
			try
			{
				conn.Open();
				conn.Close();
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
				connected = false;
			}
			return connected;		
		}

		public DateTime GetLastBackupDateForDatabase(string databasename)
		{
			// DateTime.MinValue means no full backup was found or the lookup failed.
			DateTime result = DateTime.MinValue;
			string cmdstr = "";

			// The query is skipped only when SQLServerAvailable and SqlActive are both false.
			if (!this.SQLServerAvailable && !this.SqlActive)
				return result;
			try
			{
				if ( (ConnectionState.Open != this.State ) && ( !Connect() ) )
					return result;

				// The database name is passed as the @DatabaseName parameter, not concatenated
				// into the text; the subquery takes the highest backup_set_id of type 'D'.
				cmdstr = "SELECT bs.backup_start_date" +
					" FROM msdb.dbo.backupset bs" +
					" WHERE bs.database_name = @DatabaseName" +
					" AND bs.backup_set_id IN (SELECT MAX(backup_set_id) FROM msdb.dbo.backupset WHERE database_name = bs.database_name AND type = 'D')"; //Finds the most recent Full backup for each database.

				SqlCommand cmd = new SqlCommand(cmdstr,sqlConnection);
				cmd.Parameters.Add("@DatabaseName", databasename);
				SqlDataReader reader = cmd.ExecuteReader();
			
				// At most one row is expected; if several came back, the last one read would win.
				while (reader.Read())
				{
					result = reader.GetDateTime(0);
				}
				reader.Close();
			}
			catch(Exception ex)
			{
				DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
			}
			finally
			{
				// Closes the shared connection even when the caller had it open;
				// Backup(SQLServerDatabase) calls this only after its backup command has run.
				Disconnect();
			}
			return result;
		}

		#endregion

		#region "Backup & Restore methods"
		// creates SQL for a complete database backup

		// backup
		public void InitializeBackup()
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug, new object[0], "Thread name: " + Thread.CurrentThread.Name);
			// Iterates the cached list, which must already be loaded. Each database gets a fresh
			// temp file name, and only those with DoBackup get a command while the rest keep a
			// null one.
			foreach(SQLServerDatabase sd in this.databases)
			{
				sd.TempFile = sd.RenderTempFileName();
				sd.BackupCommand = null;
				// create
				if (sd.DoBackup)
					sd.CreateBackupQuery(sqlConnection,false);			
			}
			backupInitialized = true;
		}

 
		// Execute SQL
		public void Backup ()
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			if ( !backupInitialized )
				InitializeBackup();

			// execute
			if (backupInitialized)
			{
				try
				{
					Connect();

					// Commands run one by one in list order; a SqlException stops the loop, is
					// reported and rethrown, and the finally closes the connection.
					foreach(SQLServerDatabase sd in databases)
					{
						if (sd.DoBackup)
						{
							sd.BackupCommand.ExecuteNonQuery();
							if (NUnitTesting)
								Console.WriteLine("Executed SQL=["+sd.BackupCommand.CommandText + "]");
						}
					}
				}
				catch(SqlException ex)
				{
					DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
					throw;
				}
				finally
				{
					Disconnect();
				}
			}
		}

		/// <summary>
		/// Performs a backup of the given database on MS SQLServer
		/// </summary>
		/// <param name="database">The database object that holds information about what is supposed to be backed up</param>
		public bool Backup (SQLServerDatabase database)
		{		
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			bool result = true;
			// DoBackup is forced on and a new temp file name is rendered before the query is
			// built, so the query targets that file.
			database.DoBackup = true;
			database.TempFile = database.RenderTempFileName();
			// Create backup query
			database.CreateBackupQuery(sqlConnection, false);

			// execute
			if (database.DoBackup)
			{
				try
				{
					// If Connect fails, false is returned without running anything. Otherwise the
					// temp directory is created and the timeout set to 0, which removes the limit
					// for long backups.
					if ( Connect() ) 
					{
						// create temp dir
						if ( !Directory.Exists(database.TempLocation) )
							Directory.CreateDirectory( database.TempLocation );

						// set time out
						database.BackupCommand.CommandTimeout = 0;
						try
						{
							database.BackupCommand.ExecuteNonQuery();

							// Sets the creation date for the temporal file to the last backup date of the database (coming from the server's backup history).
							if (database.BackupMethod == PluginBackupMethod.FULL)
							{
								// Only FULL backups do this; the lookup reuses the open
								// connection, closes it when done, and gives DateTime.MinValue
								// when it finds nothing.
								DateTime lastBackupDate = this.GetLastBackupDateForDatabase(database.Name);
								System.IO.File.SetCreationTime( Win32.MapPath(database.TempLocation, database.TempFile), lastBackupDate);
							}
						}
						catch(SqlException ex)
						{
							// on SQL error 3035 retry with the alternate backup query
							if (ex.Number == 3035)
							{
								// The query is rebuilt with the alternate flag and run once more,
								// and a failure of that second run reaches the outer catch; every
								// other SqlException is rethrown unchanged.
								database.CreateBackupQuery(sqlConnection, true);
								database.BackupCommand.ExecuteNonQuery();
							}
							else
							{
								throw;
							}
						}

					}
					else
					{
						result = false;
					}
				}
				catch(Exception ex)
				{
					DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
					// The exception is stored on the database object before rethrowing, so holders
					// of the object can inspect it; false is returned only when Connect fails.
					database.error = ex;
					result = false;
					throw;
				}
				finally
				{
					Disconnect();
				}

			}
			else
			{
				// "create" empty temp file
				using (FileStream f = File.Open(Win32.MapPath(database.TempLocation,database.TempFile),FileMode.Create))
				{
					// When DoBackup is false at this point, a zero-length temp file is created so
					// the path the caller lists still exists.
					f.Close();
				}
			}

			return result;
		}

		// Initialize Restore
		public void InitializeRestore()
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			// Without an explicit list, every cached database is processed.
			if (this.RestoreDatabases == null) 
				this.RestoreDatabases = this.Databases;

			foreach(SQLServerDatabase sd in this.RestoreDatabases)
			{
				sd.TempFile = sd.RenderTempFileName();

				// Falls back to the original name unless DoRestore already set RestoreName.
				if (sd.RestoreName == null) 
					sd.RestoreName = sd.Name;

				sd.RestoreFileListOnlyCommand = null;
				// create
				if (sd.DoMove)
				{
					// The file list query is built against this backend's TempLocation and runs on
					// the shared connection, which is opened and closed around it.
					sd.CreateRestoreFileListOnlyQuery(sqlConnection,this.TempLocation);
					try
					{
						Connect();
						SqlDataReader reader = sd.RestoreFileListOnlyCommand.ExecuteReader();

						while (reader.Read())
						{
							// rename
							string oldName = reader.GetString(0);
							// Column 0 is used as the logical-name key and column 1 as the
							// recorded path whose file name is kept.
							string oldFilePath = reader.GetString(1);

							// get db filename
							FileInfo fi = new FileInfo(oldFilePath);

							// Example: a recorded path D:\Data\Sales.mdf gives fname "Sales" and
							// extension ".mdf"; with newName empty, the mapped file is Sales.mdf
							// under TempLocation, stored against the logical name.
							string fname = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
							string newName = "";
							// map the database file into the temp location
							oldFilePath = Win32.MapPath(this.TempLocation, fname + newName + fi.Extension);

							sd.DbFilesFromToNames.Add(oldName, oldFilePath);
						}
						reader.Close();
					}
					catch(SqlException ex)
					{
						DiagnosticsService.Instance.ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);

						// An exception with this message prefix is wrapped in an
						// ApplicationException with an explanation, and all others are rethrown
						// unchanged; in both cases the connection is closed.
						if (ex.Message.StartsWith("The media family on device"))
						{
							var informationMessage = "Perhaps you are trying to restore a backup of a database coming from a more recent version of SQL to an older version.";
							throw new ApplicationException(informationMessage, ex);
						}

						throw;
					}
					finally
					{
						Disconnect();
					}
				}

				// Restore commands are built only for entries with DoRestore; the others keep a
				// null command, and Restore skips them.
				sd.RestoreCommand = null;
				if (sd.DoRestore)
					sd.CreateRestoreQuery(sqlConnection);
			}
			restoreInitialized = true;
		}
 
		// Execute SQL
		public void Restore ()
		{
			DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Debug,new object[0],"Thread name: " + Thread.CurrentThread.Name);
			if (!restoreInitialized) 
				this.InitializeRestore();

			// execute
			if (restoreInitialized)
			{
				try
				{
					Connect();

					// Entries run strictly in list order, which DoRestoreFULLDIFF depends on, and
					// each command runs with timeout 0, meaning no limit.
					foreach(SQLServerDatabase sd in this.RestoreDatabases)
					{
						if (sd.DoRestore)
						{
							if (NUnitTesting)
								Console.WriteLine("Executing SQL=[" + sd.RestoreCommand.CommandText + "]");
							sd.RestoreCommand.CommandTimeout = 0;
							sd.RestoreCommand.ExecuteNonQuery();
						}
					}
				}
				catch(SqlException ex)
				{
					DiagnosticsService.GetDiagnosticsService().ReportDiaganostigInformation(DiagnosticLevel.Error,new object[0],string.Empty,ex.ToString(),ex.StackTrace);
					Disconnect();
					throw;
				}
				finally
				{
					Disconnect();
				}
			}

		}

		#endregion

		#region "Static helper methods"
		public static string GetSqlName(string version)
		{
			int major = 0;
			int minor = 0;
			string name = "error";
			string r2Name = "";


			string[] versionSplit;
			try
			{
				// Parses the first two dot-separated parts; any failure, such as a null or
				// single-part string, is swallowed and leaves 0 in the part not parsed. Example:
				// "10.50.1600.1" gives major 10 and minor 50.
				versionSplit = version.Split('.');
				major = Convert.ToInt16(versionSplit[0]);
				minor = Convert.ToInt16(versionSplit[1]);
			}
			catch
			{
			}

			// Majors 8 to 11 map to fixed names, 0 means nothing was parsed, and others give the
			// prefix plus the number, e.g. major 12 gives "MS SQL Server 12".
			switch (major)
			{
				case 8:
					name = "MS SQL Server 2000";
					break;
				case 9:
					name = "MS SQL Server 2005";
					break;
				case 10:
					name = "MS SQL Server 2008";
					break;
				case 11:
					name = "MS SQL Server 2012";
					break;
				case 0:
					name = "Unknown SQL";
					break;
				default:
					name = "MS SQL Server " + major;
					break;
			}

			// Minor 50 adds " R2" above major 6, so "10.50.1600.1" becomes "MS SQL Server 2008
			// R2"; at or below 6 it adds ".50" instead.
			if (minor == 50)
			{
				if (major > 6)
					r2Name = " R2";
				else
					r2Name = ".50";
			}
			return name + r2Name;
		}

	    public static string GetOriginalDataBaseName(string databaseName)
	    {
            // Cuts at the first "_copy", so "Sales_copy(2)" gives "Sales" but "Old_copy_Sales"
            // gives "Old"; names without the suffix are returned unchanged.
            string originalDatabaseName = databaseName;
            if (databaseName.Contains(Copy))
            {
                int copyOccurencesIndex = databaseName.IndexOf(Copy);
                originalDatabaseName = databaseName.Remove(copyOccurencesIndex);
            }

	        return originalDatabaseName;
	    }

        /// <summary>
        /// Called by DoRestore when the target name already exists; the returned name replaces it,
        /// and null or empty cancels the restore.
        /// </summary>
        public delegate string NewDatabaseNameCallback(string databaseName, SQLServerBackend sqlServerBackend);

        public string GenerateNewDatabaseName(string databaseName)
        {
            string newDatabaseName = databaseName;
            // Any exception, such as a non-numeric count inside the brackets, is logged, and the
            // name reached so far is returned.
            try
            {
                // if databaseName is NOT original 
                if (databaseName != GetOriginalDataBaseName(databaseName))
                {
                    // A name already carrying the suffix gets a numbered copy of its original
                    // name; a plain name just gets "_copy" appended.
                    string originalname = GetOriginalDataBaseName(databaseName);
                    // if latest _copy contains _copy( -> omit it because the _copy hierarchy is broken, we need to generate a new copy name (originalName_copy(1))
                    if(databaseName.Contains(CopyWithBracket))
                    {
                        // Example: for "Sales_copy(3)" the count starts at 5 + 6 = 11, the
                        // substring "3)" loses its last character, and 3 + 1 gives
                        // "Sales_copy(4)"; a plain "Sales_copy" becomes "Sales_copy(1)".
                        int indexOfCopy = databaseName.IndexOf(Copy) + CopyWithBracket.Length;
                        string copyCountWithoutBracket = databaseName.Substring(indexOfCopy, databaseName.Length - indexOfCopy);
                        int copyCount = Convert.ToInt32(copyCountWithoutBracket.Remove(copyCountWithoutBracket.Length-1));
                        newDatabaseName = string.Format(originalname + NumberedCopy, copyCount + 1);
                    }
                    else
                    {
                        newDatabaseName = string.Format(originalname + NumberedCopy, 1);
                    }
                }
                else //if databaseName is original 
                {
                    newDatabaseName = databaseName + Copy;   
                }

                // if exists
                if (GetDatabase(newDatabaseName) != null)
                {
                    // Recurses until GetDatabase finds no match, so if "Sales_copy" and
                    // "Sales_copy(1)" both exist, "Sales" ends at "Sales_copy(2)".
                    newDatabaseName = GenerateNewDatabaseName(newDatabaseName);
                }

            }
            catch(Exception e)
            {
                LoggerService.LogError(string.Format("Can not generate new database name for '{0}' in '{1}'", databaseName, ServerName), e);
            }
            return newDatabaseName;
        }
		#endregion
	}
}
