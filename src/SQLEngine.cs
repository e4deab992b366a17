/*
 * Implements IDbEngine against SQL Server: each operation opens its own SqlConnection from the
 * string that SetConnection stored and closes it when its using block ends. Errors are caught per
 * method and shown through FormMain.ErrorMessage, then turned into -1, false or an empty string,
 * so callers test return values instead of catching. Creating a user inserts its UserTable row,
 * reads the new identity and builds a per-user database from the embedded script. Dropping a user
 * removes that database before the row. The prefix set by SetDbPicture decides the user database
 * names.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using FenneTro;

/// <summary>
/// A Ralvavan server on SQL Server 2000/2005: UserTable and Parameters in the main database named
/// by the connection, and one database per user, named prefix + UserID.
/// </summary>
internal class SQLEngine : IDbEngine
{
    public event EventHandler ScriptEvent;

    private string sDescription;
    private string sConnection;
    /// <summary>
    /// Prefix of every user database name: CreateUser and DropUser both build the name as this
    /// value followed by the UserID, so prefix "U" and UserID 42 give "U42". Changing it between
    /// the two calls points DropUser at a different database.
    /// </summary>
    private string sPicture;
    private string sSite;

    #region DATABASE CREATION SCRIPT
    /// <summary>
    /// VistaEngine's user database in T-SQL. Each batch ends with a line holding only "go".
    /// </summary>
    string[] sCreateDatabase = {
"CREATE TABLE [Conference]",
"(",
"[GlobalID] BIGINT,",
"[PresentationID] BIGINT IDENTITY (1, 1) NOT NULL,",
"[ConferenceTitle] NVARCHAR (255),",
"[SessionTitle] NVARCHAR (255),",
"[PresentationCode] NVARCHAR (20),",
"[PresentationTitle] NVARCHAR (1000),",
"[Abstract] NTEXT,",
"[Date_Time] DATETIME,",
"[Place] NVARCHAR (500),",
"[Authors] NVARCHAR (500),",
"[Presenters] NVARCHAR (500),",
"[InfoMato] BIT,",
"[Complete] BIT,",
"CONSTRAINT [PK__Conference__7E6CC920] PRIMARY KEY ([PresentationID])",
")",
"go",
"CREATE TABLE [EmailTable]",
"(",
"[LocalID] BIGINT IDENTITY (1, 1) NOT NULL,",
"[EntryID] NVARCHAR (50) NOT NULL,",
"[Subject] NVARCHAR (2000),",
"[Sender] NVARCHAR (500),",
"[LastAccess] DATETIME,",
"CONSTRAINT [PK__EmailTable__00551192] PRIMARY KEY ([LocalID])",
")",
"go",
"CREATE INDEX [EmailTable_Sender] ON [EmailTable] ([Sender])",
"go",
"CREATE TABLE [FileTable]",
"(",
"[LocalId] BIGINT IDENTITY (1, 1) NOT NULL,",
"[Description] NVARCHAR (1000) NOT NULL,",
"[Path] NVARCHAR (1000) NOT NULL,",
"[LastAccess] DATETIME,",
"CONSTRAINT [PK__FileTable__023D5A04] PRIMARY KEY ([LocalId])",
")",
"go",
"CREATE INDEX [NewIndex2] ON [FileTable] ([Path])",
"go",
"CREATE INDEX [NewIndex3] ON [FileTable] ([LastAccess])",
"go",
"CREATE TABLE [FolderTable]",
"(",
"[LocalId] BIGINT IDENTITY (1, 1) NOT NULL,",
"[Description] NVARCHAR (1000) NOT NULL,",
"[Path] NVARCHAR (1000) NOT NULL,",
"[LastAccess] DATETIME,",
"CONSTRAINT [PK__FolderTable__0425A276] PRIMARY KEY ([LocalId])",
")",
"go",
"CREATE INDEX [NewIndex2] ON [FolderTable] ([Path])",
"go",
"CREATE INDEX [NewIndex3] ON [FolderTable] ([LastAccess])",
"go",
"CREATE TABLE [GlobalID]",
"(",
"[GlobalID] BIGINT IDENTITY (38, 1) NOT NULL,",
"[TrackID] SMALLINT,",
"[Type] TINYINT,",
"[BaseScore] SMALLINT,",
"[AddOnScore] SMALLINT,",
"[LocalID] NVARCHAR (50),",
"[LastAccess] DATETIME,",
"CONSTRAINT [PK__GlobalID__060DEAE8] PRIMARY KEY ([GlobalID])",
")",
"go",
"CREATE INDEX [NewIndex2] ON [GlobalID] ([LastAccess])",
"go",
"CREATE TABLE [KeyString]",
"(",
"[GlobalID] BIGINT NOT NULL,",
"[KeywordID] INT NOT NULL,",
"[Seq] INT,",
"[LocalID] BIGINT NOT NULL",
")",
"go",
"CREATE INDEX [KeyString_GlobalID] ON [KeyString] ([KeywordID])",
"go",
"CREATE INDEX [KeyString_KeywordID] ON [KeyString] ([KeywordID])",
"go",
"CREATE TABLE [Keyword]",
"(",
"[Keyword] NVARCHAR (255) NOT NULL,",
"[KeywordID] INT IDENTITY (74, 1) NOT NULL,",
"[Score] INT,",
"[Letters] INT,",
"[SndEx] NVARCHAR (10),",
"CONSTRAINT [PK__Keyword__08EA5793] PRIMARY KEY ([KeywordID])",
")",
"go",
"CREATE UNIQUE INDEX [NewIndex2] ON [Keyword] ([Keyword])",
"go",
"CREATE INDEX [NewIndex3] ON [Keyword] ([SndEx])",
"go",
"CREATE TABLE [Network]",
"(",
"[NetworkID] INT IDENTITY (17, 1) NOT NULL,",
"[Type] TINYINT,",
"[BaseScore] SMALLINT,",
"[AddOnScore] NCHAR (10),",
"[FromGlobalID] BIGINT NOT NULL,",
"[ToGlobalID] BIGINT NOT NULL,",
"CONSTRAINT [PK__Network__0AD2A005] PRIMARY KEY ([ToGlobalID], [FromGlobalID])",
")",
"go",
"CREATE INDEX [Network_FromGlobalID] ON [Network] ([FromGlobalID])",
"go",
"CREATE TABLE [NetworkType]",
"(",
"[Type] TINYINT NOT NULL,",
"[Name] NVARCHAR (255),",
"CONSTRAINT [PK__NetworkType__0CBAE877] PRIMARY KEY ([Type])",
")",
"go",
"CREATE TABLE [NodeType]",
"(",
"[Type] SMALLINT NOT NULL,",
"[TypeName] NVARCHAR (255) NOT NULL,",
"[MemberShip] SMALLINT,",
"[cssClass] NVARCHAR (255),",
"CONSTRAINT [PK__NodeType__0EA330E9] PRIMARY KEY ([Type])",
")",
"go",
"CREATE TABLE [Note]",
"(",
"[NoteId] BIGINT IDENTITY (1, 1) NOT NULL,",
"[EntryID] BIGINT NOT NULL,",
"[Description] NVARCHAR (1000),",
"[Who] NVARCHAR (500),",
"[NoteDate] DATETIME,",
"[NotePath] NVARCHAR (1000),",
"[FollowUpOf] BIGINT,",
"[ToDo] BIT NOT NULL DEFAULT (0),",
"[LastAccess] DATETIME,",
"CONSTRAINT [PK__Note__108B795B] PRIMARY KEY ([NoteId])",
")",
"go",
"CREATE TABLE [PasteBuffer]",
"(",
"[GlobalID] BIGINT NOT NULL,",
"[LocalID] NVARCHAR (50) NOT NULL,",
"[ObjectType] INT NOT NULL,",
"[Value] NVARCHAR (3400) NOT NULL,",
"[InfoMatoInstance] BIGINT,",
"[UserName] NVARCHAR (255) NOT NULL,",
"[Selected] BIT NOT NULL DEFAULT (1),",
"CONSTRAINT [PK__PasteBuffer__1367E606] PRIMARY KEY ([LocalID], [ObjectType], [UserName])",
")",
"go",
"CREATE TABLE [WebPage]",
"(",
"[LocalID] BIGINT IDENTITY (1, 1) NOT NULL,",
"[URL] NVARCHAR (2000) NOT NULL,",
"[Title] NVARCHAR (500) NOT NULL,",
"[LastAccess] DATETIME,",
"[Thumbnail] NVARCHAR (2000),",
"CONSTRAINT [PK__WebPage__7C8480AE] PRIMARY KEY ([LocalID])",
")",
"go",
"CREATE VIEW dbo.CollectionView",
"AS",
"   SELECT     N1.FromGlobalID, N1.ToGlobalID, dbo.GlobalID.LocalID, dbo.GlobalID.Type, GlobalID_1.LastAccess",
"   FROM         dbo.Network N1 INNER JOIN",
"                      dbo.GlobalID ON N1.ToGlobalID = dbo.GlobalID.GlobalID INNER JOIN",
"                      dbo.GlobalID GlobalID_1 ON N1.FromGlobalID = GlobalID_1.GlobalID",
"go"};
    #endregion

    /// <summary>
    /// Starts the text fields empty; sSite is not set here and stays null until SetSite is called.
    /// </summary>
    public SQLEngine()
    {
        sDescription = string.Empty;
        sConnection  = string.Empty;
        sPicture     = string.Empty;
    }

    public void SetDescription(string description)
    {
        sDescription = description;
    }

    public string GetDescription()
    {
        return sDescription;
    }

    public void SetDbPicture(string picture)
    {
        sPicture = picture;
    }

    public string GetDbPicture()
    {
        return sPicture;
    }

    public void SetSite(string site)
    {
        sSite = site;
    }

    public string GetSite()
    {
        return sSite;
    }

    /// <summary>
    /// Returns true only when the connection opens and "SELECT GETDATE()" yields at least one row.
    /// </summary>
    public bool SetConnection(string connection)
    {
        // Stored before the test, so a failing connection string is still kept and later calls use
        // it.
        sConnection = connection;

        int nCount = 0;

        using (SqlConnection Conn = new SqlConnection())
        {
            try
            {
                Conn.ConnectionString = sConnection;
                Conn.Open();

                using (SqlCommand Cmd = new SqlCommand("SELECT GETDATE()", Conn))
                {
                    // Each row read counts once; GETDATE returns one row, so a working connection
                    // gives 1 and the method returns true.
                    SqlDataReader DBReader = Cmd.ExecuteReader();

                    while (DBReader.Read())
                    {
                        nCount++;
                    }

                    DBReader.Close();
                }
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("SQLEngine.SetConnection", e.Message);
                // Using -1 keeps the count non-positive, so the method returns false after the
                // error has been shown.
                nCount = -1;
            }
        }

        return nCount > 0;
    }

    public string GetConnection()
    {
        return sConnection;
    }

    /// <summary>
    /// Returns the new UserID on success, -2 when the email is already in UserTable, and -1 on any
    /// exception. An existing user database is kept as it is.
    /// </summary>
    public long CreateUser(string email, string firstname, string lastname, string hashedpwd)
    {
        // Holds the count of matching e-mails first and then the result code; -1 is what an
        // exception leaves.
        long lReturn = -1;
        long nUserID = -1;

        // The constant Status value and two tokens from Utils.GenerateToken(20) are written with
        // every new row; only the names, the e-mail and the hash come from the caller.
        string _sql = "\tINSERT INTO UserTable(FirstName, LastName, Email, Password, Status, TOKEN, SecretToken) " +
                    "\tVALUES(@pFirstName, @pLastName, @pEmail, @pPassword, 2147483647, @pToken, @pSecretToken)";

        using (SqlConnection Conn = new SqlConnection())
        {
            try
            {
                Conn.ConnectionString = sConnection;
                Conn.Open();

                // CHECK IF THE EMAIL ALREADY EXISTS
                using (SqlCommand cmdCheck = new SqlCommand("SELECT COUNT(*) FROM UserTable WHERE Email = @pEmail", Conn))
                {
                    cmdCheck.Parameters.AddWithValue("@pEmail", email);
                    lReturn = Convert.ToInt64(cmdCheck.ExecuteScalar());
                }

                // Any existing row with this e-mail stops the create before anything is written,
                // and FormAdd shows its own message for -2.
                if (lReturn > 0)
                {
                    lReturn = -2; // SET USER EMAIL ALREADY IN USE
                    // Returning here still disposes Conn through the using block, and no error is
                    // shown because no exception was raised.
                    return lReturn;
                }

                // ADD NEW USER TO MAIN DATABASE
                using (SqlCommand Cmd = new SqlCommand(_sql, Conn))
                {
                    Cmd.Parameters.AddWithValue("@pFirstName", firstname);
                    Cmd.Parameters.AddWithValue("@pLastName", lastname);
                    Cmd.Parameters.AddWithValue("@pEmail", email);
                    Cmd.Parameters.AddWithValue("@pPassword", hashedpwd);
                    Cmd.Parameters.AddWithValue("@pToken", Utils.GenerateToken(20));
                    Cmd.Parameters.AddWithValue("@pSecretToken", Utils.GenerateToken(20));

                    Cmd.ExecuteNonQuery();
                }

                // GET USER ID
                using (SqlCommand cmdId = new SqlCommand("SELECT @@IDENTITY", Conn))
                {
                    // @@IDENTITY gives the last identity value made in this session, so it has to
                    // run on the same open Conn as the insert; its value is taken as the new
                    // UserID.
                    nUserID = Convert.ToInt64(cmdId.ExecuteScalar());
                }

                // THEN ADD USER DATABASE
                string sDatabase = sPicture + nUserID.ToString();
                // Only the CREATE is wrapped, so an already existing database can be told apart
                // from other failures by its error number.
                try
                {
                    using (SqlCommand xCmd = new SqlCommand("CREATE DATABASE [" + sDatabase + "]", Conn))
                    {
                        xCmd.ExecuteNonQuery();
                    }
                }
                catch (SqlException e)
                {
                    // 1801: the database exists and is reused as is, without the table script.
                    if (e.Number == 1801)
                    {
                        return nUserID;
                    }
                    // Any other SQL error goes to the outer catch, which shows it and returns -1,
                    // even though the UserTable row has already been inserted.
                    throw;
                }

                // The script runs batch by batch in the new database; a failing batch is logged as
                // a warning and the others still run. The connection then goes back to the main
                // database, so that the pool keeps no session in the user's.
                string sMainDatabase = Conn.Database;
                // Switches this open connection, so the script's unqualified table names are
                // created in the user database.
                Conn.ChangeDatabase(sDatabase);

                // Lines build up here, each ending in a newline, until a go line sends them as one
                // batch.
                string sStatement = "";
                foreach (string val in sCreateDatabase)
                {
                    // The test ignores case and surrounding spaces, so "GO" or " go " also ends a
                    // batch. A go line itself is never sent, since it is a batch separator and not
                    // a T-SQL statement. The script ends with go, so no lines are left unsent.
                    if (val.ToLower().Trim() != "go")
                    {
                        sStatement += val + "\n";
                    }
                    else
                    {
                        try
                        {
                            using (SqlCommand Cmd = new SqlCommand(sStatement, Conn))
                            {
                                Cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed batch is only logged, so the user can end up with a partly
                            // built database while CreateUser still returns the id.
                            Logger.Instance.Write(LogEventType.Warning, "SQLEngine.CreateUser: " + e.Message);
                        }
                        // Reset after success or failure alike, so the text of a failed batch
                        // never prefixes the next one.
                        sStatement = "";
                    }
                }

                Conn.ChangeDatabase(sMainDatabase);
                lReturn = nUserID;
            }
            catch (Exception e)
            {
                // Reached by any failure before or after the insert, including ChangeDatabase; the
                // error is shown here, and the caller sees only -1.
                FormMain.ErrorMessage("SQLEngine.CreateUser", e.Message);
                lReturn = -1;
            }
        }

        return lReturn;
    }

    /// <summary>
    /// True only when a non-empty Hash is stored in Parameters.
    /// </summary>
    public bool isAdminPasswordSet()
    {
        // Goes through GetPasswordPhrase, so a read error also gives false, after the error has
        // been shown.
        return GetPasswordPhrase("Hash") != "";
    }

    /// <summary>
    /// Stores the rows 'Hash' and 'Hint' of Parameters. Returns false on any exception.
    /// </summary>
    bool IDbEngine.SetPassword(string hash, string hint)
    {
        using (SqlConnection Conn = new SqlConnection())
        {
            try
            {
                Conn.ConnectionString = sConnection;
                Conn.Open();
                // Both rows share one open connection; if the Hint write fails after the Hash
                // write succeeded, the new hash stays stored and false is returned.
                SetParameter(Conn, "Hash", hash);
                SetParameter(Conn, "Hint", hint);
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("SQLEngine.SetPassword", e.Message);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Inserts the row sName of Parameters when absent and updates it otherwise.
    /// </summary>
    private void SetParameter(SqlConnection Conn, string sName, string sValue)
    {
        // Starts as the update and becomes an insert only when no row has this name, so a name
        // that already has a row is updated rather than given a second row.
        string sSql = "UPDATE Parameters SET [Value] = @pValue WHERE [Name] = @pName";

        using (SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM Parameters WHERE [Name] = @pName", Conn))
        {
            cmd.Parameters.AddWithValue("@pName", sName);
            // COUNT(*) comes back as an int, so the cast matches the scalar's type.
            if ((int)cmd.ExecuteScalar() == 0)
            {
                sSql = "INSERT INTO Parameters ([Name], [Value]) VALUES(@pName, @pValue)";
            }
        }

        // Nothing is caught in this method, so a failure reaches the catch in SetPassword.
        using (SqlCommand cmd = new SqlCommand(sSql, Conn))
        {
            cmd.Parameters.AddWithValue("@pName", sName);
            cmd.Parameters.AddWithValue("@pValue", sValue);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the Value stored under the given Name, or "" when there is none, or on error.
    /// </summary>
    private string GetPasswordPhrase(string what)
    {
        string sValue = "";
        using (SqlConnection Conn = new SqlConnection())
        {
            try
            {
                Conn.ConnectionString = sConnection;
                Conn.Open();

                using (SqlCommand cmd = new SqlCommand("SELECT [Value] FROM Parameters WHERE [Name] = @pName", Conn))
                {
                    cmd.Parameters.AddWithValue("@pName", what);
                    SqlDataReader DbReader = cmd.ExecuteReader();

                    // If several rows share the name, the last non-null value read wins, and a
                    // null Value leaves "".
                    while (DbReader.Read())
                    {
                        if (!DbReader.IsDBNull(0))
                            sValue = DbReader.GetString(0);
                    }
                    DbReader.Close();
                }
            }
            catch (Exception e)
            {
                // "" is also the error result, so callers cannot tell a missing row from a failed
                // read.
                FormMain.ErrorMessage("SQLEngine.GetPasswordPhrase", e.Message);
                sValue = "";
            }
        }

        return sValue;
    }

    string IDbEngine.GetPasswordHint()
    {
        return GetPasswordPhrase("Hint");
    }

    /// <summary>
    /// Returns the stored hash, not a password, and "" when none is set.
    /// </summary>
    string IDbEngine.GetPassword()
    {
        return GetPasswordPhrase("Hash");
    }

    /// <summary>
    /// Counts other users holding this email, excluding the given UserID. Returns -1 on error.
    /// </summary>
    private long CheckUser(string email, long uid)
    {
        int nResult = 0;

        using (SqlConnection cn = new SqlConnection())
        {
            try
            {
                cn.ConnectionString = sConnection;
                cn.Open();

                // Leaving out @pUID lets an edit keep the user's own e-mail: that row is not
                // counted, so FormEdit sees 0.
                using (SqlCommand cm = new SqlCommand("SELECT COUNT(*) FROM UserTable WHERE Email = @pEmail AND UserID != @pUID", cn))
                {
                    cm.Parameters.AddWithValue("@pEmail", email);
                    cm.Parameters.AddWithValue("@pUID", uid);
                    // COUNT(*) is an int; a result of 2 or more is returned as it is, and FormEdit
                    // treats any positive count as in use.
                    nResult = (int) cm.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                // -1 separates failure from a count, which is never negative.
                FormMain.ErrorMessage("SQLEngine.CheckUser", e.Message);
                return -1;
            }
        }

        return nResult;
    }

    long IDbEngine.CheckUser(string email, long uid)
    {
        return CheckUser(email, uid);
    }

    long IDbEngine.CheckUser(string email)
    {
        // Passes -1 as the excluded UserID, so the count covers the rows whose UserID differs from
        // -1.
        return CheckUser(email, -1);
    }

    /// <summary>
    /// Returns uid after the update and -1 on error. An empty hashedpwd keeps the stored password.
    /// </summary>
    long IDbEngine.UpdateUser(long uid, string email, string firstname, string lastname, string hashedpwd)
    {
        // The Password assignment is added only for a non-empty hash: with "" the SET list is
        // FirstName, LastName and Email, and with a hash it also has Password.
        string vSqlScript = "UPDATE UserTable SET FirstName = @pFirstName, LastName = @pLastName, Email = @pEmail" +
            ((hashedpwd != string.Empty) ? ", Password = @pPassword" : "") +
            " WHERE UserID = @pUID";

        using (SqlConnection cn = new SqlConnection())
        {
            try
            {
                cn.ConnectionString = sConnection;
                cn.Open();

                using (SqlCommand cm = new SqlCommand(vSqlScript, cn))
                {
                    cm.Parameters.AddWithValue("@pFirstName", firstname);
                    cm.Parameters.AddWithValue("@pLastName", lastname);
                    cm.Parameters.AddWithValue("@pEmail", email);
                    cm.Parameters.AddWithValue("@pUID", uid);
                    // Added under the same test as the SET clause, so the statement never names
                    // @pPassword without the parameter being supplied.
                    if (hashedpwd != string.Empty)
                    {
                        cm.Parameters.AddWithValue("@pPassword", hashedpwd);
                    }
                    cm.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("SQLEngine.UpdateUser", e.Message);
                return -1;
            }
        }

        // Returns uid whatever number of rows the update touched; only an exception gives -1.
        return uid;
    }

    /// <summary>
    /// Drops the user database first and then deletes the UserTable row. A database that cannot be
    /// dropped is only logged, and the row is still removed. FormMain ends the database's sessions
    /// before it calls this.
    /// </summary>
    long IDbEngine.DropUser(long uid)
    {
        using (SqlConnection cn = new SqlConnection())
        {
            try
            {
                cn.ConnectionString = sConnection;
                cn.Open();

                try
                {
                    // The name is built the same way as in CreateUser, prefix plus UserID, so the
                    // current prefix must match the one used when the user was created.
                    using (SqlCommand cm = new SqlCommand("DROP DATABASE [" + sPicture + uid.ToString() + "]", cn))
                    {
                        cm.ExecuteNonQuery();
                    }
                }
                catch (SqlException e)
                {
                    // Only SqlException is caught here, so the DELETE below still runs when the
                    // database is missing or in use; other exceptions go to the outer catch.
                    Logger.Instance.Write(LogEventType.Warning, "SQLEngine.DropUser: " + e.Message);
                }

                // Uses a parameter, unlike the DROP, because T-SQL accepts a value as a parameter
                // but not a database name.
                using (SqlCommand cm = new SqlCommand("DELETE FROM UserTable WHERE UserID = @pUID", cn))
                {
                    cm.Parameters.AddWithValue("@pUID", uid);
                    cm.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // -1 here means the connection or the DELETE failed; a failed drop on its own
                // never reaches this point.
                FormMain.ErrorMessage("SQLEngine.DropUser", e.Message);
                return -1;
            }
        }

        return uid;
    }

    /// <summary>
    /// Clears the given list and fills it with one DBUser per row, ordered by UserID.
    /// </summary>
    int IDbEngine.EnumUsers(ref ArrayList Users)
    {
        // Cleared first, so after an error the list holds only the rows read before it, and the
        // returned count matches the list.
        Users.Clear();

        using (SqlConnection cn = new SqlConnection())
        {
            try
            {
                cn.ConnectionString = sConnection;
                cn.Open();

                using (SqlCommand cm = new SqlCommand("SELECT UserID, Email, FirstName, LastName FROM UserTable ORDER BY UserID", cn))
                {
                    SqlDataReader DbReader = cm.ExecuteReader();

                    while (DbReader.Read())
                    {
                        DBUser nUser = new DBUser();
                        // UserID is read without a null check, and GetInt64 does no conversion, so
                        // the column must be a bigint.
                        nUser.UserId = DbReader.GetInt64(0);

                        if (!DbReader.IsDBNull(1))
                            nUser.Email = DbReader.GetString(1);

                        if (!DbReader.IsDBNull(2))
                            nUser.FirstName = DbReader.GetString(2);

                        if (!DbReader.IsDBNull(3))
                            nUser.LastName = DbReader.GetString(3);

                        Users.Add(nUser);
                    }

                    DbReader.Close();
                }
            }
            catch (Exception e)
            {
                // No error code is returned: the caller gets Users.Count, which may be 0 or a
                // partial count.
                FormMain.ErrorMessage("SQLEngine.EnumUsers", e.Message);
            }
        }

        return Users.Count;
    }
}
