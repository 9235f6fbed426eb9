using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using BackupAgent.Plugins.Common;
using BackupAgent.Plugins.Device;
using BackupAgent.Plugins.SQLServer;
using NUnit.Framework;
using Stubs.SqlServer;

namespace BackupAgent.Plugins.SQLServer.Tests
{
	// each job through SQLServerBackend as the example host joins it, against the SQL Server stand-in
	[TestFixture]
	public class SQLServerBackendTests
	{
		private string folder;
		private string data;
		private string temp;
		private string host;
		private string salesPath;

		[SetUp]
		public void StartServer()
		{
			this.folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			this.data = Directory.CreateDirectory(Path.Combine(this.folder, "data")).FullName;
			this.temp = Path.Combine(this.folder, "temp");
			File.WriteAllBytes(Path.Combine(this.data, "sales.mdf"), this.Bytes(3000, 1));
			File.WriteAllBytes(Path.Combine(this.data, "sales_log.ldf"), this.Bytes(1000, 2));
			File.WriteAllBytes(Path.Combine(this.data, "hr.mdf"), this.Bytes(10, 3));
			// Port 0 lets the system choose a free port, which Port then reads back for the host
			// string.
			Server server = new Server(0, this.data, "backup", "secret");
			server.Start();
			this.host = "localhost," + server.Port;
			this.salesPath = "\\" + this.host + "\\sales";
		}

		[TearDown]
		public void RemoveFolder()
		{
			Directory.Delete(this.folder, true);
		}

		private byte[] Bytes(int count, byte value)
		{
			byte[] bytes = new byte[count];
			// The cast wraps past 255, and a different start value gives different content, so the
			// files can be told apart; Bytes(3, 1) gives 1, 2, 3.
			for (int i = 0; i < count; i++)
				bytes[i] = (byte)(value + i);
			return bytes;
		}

		private SQLServerConfig Config(string password)
		{
			return new SQLServerConfig() { HostName = this.host, UserName = "backup", UserPass = password, TempDir = this.temp, Active = true };
		}

		private SQLServerBackend Plugin()
		{
			SQLServerBackend plugin = new SQLServerBackend();
			Assert.IsTrue(plugin.Initialize(this.Config("secret")));
			return plugin;
		}

		private ArrayList Names(ArrayList databases)
		{
			ArrayList names = new ArrayList();
			foreach (SQLServerDatabase db in databases)
				names.Add(db.Name);
			return names;
		}

		[Test]
		public void ConnectsWithTheRightLoginOnly()
		{
			SQLServerBackend plugin = this.Plugin();
			Assert.AreEqual("MS SQL Server 2012", plugin.ServerVersion);
			Assert.IsTrue(plugin.TestConnection(this.host, "backup", "secret", false));
			Assert.IsFalse(plugin.TestConnection(this.host, "backup", "wrong", false));
			Assert.IsFalse(new SQLServerBackend().Initialize(this.Config("wrong")));
			SQLServerBackend reloaded = new SQLServerBackend();
			Assert.IsTrue(reloaded.Initialize(plugin.GetConfig()));
			Assert.IsNotNull(reloaded.GetBackupItems());
		}

		[Test]
		public void BrowsesTheDatabases()
		{
			SQLServerBackend plugin = this.Plugin();
			TreeNode server = plugin.GetBackupItems();
			Assert.AreEqual(2, server.Nodes.Count);
			Assert.AreEqual("hr", server.Nodes[0].Text);
			Assert.AreEqual(4096, ((SQLServerDatabase)server.Nodes[1].Tag).Length);
			Assert.AreEqual(new string[] { "\\" + this.host + "\\hr", this.salesPath }, plugin.GetValidPaths(plugin.FullPath).ToArray());
			SQLServerBackend refused = new SQLServerBackend();
			Assert.IsFalse(refused.Initialize(this.Config("wrong")));
			Assert.AreEqual(0, refused.GetValidPaths(refused.FullPath).Count);
			Assert.IsNull(refused.GetDatabase("sales"));
		}

		[Test]
		public void FullBackupWritesTheBackupAndItsConfig()
		{
			SQLServerBackend plugin = this.Plugin();
			ArrayList files = plugin.Backup(this.salesPath);
			Assert.AreEqual(2, files.Count);
			Assert.IsTrue(File.Exists((string)files[0]));
			Assert.IsTrue(File.Exists((string)files[1]));
			Assert.AreEqual(DateTime.Today, plugin.GetLastBackupDateForDatabase("sales").Date);
			string hrPath = "\\" + this.host + "\\hr";
			// A folder with the name of the backup file, then one with the name of its config
			// file, stands in the way, and each time Backup must throw; once both are gone, a new
			// plug-in must load hr's config.
			foreach (string blocked in new string[] { "hr_FULL.bak", "hr_FULL.config" })
			{
				Directory.CreateDirectory(Path.Combine(this.temp, blocked));
				Assert.Catch(delegate { plugin.Backup(hrPath); });
				Directory.Delete(Path.Combine(this.temp, blocked));
			}
			Assert.IsTrue(this.Plugin().LoadRestoreConfig((string)plugin.Backup(hrPath)[1]));
		}

		[Test]
		public void DifferentialWithoutAFullBackupFallsBackToFull()
		{
			SQLServerBackend plugin = this.Plugin();
			((PluginBackupItem)plugin.GetItemFromPath(this.salesPath)).BackupMethod = PluginBackupMethod.DIFFERENTIAL;
			ArrayList files = plugin.Backup(this.salesPath);
			Assert.IsFalse(plugin.Deserialize((string)files[1]).Differential);
		}

		[Test]
		public void BatchBacksUpTheChosenDatabases()
		{
			SQLServerBackend plugin = this.Plugin();
			foreach (SQLServerDatabase db in plugin.GetDatabases(false))
			{
				// Each database gets the plug-in's temp folder and a DoBackup flag before
				// InitializeBackup and the batch Backup; only sales is chosen.
				db.TempDirectoryBase = plugin.TempLocation;
				db.DoBackup = db.Name == "sales";
			}
			plugin.InitializeBackup();
			plugin.Backup();
			Assert.IsTrue(File.Exists(Path.Combine(this.temp, "sales_FULL.bak")));
			Assert.IsFalse(File.Exists(Path.Combine(this.temp, "hr_FULL.bak")));
		}

		[Test]
		public void RestoresAsANewCopyEachTime()
		{
			ArrayList files = this.Plugin().Backup(this.salesPath);
			SQLServerBackend plugin = this.Plugin();
			// Each round loads the same config and sets CreateCopy after loading; the second copy
			// finds sales_copy taken and is expected as sales_copy(1).
			for (int i = 0; i < 2; i++)
			{
				Assert.IsTrue(plugin.LoadRestoreConfig((string)files[1]));
				plugin.CreateCopy = true;
				Assert.IsTrue(plugin.DoRestore(null, null));
			}
			Assert.AreEqual(new string[] { "hr", "sales", "sales_copy", "sales_copy(1)" }, this.Names(plugin.GetDatabases(true)).ToArray());
			Assert.AreEqual(this.Bytes(3000, 1), File.ReadAllBytes(Path.Combine(this.temp, "sales.mdf")));
		}

		[Test]
		public void RestoresFullThenDifferentialOverTheOriginal()
		{
			SQLServerBackend plugin = this.Plugin();
			ArrayList full = plugin.Backup(this.salesPath);
			// sales changes after the full backup, so only the differential carries the 3500 new
			// bytes.
			File.WriteAllBytes(Path.Combine(this.data, "sales.mdf"), this.Bytes(3500, 4));
			((PluginBackupItem)plugin.GetItemFromPath(this.salesPath)).BackupMethod = PluginBackupMethod.DIFFERENTIAL;
			ArrayList diff = plugin.Backup(this.salesPath);

			SQLServerBackend restorer = this.Plugin();
			// The differential alone cannot be restored; loading the full config without reset
			// then restores, and the 3500 bytes at the end show that the differential was applied
			// over the full backup.
			Assert.IsFalse(restorer.LoadRestoreConfig((string)diff[1]));
			Assert.IsFalse(restorer.DoRestore());
			Assert.IsTrue(restorer.LoadRestoreConfig((string)full[1], false));
			Assert.IsTrue(restorer.DoRestore());
			Assert.AreEqual(this.Bytes(3500, 4), File.ReadAllBytes(Path.Combine(this.temp, "sales.mdf")));
		}

		[Test]
		public void GetSqlNameNamesEachVersion()
		{
			Assert.AreEqual("MS SQL Server 2000", SQLServerBackend.GetSqlName("8.00.2039"));
			Assert.AreEqual("MS SQL Server 2008 R2", SQLServerBackend.GetSqlName("10.50.1600"));
			Assert.AreEqual("MS SQL Server 2012", SQLServerBackend.GetSqlName("11.00.2100"));
			// A major version with no name of its own gives its number, and a string that is no
			// version gives Unknown SQL.
			Assert.AreEqual("MS SQL Server 13", SQLServerBackend.GetSqlName("13.0.1"));
			Assert.AreEqual("Unknown SQL", SQLServerBackend.GetSqlName("garbage"));
		}

		[Test]
		public void GetOriginalDataBaseNameDropsTheCopySuffix()
		{
			Assert.AreEqual("sales", SQLServerBackend.GetOriginalDataBaseName("sales_copy(2)"));
			Assert.AreEqual("sales", SQLServerBackend.GetOriginalDataBaseName("sales"));
		}
	}
}
