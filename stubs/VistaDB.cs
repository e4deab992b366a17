// Stand-in for the VistaDB.Provider classes of the commercial VistaDB engine: the work is handed to SQLite (Mono.Data.Sqlite).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace VistaDB.Provider
{
	public class VistaDBException : Exception
	{
		public VistaDBException(string message) : base(message) { }
	}

	public class VistaDBParameter
	{
		public VistaDBParameter(string name, object value)
		{
			ParameterName = name;
			Value = value;
		}

		public string ParameterName { get; set; }
		public object Value { get; set; }
	}

	/// <summary>
	/// Opens the database file named by the connection string's Data Source.
	/// </summary>
	public class VistaDBConnection : IDisposable
	{
		internal SqliteConnection Sqlite;

		public string ConnectionString { get; set; }

		public void Open()
		{
			string file = DataSource(ConnectionString);
			if (!File.Exists(file))
				throw new VistaDBException("Database file not found: " + file);
			Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
			Sqlite.Open();
		}

		public void Close()
		{
			if (Sqlite != null)
				Sqlite.Dispose();
			Sqlite = null;
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// The file named by Data Source, quoted or not. SQLite is native code and does not see
		/// MONO_IOMAP, so a "\" in the name becomes the platform's separator here.
		/// </summary>
		internal static string DataSource(string connection)
		{
			foreach (string part in (connection ?? "").Split(';'))
			{
				int eq = part.IndexOf('=');
				if (eq < 0 || Regex.Replace(part.Substring(0, eq).Trim().ToLower(), @"\s+", " ") != "data source")
					continue;
				string file = part.Substring(eq + 1).Trim();
				if (file.Length >= 2 && file[0] == '\'' && file[file.Length - 1] == '\'')
					file = file.Substring(1, file.Length - 2).Replace("''", "'");
				return file.Replace('\\', Path.DirectorySeparatorChar);
			}
			throw new VistaDBException("The connection string names no Data Source");
		}
	}

	public class VistaDBCommand : IDisposable
	{
		private static readonly Regex CreateDatabase = new Regex(@"^\s*CREATE\s+DATABASE\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

		public VistaDBCommand()
		{
			Parameters = new List<VistaDBParameter>();
		}

		public VistaDBCommand(string commandText, VistaDBConnection connection) : this()
		{
			CommandText = commandText;
			Connection = connection;
		}

		public string CommandText { get; set; }
		public VistaDBConnection Connection { get; set; }
		public List<VistaDBParameter> Parameters { get; private set; }

		/// <summary>
		/// CREATE DATABASE '&lt;file&gt;' makes a new database file and needs no open connection.
		/// </summary>
		public int ExecuteNonQuery()
		{
			Match m = CreateDatabase.Match(CommandText);
			if (m.Success)
			{
				string file = VistaDBConnection.DataSource("Data Source='" + m.Groups[1].Value + "'");
				if (File.Exists(file))
					throw new VistaDBException("Database file already exists: " + file);
				SqliteConnection.CreateFile(file);
				return 0;
			}
			using (SqliteCommand cmd = Prepare())
				return cmd.ExecuteNonQuery();
		}

		public VistaDBDataReader ExecuteReader()
		{
			return new VistaDBDataReader(Prepare().ExecuteReader());
		}

		/// <summary>
		/// An integer computed by the query, such as COUNT(*), comes back as Int32, as VistaDB's does.
		/// </summary>
		public object ExecuteScalar()
		{
			using (SqliteDataReader reader = Prepare().ExecuteReader())
			{
				if (!reader.Read())
					return null;
				object value = reader.GetValue(0);
				if (value is long && string.IsNullOrEmpty(reader.GetDataTypeName(0)) && (long)value >= int.MinValue && (long)value <= int.MaxValue)
					return (int)(long)value;
				return value;
			}
		}

		private SqliteCommand Prepare()
		{
			if (Connection == null || Connection.Sqlite == null)
				throw new VistaDBException("The connection is not open");
			SqliteCommand cmd = new SqliteCommand(Dialect.VistaDB(CommandText), Connection.Sqlite);
			foreach (VistaDBParameter p in Parameters)
				cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value ?? DBNull.Value));
			return cmd;
		}

		public void Dispose() { }
	}

	public class VistaDBDataReader : IDisposable
	{
		private readonly SqliteDataReader reader;

		internal VistaDBDataReader(SqliteDataReader sqliteReader)
		{
			reader = sqliteReader;
		}

		public bool Read() { return reader.Read(); }
		public bool IsDBNull(int i) { return reader.IsDBNull(i); }
		public string GetString(int i) { return reader.GetString(i); }
		public long GetInt64(int i) { return reader.GetInt64(i); }
		public void Close() { reader.Close(); }
		public void Dispose() { reader.Dispose(); }
	}

	/// <summary>
	/// Rewrites what VistaDB and SQL Server understand and SQLite does not; anything else is left
	/// to SQLite, which throws where it can't follow.
	/// </summary>
	internal static class Dialect
	{
		private const RegexOptions Options = RegexOptions.IgnoreCase;

		/// <summary>
		/// What VistaDB's SQL shares with T-SQL.
		/// </summary>
		public static string Common(string sql)
		{
			sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", Options);
			sql = Regex.Replace(sql, @"@@IDENTITY|\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Options);
			// an identity column becomes SQLite's INTEGER key, which numbers new rows itself
			sql = Regex.Replace(sql, @"\b\w+(\s+NOT\s+NULL)?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER$1", Options);
			sql = Regex.Replace(sql, @"\bdbo\.", "", Options);
			// an index name belongs to its table, in SQLite to the whole database
			return Regex.Replace(sql, @"\bINDEX\s+\[?(\w+)\]?\s+ON\s+\[?(\w+)\]?", "INDEX [$2_$1] ON [$2]", Options);
		}

		/// <summary>
		/// The batches of a script file, each ended by a line holding only "go".
		/// </summary>
		public static IEnumerable<string> Batches(string scriptFile)
		{
			foreach (string batch in Regex.Split(File.ReadAllText(scriptFile), @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
				if (batch.Trim() != "")
					yield return batch;
		}

		/// <summary>
		/// VistaDB's own column clauses are dropped: SQLite keeps text as Unicode and has no read-only columns.
		/// </summary>
		public static string VistaDB(string sql)
		{
			return Common(Regex.Replace(sql, @"\s+CODE\s+PAGE\s+\d+|\s+READ\s+ONLY\b", "", Options));
		}
	}
}
