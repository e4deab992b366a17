/*
 * Starts the program's Main through reflection, with Driver answering each dialog, and checks the
 * messages, the window titles, the stored administrator password, the settings file and the log.
 * Settings and log sit in a folder under the user's Personal folder and are named after the
 * running executable, so the tests read and write those real files. Each test deletes the settings
 * file first. The log is shared by every start, so Start returns only the text appended during its
 * own run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FenneTro;
using Xunit;

/// <summary>
/// FormMain.Main as the program starts: the server list from the web service, the scan, the
/// server used last, the administrator password, and the errors that end the start.
/// </summary>
public class StartupTests : IDisposable
{
	private readonly Stand stand = new Stand();
	private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ralvavan Saved Files", "Personal Settings");
	/// <summary>
	/// The settings file is the lower-cased executable name with .config, and the log is the same
	/// name with .log; for example, x.exe gives x.config and x.log.
	/// </summary>
	private static readonly string SettingsFile = Path.Combine(Folder, Path.GetFileName(Path.ChangeExtension(Application.ExecutablePath.ToLower(), ".config")));
	private static readonly string LogFile = Path.ChangeExtension(SettingsFile, ".log");

	public StartupTests()
	{
		// The folder must exist first, because File.Delete throws when the directory is missing
		// but does nothing when only the file is.
		Directory.CreateDirectory(Folder);
		File.Delete(SettingsFile);
	}

	public void Dispose()
	{
		stand.Dispose();
	}

	/// <summary>
	/// Runs FormMain.Main with the driver; returns what it logged.
	/// </summary>
	private static string Start(Driver d)
	{
		// The log's length before the run is the offset where this run's text begins. ReadAllText
		// below throws if the run wrote no log at all.
		long logged = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
		d.Run(() => typeof(FormMain).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
		return File.ReadAllText(LogFile).Substring((int)logged);
	}

	/// <summary>
	/// Used as a Step&lt;FormMain&gt;: closing the main window is what ends the run.
	/// </summary>
	private static void Close(Form f)
	{
		f.Close();
	}

	[Fact]
	public void FirstStartOnVistaDBLogsInWithoutPasswordThenOneIsSetAndAsked()
	{
		// The service lists vistadb and sql2005. With no settings file, the run ends up on
		// vistadb, as the title assertion checks.
		stand.Serve("vistadb", "sql2005");
		// There is no password yet, so the empty login with checkChangePwd ticked leads to
		// FormSetPassword. That form refuses a mismatch, then an empty password, and accepts the
		// third entry along with its hint.
		Driver d = new Driver()
			.Step<FormLogin>(f => { ((CheckBox)Driver.Find(f, "checkChangePwd")).Checked = true; Driver.Fill(f); })
			.Step<FormSetPassword>(f => Driver.Fill(f, "textPassword", "s3cret", "textConfirm", "secret"))
			.Step<FormSetPassword>(f => Driver.Fill(f, "textPassword", "", "textConfirm", ""))
			.Step<FormSetPassword>(f => Driver.Fill(f, "textPassword", "s3cret", "textConfirm", "s3cret", "textHint", "the usual"))
			.Step<FormMain>(Close);
		string log = Start(d);
		Assert.Equal(new[] { "The password and its confirmation differ", "Please enter a password" }, d.Messages);
		// The last title belongs to the main window, which is the last form shown.
		Assert.Equal("Ralvavan user management 2.5 - vistadb", d.Titles.Last());
		Assert.Equal(Utils.HashPassword("s3cret"), FormMain.database.GetPassword());
		Assert.Contains("value=\"vistadb\"", File.ReadAllText(SettingsFile));
		// (.|\n)* lets the pattern span lines, because . alone doesn't match a newline.
		Assert.Matches("started(.|\n)*Edit SQL database: vistadb(.|\n)*Program stopped", log);

		string hint = null;
		// The second start reuses the saved settings. It shows the stored hint, refuses the wrong
		// password once, then accepts the right one.
		d = new Driver()
			.Step<FormLogin>(f => { hint = Driver.Find(f, "labelHint").Text; Driver.Fill(f, "textPassword", "wrong"); })
			.Step<FormLogin>(f => Driver.Fill(f, "textPassword", "s3cret"))
			.Step<FormMain>(Close);
		Start(d);
		Assert.Equal(new[] { "Wrong password" }, d.Messages);
		Assert.Equal("Hint: the usual", hint);
	}

	[Fact]
	public void SettingsKeyPicksSqlServerWhichAsksToSetThePasswordBeforeTheLogin()
	{
		stand.Serve("vistadb", "sql2005");
		// SQLPath picks sql2005 even though vistadb is listed first. The dummy key ahead of it
		// means the key has to be found among others.
		File.WriteAllText(SettingsFile, "<configuration><appSettings><add key=\"dummy\" value=\"\" /><add key=\"SQLPath\" value=\"sql2005\" /></appSettings></configuration>");
		// On this server the password is set before the login, which is the reverse of the vistadb
		// start.
		Driver d = new Driver()
			.Step<FormSetPassword>(f => Driver.Fill(f, "textPassword", "pw", "textConfirm", "pw", "textHint", "h"))
			.Step<FormLogin>(f => Driver.Fill(f, "textPassword", "pw"))
			.Step<FormMain>(Close);
		Start(d);
		Assert.Empty(d.Messages);
		Assert.Equal("Ralvavan user management 2.5 - sql2005", d.Titles.Last());
		Assert.True(FormMain.database.isAdminPasswordSet());
		Assert.Contains("value=\"sql2005\"", File.ReadAllText(SettingsFile));
	}

	[Theory]
	[InlineData("<configuration><appSettings><!-- the server used last --><clear /></appSettings></configuration>")]
	[InlineData("<configuration />")]
	public void SettingsFileWithoutTheKeyGetsItWithTheServerUsed(string settings)
	{
		stand.Serve("vistadb");
		File.WriteAllText(SettingsFile, settings);
		Start(new Driver().Step<FormMain>(Close));
		Assert.Contains("<add key=\"SQLPath\" value=\"vistadb\" />", File.ReadAllText(SettingsFile));
	}

	[Theory]
	[InlineData("stopped", "FormMain_Load: Couldn't connect to web service for a list of RALVAVAN Servers")]
	[InlineData("unreadable", "main: The list of Ralvavan servers can't be read")]
	[InlineData("down", "main: Ralvavan databases not found!")]
	public void StartEndsWithTheReasonWhenNoServerCanBeUsed(string what, string message)
	{
		// Without a Serve call no service answers. Serve(null) gives a list that can't be read,
		// and "down" names a server whose databases aren't found.
		if (what == "unreadable")
			stand.Serve(null);
		else if (what == "down")
			stand.Serve("down");
		Driver d = new Driver();
		// Driver has no steps here: Main must stop before it logs the edit line, and its last
		// message must start with the reason.
		Assert.DoesNotContain("Edit SQL database", Start(d));
		Assert.StartsWith(message, d.Messages.Last());
	}
}
