/*
 * Runs Add, Edit and Delete of the main window on the "vistadb" engine of a fresh stand. There the
 * main database is ralvavan.vdb, and each user gets a pcsecN.vdb file, both read here with
 * Mono.Data.Sqlite. The static helpers List, Users and Select are also used by the other test
 * classes to reach the window's list, read the engine's users and run a single query.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenneTro;
using Mono.Data.Sqlite;
using Xunit;

/// <summary>
/// Add, Edit and Delete of the main window on a VistaDB server, through VistaEngine and the dialogs.
/// </summary>
public class VistaDBTests : IDisposable
{
	private readonly Stand stand = new Stand();
	private readonly IDbEngine db;
	private readonly FormMain main;

	public VistaDBTests()
	{
		db = stand.Engine("vistadb");
		main = new FormMain();
	}

	public void Dispose()
	{
		main.Dispose();
		stand.Dispose();
	}

	/// <summary>
	/// Searches all nested controls. If listView1 is missing, Find returns an empty array and [0]
	/// throws.
	/// </summary>
	internal static ListView List(FormMain main)
	{
		return (ListView)main.Controls.Find("listView1", true)[0];
	}

	/// <summary>
	/// EnumUsers fills the list passed by ref. Cast throws if any element isn't a DBUser.
	/// </summary>
	internal static DBUser[] Users(IDbEngine db)
	{
		ArrayList users = new ArrayList();
		db.EnumUsers(ref users);
		return users.Cast<DBUser>().ToArray();
	}

	/// <summary>
	/// The scalar goes through Convert.ToString, so a missing row or a null value gives an empty
	/// string rather than null.
	/// </summary>
	internal static string Select(string connection, string sql)
	{
		using (SqliteConnection c = new SqliteConnection(connection))
		{
			c.Open();
			return Convert.ToString(new SqliteCommand(sql, c).ExecuteScalar());
		}
	}

	/// <summary>
	/// User files sit in the stand's directory, named pcsec plus the id; for example, id 2 gives
	/// pcsec2.vdb.
	/// </summary>
	private string UserFile(long uid)
	{
		return Path.Combine(stand.Dir, "pcsec" + uid + ".vdb");
	}

	[Fact]
	public void AddCreatesTheUserWithItsDatabaseAndRefusesWhatItCantSave()
	{
		db.CreateUser("bob@x.org", "Bob", "Ray", "h");
		main.Show();
		// Four steps on a single Add: a blank e-mail, a confirmation that differs, a taken e-mail,
		// then a free one. Fields filled earlier stay in the form, which is why the later steps
		// set only what changes.
		Driver d = new Driver()
			.Step<FormAdd>(f => Driver.Fill(f, "textEmail", " "))
			.Step<FormAdd>(f => Driver.Fill(f, "textEmail", "ann@x.org", "textFirstName", "Ann", "textLastName", "Lee", "textPassword", "pw", "textConfirm", "px"))
			.Step<FormAdd>(f => Driver.Fill(f, "textEmail", "bob@x.org", "textConfirm", "pw"))
			.Step<FormAdd>(f => Driver.Fill(f, "textEmail", "ann@x.org"))
			.Run(main.browAddClick);

		Assert.Equal(new[] { "Please enter the user's e-mail", "The password and its confirmation differ", "The e-mail bob@x.org is already in use" }, d.Messages);
		// Bob was created first, so the new user is second, with id 2.
		DBUser ann = Users(db)[1];
		Assert.Equal(new object[] { 2L, "ann@x.org", "Ann", "Lee" }, new object[] { ann.UserId, ann.Email, ann.FirstName, ann.LastName });
		Assert.Equal(Utils.HashPassword("pw"), Select("Data Source=" + stand.Dir + "/ralvavan.vdb", "SELECT Password FROM UserTable WHERE UserID = 2"));
		Assert.Equal("2", List(main).SelectedItems[0].Text);
		// sqlite_master lists the file's tables, so the name comes back only if Conference was
		// created.
		Assert.Equal("Conference", Select("Data Source=" + UserFile(2), "SELECT name FROM sqlite_master WHERE name = 'Conference'"));
	}

	[Fact]
	public void AddFindsTheMainDatabaseWhenItsPathHoldsAQuote()
	{
		// The folder name holds a quote. The connection value is wrapped in ' with inner quotes
		// doubled, and Add must still find the main database through it.
		string dir = Directory.CreateDirectory(Path.Combine(stand.Dir, "o'brien")).FullName;
		File.Copy(Path.Combine(stand.Dir, "ralvavan.vdb"), Path.Combine(dir, "ralvavan.vdb"));
		Assert.True(db.SetConnection("Data Source = '" + Path.Combine(dir, "ralvavan.vdb").Replace("'", "''") + "'"));
		main.Show();
		new Driver().Step<FormAdd>(f => Driver.Fill(f, "textEmail", "ann@x.org", "textFirstName", "Ann", "textLastName", "Lee", "textPassword", "pw", "textConfirm", "pw")).Run(main.browAddClick);
		// The user's file is created beside the main database the connection points at.
		Assert.True(File.Exists(Path.Combine(dir, "pcsec1.vdb")));
	}

	[Fact]
	public void EditSavesNamesAndEmailAndKeepsThePasswordUnlessOneIsTyped()
	{
		db.CreateUser("ann@x.org", "Ann", "Lee", "old");
		db.CreateUser("bob@x.org", "Bob", "Ray", "h");
		main.Show();
		List(main).Items[0].Selected = true;
		// A taken e-mail and then an empty one are refused, one message each, before the valid
		// change is saved.
		Driver d = new Driver()
			.Step<FormEdit>(f => Driver.Fill(f, "textEmail", "bob@x.org"))
			.Step<FormEdit>(f => Driver.Fill(f, "textEmail", ""))
			.Step<FormEdit>(f => Driver.Fill(f, "textEmail", "anna@x.org", "textFirstName", "Anna"))
			.Run(main.browEditClick);
		Assert.Equal(new[] { "The e-mail bob@x.org is already in use", "Please enter the user's e-mail" }, d.Messages);
		string main_db = "Data Source=" + stand.Dir + "/ralvavan.vdb";
		// || joins the columns in SQLite. The password is still the raw "old" from CreateUser,
		// because none was typed.
		Assert.Equal("anna@x.org Anna Lee old", Select(main_db, "SELECT Email || ' ' || FirstName || ' ' || LastName || ' ' || Password FROM UserTable WHERE UserID = 1"));
		// SubItems[1] of the selected row shows the e-mail, and it must already reflect the edit.
		Assert.Equal("anna@x.org", List(main).SelectedItems[0].SubItems[1].Text);

		new Driver().Step<FormEdit>(f => Driver.Fill(f, "textPassword", "new")).Run(main.browEditClick);
		Assert.Equal(Utils.HashPassword("new"), Select(main_db, "SELECT Password FROM UserTable WHERE UserID = 1"));
	}

	[Fact]
	public void DeleteRemovesTheUserAndItsFile()
	{
		db.CreateUser("ann@x.org", "Ann", "Lee", "h");
		main.Show();
		Assert.True(File.Exists(UserFile(1)));
		// The only message is the delete confirmation. The user, its file and its list row are all
		// gone afterwards, so the delete went ahead.
		Driver d = new Driver().Run(main.browDeleteClick);
		Assert.Equal(new[] { "Do you want to delete the selected Ralvavan user?" }, d.Messages);
		Assert.Empty(Users(db));
		Assert.False(File.Exists(UserFile(1)));
		Assert.Empty(List(main).Items);
	}
}
