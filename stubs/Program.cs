// Starts FenneTro's stand-ins for the Ralvavan web service and SQL Server, and creates the VistaDB stand-in's main database.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using VistaDB.Provider;

/// <summary>
/// Stubs.exe &lt;FenneTro.exe.config&gt; &lt;server list&gt; &lt;schema folder&gt; &lt;data folder&gt;
/// creates the list's VistaDB main database unless it exists, starts SQL Server on the port of the
/// list's SQL Server (its databases in the data folder, the main one created on first run) and the
/// web service at the address of the program's .config file, then writes the file "ready" into
/// the data folder and serves until it is stopped.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.Error.WriteLine("usage: Stubs.exe <FenneTro.exe.config> <server list> <schema folder> <data folder>");
			return 2;
		}
		CreateVistaDB(Connection(args[1], "vistadb").ConnectionString, Path.Combine(args[2], "VistaDB.sql"));

		DbConnectionStringBuilder sql = Connection(args[1], "sql2000", "sql2005");
		TdsServer server = new TdsServer(Path.Combine(args[3], "sql"), int.Parse(Regex.Match((string)sql["Data Source"], @",\s*(\d+)").Groups[1].Value));
		server.CreateDatabase((string)sql["Initial Catalog"], Path.Combine(args[2], "SQLServer.sql"));
		server.Start();

		ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = args[0] };
		Uri service = new Uri(ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings["FenneTro.enumDb.Service"].Value);
		WebService.Start(service.GetLeftPart(UriPartial.Authority) + "/", args[1]);

		File.WriteAllText(Path.Combine(args[3], "ready"), "");
		Thread.Sleep(Timeout.Infinite);
		return 0;
	}

	/// <summary>
	/// The connection string of the first server of one of these engines in the list.
	/// </summary>
	private static DbConnectionStringBuilder Connection(string listFile, params string[] engines)
	{
		foreach (DataRow row in WebService.Servers(listFile).Tables[0].Rows)
			if (Array.IndexOf(engines, row["Engine"].ToString().ToLower()) >= 0)
				return new DbConnectionStringBuilder { ConnectionString = row["Connection"].ToString() };
		throw new InvalidDataException("No " + string.Join(" or ", engines) + " server in " + listFile);
	}

	/// <summary>
	/// Creates the database file unless it exists and runs the script in it, batch by batch ("go" lines).
	/// </summary>
	public static void CreateVistaDB(string connection, string schemaFile)
	{
		string file = VistaDBConnection.DataSource(connection);
		if (File.Exists(file))
			return;
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
		new VistaDBCommand("CREATE DATABASE '" + file.Replace("'", "''") + "';", null).ExecuteNonQuery();
		using (VistaDBConnection conn = new VistaDBConnection { ConnectionString = connection })
		{
			conn.Open();
			foreach (string batch in Dialect.Batches(schemaFile))
				new VistaDBCommand(batch, conn).ExecuteNonQuery();
		}
	}
}
