/*
 * Describes one database as a backup item and builds its parameterized BACKUP, RESTORE
 * FILELISTONLY and RESTORE commands, with names and paths passed as parameters rather than spliced
 * into the text. File paths come from joining a folder with TempFile through Win32.MapPath, so
 * TempFile must be set before a command is built, except on the alternate backup, which sets it
 * itself. The item is serialized into a .config file beside its backup; the commands are
 * NonSerialized and come back null after loading, while the move table is kept.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using BackupAgent.Plugins.Common;
using BackupAgent.Utils.System;

namespace BackupAgent.Plugins.SQLServer
{
	[Serializable]
	public class SQLServerDatabase : PluginBackupItem
	{
		#region "Fields"
		[NonSerialized]
		private SqlCommand backupCommand;
		[NonSerialized]
		private SqlCommand restoreCommand;
		[NonSerialized]
		private SqlCommand restoreFileListOnlyCommand;

		private Hashtable dbFilesFromToNames = new Hashtable();

		[NonSerialized]
		public Exception error;
		#endregion

		#region "Properties"
		public string Name { get; set; }
		public string Server { get; set; }
		public long Size { get; set; }
		public string TempLocation { get; set; }
		public string TempFile { get; set; }
		public string RestoreName { get; set; }
		public string SerializedFilename { get; set; }
		public bool Differential { get; set; }
		public bool DoBackup { get; set; }
		public bool DoRestore { get; set; }
		public bool DoMove { get; set; }
		public bool Recovery { get; set; }

		// the folder a backup goes to; the config file is rendered anew in it
		public string TempDirectoryBase
		{
			get { return this.TempLocation; }
			set
			{
				this.TempLocation = value;
				this.SerializedFilename = null;
			}
		}

		public SqlCommand BackupCommand
		{
			get { return backupCommand; }
			set { backupCommand = value; }
		}

		public SqlCommand RestoreCommand
		{
			get { return restoreCommand; }
			set { restoreCommand = value; }
		}

		public SqlCommand RestoreFileListOnlyCommand
		{
			get { return restoreFileListOnlyCommand; }
			set { restoreFileListOnlyCommand = value; }
		}

		// logical file name -> new physical path
		public Hashtable DbFilesFromToNames
		{
			get { return dbFilesFromToNames; }
		}

		// SQL Server refuses to back up tempdb
		public override bool IsBackupable
		{
			// Compared without case, so TEMPDB is excluded too.
			get { return string.Compare(this.Name, "tempdb", true) != 0; }
		}
		#endregion

		#region "Methods"
		public string RenderTempFileName()
		{
			// For sales this is sales_FULL.bak, or sales_DIFF.bak when Differential is set.
			return this.Name + (this.Differential ? "_DIFF" : "_FULL") + ".bak";
		}

		public string RenderSerializedFileName()
		{
			// With TempLocation C:\temp\ and a full backup of sales, this gives
			// C:\temp\sales_FULL.config.
			return Win32.MapPath(this.TempLocation, Path.ChangeExtension(this.RenderTempFileName(), ".config"));
		}

		// alternate: the retry after SQL error 3035 (no full backup to base a differential on) takes a full backup
		public void CreateBackupQuery(SqlConnection connection, bool alternate)
		{
			// The retry turns Differential off and renders TempFile anew, so it writes
			// sales_FULL.bak and not under the _DIFF name.
			if (alternate)
			{
				this.Differential = false;
				this.TempFile = this.RenderTempFileName();
			}
			// WITH INIT overwrites any backup sets already in the file, so each file holds only
			// this backup.
			string sql = "BACKUP DATABASE @DatabaseName TO DISK = @BackupFile WITH INIT";
			if (this.Differential)
				sql += ", DIFFERENTIAL";
			this.BackupCommand = new SqlCommand(sql, connection);
			this.BackupCommand.Parameters.AddWithValue("@DatabaseName", this.Name);
			this.BackupCommand.Parameters.AddWithValue("@BackupFile", Win32.MapPath(this.TempLocation, this.TempFile));
		}

		public void CreateRestoreFileListOnlyQuery(SqlConnection connection, string tempLocation)
		{
			this.RestoreFileListOnlyCommand = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @BackupFile", connection);
			this.RestoreFileListOnlyCommand.Parameters.AddWithValue("@BackupFile", Win32.MapPath(tempLocation, this.TempFile));
		}

		public void CreateRestoreQuery(SqlConnection connection)
		{
			this.RestoreCommand = new SqlCommand();
			this.RestoreCommand.Connection = connection;
			this.RestoreCommand.Parameters.AddWithValue("@DatabaseName", this.RestoreName);
			this.RestoreCommand.Parameters.AddWithValue("@BackupFile", Win32.MapPath(this.TempLocation, this.TempFile));
			StringBuilder sql = new StringBuilder("RESTORE DATABASE @DatabaseName FROM DISK = @BackupFile WITH ");
			int i = 0;
			// Each entry gets its own numbered pair, so Hashtable order doesn't matter: two
			// entries give MOVE @LogicalName0 TO @PhysicalName0, MOVE @LogicalName1 TO
			// @PhysicalName1, and an empty table gives only the closing options.
			foreach (DictionaryEntry move in this.DbFilesFromToNames)
			{
				sql.AppendFormat("MOVE @LogicalName{0} TO @PhysicalName{0}, ", i);
				this.RestoreCommand.Parameters.AddWithValue("@LogicalName" + i, move.Key);
				this.RestoreCommand.Parameters.AddWithValue("@PhysicalName" + i, move.Value);
				i++;
			}
			// REPLACE lets the restore overwrite an existing database; NORECOVERY leaves it
			// restoring so that a differential can follow.
			sql.Append(this.Recovery ? "REPLACE, RECOVERY" : "REPLACE, NORECOVERY");
			this.RestoreCommand.CommandText = sql.ToString();
		}
		#endregion
	}
}
