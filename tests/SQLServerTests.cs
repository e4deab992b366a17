/*
 * Runs the main window's Add, Edit and Delete against the "sql2005" engine of a fresh stand, then
 * checks the results directly in the databases through SqlClient. Add must write the user row and
 * create a pcsecN database with empty tables, and it must refuse a duplicate e-mail. Edit must
 * keep the stored password unless a new one is typed. Delete must end the open sessions on the
 * user's database before dropping the database and the user.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using FenneTro;
using Xunit;

/// <summary>
/// Add, Edit and Delete of the main window on SQL Server, through SQLEngine and
/// FormMain.KillSessions, against the SQL Server stand-in.
/// </summary>
public class SQLServerTests : IDisposable
{
	private readonly Stand stand = new Stand();
	private readonly IDbEngine db;
	private readonly FormMain main;

	public SQLServerTests()
	{
		db = stand.Engine("sql2005");
		main = new FormMain();
	}

	public void Dispose()
	{
		main.Dispose();
		stand.Dispose();
	}

	/// <summary>
	/// The first row's columns, one space between them (a single column keeps its type), or null.
	/// </summary>
	private object Scalar(string database, string sql)
	{
		// Reaches another database by replacing every "ralvavan" in the stand's connection string
		// with that database's name.
		using (SqlConnection c = new SqlConnection(stand.SqlConnection.Replace("ralvavan", database)))
		{
			c.Open();
			using (SqlDataReader r = new SqlCommand(sql, c).ExecuteReader())
			{
				if (!r.Read())
					return null;
				object[] row = new object[r.FieldCount];
				r.GetValues(row);
				// A single column keeps its own type, so COUNT(*) comes back as an int and the
				// assertions compare against 0. Several columns are joined with spaces, for
				// example the e-mail, first name, last name and password of one row.
				return row.Length == 1 ? row[0] : string.Join(" ", row);
			}
		}
	}

	[Fact]
	public void AddCreatesTheUserAndItsDatabaseWithTheTables()
	{
		main.Show();
		new Driver().Step<FormAdd>(f => Driver.Fill(f, "textEmail", "ann@x.org", "textFirstName", "Ann", "textPassword", "pw", "textConfirm", "pw")).Run(main.browAddClick);

		Assert.Equal("1", VistaDBTests.List(main).SelectedItems[0].Text);
		// The stored password is Utils.HashPassword of the typed one, not the text itself.
		Assert.Equal(Utils.HashPassword("pw"), Scalar("ralvavan", "SELECT Password FROM UserTable WHERE UserID = 1"));
		Assert.Equal(0, Scalar("pcsec1", "SELECT COUNT(*) FROM Conference"));
		Assert.Equal(0, Scalar("pcsec1", "SELECT COUNT(*) FROM CollectionView"));
		// Creating a user with an e-mail that is already taken returns -2 instead of a new id.
		Assert.Equal(-2L, db.CreateUser("ann@x.org", "", "", ""));

		// a user database that exists already is kept as it is
		Scalar("master", "CREATE DATABASE [pcsec2]");
		Assert.Equal(2L, db.CreateUser("bob@x.org", "Bob", "", ""));
		Assert.Throws<SqlException>(() => Scalar("pcsec2", "SELECT COUNT(*) FROM Conference"));
	}

	[Fact]
	public void EditSavesTheUserAndKeepsThePasswordUnlessOneIsTyped()
	{
		db.CreateUser("ann@x.org", "Ann", "Lee", "old");
		db.CreateUser("bob@x.org", "Bob", "Ray", "h");
		main.Show();
		// The first row is selected so that Edit acts on user 1.
		VistaDBTests.List(main).Items[0].Selected = true;
		// In the first step the taken e-mail is refused with one message. The second step's change
		// is then saved.
		Driver d = new Driver()
			.Step<FormEdit>(f => Driver.Fill(f, "textEmail", "bob@x.org"))
			.Step<FormEdit>(f => Driver.Fill(f, "textEmail", "anna@x.org", "textLastName", "Lane"))
			.Run(main.browEditClick);

		Assert.Equal(new[] { "The e-mail bob@x.org is already in use" }, d.Messages);
		// No password was typed, so the column still holds "old" exactly as it was given to
		// CreateUser.
		Assert.Equal("anna@x.org Ann Lane old", Scalar("ralvavan", "SELECT Email, FirstName, LastName, Password FROM UserTable WHERE UserID = 1"));
		new Driver().Step<FormEdit>(f => Driver.Fill(f, "textPassword", "new")).Run(main.browEditClick);
		Assert.Equal(Utils.HashPassword("new"), Scalar("ralvavan", "SELECT Password FROM UserTable WHERE UserID = 1"));
	}

	[Fact]
	public void DeleteEndsTheSessionsOfTheUserDatabaseThenDropsItAndTheUser()
	{
		db.CreateUser("ann@x.org", "Ann", "Lee", "h");
		main.Show();
		// A separate, non-pooled session open on pcsec1. Delete has to end it, so the next command
		// on this connection throws.
		using (SqlConnection other = new SqlConnection(stand.SqlConnection.Replace("ralvavan", "pcsec1") + ";Pooling=false"))
		{
			other.Open();
			new Driver().Run(main.browDeleteClick);
			Assert.Throws<SqlException>(() => new SqlCommand("SELECT 1", other).ExecuteScalar());
		}
		Assert.Empty(VistaDBTests.Users(db));
		// The dropped database's file under the stand's sql folder must be gone too.
		Assert.False(File.Exists(Path.Combine(stand.Dir, "sql", "pcsec1.db")));
		// KillSessions on a connection to "gone", a database this test never creates, returns
		// RET_WRONG_SPID.
		Assert.Equal(RetCode.RET_WRONG_SPID, main.KillSessions(new SqlConnection(stand.SqlConnection.Replace("ralvavan", "gone")), "pcsec1"));
	}
}
