// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS server that answers only what
// SQLServerBackend sends, and does the backup and restore work for real on the files of a data folder.
// Usage: SqlServer.exe <port> <data folder> <login> <password>; clients connect to "localhost,<port>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.SqlServer
{
	// a database file: logical name, physical path and type ("D" data, "L" log)
	public class DbFile
	{
		public string Logical;
		public string Physical;
		public string Type;
	}

	// an error the server reports to the client
	public class ServerError : Exception
	{
		public int Number;
		public byte Class;

		public ServerError(int number, byte errorClass, string message) : base(message)
		{
			this.Number = number;
			this.Class = errorClass;
		}
	}

	public class Server
	{
		#region "Fields"
		private TcpListener listener;
		private string history;
		public readonly string Login;
		public readonly string Password;

		// database name -> its files; a database in restoring is waiting for a differential
		private SortedDictionary<string, List<DbFile>> databases = new SortedDictionary<string, List<DbFile>>(StringComparer.OrdinalIgnoreCase);
		private HashSet<string> restoring = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		#endregion

		#region "Start"
		public static void Main(string[] args)
		{
			if (args.Length != 4)
			{
				Console.Error.WriteLine("usage: SqlServer.exe <port> <data folder> <login> <password>");
				Environment.Exit(2);
			}
			Server server = new Server(int.Parse(args[0]), args[1], args[2], args[3]);
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on localhost,{0}", server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		// each <name>.mdf in the data folder is a database, with <name>_log.ldf beside it as its log
		public Server(int port, string dataFolder, string login, string password)
		{
			this.listener = new TcpListener(IPAddress.Loopback, port);
			this.history = Path.Combine(dataFolder, "backupset.txt");
			this.Login = login;
			this.Password = password;
			foreach (string mdf in Directory.GetFiles(dataFolder, "*.mdf"))
			{
				string name = Path.GetFileNameWithoutExtension(mdf);
				List<DbFile> files = new List<DbFile>();
				files.Add(new DbFile { Logical = name, Physical = mdf, Type = "D" });
				string ldf = Path.Combine(dataFolder, name + "_log.ldf");
				if (File.Exists(ldf))
					files.Add(new DbFile { Logical = name + "_log", Physical = ldf, Type = "L" });
				this.databases[name] = files;
			}
		}

		public int Port
		{
			get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			this.listener.Start();
			Thread accept = new Thread(delegate()
			{
				while (true)
				{
					Session session = new Session(this, this.listener.AcceptTcpClient());
					new Thread(session.Run) { IsBackground = true }.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
		}
		#endregion

		#region "Work on the data folder"
		// name and size in KB of each database
		public List<object[]> ListDatabases()
		{
			List<object[]> rows = new List<object[]>();
			lock (this)
			{
				foreach (KeyValuePair<string, List<DbFile>> db in this.databases)
				{
					long size = 0;
					foreach (DbFile file in db.Value)
						size += File.Exists(file.Physical) ? new FileInfo(file.Physical).Length : 0;
					rows.Add(new object[] { db.Key, (int)((size + 1023) / 1024), null });
				}
			}
			return rows;
		}

		// backup file: database name, kind ("D" full, "I" differential), then each file with its bytes
		public void Backup(string name, string disk, bool differential)
		{
			lock (this)
			{
				DateTime start = DateTime.Now;
				List<DbFile> files;
				if (!this.databases.TryGetValue(name, out files))
					throw new ServerError(911, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
				if (differential && this.LastFullBackup(name) == DateTime.MinValue)
					throw new ServerError(3035, 16, "Cannot perform a differential backup for database \"" + name + "\", because a current database backup does not exist.");
				using (BinaryWriter writer = new BinaryWriter(File.Create(disk)))
				{
					writer.Write(name);
					writer.Write(differential ? "I" : "D");
					writer.Write(files.Count);
					foreach (DbFile file in files)
					{
						byte[] bytes = File.ReadAllBytes(file.Physical);
						writer.Write(file.Logical);
						writer.Write(file.Physical);
						writer.Write(file.Type);
						writer.Write(bytes.Length);
						writer.Write(bytes);
					}
				}
				File.AppendAllText(this.history, name + "\t" + (differential ? "I" : "D") + "\t" + start.ToString("s") + Environment.NewLine);
			}
		}

		// start time of the newest full backup in the history, or DateTime.MinValue
		public DateTime LastFullBackup(string name)
		{
			DateTime result = DateTime.MinValue;
			if (File.Exists(this.history))
			{
				foreach (string line in File.ReadAllLines(this.history))
				{
					string[] backup = line.Split('\t');
					if (string.Equals(backup[0], name, StringComparison.OrdinalIgnoreCase) && backup[1] == "D")
						result = DateTime.Parse(backup[2], CultureInfo.InvariantCulture);
				}
			}
			return result;
		}

		public List<DbFile> ReadBackup(string disk, out string kind, out List<byte[]> contents)
		{
			if (!File.Exists(disk))
				throw new ServerError(3201, 16, "Cannot open backup device '" + disk + "'. Operating system error 2(The system cannot find the file specified.).");
			List<DbFile> files = new List<DbFile>();
			contents = new List<byte[]>();
			using (BinaryReader reader = new BinaryReader(File.OpenRead(disk)))
			{
				reader.ReadString();
				kind = reader.ReadString();
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					files.Add(new DbFile { Logical = reader.ReadString(), Physical = reader.ReadString(), Type = reader.ReadString() });
					contents.Add(reader.ReadBytes(reader.ReadInt32()));
				}
			}
			return files;
		}

		// writes each file to its MOVE target, else to its original path; NORECOVERY leaves the database restoring
		public void Restore(string name, string disk, Dictionary<string, string> moves, bool recovery)
		{
			lock (this)
			{
				string kind;
				List<byte[]> contents;
				List<DbFile> files = this.ReadBackup(disk, out kind, out contents);
				if (kind == "I" && !(this.databases.ContainsKey(name) && this.restoring.Contains(name)))
					throw new ServerError(3117, 16, "The log or differential backup cannot be restored because no files are ready to rollforward.");
				for (int i = 0; i < files.Count; i++)
				{
					string target;
					if (moves.TryGetValue(files[i].Logical, out target))
						files[i].Physical = target;
					File.WriteAllBytes(files[i].Physical, contents[i]);
				}
				this.databases[name] = files;
				if (recovery)
					this.restoring.Remove(name);
				else
					this.restoring.Add(name);
			}
		}
		#endregion
	}
}
