// An example host: it does the part of the host backup program, which isn't here, and loads the plug-in
// to run one of its jobs. Usage: Example.exe <command> <host> <login> <password> <tempdir> [arguments]
using System;
using System.Collections;
using System.Windows.Forms;
using BackupAgent.Plugins.Common;
using BackupAgent.Plugins.Device;
using BackupAgent.Plugins.SQLServer;

namespace Example
{
	public class Program
	{
		/// <summary>
		/// Exit codes: 0 when the command worked, 1 when the connection, backup or restore failed,
		/// and 2 for a short argument list or an unknown command.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 5)
			{
				Console.WriteLine("usage: Example.exe test|list <host> <login> <password> <tempdir>");
				Console.WriteLine("       Example.exe backup <host> <login> <password> <tempdir> <full path> [diff]");
				Console.WriteLine("       Example.exe restore <host> <login> <password> <tempdir> <config file> [<config file>] [copy [<new name>]]");
				return 2;
			}
			// One object is seen two ways: host-facing calls go through the interface, and
			// backend-only members such as TestConnection and ServerVersion go through the cast.
			IBackupAgentPlugin plugin = new SQLServerBackend();
			SQLServerBackend backend = (SQLServerBackend)plugin;
			SQLServerConfig config = new SQLServerConfig() { HostName = args[1], UserName = args[2], UserPass = args[3], TempDir = args[4], Active = true };

			// test is handled before Initialize, so it only tries the login and needs no
			// initialized plug-in.
			if (args[0] == "test")
			{
				bool connected = backend.TestConnection(args[1], args[2], args[3], false);
				Console.WriteLine(connected ? "Connected to {0}" : "Could not connect to {0}", args[1]);
				return connected ? 0 : 1;
			}
			if (!plugin.Initialize(config))
			{
				Console.WriteLine("Could not connect to {0}", args[1]);
				return 1;
			}

			switch (args[0])
			{
				case "list":
					Console.WriteLine(backend.ServerVersion);
					TreeNode server = plugin.GetBackupItems();
					Console.WriteLine(((PluginBackupItem)server.Tag).FullPath);
					foreach (TreeNode node in server.Nodes)
					{
						SQLServerDatabase db = (SQLServerDatabase)node.Tag;
						DateTime last = backend.GetLastBackupDateForDatabase(db.Name);
						// DateTime.MinValue from GetLastBackupDateForDatabase is printed as none.
						Console.WriteLine("  {0}  {1} bytes  last full backup: {2}", db.FullPath, db.Length, last == DateTime.MinValue ? "none" : last.ToString("s"));
					}
					Console.WriteLine("Valid paths:");
					foreach (string path in plugin.GetValidPaths(backend.FullPath))
						Console.WriteLine("  " + path);
					return 0;

				case "backup":
					// If GetItemFromPath gives null, files stays null and the command ends with 1
					// without calling Backup.
					PluginBackupItem item = (PluginBackupItem)plugin.GetItemFromPath(args[5]);
					ArrayList files = null;
					if (item != null)
					{
						// The method goes on the item itself before Backup of the same path, which
						// is also how the tests ask for a differential.
						item.BackupMethod = (args.Length > 6 && args[6] == "diff") ? PluginBackupMethod.DIFFERENTIAL : PluginBackupMethod.FULL;
						files = plugin.Backup(args[5]);
					}
					if (files == null)
					{
						Console.WriteLine("Nothing backed up: no database at {0}", args[5]);
						return 1;
					}
					foreach (string file in files)
						Console.WriteLine(file);
					return 0;

				case "restore":
					int i = 5;
					// Config files are read from the sixth argument up to copy; only the first
					// load resets the list, so the others add to it. For restore h u p t a.config
					// b.config copy x, this loads both files, stops at i = 7, sets CreateCopy and
					// passes x as the new name; without copy, i reaches the end and the name is
					// null.
					for (; i < args.Length && args[i] != "copy"; i++)
						plugin.LoadRestoreConfig(args[i], i == 5);
					backend.CreateCopy = i < args.Length;
					if (!backend.DoRestore(i + 1 < args.Length ? args[i + 1] : null, null))
					{
						Console.WriteLine("Nothing restored");
						return 1;
					}
					Console.WriteLine("Restored {0}", ((SQLServerDatabase)backend.RestoreConfigs[0]).RestoreName);
					foreach (SQLServerDatabase db in backend.GetDatabases(true))
						Console.WriteLine("  " + db.Name);
					return 0;
			}
			Console.WriteLine("Unknown command {0}", args[0]);
			return 2;
		}
	}
}
