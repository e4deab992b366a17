// Stand-in for Microsoft SQL Server: speaks TDS 7.4 on 127.0.0.1 to SqlClient and hands the SQL to SQLite, one file per database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using VistaDB.Provider;

/// <summary>
/// Keeps an entry per connection (spid, login, host, current database, command) and answers SQL
/// batches and sp_executesql as SQL Server would; USE, sp_who, KILL, CREATE DATABASE and DROP
/// DATABASE are its own, the rest goes to SQLite through Dialect.Common.
/// </summary>
public class TdsServer
{
	/// <summary>
	/// Accepts TCP connections on loopback and gives each one a background thread and a Session,
	/// which keeps an open SQLite connection to its current database file. Incoming packets are
	/// joined into messages by ReadMessage, and each message is answered with a token stream built
	/// in a TdsWriter, which Send splits into packets. USE reopens the session's connection; a
	/// reset bit on a packet switches back to the login database. The sessions list is shared
	/// across threads under a lock and is read by sp_who, KILL and DROP DATABASE.
	/// </summary>
	private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	private const int PacketSize = 4096;

	private readonly string dataDir;
	private readonly TcpListener listener;
	private readonly List<Session> sessions = new List<Session>();
	private int nextSpid = 51;

	private class Session
	{
		public int Spid;
		public string Login = "", Host = "", LoginDb = "master", Database = "master", Command = "AWAITING COMMAND";
		public TcpClient Client;
		public Stream Stream;
		public SqliteConnection Db;
	}

	private class SqlError : Exception
	{
		public readonly int Number;
		public SqlError(int number, string message) : base(message) { Number = number; }
	}

	public TdsServer(string dataFolder, int port)
	{
		dataDir = dataFolder;
		Directory.CreateDirectory(dataDir);
		if (!File.Exists(DbFile("master")))
			SqliteConnection.CreateFile(DbFile("master"));
		listener = new TcpListener(IPAddress.Loopback, port);
	}

	public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

	public void Start()
	{
		listener.Start();
		new Thread(AcceptLoop) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Stop();
		lock (sessions)
			foreach (Session s in sessions.ToArray())
				Drop(s);
	}

	/// <summary>
	/// Creates the database unless it exists and runs the script in it, batch by batch ("go" lines).
	/// </summary>
	public void CreateDatabase(string name, string scriptFile)
	{
		if (File.Exists(DbFile(name)))
			return;
		SqliteConnection.CreateFile(DbFile(name));
		using (SqliteConnection db = Open(name))
			foreach (string batch in Dialect.Batches(scriptFile))
				new SqliteCommand(Dialect.Common(batch), db).ExecuteNonQuery();
	}

	private string DbFile(string name)
	{
		// database names are not case sensitive
		return Path.Combine(dataDir, name.ToLowerInvariant() + ".db");
	}

	private SqliteConnection Open(string name)
	{
		SqliteConnection db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbFile(name) }.ToString());
		db.Open();
		return db;
	}

	private void AcceptLoop()
	{
		while (true)
		{
			Session s = new Session();
			try
			{
				s.Client = listener.AcceptTcpClient();
			}
			catch (Exception)
			{
				return;
			}
			s.Stream = s.Client.GetStream();
			lock (sessions)
			{
				s.Spid = nextSpid++;
				sessions.Add(s);
			}
			new Thread(() => Serve(s)) { IsBackground = true }.Start();
		}
	}

	private void Drop(Session s)
	{
		lock (sessions)
			sessions.Remove(s);
		s.Client.Close();
		if (s.Db != null)
			s.Db.Dispose();
		s.Db = null;
	}

	private void Serve(Session s)
	{
		try
		{
			byte type;
			bool reset;
			byte[] msg;
			while ((msg = ReadMessage(s.Stream, out type, out reset)) != null)
			{
				if (reset)
					Use(s, s.LoginDb);
				TdsWriter w = new TdsWriter();
				if (type == 0x12)
					Prelogin(w);
				else if (type == 0x10 && !Login(s, msg, w))
				{
					Send(s, w);
					break;
				}
				else if (type == 0x01)
				{
					int skip = BitConverter.ToInt32(msg, 0);
					Run(s, Encoding.Unicode.GetString(msg, skip, msg.Length - skip), new List<SqliteParameter>(), w, false);
				}
				else if (type == 0x03)
					Rpc(s, msg, w);
				else if (type == 0x06)
					w.Done(0xFD, 0x20, 0);
				Send(s, w);
			}
		}
		catch (Exception)
		{
			// the client went away, or its connection was killed
		}
		Drop(s);
	}

	#region Packets
	private static byte[] ReadMessage(Stream stream, out byte type, out bool reset)
	{
		MemoryStream msg = new MemoryStream();
		byte[] header = new byte[8];
		type = 0;
		reset = false;
		while (true)
		{
			if (!ReadFull(stream, header, 8))
				return null;
			type = header[0];
			reset |= (header[1] & 0x08) != 0;
			byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
			if (!ReadFull(stream, body, body.Length))
				return null;
			msg.Write(body, 0, body.Length);
			if ((header[1] & 0x01) != 0)
				return msg.ToArray();
		}
	}

	private static bool ReadFull(Stream stream, byte[] buffer, int count)
	{
		for (int read = 0, n; read < count; read += n)
			if ((n = stream.Read(buffer, read, count - read)) <= 0)
				return false;
		return true;
	}

	private static void Send(Session s, TdsWriter w)
	{
		byte[] data = w.ToArray();
		int pos = 0;
		do
		{
			int len = Math.Min(PacketSize - 8, data.Length - pos);
			byte[] packet = new byte[len + 8];
			packet[0] = 0x04;
			packet[1] = (byte)(pos + len == data.Length ? 1 : 0);
			packet[2] = (byte)((len + 8) >> 8);
			packet[3] = (byte)(len + 8);
			Array.Copy(data, pos, packet, 8, len);
			s.Stream.Write(packet, 0, packet.Length);
			pos += len;
		} while (pos < data.Length);
	}
	#endregion

	#region Login
	private static void Prelogin(TdsWriter w)
	{
		// VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID, MARS
		byte[][] options = { new byte[] { 9, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
		int offset = options.Length * 5 + 1;
		for (int i = 0; i < options.Length; i++)
		{
			w.Write((byte)i);
			w.Write((byte)(offset >> 8));
			w.Write((byte)offset);
			w.Write((byte)0);
			w.Write((byte)options[i].Length);
			offset += options[i].Length;
		}
		w.Write((byte)0xFF);
		foreach (byte[] o in options)
			w.Write(o);
	}

	/// <summary>
	/// Unlike SQL Server, this stub checks neither the login name nor a password. Any login
	/// succeeds if the requested database file exists; otherwise it fails with error 4060.
	/// </summary>
	private bool Login(Session s, byte[] msg, TdsWriter w)
	{
		Func<int, string> field = pos => Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, pos), BitConverter.ToUInt16(msg, pos + 2) * 2);
		s.Host = field(36);
		s.Login = field(40);
		string db = field(68);
		if (db == "")
			db = "master";
		if (!File.Exists(DbFile(db)))
		{
			w.Error(4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
			w.Done(0xFD, 0x02, 0);
			return false;
		}
		s.LoginDb = db;
		Use(s, db);
		w.EnvChange(1, db, "master");
		w.Write((byte)0xE3);
		w.Write((ushort)8);
		w.Write((byte)7);
		w.Write((byte)5);
		w.Write(Collation);
		w.Write((byte)0);
		byte[] prog = Encoding.Unicode.GetBytes("SQL Server stand-in");
		w.Write((byte)0xAD);
		w.Write((ushort)(1 + 4 + 1 + prog.Length + 4));
		w.Write((byte)1);
		w.Write(new byte[] { 0x74, 0, 0, 4 });
		w.Write((byte)(prog.Length / 2));
		w.Write(prog);
		w.Write(new byte[] { 9, 0, 0x0B, 0xB8 });
		w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
		w.Done(0xFD, 0, 0);
		return true;
	}
	#endregion

	#region Statements
	private void Use(Session s, string db)
	{
		if (!File.Exists(DbFile(db)))
			throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
		SqliteConnection next = Open(db);
		if (s.Db != null)
			s.Db.Dispose();
		s.Db = next;
		s.Database = db;
	}

	/// <summary>
	/// sp_executesql: its first parameter is the statement, the second declares the others.
	/// </summary>
	private void Rpc(Session s, byte[] msg, TdsWriter w)
	{
		TdsReader r = new TdsReader(msg, BitConverter.ToInt32(msg, 0));
		if (r.UShort() != 0xFFFF || r.UShort() != 10)
			throw new NotSupportedException("only sp_executesql is served");
		r.UShort();
		List<SqliteParameter> parameters = new List<SqliteParameter>();
		string sql = null;
		for (int i = 0; !r.End; i++)
		{
			string name = r.BVarChar();
			r.Byte();
			object value = r.Value();
			if (i == 0)
				sql = (string)value;
			else if (i > 1)
				parameters.Add(new SqliteParameter(name, value));
		}
		Run(s, sql, parameters, w, true);
	}

	private void Run(Session s, string sql, List<SqliteParameter> parameters, TdsWriter w, bool rpc)
	{
		byte done = rpc ? (byte)0xFF : (byte)0xFD;
		long count = -1;
		bool failed = false;
		s.Command = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToUpper();
		try
		{
			Match m;
			// Unlike SQL Server's parser, these statements are recognised only when the whole
			// batch is that one statement with a plain word-character name. Anything else, such as
			// USE followed by more statements, goes to SQLite.
			if ((m = Regex.Match(sql, @"^\s*USE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
			{
				string old = s.Database;
				Use(s, m.Groups[1].Value);
				w.EnvChange(1, s.Database, old);
			}
			else if (Regex.IsMatch(sql, @"^\s*EXEC(UTE)?\s+sp_who\s*;?\s*$", RegexOptions.IgnoreCase))
				count = Who(s, w);
			else if ((m = Regex.Match(sql, @"^\s*KILL\s+(\d+)\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				Kill(s, int.Parse(m.Groups[1].Value));
			else if ((m = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				CreateDatabase(m.Groups[1].Value);
			else if ((m = Regex.Match(sql, @"^\s*DROP\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase)).Success)
				DropDatabase(m.Groups[1].Value);
			else
				count = Sqlite(s, sql, parameters, w, done);
		}
		catch (SqlError e)
		{
			w.Error(e.Number, e.Message);
			failed = true;
		}
		catch (SqliteException e)
		{
			// Every SQLite failure is reported as error 50000 with severity 16, not with the
			// specific error number SQL Server would give for the same fault.
			w.Error(50000, e.Message);
			failed = true;
		}
		finally
		{
			s.Command = "AWAITING COMMAND";
		}
		ushort status = (ushort)(failed ? 0x02 : count >= 0 ? 0x10 : 0);
		w.Done(done, status, Math.Max(count, 0));
		if (rpc)
		{
			w.Write((byte)0x79);
			w.Write(0);
			w.Done(0xFE, (ushort)(status & 0x02), 0);
		}
	}

	private long Sqlite(Session s, string sql, List<SqliteParameter> parameters, TdsWriter w, byte done)
	{
		sql = Regex.Replace(Dialect.Common(sql), @"@@SPID\b", s.Spid.ToString(), RegexOptions.IgnoreCase);
		using (SqliteCommand cmd = new SqliteCommand(sql, s.Db))
		{
			cmd.Parameters.AddRange(parameters.ToArray());
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				long rows = 0;
				bool first = true;
				do
				{
					if (reader.FieldCount == 0)
						continue;
					if (!first)
						w.Done(done, 0x11, rows);
					first = false;
					string[] names = new string[reader.FieldCount];
					Type[] types = new Type[reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
						names[i] = reader.GetName(i);
					List<object[]> data = new List<object[]>();
					while (reader.Read())
					{
						object[] row = new object[names.Length];
						reader.GetValues(row);
						data.Add(row);
					}
					for (int i = 0; i < names.Length; i++)
					{
						foreach (object[] row in data)
							if (row[i] != DBNull.Value && types[i] == null)
								types[i] = row[i].GetType();
						// a computed integer such as COUNT(*) is an int, as in SQL Server
						if (types[i] == typeof(long) && string.IsNullOrEmpty(reader.GetDataTypeName(i))
							&& data.TrueForAll(row => row[i] == DBNull.Value || Math.Abs((long)row[i]) <= int.MaxValue))
							types[i] = typeof(int);
					}
					w.Result(names, types, data);
					rows = data.Count;
				} while (reader.NextResult());
				return first ? reader.RecordsAffected : rows;
			}
		}
	}

	private long Who(Session self, TdsWriter w)
	{
		string[] names = { "spid", "ecid", "status", "loginame", "hostname", "blk", "dbname", "cmd", "request_id" };
		Type[] types = { typeof(short), typeof(short), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(int) };
		List<object[]> rows = new List<object[]>();
		lock (sessions)
			foreach (Session s in sessions)
				rows.Add(new object[] { (short)s.Spid, (short)0, s == self ? "runnable" : "sleeping", s.Login, s.Host, "0", s.Database, s == self ? "SELECT" : s.Command, 0 });
		w.Result(names, types, rows);
		return rows.Count;
	}

	private void Kill(Session self, int spid)
	{
		if (spid == self.Spid)
			throw new SqlError(6104, "Cannot use KILL to kill your own process.");
		Session victim;
		lock (sessions)
			victim = sessions.Find(s => s.Spid == spid);
		if (victim == null)
			throw new SqlError(6106, "Process ID " + spid + " is not an active process ID.");
		Drop(victim);
	}

	private void CreateDatabase(string name)
	{
		if (File.Exists(DbFile(name)))
			throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
		SqliteConnection.CreateFile(DbFile(name));
	}

	private void DropDatabase(string name)
	{
		if (!File.Exists(DbFile(name)))
			throw new SqlError(3701, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
		lock (sessions)
			if (sessions.Exists(s => string.Equals(s.Database, name, StringComparison.OrdinalIgnoreCase)))
				throw new SqlError(3702, "Cannot drop database \"" + name + "\" because it is currently in use.");
		File.Delete(DbFile(name));
	}
	#endregion

	#region Tokens
	private class TdsWriter : BinaryWriter
	{
		public TdsWriter() : base(new MemoryStream(), Encoding.Unicode) { }

		public byte[] ToArray() { return ((MemoryStream)BaseStream).ToArray(); }

		public void BVarChar(string s)
		{
			Write((byte)s.Length);
			Write(Encoding.Unicode.GetBytes(s));
		}

		public void EnvChange(byte type, string value, string old)
		{
			Write((byte)0xE3);
			Write((ushort)(3 + 2 * (value.Length + old.Length)));
			Write(type);
			BVarChar(value);
			BVarChar(old);
		}

		public void Done(byte token, ushort status, long count)
		{
			Write(token);
			Write(status);
			Write((ushort)0);
			Write(count);
		}

		public void Error(int number, string message)
		{
			byte[] text = Encoding.Unicode.GetBytes(message);
			byte[] server = Encoding.Unicode.GetBytes(Environment.MachineName);
			Write((byte)0xAA);
			Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
			Write(number);
			Write((byte)1);
			Write((byte)16);
			Write((ushort)message.Length);
			Write(text);
			BVarChar(Environment.MachineName);
			Write((byte)0);
			Write(0);
		}

		/// <summary>
		/// COLMETADATA and the rows: integers as INTN, booleans as BITN, floating point as FLTN,
		/// everything else as NVARCHAR.
		/// </summary>
		public void Result(string[] names, Type[] types, List<object[]> rows)
		{
			Write((byte)0x81);
			Write((ushort)names.Length);
			for (int i = 0; i < names.Length; i++)
			{
				Write(0);
				Write((ushort)0x0001);
				int size = Size(types[i]);
				if (size == 0)
				{
					Write((byte)0xE7);
					Write((ushort)8000);
					Write(Collation);
				}
				else
				{
					Write(types[i] == typeof(bool) ? (byte)0x68 : types[i] == typeof(double) ? (byte)0x6D : (byte)0x26);
					Write((byte)size);
				}
				BVarChar(names[i]);
			}
			foreach (object[] row in rows)
			{
				Write((byte)0xD1);
				for (int i = 0; i < names.Length; i++)
				{
					int size = Size(types[i]);
					if (row[i] == DBNull.Value && size == 0)
						Write((ushort)0xFFFF);
					else if (row[i] == DBNull.Value)
						Write((byte)0);
					else if (size == 0)
					{
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
						Write((ushort)text.Length);
						Write(text);
					}
					else
					{
						Write((byte)size);
						if (types[i] == typeof(double))
							Write(Convert.ToDouble(row[i]));
						else
							Write(BitConverter.GetBytes(Convert.ToInt64(row[i])), 0, size);
					}
				}
			}
		}

		private static int Size(Type t)
		{
			if (t == typeof(long) || t == typeof(double)) return 8;
			if (t == typeof(int)) return 4;
			if (t == typeof(short)) return 2;
			if (t == typeof(byte) || t == typeof(bool)) return 1;
			return 0;
		}
	}

	private class TdsReader
	{
		private readonly byte[] data;
		private int pos;

		public TdsReader(byte[] buffer, int start) { data = buffer; pos = start; }

		public bool End { get { return pos >= data.Length; } }
		public byte Byte() { return data[pos++]; }
		public ushort UShort() { pos += 2; return BitConverter.ToUInt16(data, pos - 2); }

		public string BVarChar()
		{
			int len = Byte() * 2;
			pos += len;
			return Encoding.Unicode.GetString(data, pos - len, len);
		}

		/// <summary>
		/// A parameter's TYPE_INFO and value: the types SqlClient sends for strings, integers,
		/// booleans and floating point.
		/// </summary>
		public object Value()
		{
			byte type = Byte();
			if (type == 0xE7 || type == 0xEF)
			{
				ushort max = UShort();
				pos += 5;
				MemoryStream text = new MemoryStream();
				if (max == 0xFFFF)
				{
					if (BitConverter.ToUInt64(data, pos) == ulong.MaxValue)
					{
						pos += 8;
						return DBNull.Value;
					}
					pos += 8;
					for (int len; (len = BitConverter.ToInt32(data, pos)) > 0; pos += len)
						text.Write(data, pos += 4, len);
					pos += 4;
				}
				else
				{
					ushort len = UShort();
					if (len == 0xFFFF)
						return DBNull.Value;
					text.Write(data, pos, len);
					pos += len;
				}
				return Encoding.Unicode.GetString(text.ToArray());
			}
			if (type != 0x26 && type != 0x68 && type != 0x6D)
				throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
			Byte();
			int size = Byte();
			pos += size;
			if (size == 0)
				return DBNull.Value;
			if (type == 0x6D)
				return size == 8 ? BitConverter.ToDouble(data, pos - 8) : BitConverter.ToSingle(data, pos - 4);
			long value = 0;
			for (int i = size - 1; i >= 0; i--)
				value = (value << 8) | data[pos - size + i];
			if (size < 8 && (data[pos - 1] & 0x80) != 0 && type == 0x26)
				value -= 1L << (8 * size);
			return type == 0x68 ? (object)(value != 0) : value;
		}
	}
	#endregion
}
