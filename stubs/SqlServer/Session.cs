// Stand-in for Microsoft SQL Server: one client connection, spoken in TDS as Mono's System.Data.SqlClient speaks it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer
{
	public class Session
	{
		#region "Fields"
		private const byte NVarCharType = 0xE7, IntType = 0x38, DateTimeType = 0x3D;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private Server server;
		private TcpClient client;
		private Stream stream;
		private MemoryStream reply = new MemoryStream();
		private BinaryWriter writer;
		#endregion

		public Session(Server server, TcpClient client)
		{
			this.server = server;
			this.client = client;
			this.stream = client.GetStream();
			this.writer = new BinaryWriter(this.reply, Encoding.Unicode);
		}

		#region "Requests"
		// serves the connection until the client closes it
		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = this.ReadMessage(out type)) != null)
				{
					switch (type)
					{
						case 0x12:
							this.PreLogin();
							break;
						case 0x10:
							this.Login7(message);
							break;
						case 0x01:
							int headers = BitConverter.ToInt32(message, 0);
							this.Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, string>(), 0xFD);
							break;
						case 0x03:
							this.Rpc(message);
							break;
						case 0x06:
							this.Done(0xFD, 0x20, 0);
							break;
					}
					this.Send();
				}
			}
			catch (Exception)
			{
				// the connection ends; the server goes on
			}
			finally
			{
				this.client.Close();
			}
		}

		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header;
			do
			{
				header = this.ReadExactly(8);
				if (header == null)
				{
					type = 0;
					return null;
				}
				byte[] data = this.ReadExactly(((header[2] << 8) | header[3]) - 8);
				message.Write(data, 0, data.Length);
			}
			while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		private byte[] ReadExactly(int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
			{
				n = this.stream.Read(buffer, read, count - read);
				if (n == 0)
					return null;
			}
			return buffer;
		}

		private void PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS, terminator
			byte[] lengths = { 6, 1, 1, 0, 1 };
			int offset = lengths.Length * 5 + 1;
			for (int i = 0; i < lengths.Length; i++)
			{
				this.writer.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, lengths[i] });
				offset += lengths[i];
			}
			// Every client gets this same reply, with encryption not supported, while a real SQL
			// Server answers from its own version and settings and can offer TLS.
			this.writer.Write(new byte[] { 0xFF, 11, 0, 0x08, 0x34, 0, 0, 2, 0, 0 });
		}

		private void Login7(byte[] message)
		{
			string user = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 40), BitConverter.ToUInt16(message, 42) * 2);
			byte[] password = new byte[BitConverter.ToUInt16(message, 46) * 2];
			Array.Copy(message, BitConverter.ToUInt16(message, 44), password, 0, password.Length);
			// the client swaps each byte's nibbles, then XORs it with 0xA5
			for (int i = 0; i < password.Length; i++)
			{
				int b = password[i] ^ 0xA5;
				password[i] = (byte)((b >> 4) | (b << 4));
			}
			if (user != this.server.Login || Encoding.Unicode.GetString(password) != this.server.Password)
			{
				this.Error(18456, 14, "Login failed for user '" + user + "'.");
				this.Done(0xFD, 0x02, 0);
				return;
			}
			// ENVCHANGE collation, LOGINACK for TDS 7.4 and version 11.0.2100, DONE
			this.writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
			this.writer.Write(Collation);
			this.writer.Write((byte)0);
			string program = "Microsoft SQL Server";
			this.writer.Write((byte)0xAD);
			this.writer.Write((ushort)(10 + program.Length * 2));
			this.writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length });
			this.writer.Write(program.ToCharArray());
			this.writer.Write(new byte[] { 11, 0, 0x08, 0x34 });
			this.Done(0xFD, 0, 0);
		}

		// sp_executesql (proc id 10) runs its statement with the named values; sp_databases lists the databases
		private void Rpc(byte[] message)
		{
			int position = BitConverter.ToInt32(message, 0);
			ushort length = BitConverter.ToUInt16(message, position);
			position += 2;
			// a name, or 0xFFFF and a procedure id: the client sends only id 10, sp_executesql
			string procedure = "sp_executesql";
			if (length == 0xFFFF)
				position += 2;
			else
			{
				procedure = Encoding.Unicode.GetString(message, position, length * 2);
				position += length * 2;
			}
			position += 2;
			List<string> values = new List<string>();
			Dictionary<string, string> named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			while (position < message.Length)
			{
				string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
				position += 1 + message[position] * 2 + 1;
				string value = ReadValue(message, ref position);
				values.Add(value);
				if (name.Length > 0)
					named[name] = value;
			}
			// Only these two procedures exist here; a real server also runs any other system or
			// user procedure.
			if (string.Equals(procedure, "sp_databases", StringComparison.OrdinalIgnoreCase))
				this.Table(new string[] { "DATABASE_NAME", "DATABASE_SIZE", "REMARKS" }, new byte[] { NVarCharType, IntType, NVarCharType }, this.server.ListDatabases(), 0xFE);
			else if (string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0)
				this.Execute(values[0], named, 0xFE);
			else
			{
				this.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
				this.Done(0xFE, 0x02, 0);
			}
		}

		// an nvarchar value: type, maximum length, collation, then the length and the text (0xFFFF for NULL)
		private static string ReadValue(byte[] message, ref int position)
		{
			// Only nvarchar parameters are read, and any other type throws an IOException that
			// ends the connection in Run; a real server accepts every parameter type.
			if (message[position] != NVarCharType || BitConverter.ToUInt16(message, position + 1) == 0xFFFF)
				throw new IOException("Unsupported parameter type");
			ushort size = BitConverter.ToUInt16(message, position + 8);
			position += 10 + (size == 0xFFFF ? 0 : size);
			return size == 0xFFFF ? null : Encoding.Unicode.GetString(message, position - size, size);
		}
		#endregion

		#region "Statements"
		private void Execute(string sql, Dictionary<string, string> values, byte done)
		{
			// Whole statements are matched against four patterns, so any other text, even valid
			// T-SQL, gets error 102. The backupset query is matched on its opening only, and its
			// further conditions are ignored.
			sql = Regex.Replace(sql.Trim().TrimEnd(';'), @"\s+", " ");
			Match match;
			try
			{
				if ((match = Regex.Match(sql, @"^BACKUP DATABASE (@\w+) TO DISK ?= ?(@\w+) WITH INIT( ?, ?DIFFERENTIAL)?$", RegexOptions.IgnoreCase)).Success)
				{
					this.server.Backup(Value(values, match.Groups[1].Value), Value(values, match.Groups[2].Value), match.Groups[3].Success);
					this.Done(done, 0, 0);
				}
				else if ((match = Regex.Match(sql, @"^RESTORE FILELISTONLY FROM DISK ?= ?(@\w+)$", RegexOptions.IgnoreCase)).Success)
				{
					string kind;
					List<byte[]> contents;
					List<object[]> rows = new List<object[]>();
					foreach (DbFile file in this.server.ReadBackup(Value(values, match.Groups[1].Value), out kind, out contents))
						rows.Add(new object[] { file.Logical, file.Physical, file.Type });
					this.Table(new string[] { "LogicalName", "PhysicalName", "Type" }, new byte[] { NVarCharType, NVarCharType, NVarCharType }, rows, done);
				}
				else if ((match = Regex.Match(sql, @"^RESTORE DATABASE (@\w+) FROM DISK ?= ?(@\w+) WITH (.+)$", RegexOptions.IgnoreCase)).Success)
				{
					Dictionary<string, string> moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					bool recovery = true;
					// REPLACE is accepted but changes nothing, since Restore writes the files
					// either way; without REPLACE, a real server refuses to overwrite another
					// existing database.
					foreach (string part in match.Groups[3].Value.Split(','))
					{
						string option = part.Trim();
						Match move = Regex.Match(option, @"^MOVE (@\w+) TO (@\w+)$", RegexOptions.IgnoreCase);
						if (move.Success)
							moves[Value(values, move.Groups[1].Value)] = Value(values, move.Groups[2].Value);
						else if (Regex.IsMatch(option, "^NORECOVERY$", RegexOptions.IgnoreCase))
							recovery = false;
						else if (!Regex.IsMatch(option, "^(REPLACE|RECOVERY)$", RegexOptions.IgnoreCase))
							throw new ServerError(102, 15, "Incorrect syntax near '" + option + "'.");
					}
					this.server.Restore(Value(values, match.Groups[1].Value), Value(values, match.Groups[2].Value), moves, recovery);
					this.Done(done, 0, 0);
				}
				else if ((match = Regex.Match(sql, @"^SELECT bs\.backup_start_date FROM msdb\.dbo\.backupset bs WHERE bs\.database_name = (@\w+) AND ", RegexOptions.IgnoreCase)).Success)
				{
					List<object[]> rows = new List<object[]>();
					DateTime last = this.server.LastFullBackup(Value(values, match.Groups[1].Value));
					if (last != DateTime.MinValue)
						rows.Add(new object[] { last });
					this.Table(new string[] { "backup_start_date" }, new byte[] { DateTimeType }, rows, done);
				}
				else
					throw new ServerError(102, 15, "Incorrect syntax near '" + sql.Split(' ')[0] + "'.");
			}
			catch (ServerError error)
			{
				this.Error(error.Number, error.Class, error.Message);
				this.Done(done, 0x02, 0);
			}
		}

		private static string Value(Dictionary<string, string> values, string name)
		{
			string value;
			if (!values.TryGetValue(name, out value))
				throw new ServerError(137, 15, "Must declare the scalar variable \"" + name + "\".");
			return value;
		}
		#endregion

		#region "Replies"
		// COLMETADATA, a ROW for each row, then DONE or DONEPROC with the count
		private void Table(string[] names, byte[] types, List<object[]> rows, byte done)
		{
			this.writer.Write((byte)0x81);
			this.writer.Write((ushort)names.Length);
			for (int i = 0; i < names.Length; i++)
			{
				this.writer.Write(0);
				this.writer.Write((ushort)(types[i] == NVarCharType ? 1 : 0));
				this.writer.Write(types[i]);
				if (types[i] == NVarCharType)
				{
					this.writer.Write((ushort)8000);
					this.writer.Write(Collation);
				}
				this.writer.Write((byte)names[i].Length);
				this.writer.Write(names[i].ToCharArray());
			}
			foreach (object[] row in rows)
			{
				this.writer.Write((byte)0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					if (types[i] == IntType)
						this.writer.Write((int)row[i]);
					else if (types[i] == DateTimeType)
					{
						DateTime date = (DateTime)row[i];
						this.writer.Write((date.Date - new DateTime(1900, 1, 1)).Days);
						this.writer.Write((uint)(date.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
					}
					else if (row[i] == null)
						this.writer.Write((ushort)0xFFFF);
					else
					{
						this.writer.Write((ushort)(((string)row[i]).Length * 2));
						this.writer.Write(((string)row[i]).ToCharArray());
					}
				}
			}
			this.Done(done, 0x10, rows.Count);
		}

		private void Done(byte token, ushort status, long count)
		{
			this.writer.Write(token);
			this.writer.Write(status);
			this.writer.Write((ushort)0);
			this.writer.Write(count);
		}

		private void Error(int number, byte errorClass, string message)
		{
			byte[] text = Encoding.Unicode.GetBytes(message);
			this.writer.Write((byte)0xAA);
			this.writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
			this.writer.Write(number);
			this.writer.Write((byte)1);
			this.writer.Write(errorClass);
			this.writer.Write((ushort)message.Length);
			this.writer.Write(text);
			// Server and procedure names go out empty and the line number is always 1, where a
			// real server sends its own name and the failing line.
			this.writer.Write((short)0);
			this.writer.Write(1);
		}

		// the reply in packets of type 0x04, the last one marked end of message
		private void Send()
		{
			byte[] data = this.reply.ToArray();
			this.reply.SetLength(0);
			int offset = 0;
			byte id = 1;
			do
			{
				int size = Math.Min(4088, data.Length - offset);
				int total = size + 8;
				byte[] header = { 0x04, (byte)(offset + size == data.Length ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, id++, 0 };
				this.stream.Write(header, 0, 8);
				this.stream.Write(data, offset, size);
				offset += size;
			}
			while (offset < data.Length);
		}
		#endregion
	}
}
