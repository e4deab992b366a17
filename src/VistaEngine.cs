/*
 * Implements IDbEngine over a VistaDB file database. It holds a connection string and the path of
 * the main database file, and each operation opens its own connection from that string.
 * SetConnection has to run first, because it records the string and pulls out the main file path
 * that CreateUser and DropUser use to place per-user database files beside it. A per-user file is
 * named from the picture prefix plus the user ID plus the main file's extension. CreateUser
 * inserts a UserTable row, creates that file and runs the embedded script batch by batch; the
 * other methods keep Hash and Hint rows in a Parameters table and update, list or delete UserTable
 * rows.
 */
using System;
using System.IO;
using System.Windows.Forms;
using VistaDB.Provider;
using System.Text;
using System.Collections;
using FenneTro;

internal class VistaEngine : IDbEngine
{
    public event EventHandler ScriptEvent;
    private static bool bCancel;

    private string sDescription;
    private string sConnection;
    /// <summary>
    /// Full path of the main database file, taken from the Data Source part of the connection
    /// string. It stays empty until SetConnection finds an existing file, and CreateUser and
    /// DropUser build per-user paths in its directory.
    /// </summary>
    private string sFile;
    private string sPicture;
    private string sPwdHash;
    /// <summary>
    /// Unlike the other strings this one is not set in the constructor, so GetSite returns null
    /// until SetSite has been called.
    /// </summary>
    private string sSite;

    #region DATABASE CREATION SCRIPT
    /// <summary>
    /// Statements run against each new per-user database. A line reading "go" ends a batch:
    /// CreateUser joins the lines before it with newlines and runs them as one command, so the
    /// array must end with "go" or its last batch is never run. Each table is created, then given
    /// its primary key, then its key column is altered to IDENTITY with the seed written there; the
    /// view comes last, after the tables it selects from.
    /// </summary>
    string[] sCreateDatabase = {
"CREATE TABLE [Conference]",
"(",
"[GlobalID] BIGINT,",
"[PresentationID] BIGINT NOT NULL,",
"[ConferenceTitle] VARCHAR (255) CODE PAGE 1200,",
"[SessionTitle] VARCHAR (255) CODE PAGE 1200,",
"[PresentationCode] VARCHAR (20) CODE PAGE 1200,",
"[PresentationTitle] VARCHAR (1000) CODE PAGE 1200,",
"[Abstract] TEXT CODE PAGE 1200,",
"[Date_Time] DATETIME,",
"[Place] VARCHAR (500) CODE PAGE 1200,",
"[Authors] VARCHAR (500) CODE PAGE 1200,",
"[Presenters] VARCHAR (500) CODE PAGE 1200,",
"[InfoMato] BIT,",
"[Complete] BIT",
");",
"go",
"ALTER TABLE [Conference]",
"ADD",
"CONSTRAINT [PK__Conference__7E6CC920] PRIMARY KEY ([PresentationID]);",
"go",
"ALTER TABLE [Conference]",
"ALTER COLUMN [PresentationID] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"CREATE TABLE [EmailTable]",
"(",
"[LocalID] BIGINT NOT NULL,",
"[EntryID] VARCHAR (50) CODE PAGE 1200 NOT NULL,",
"[Subject] NVARCHAR (2000),",
"[Sender] NVARCHAR (500),",
"[LastAccess] DATETIME",
");",
"go",
"CREATE INDEX [EmailTable_Sender] ON [EmailTable] ([Sender]);",
"go",
"ALTER TABLE [EmailTable]",
"ADD",
"CONSTRAINT [PK__EmailTable__00551192] PRIMARY KEY ([LocalID]);",
"go",
"ALTER TABLE [EmailTable]",
"ALTER COLUMN [LocalID] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"CREATE TABLE [FileTable]",
"(",
"[LocalId] BIGINT NOT NULL,",
"[Description] NVARCHAR (1000) NOT NULL,",
"[Path] NVARCHAR (1000) NOT NULL,",
"[LastAccess] DATETIME",
");",
"go",
"CREATE INDEX [NewIndex2] ON [FileTable] ([Path]);",
"go",
"CREATE INDEX [NewIndex3] ON [FileTable] ([LastAccess]);",
"go",
"ALTER TABLE [FileTable]",
"ADD",
"CONSTRAINT [PK__FileTable__023D5A04] PRIMARY KEY ([LocalId]);",
"go",
"ALTER TABLE [FileTable]",
"ALTER COLUMN [LocalId] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"CREATE TABLE [FolderTable]",
"(",
"[LocalId] BIGINT NOT NULL,",
"[Description] NVARCHAR (1000) NOT NULL,",
"[Path] NVARCHAR (1000) NOT NULL,",
"[LastAccess] DATETIME",
");",
"go",
"CREATE INDEX [NewIndex2] ON [FolderTable] ([Path]);",
"go",
"CREATE INDEX [NewIndex3] ON [FolderTable] ([LastAccess]);",
"go",
"ALTER TABLE [FolderTable]",
"ADD",
"CONSTRAINT [PK__FolderTable__0425A276] PRIMARY KEY ([LocalId]);",
"go",
"ALTER TABLE [FolderTable]",
"ALTER COLUMN [LocalId] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"CREATE TABLE [GlobalID]",
"(",
"[GlobalID] BIGINT NOT NULL,",
"[TrackID] SMALLINT,",
"[Type] TINYINT,",
"[BaseScore] SMALLINT,",
"[AddOnScore] SMALLINT,",
"[LocalID] VARCHAR (50) CODE PAGE 1200,",
"[LastAccess] DATETIME",
");",
"go",
"CREATE INDEX [NewIndex2] ON [GlobalID] ([LastAccess]);",
"go",
"ALTER TABLE [GlobalID]",
"ADD",
"CONSTRAINT [PK__GlobalID__060DEAE8] PRIMARY KEY ([GlobalID]);",
"go",
"ALTER TABLE [GlobalID]",
"ALTER COLUMN [GlobalID] BIGINT NOT NULL IDENTITY (38, 1);",
"go",
"CREATE TABLE [KeyString]",
"(",
"[GlobalID] BIGINT NOT NULL READ ONLY,",
"[KeywordID] INT NOT NULL,",
"[Seq] INT,",
"[LocalID] BIGINT NOT NULL READ ONLY DEFAULT 'GlobalID'",
");",
"go",
"CREATE INDEX [KeyString_GlobalID] ON [KeyString] ([KeywordID]);",
"go",
"CREATE INDEX [KeyString_KeywordID] ON [KeyString] ([KeywordID]);",
"go",
"CREATE TABLE [Keyword]",
"(",
"[Keyword] NVARCHAR (255) NOT NULL,",
"[KeywordID] INT NOT NULL,",
"[Score] INT,",
"[Letters] INT,",
"[SndEx] NVARCHAR (10)",
");",
"go",
"CREATE UNIQUE INDEX [NewIndex2] ON [Keyword] ([Keyword]);",
"go",
"CREATE INDEX [NewIndex3] ON [Keyword] ([SndEx]);",
"go",
"ALTER TABLE [Keyword]",
"ADD",
"CONSTRAINT [PK__Keyword__08EA5793] PRIMARY KEY ([KeywordID]);",
"go",
"ALTER TABLE [Keyword]",
"ALTER COLUMN [KeywordID] INT NOT NULL IDENTITY (74, 1);",
"go",
"CREATE TABLE [Network]",
"(",
"[NetworkID] INT NOT NULL,",
"[Type] TINYINT,",
"[BaseScore] SMALLINT,",
"[AddOnScore] CHAR (10) CODE PAGE 1200,",
"[FromGlobalID] BIGINT NOT NULL,",
"[ToGlobalID] BIGINT NOT NULL",
");",
"go",
"CREATE INDEX [Network_FromGlobalID] ON [Network] ([FromGlobalID]);",
"go",
"ALTER TABLE [Network]",
"ADD",
"CONSTRAINT [PK__Network__0AD2A005] PRIMARY KEY ([ToGlobalID] ,[FromGlobalID]);",
"go",
"ALTER TABLE [Network]",
"ALTER COLUMN [NetworkID] INT NOT NULL IDENTITY (17, 1);",
"go",
"CREATE TABLE [NetworkType]",
"(",
"[Type] TINYINT NOT NULL,",
"[Name] VARCHAR (255) CODE PAGE 1200",
");",
"go",
"ALTER TABLE [NetworkType]",
"ADD",
"CONSTRAINT [PK__NetworkType__0CBAE877] PRIMARY KEY ([Type]);",
"go",
"CREATE TABLE [NodeType]",
"(",
"[Type] SMALLINT NOT NULL,",
"[TypeName] VARCHAR (255) CODE PAGE 1200 NOT NULL,",
"[MemberShip] SMALLINT,",
"[cssClass] VARCHAR (255) CODE PAGE 1200",
");",
"go",
"ALTER TABLE [NodeType]",
"ADD",
"CONSTRAINT [PK__NodeType__0EA330E9] PRIMARY KEY ([Type]);",
"go",
"CREATE TABLE [Note]",
"(",
"[NoteId] BIGINT NOT NULL,",
"[EntryID] BIGINT NOT NULL,",
"[Description] NVARCHAR (1000),",
"[Who] NVARCHAR (500),",
"[NoteDate] DATETIME,",
"[NotePath] NVARCHAR (1000),",
"[FollowUpOf] BIGINT,",
"[ToDo] BIT NOT NULL DEFAULT '((0))',",
"[LastAccess] DATETIME",
");",
"go",
"ALTER TABLE [Note]",
"ADD",
"CONSTRAINT [PK__Note__108B795B] PRIMARY KEY ([NoteId]);",
"go",
"ALTER TABLE [Note]",
"ALTER COLUMN [NoteId] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"CREATE TABLE [PasteBuffer]",
"(",
"[GlobalID] BIGINT NOT NULL,",
"[LocalID] VARCHAR (50) CODE PAGE 1200 NOT NULL,",
"[ObjectType] INT NOT NULL,",
"[Value] NVARCHAR (3400) NOT NULL,",
"[InfoMatoInstance] BIGINT,",
"[UserName] NVARCHAR (255) NOT NULL,",
"[Selected] BIT NOT NULL DEFAULT '((1))'",
");",
"go",
"ALTER TABLE [PasteBuffer]",
"ADD",
"CONSTRAINT [PK__PasteBuffer__1367E606] PRIMARY KEY ([LocalID] ,[ObjectType] ,[UserName]);",
"go",
"CREATE TABLE [WebPage]",
"(",
"[LocalID] BIGINT NOT NULL,",
"[URL] NVARCHAR (2000) NOT NULL,",
"[Title] NVARCHAR (500) NOT NULL,",
"[LastAccess] DATETIME,",
"[Thumbnail] VARCHAR (2000) CODE PAGE 1200",
");",
"go",
"ALTER TABLE [WebPage]",
"ADD",
"CONSTRAINT [PK__WebPage__7C8480AE] PRIMARY KEY ([LocalID]);",
"go",
"ALTER TABLE [WebPage]",
"ALTER COLUMN [LocalID] BIGINT NOT NULL IDENTITY (1, 1);",
"go",
"SET CHECK VIEW OFF;",
"go",
"CREATE VIEW dbo.CollectionView",
"AS",
"   SELECT     N1.FromGlobalID, N1.ToGlobalID, dbo.GlobalID.LocalID, dbo.GlobalID.Type, GlobalID_1.LastAccess",
"   FROM         dbo.Network N1 INNER JOIN",
"                      dbo.GlobalID ON N1.ToGlobalID = dbo.GlobalID.GlobalID INNER JOIN",
"                      dbo.GlobalID GlobalID_1 ON N1.FromGlobalID = GlobalID_1.GlobalID",
";",
"go"};
    #endregion

    public VistaEngine()
	{
        sDescription = string.Empty;
        sConnection  = string.Empty;
        sPicture     = string.Empty;
        sPwdHash     = string.Empty;
        sFile        = string.Empty;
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
    /// Stores the connection string, extracts the database file path from it, and reports whether
    /// the database answers a test query. The string is kept even when the test fails. The result
    /// is true only when the connection opens and SELECT GETDATE() returns at least one row; any
    /// exception goes to FormMain.ErrorMessage and gives false.
    /// </summary>
    public bool SetConnection(string connection)
    {
        // Cleared first so that a string without an existing data source file leaves no path from
        // an earlier call.
        sFile = "";

        sConnection = connection;

        string[] sParts = connection.Split(new char[] { ';' });
        foreach (string sPart in sParts)
        {
            string sLowerPart = sPart.Trim().ToLower();
            // Collapses double spaces so that "Data  Source" still matches; one pass is made, so
            // three spaces become two.
            sLowerPart = sLowerPart.Replace("  ", " ");

            // The test runs on the lowered text, so any casing of the key matches, but the value
            // is cut from the original sPart and keeps its case.
            if (sLowerPart.StartsWith("data source"))
            {
                string[] sFileStr = sPart.Split(new char[] { '=' });
                string sFileName = "";

                if (sFileStr.Length >= 2)
                {
                    // Rejoins every piece after the first '=' so that a file name containing '='
                    // survives. For "Data Source = C:\a=b.vdb" the pieces " C:\a" and "b.vdb" give
                    // "C:\a" and then "=b.vdb". Each piece is trimmed, so spaces around an inner
                    // '=' are lost.
                    for (int i = 1; i < sFileStr.Length; i++)
                    {
                        sFileName += (i == 1) ? sFileStr[i].Trim() : "=" + sFileStr[i].Trim();
                    }

                    // Drops a single quote found at the first or the last position and keeps every
                    // other character, so 'C:\x.vdb' becomes C:\x.vdb. Each end is checked on its
                    // own, so a name quoted at one end loses only that quote.
                    StringBuilder sbClean = new StringBuilder();
                    for (int i = 0; i < sFileName.Length; i++)
                    {
                        if (i == 0)
                        {
                            if (sFileName.Substring(i, 1) != "'")
                                sbClean.Append(sFileName.Substring(i, 1));
                        }
                        else
                        {
                            if (i == sFileName.Length - 1)
                            {
                                if (sFileName.Substring(i, 1) != "'")
                                    sbClean.Append(sFileName.Substring(i, 1));
                            }
                            else
                            {
                                sbClean.Append(sFileName.Substring(i, 1));
                            }
                        }
                    }

                    sFileName = sbClean.ToString();
                    // A quote doubled inside a quoted name stands for one quote, as in the
                    // connection strings this class writes, so it is read back as one.
                    sFileName = sFileName.Replace("''", "'");

                    // The path is kept only if the file exists; otherwise later Data Source parts
                    // are tried and sFile may stay empty.
                    if (File.Exists(sFileName))
                    {
                        sFile = sFileName;
                        break;
                    }
                }
            }
        }

        int nCount = 0;

        using (VistaDBConnection Conn = new VistaDBConnection())
        {
            Conn.ConnectionString = sConnection;

            try
            {
                Conn.Open();

                // SELECT GETDATE() yields one row, so nCount is 1 on a working connection; -1
                // marks an exception and 0 would mean no row came back.
                using (VistaDBCommand Cmd = new VistaDBCommand("SELECT GETDATE()", Conn))
                {
                    VistaDBDataReader DBReader = Cmd.ExecuteReader();

                    while (DBReader.Read())
                    {
                        nCount++;
                    }

                    DBReader.Close();
                }
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("VistaEngine.SetConnection", e.Message);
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
    /// Returns the new user ID, -2 when the email is already in UserTable, or -1 when any step
    /// throws. The user row is inserted before the per-user file is made, so an exception during
    /// file creation leaves the row stored and still returns -1.
    /// </summary>
    public long CreateUser(string email, string firstname, string lastname, string hashedpwd)
    {
        long lReturn = -1;
        long nUserID = -1;

        string _sql = "\tINSERT INTO UserTable(FirstName, LastName, Email, Password, Status, TOKEN, SecretToken) " +
                    "\tVALUES(@pFirstName, @pLastName, @pEmail, @pPassword, 2147483647, @PToken, @pSecretToken)";

        using (VistaDBConnection Conn = new VistaDBConnection())
        {
            Conn.ConnectionString = sConnection;

            try
            {
                Conn.Open();

                // CHECK IF THE EMAIL ALREADY EXISTS
                string qCheck = "SELECT COUNT(*) FROM UserTable WHERE Email = @pEmail";
                using (VistaDBCommand cmdCheck = new VistaDBCommand(qCheck, Conn))
                {
                    cmdCheck.Parameters.Add(new VistaDBParameter("@pEmail", email));
                    // lReturn briefly holds the number of rows with this email before it is turned
                    // into a result code.
                    lReturn = Convert.ToInt64(cmdCheck.ExecuteScalar());
                }

                if (lReturn > 0)
                {
                    lReturn = -2; // SET USER EMAIL ALREADY IN USE
                    // Leaving here still runs the finally block, which closes Conn.
                    return lReturn;
                }

                // ADD NEW USER TO MAIN DATABASE 
                using (VistaDBCommand Cmd = new VistaDBCommand(_sql, Conn))
                {
                    Cmd.Parameters.Add(new VistaDBParameter("@pFirstName", firstname));
                    Cmd.Parameters.Add(new VistaDBParameter("@pLastName", lastname));
                    Cmd.Parameters.Add(new VistaDBParameter("@pEmail", email));
                    Cmd.Parameters.Add(new VistaDBParameter("@pPassword", hashedpwd));
                    // Token and SecretToken each get their own call to Utils.GenerateToken with
                    // the same length argument.
                    Cmd.Parameters.Add(new VistaDBParameter("@pToken", Utils.GenerateToken(20)));
                    Cmd.Parameters.Add(new VistaDBParameter("@pSecretToken", Utils.GenerateToken(20)));

                    Cmd.ExecuteNonQuery();
                }

                // GET USER ID
                using (VistaDBCommand cmdId = new VistaDBCommand("SELECT @@IDENTITY", Conn))
                {
                    // @@IDENTITY is read on the same open connection right after the insert, which
                    // gives the UserID assigned to the new row.
                    nUserID = Convert.ToInt64(cmdId.ExecuteScalar());
                }

                // THEN ADD USER DATABASE
                string pFile = Path.GetDirectoryName(sFile);
                // GetDirectoryName keeps the trailing separator for a root such as C:\ and drops
                // it otherwise, so one is added only when it is missing.
                if (!pFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    pFile = pFile + Path.DirectorySeparatorChar;
                }

                pFile = pFile + sPicture + nUserID.ToString() + Path.GetExtension(sFile);

                // Lists the main file's directory and compares names without regard to case. A
                // match means a file for this ID already exists; it is left untouched, the script
                // is not run, and the ID is returned.
                string[] sFilePaths = Directory.GetFiles(Path.GetDirectoryName(sFile));
                int i = 0;
                int nLocation = -1;

                foreach (string s in sFilePaths)
                {
                    if (s.ToLower() == pFile.ToLower())
                    {
                        nLocation = i;
                        break;
                    }
                    i++;
                }

                if (nLocation != -1)
                {
                    return nUserID; // if database exists return the UserID
                }

                using (VistaDBConnection cn = new VistaDBConnection())
                {
                    using (VistaDBCommand xCmd = new VistaDBCommand())
                    {
                        xCmd.Connection = cn;
                        // Quotes in the path are doubled so the path stays inside the SQL string
                        // literal; the database options are used exactly as written here.
                        xCmd.CommandText = "CREATE DATABASE '" + pFile.Replace("'", "''") +
                            "', PAGE SIZE 1, LCID 1033, CASE SENSITIVE FALSE;";

                        xCmd.ExecuteNonQuery();
                    }
                }

                using (VistaDBConnection userConn = new VistaDBConnection())
                {
                    // The new file is opened in ExclusiveReadWrite mode while the schema is built.
                    userConn.ConnectionString = "Data Source = '" + pFile.Replace("'", "''") +
                        "'; Open Mode = ExclusiveReadWrite;";

                    userConn.Open();

                    string sStatement = "";

                    // Lines collect in sStatement until a line that reads "go" after trimming and
                    // lowering; then the batch runs and the buffer is reset. A failing batch is
                    // only logged as a warning and the loop goes on, so the user ID is still
                    // returned while part of the schema may be missing.
                    foreach (string val in sCreateDatabase)
                    {
                        if (val.ToLower().Trim() != "go")
                        {
                            sStatement += val + "\n";
                        }
                        else
                        {
                            try
                            {
                                using (VistaDBCommand Cmd = new VistaDBCommand(sStatement, userConn))
                                {
                                    Cmd.ExecuteNonQuery();
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Instance.Write(LogEventType.Warning, "VistaEngine.CreateUser: " + e.Message);
                            }
                            sStatement = "";
                        }
                    }

                    lReturn = nUserID; // if database creation is successful
                }
            }
            catch (Exception e)
            {
                // Any exception from the count, the insert, the identity read or the file creation
                // ends up here and gives -1.
                FormMain.ErrorMessage("VistaEngine.CreateUser", e.Message);
                lReturn = -1;
            }
            finally
            {
                Conn.Close();
            }
        }

        return lReturn;
    }

    /// <summary>
    /// Answers true without reading the Parameters table.
    /// </summary>
    public bool isAdminPasswordSet()
    {
        return true;
    }

    /// <summary>
    /// Stores the Hash and Hint rows in Parameters. For each name it counts matching rows, inserts
    /// one when there are none, and otherwise updates every matching row. The two writes are
    /// separate statements, so an exception during the Hint step leaves the new Hash stored while
    /// the method returns false.
    /// </summary>
    private bool SetPassword(string hash, string hint)
    {
        using (VistaDBConnection Conn = new VistaDBConnection())
        {
            Conn.ConnectionString = sConnection;

            try
            {
                Conn.Open();

                using (VistaDBCommand cmd = new VistaDBCommand("SELECT COUNT(*) FROM Parameters WHERE [Name] = 'Hash'", Conn))
                {
                    long lResult = Convert.ToInt64(cmd.ExecuteScalar());

                    if (lResult == 0)
                    {
                        using (VistaDBCommand cmd1 = new VistaDBCommand("INSERT INTO Parameters ([Name], [Value]) VALUES('Hash', @pValue)", Conn))
                        {
                            cmd1.Parameters.Add(new VistaDBParameter("@pValue", hash));
                            cmd1.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (VistaDBCommand cmd2 = new VistaDBCommand("UPDATE Parameters SET [Value] = @pValue WHERE [Name] = 'Hash'", Conn))
                        {
                            cmd2.Parameters.Add(new VistaDBParameter("@pValue", hash));
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }

                using (VistaDBCommand cmd = new VistaDBCommand("SELECT COUNT(*) FROM Parameters WHERE [Name] = 'Hint'", Conn))
                {
                    long lResult = Convert.ToInt64(cmd.ExecuteScalar());

                    if (lResult == 0)
                    {
                        using (VistaDBCommand cmd1 = new VistaDBCommand("INSERT INTO Parameters ([Name], [Value]) VALUES('Hint', @pValue)", Conn))
                        {
                            cmd1.Parameters.Add(new VistaDBParameter("@pValue", hint));
                            cmd1.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (VistaDBCommand cmd2 = new VistaDBCommand("UPDATE Parameters SET [Value] = @pValue WHERE [Name] = 'Hint'", Conn))
                        {
                            cmd2.Parameters.Add(new VistaDBParameter("@pValue", hint));
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("VistaEngine.SetPassword", e.Message);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the Value of the Parameters row whose Name equals what. When several rows match, the
    /// last one read wins and NULL values are skipped; no matching row or an exception gives an
    /// empty string.
    /// </summary>
    private string GetPasswordPhrase(string what)
    {
        string sValue = "";
        using (VistaDBConnection Conn = new VistaDBConnection())
        {
            Conn.ConnectionString = sConnection;

            try
            {
                Conn.Open();

                using (VistaDBCommand cmd = new VistaDBCommand("SELECT [Value] FROM Parameters WHERE [Name] = @pName", Conn))
                {
                    cmd.Parameters.Add(new VistaDBParameter("@pName", what));
                    VistaDBDataReader DbReader = cmd.ExecuteReader();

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
                FormMain.ErrorMessage("VistaEngine.GetPasswordPhrase", e.Message);
                sValue = "";
            }
        }

        return sValue;
    }

    /// <summary>
    /// Reads the row that SetPassword stores under the name Hint.
    /// </summary>
    string IDbEngine.GetPasswordHint()
    {
        return GetPasswordPhrase("Hint");
    }

    /// <summary>
    /// Reads the stored hash from the row named Hash, not a plain password.
    /// </summary>
    string IDbEngine.GetPassword()
    {
        return GetPasswordPhrase("Hash");
    }

    bool IDbEngine.SetPassword(string hash, string hint)
    {
        return SetPassword(hash, hint);
    }

    /// <summary>
    /// Counts UserTable rows that have this email and a UserID other than uid, so an edit can keep
    /// the user's own email. The one-argument overload passes -1, which leaves out only a row whose
    /// UserID is -1. On an exception the result is -1, a value no count can take.
    /// </summary>
    private long CheckUser(string email, long uid)
    {
        int nResult = 0;
        string vSqlScript =
         "	SELECT COUNT(*) FROM UserTable WHERE Email = @pEmail AND UserID != " + uid.ToString();

        using (VistaDBConnection cn = new VistaDBConnection())
        {
            cn.ConnectionString = sConnection;

            try
            {
                cn.Open();

                using (VistaDBCommand cm = new VistaDBCommand(vSqlScript, cn))
                {
                    cm.Parameters.Add(new VistaDBParameter("@pEmail", email));
                    nResult = (int) cm.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("VistaEngine.CheckUser", e.Message);
                return -1;
            }
            finally
            {
                cn.Close();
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
        return CheckUser(email, -1);
    }

    /// <summary>
    /// The Password column is written only when hashedpwd is not empty, so an empty string keeps
    /// the stored hash; the SQL text and the parameter list both follow the same test. The method
    /// returns uid whenever the statement runs without an exception, even when no row matched, and
    /// -1 otherwise.
    /// </summary>
    long IDbEngine.UpdateUser(long uid, string email, string firstname, string lastname, string hashedpwd)
    {
        using (VistaDBConnection cn = new VistaDBConnection())
        {
            string vSqlScript;
            if (hashedpwd != string.Empty)
            {
                vSqlScript = "	UPDATE UserTable SET FirstName = @pFirstName" +
                    ",LastName = @pLastName" +
                    ",Email = @pEmail" +
                    ",Password = @pPassword" +
                    " WHERE UserID = " + uid.ToString();
            }
            else
            {
                vSqlScript = "	UPDATE UserTable SET FirstName = @pFirstName" +
                    ",LastName = @pLastName" +
                    ",Email = @pEmail" +
                    " WHERE UserID = " + uid.ToString();
            }

            cn.ConnectionString = sConnection;

            long lResult = 0;

            try
            {
                cn.Open();

                using (VistaDBCommand cm = new VistaDBCommand(vSqlScript, cn))
                {
                    cm.Parameters.Add(new VistaDBParameter("@pFirstName", firstname));
                    cm.Parameters.Add(new VistaDBParameter("@pLastName", lastname));
                    cm.Parameters.Add(new VistaDBParameter("@pEmail", email));
                    if (hashedpwd != string.Empty)
                    {
                        cm.Parameters.Add(new VistaDBParameter("@pPassword", hashedpwd));
                    }
                    cm.ExecuteNonQuery();
                }

                lResult = uid;
            }
            catch (Exception e)
            {
                FormMain.ErrorMessage("VistaEngine.UpdateUser", e.Message);
                return -1;
            }
            finally
            {
                cn.Close();
            }

            return lResult;
        }
    }

    /// <summary>
    /// Deletes the user's database file, whose path is built the same way as in CreateUser, and
    /// then the UserTable row. A failed file delete is only logged and the row is still deleted;
    /// the result is uid, or -1 when the delete statement throws.
    /// </summary>
    long IDbEngine.DropUser(long uid)
    {
        long lResult = uid;

        // LOCATE THE USER DATABASE FILE
        string pFile = Path.GetDirectoryName(sFile);
        if (!pFile.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            pFile = pFile + Path.DirectorySeparatorChar;
        }

        pFile = pFile + sPicture + lResult.ToString() + Path.GetExtension(sFile);

        // The directory is scanned without regard to case, so a file that differs from pFile only
        // in case is matched, while File.Delete is given pFile itself.
        string[] sFilePaths = Directory.GetFiles(Path.GetDirectoryName(sFile));
        int i = 0;
        int nLocation = -1;

        foreach (string s in sFilePaths)
        {
            if (s.ToLower() == pFile.ToLower())
            {
                nLocation = i;
                break;
            }
            i++;
        }

        // IF THE DATABASE FILE EXISTS ERASE IT
        if (nLocation != -1)
        {
            try
            {
                System.IO.File.Delete(pFile);
            }
            catch (Exception e)
            {
                Logger.Instance.Write(LogEventType.Warning, "VistaEngine.DropUser: " + e.Message);
            }
        }

        string vSqlScript = "	DELETE FROM UserTable WHERE UserID = " + lResult.ToString();
        VistaDBConnection cn = new VistaDBConnection();
        cn.ConnectionString = sConnection;

        try
        {
            cn.Open();

            using (VistaDBCommand cm = new VistaDBCommand(vSqlScript, cn))
            {
                cm.ExecuteNonQuery();
            }

            lResult = uid;
        }
        catch (Exception e)
        {
            FormMain.ErrorMessage("MSSQLEngine.DropUser", e.Message);
            return -1;
        }
        finally
        {
            cn.Close();
        }

        return lResult;
    }

    /// <summary>
    /// Clears the caller's list, then adds one DBUser per UserTable row in UserID order, leaving
    /// the fields of NULL columns unset. On an exception the users read so far stay in the list.
    /// The return value is Users.Count, which equals nResult because the list was emptied first.
    /// </summary>
    int IDbEngine.EnumUsers(ref ArrayList Users)
    {
        VistaDBConnection cn = new VistaDBConnection();
        int nResult = 0;

        string vSqlScript = "SELECT UserID, Email, FirstName, LastName FROM UserTable order by UserID";

        cn.ConnectionString = sConnection;
        Users.Clear();

        try
        {
            cn.Open();

            using (VistaDBCommand cm = new VistaDBCommand(vSqlScript, cn))
            {
                VistaDBDataReader DbReader = cm.ExecuteReader();

                while (DbReader.Read())
                {
                    DBUser nUser = new DBUser();
                    // UserID is read with no NULL check, unlike the other three columns.
                    nUser.UserId = DbReader.GetInt64(0);

                    if (!DbReader.IsDBNull(1))
                        nUser.Email = DbReader.GetString(1);

                    if (!DbReader.IsDBNull(2))
                        nUser.FirstName = DbReader.GetString(2);

                    if (!DbReader.IsDBNull(3))
                        nUser.LastName = DbReader.GetString(3);

                    Users.Add(nUser);
                    nResult++;
                }

                DbReader.Close();
            }
        }
        catch (Exception e)
        {
            FormMain.ErrorMessage("VistaEngine.EnumUsers", e.Message);
        }
        finally
        {
            cn.Close();
        }
        return Users.Count;
    }
}
