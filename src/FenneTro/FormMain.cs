/*
 * Runs a desktop tool that lists, adds, edits and deletes user accounts in one of several
 * databases, and can log in as a user. Main builds the personal log and settings folders, starts
 * the logger, refuses a second instance and writes a minimal config if none exists. It then loads
 * the server list from a web service and probes each entry on a thread-pool worker while a
 * progress dialog is shown. It chooses an engine, runs password setup and login when required, and
 * only then opens the form. The form and the dialogs share state through static fields: settings,
 * database, lstSQL and lstWebSQL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Data;

namespace FenneTro
{
	/// <summary>
	/// Main window: a side bar of five actions and a details list of users. Every action ends in
	/// one of the brow...Click methods, whether it comes from a bar click, Enter on the bar, the
	/// context menu or a double click.
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel pagePanel;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ImageList imageList1;
		private Pabo.MozBar.MozPane mozPane1;
		private Pabo.MozBar.MozItem mozItem1;
		private Pabo.MozBar.MozItem mozItem2;
		private Pabo.MozBar.MozItem mozItem3;
		private Pabo.MozBar.MozItem mozItem4;
		private Pabo.MozBar.MozItem mozItem5;

		private System.ComponentModel.IContainer components;
		// Controls
		private StatusBar _statusBar;
		/// <summary>
		/// Raw server entries from the web service. Main fills it before DoScanSQL reads it, and it
		/// is null until then.
		/// </summary>
		static public IList<SQLProperty> lstWebSQL = null;
		/// <summary>
		/// The dialog that DoScanSQL reports into. It is set only while the scan runs, then
		/// disposed and reset to null.
		/// </summary>
		static public FormProgress progress = null;
		/// <summary>
		/// Engines whose SetConnection succeeded, kept in lstWebSQL order. Main picks database from
		/// this list.
		/// </summary>
		static public IList<IDbEngine> lstSQL = null;
		/// <summary>
		/// Path built by BuildSpecialFolder. It ends with a backslash when that call succeeds.
		/// </summary>
		static private String ldir = "";
		static private String sHelpURL = "http://www.ralvavan.example/site/tools.shtml";
		private ContextMenu contextMenu1;
		private MenuItem menuItem1;
		private vbWindowsUI.VSNetMenuProvider vsNetMenuProvider1;
		private MenuItem menuItem2;
		private MenuItem menuItem3;
		private MenuItem menuItem4;
		/// <summary>
		/// Loaded in Main before the form opens and saved in FormMain_Closing.
		/// </summary>
		public static SettingsProgram settings = null;
		/// <summary>
		/// Engine that every form action works on. It is set once in Main, before the form is
		/// created.
		/// </summary>
		public static IDbEngine	database = null;
		public static string sPicture = "pcsec";
		private ImageList imageList2;
		/// <summary>
		/// Bar item last reported by ItemSelected, used when Enter is pressed. FormMain_Load sets
		/// it to the first item so KeyUp always has a target.
		/// </summary>
		Pabo.MozBar.MozItem mozItem = null;
		private MenuItem menuItem5;
		private MenuItem menuItem6;
		/// <summary>
		/// Index of the list row selected by FillUsersList; it stays -1 until a filled list selects
		/// a row.
		/// </summary>
		private int			iUser = -1; 
		/// <summary>
		/// DBUser objects from the last EnumUsers call, in the same order as the list rows.
		/// </summary>
		private ArrayList Users;
		private ImageList imageList3;

		#region Msg
		/// <summary>
		/// Logs before showing the box, so the message is kept even if the user just dismisses it.
		/// It is static, so Main can use it before any form exists.
		/// </summary>
		static public void ErrorMessage( string sSource, string sMsg )
		{
			Logger.Instance.Write( LogEventType.SingleError, sSource + ": " + sMsg );
			MessageBox.Show( sSource + ": " + sMsg, "RALVAVAN Account Management", MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		/// <summary>
		/// Tells the user why a dialog refused what was typed; nothing is logged.
		/// </summary>
		static public void WarningMessage( string sMsg )
		{
			MessageBox.Show( sMsg, "RALVAVAN Account Management", MessageBoxButtons.OK, MessageBoxIcon.Warning );
		}

		#endregion Msg
      #region Public Helper Functions
		/// <summary>
		/// Ends every user session on database db found through sp_who before that database is
		/// removed. It opens conn if needed and leaves it open; the caller closes it. A failure
		/// while listing or killing returns RET_WRONG_SP_WHO at once. A session that would not die
		/// is logged, the others are still killed, and RET_WRONG_SP_WHO comes back.
		/// </summary>
		public RetCode KillSessions( SqlConnection conn, string db )
		{
			// Stays success unless some session outlives its polls.
			RetCode retCode = RetCode.RET_SUCCESS;
			ArrayList arSessions;
			int killed = 0;

			bool bIsKilled;
			arSessions = new ArrayList();
			SqlCommand cmd = new SqlCommand("exec sp_who", conn );
			// This connection's own spid is excluded, so the kill loop never targets itself.
			int own = -1;
			try
			{
				SqlCommand com1 = new SqlCommand("select @@spid", conn );
				SqlCommand cmdSetMaster = new SqlCommand("use master", conn );
				try
				{
					if ( conn.State != ConnectionState.Open )
					{
						conn.Open();
					}

					// A failure to read @@spid or to switch database returns RET_WRONG_SPID, not
					// RET_WRONG_SP_WHO.
					own = Convert.ToInt16(com1.ExecuteScalar()); 
					// Moves this connection to master, so it is not itself using the database
					// whose sessions are being ended.
					cmdSetMaster.ExecuteNonQuery();
				}
				catch( Exception e1 )
				{
					Logger.Instance.Write( LogEventType.SingleError, "KillSessions: @@SPID: " + e1.Message );
					return ( RetCode.RET_WRONG_SPID );
				}

				// sp_who rows are read by position: column 0 is the spid, 6 the database name and
				// 7 the command.
				SqlDataReader dr = cmd.ExecuteReader();

				while ( dr.Read() ) 
				{ 
					DBSession tmp = new DBSession();
					// Rows with no database name are skipped.
					if ( ! dr.IsDBNull(6) )
					{
						tmp.spid = dr.GetInt16(0);
						tmp.dbname = dr.GetString(6); 
						tmp.cmd = dr.GetString(7);
						// Background system commands listed here are never killed.
						switch ( tmp.cmd.Trim().ToUpper() )
						{
							case "CHECKPOINT SLEEP": break;
							case "LAZY WRITER": break;
							case "LOCK MONITOR": break;
							case "SIGNAL HANDLER": break;
							case " KILLED/ROLLBACK": break;
							default:
							// Both sides are trimmed and lowercased, so a db of "abc12" matches a
							// row showing "ABC12 ".
							if ( tmp.spid != own && tmp.dbname.Trim().ToLower() == db.Trim().ToLower() )
							{
								arSessions.Add( tmp );
							}
								break;
						}
					}
				}
				dr.Close();
				cmd.Dispose();
			}
			catch ( Exception e )
			{
				Logger.Instance.Write( LogEventType.SingleError, "KillSessions: sp_who: " + e.Message );
				return ( RetCode.RET_WRONG_SP_WHO );
			}
      
			// The kills run only after the reader is closed, because each KILL uses the same
			// connection.
			if ( arSessions.Count > 0 )
			{
				foreach ( DBSession s in arSessions )
				{
					string str = "KILL " + s.spid.ToString();
					SqlCommand cmdKill = new SqlCommand( str, conn );
					bIsKilled = false;
					// killed counts polls for this session only. At 500 ms per poll, 100 polls
					// wait about 50 seconds.
					killed = 0;
					try
					{
						// If this first KILL throws, the whole method returns at once, and later
						// sessions in the list are left alive.
						cmdKill.ExecuteNonQuery();
						// Each pass re-runs the same KILL on the spid; success is only recorded
						// when that call throws, which is taken to mean the session is gone.
						while ( true )
						{
							SqlCommand cmdStatus = new SqlCommand( str, conn );
							try
							{
								cmdStatus.ExecuteNonQuery();
								Thread.Sleep( 500 );
								killed ++;
								// Each session gets up to 100 polls before it is logged as not killed.
								if ( 100 == killed ) break;
							}
							catch ( Exception )
							{
								bIsKilled = true;
								break;
							}
						}
					}
					catch ( Exception e )
					{
						Logger.Instance.Write( LogEventType.SingleError, "KillSessions: " + e.Message );
						return ( RetCode.RET_WRONG_SP_WHO );
					}
					// continue moves on to the next session while the error code stays set.
					if ( ! bIsKilled )
					{
						Logger.Instance.Write( LogEventType.SingleError, "KillSessions: Can't kill session " + s.spid.ToString() + " for database " + db );
						retCode = RetCode.RET_WRONG_SP_WHO;
						continue;
					}
					else
					{
						Logger.Instance.Write( LogEventType.Information, "KillSessions: Session " + s.spid.ToString() + " for database " + db + " was killed" );
					}
			}
		}
			return retCode;
		}

		/// <summary>
		/// Thread-pool worker that uses the progress dialog as its callback. It turns each web
		/// entry into an engine and keeps only those whose SetConnection returns true, adding them
		/// to lstSQL. IsAborting is checked before and after each probe. End in finally runs on
		/// every exit, including a cancel.
		/// </summary>
		static void DoScanSQL( object status )
		{
			IProgressCallback host = status as IProgressCallback;
			try
			{
				host.Begin(0, FormMain.lstWebSQL.Count);
				for(int i=0;i<FormMain.lstWebSQL.Count;i++)
				{
					host.SetText( string.Format("Check SQL connection: {0}", FormMain.lstWebSQL[i].sEngine) );
					host.StepTo(i);
					if (host.IsAborting)
						return;
					IDbEngine engine = null;
					// Names are matched case-insensitively, and both SQL Server names share one
					// engine type. An unknown name leaves engine null, so the entry is skipped.
					switch( lstWebSQL[i].sEngine.ToLower() )
					{
						case "vistadb": engine = new VistaEngine(); break;
						case "sql2000": engine = new SQLEngine();   break;
						case "sql2005": engine = new SQLEngine();   break;
					}

					// SetConnection is the reachability probe; its connection string comes
					// straight from the web entry.
					if( engine != null && engine.SetConnection( FormMain.lstWebSQL[i].sConnection ) )
					{
						engine.SetDescription( FormMain.lstWebSQL[i].sEngine );
						engine.SetDbPicture( FormMain.lstWebSQL[i].sPrefix );
						engine.SetSite( lstWebSQL[i].sWebSite );
						lstSQL.Add( engine );
					}
					if (host.IsAborting)
						return;
				}
			}
			catch (ThreadAbortException)
			{
				// Exit quietly since this was a cancel.
			}
			catch (ThreadInterruptedException)
			{
				// Exit quietly since this was a cancel.
			}
			finally
			{
				if (host != null)
					host.End();
			}
		}
		#endregion Migration_part

		#region Register_part
		/// <summary>
		/// Leaves ldir as Personal\Ralvavan Saved Files\&lt;sub&gt;\ with a trailing backslash,
		/// creating any folder that is missing. Log and settings both map to the same "Personal
		/// Settings" folder, so either call produces the same path.
		/// </summary>
		static private bool BuildSpecialFolder( FolderType type )
		{
			String sFolder		= "Ralvavan Saved Files";
            String sLog = "Personal Settings";
            String sSettings = sLog;

			// Example: a Personal folder of C:\Docs gives C:\Docs\ plus sFolder, a backslash, sLog
			// and a final backslash.
			ldir = Environment.GetFolderPath( Environment.SpecialFolder.Personal );

			// A separator is added only when Personal lacks one, so no double backslash appears.
			if ( ! ldir.EndsWith( "\\" ) )
			{
				ldir += "\\";
			}
			try
			{
				ldir += sFolder;
				if ( ! Directory.Exists( ldir ) )
				{
					Directory.CreateDirectory( ldir );
				}
				ldir += "\\";

				switch ( type )
				{
					case FolderType.FT_LogFolder:
					{
						ldir += sLog;
						break;
					}
					case FolderType.FT_SettingsFolder:
					{
						ldir += sSettings;
						break;
					}
					// Any other enum value shows an error box and returns false, and Main then
					// exits.
					default:
					{
						MessageBox.Show("FormMain.BuildSpecialFolder: wrong folder type = " + type.ToString(), "RALVAVAN Migration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return false;
					}
				}
				if ( ! Directory.Exists( ldir ) )
				{
					Directory.CreateDirectory( ldir );
				}
				ldir += "\\";
			}
			catch ( Exception e )
			{
				MessageBox.Show("FormMain.BuildSpecialFolder: " + e.ToString(), "RALVAVAN Migration Wizard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			return true;
		}
		#endregion Register_part
		/// <summary>
		/// Only the designer layout runs here. The list is filled in FormMain_Load, where database
		/// is already set.
		/// </summary>
		public FormMain()
		{
			InitializeComponent();

			Application.EnableVisualStyles();
			Users = new ArrayList();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( FormMain ) );
            this.panel1 = new System.Windows.Forms.Panel();
            this.mozPane1 = new Pabo.MozBar.MozPane();
            this.imageList1 = new System.Windows.Forms.ImageList( this.components );
            this.mozItem1 = new Pabo.MozBar.MozItem();
            this.mozItem2 = new Pabo.MozBar.MozItem();
            this.mozItem3 = new Pabo.MozBar.MozItem();
            this.mozItem4 = new Pabo.MozBar.MozItem();
            this.mozItem5 = new Pabo.MozBar.MozItem();
            this.pagePanel = new System.Windows.Forms.Panel();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.imageList3 = new System.Windows.Forms.ImageList( this.components );
            this.toolTip1 = new System.Windows.Forms.ToolTip( this.components );
            this.vsNetMenuProvider1 = new vbWindowsUI.VSNetMenuProvider( this.components );
            this.imageList2 = new System.Windows.Forms.ImageList( this.components );
            this.panel1.SuspendLayout();
            ( (System.ComponentModel.ISupportInitialize)( this.mozPane1 ) ).BeginInit();
            this.mozPane1.SuspendLayout();
            this.pagePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb( ( (int)( ( (byte)( 255 ) ) ) ), ( (int)( ( (byte)( 255 ) ) ) ), ( (int)( ( (byte)( 166 ) ) ) ) );
            this.panel1.Controls.Add( this.mozPane1 );
            this.panel1.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel1.Location = new System.Drawing.Point( 0, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 80, 318 );
            this.panel1.TabIndex = 0;
            // 
            // mozPane1
            // 
            this.mozPane1.BorderColor = System.Drawing.SystemColors.ActiveBorder;
            this.mozPane1.ImageList = this.imageList1;
            this.mozPane1.ItemColors.Divider = System.Drawing.SystemColors.ActiveBorder;
            this.mozPane1.ItemColors.FocusBackground = System.Drawing.Color.FromArgb( ( (int)( ( (byte)( 177 ) ) ) ), ( (int)( ( (byte)( 198 ) ) ) ), ( (int)( ( (byte)( 220 ) ) ) ) );
            this.mozPane1.ItemColors.FocusBorder = System.Drawing.SystemColors.ActiveCaption;
            this.mozPane1.ItemColors.SelectedBackground = System.Drawing.SystemColors.ActiveCaption;
            this.mozPane1.ItemColors.SelectedBorder = System.Drawing.Color.FromArgb( ( (int)( ( (byte)( 67 ) ) ) ), ( (int)( ( (byte)( 109 ) ) ) ), ( (int)( ( (byte)( 152 ) ) ) ) );
            this.mozPane1.Items.AddRange( new Pabo.MozBar.MozItem[] {
            this.mozItem1,
            this.mozItem2,
            this.mozItem3,
            this.mozItem4,
            this.mozItem5} );
            this.mozPane1.Location = new System.Drawing.Point( 0, 0 );
            this.mozPane1.Name = "mozPane1";
            this.mozPane1.Size = new System.Drawing.Size( 77, 298 );
            this.mozPane1.TabIndex = 0;
            this.mozPane1.Theme = true;
            this.mozPane1.ItemSelected += new Pabo.MozBar.MozItemEventHandler( this.mozPane1_ItemSelected );
            this.mozPane1.KeyUp += new System.Windows.Forms.KeyEventHandler( this.mozPane1_KeyUp );
            this.mozPane1.ItemClick += new Pabo.MozBar.MozItemClickEventHandler( this.mozPane1_ItemClick );
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ( (System.Windows.Forms.ImageListStreamer)( resources.GetObject( "imageList1.ImageStream" ) ) );
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName( 0, "" );
            this.imageList1.Images.SetKeyName( 1, "" );
            this.imageList1.Images.SetKeyName( 2, "" );
            this.imageList1.Images.SetKeyName( 3, "" );
            this.imageList1.Images.SetKeyName( 4, "" );
            this.imageList1.Images.SetKeyName( 5, "" );
            // 
            // mozItem1
            // 
            this.mozItem1.Images.Focus = -1;
            this.mozItem1.Images.FocusImage = null;
            this.mozItem1.Images.Normal = 0;
            this.mozItem1.Images.NormalImage = ( (System.Drawing.Image)( resources.GetObject( "resource.NormalImage" ) ) );
            this.mozItem1.Images.Selected = -1;
            this.mozItem1.Images.SelectedImage = null;
            this.mozItem1.Location = new System.Drawing.Point( 2, 2 );
            this.mozItem1.Name = "mozItem1";
            this.mozItem1.Size = new System.Drawing.Size( 73, 41 );
            this.mozItem1.TabIndex = 0;
            this.mozItem1.Text = "Edit";
            // 
            // mozItem2
            // 
            this.mozItem2.Images.Focus = -1;
            this.mozItem2.Images.FocusImage = null;
            this.mozItem2.Images.Normal = 1;
            this.mozItem2.Images.NormalImage = ( (System.Drawing.Image)( resources.GetObject( "resource.NormalImage1" ) ) );
            this.mozItem2.Images.Selected = -1;
            this.mozItem2.Images.SelectedImage = null;
            this.mozItem2.Location = new System.Drawing.Point( 2, 45 );
            this.mozItem2.Name = "mozItem2";
            this.mozItem2.Size = new System.Drawing.Size( 73, 41 );
            this.mozItem2.TabIndex = 1;
            this.mozItem2.Text = "Add";
            // 
            // mozItem3
            // 
            this.mozItem3.Images.Focus = -1;
            this.mozItem3.Images.FocusImage = null;
            this.mozItem3.Images.Normal = 2;
            this.mozItem3.Images.NormalImage = ( (System.Drawing.Image)( resources.GetObject( "resource.NormalImage2" ) ) );
            this.mozItem3.Images.Selected = -1;
            this.mozItem3.Images.SelectedImage = null;
            this.mozItem3.Location = new System.Drawing.Point( 2, 88 );
            this.mozItem3.Name = "mozItem3";
            this.mozItem3.Size = new System.Drawing.Size( 73, 41 );
            this.mozItem3.TabIndex = 2;
            this.mozItem3.Text = "Delete";
            // 
            // mozItem4
            // 
            this.mozItem4.Images.Focus = -1;
            this.mozItem4.Images.FocusImage = null;
            this.mozItem4.Images.Normal = 4;
            this.mozItem4.Images.NormalImage = ( (System.Drawing.Image)( resources.GetObject( "resource.NormalImage3" ) ) );
            this.mozItem4.Images.Selected = -1;
            this.mozItem4.Images.SelectedImage = null;
            this.mozItem4.Location = new System.Drawing.Point( 2, 131 );
            this.mozItem4.Name = "mozItem4";
            this.mozItem4.Size = new System.Drawing.Size( 73, 41 );
            this.mozItem4.TabIndex = 3;
            this.mozItem4.Text = "Login as";
            this.mozItem4.Visible = false;
            // 
            // mozItem5
            // 
            this.mozItem5.Images.Focus = -1;
            this.mozItem5.Images.FocusImage = null;
            this.mozItem5.Images.Normal = 5;
            this.mozItem5.Images.NormalImage = ( (System.Drawing.Image)( resources.GetObject( "resource.NormalImage4" ) ) );
            this.mozItem5.Images.Selected = -1;
            this.mozItem5.Images.SelectedImage = null;
            this.mozItem5.Location = new System.Drawing.Point( 2, 174 );
            this.mozItem5.Name = "mozItem5";
            this.mozItem5.Size = new System.Drawing.Size( 73, 41 );
            this.mozItem5.TabIndex = 4;
            this.mozItem5.Text = "Help";
            // 
            // pagePanel
            // 
            this.pagePanel.BackColor = System.Drawing.Color.FromArgb( ( (int)( ( (byte)( 255 ) ) ) ), ( (int)( ( (byte)( 255 ) ) ) ), ( (int)( ( (byte)( 166 ) ) ) ) );
            this.pagePanel.Controls.Add( this.listView1 );
            this.pagePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pagePanel.Location = new System.Drawing.Point( 80, 0 );
            this.pagePanel.Name = "pagePanel";
            this.pagePanel.Size = new System.Drawing.Size( 434, 318 );
            this.pagePanel.TabIndex = 1;
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4} );
            this.listView1.ContextMenu = this.contextMenu1;
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point( 0, 0 );
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size( 432, 298 );
            this.listView1.SmallImageList = this.imageList3;
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.DoubleClick += new System.EventHandler( this.listView1_DoubleClick );
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "UserId";
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "e-mail/Nickname";
            this.columnHeader2.Width = 110;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "First name";
            this.columnHeader3.Width = 110;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Last name";
            this.columnHeader4.Width = 128;
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange( new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem2,
            this.menuItem3,
            this.menuItem4,
            this.menuItem5,
            this.menuItem6} );
            // 
            // menuItem1
            // 
            this.menuItem1.DefaultItem = true;
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem1, 0 );
            this.menuItem1.Index = 0;
            this.menuItem1.OwnerDraw = true;
            this.menuItem1.Shortcut = System.Windows.Forms.Shortcut.CtrlE;
            this.menuItem1.Text = "&Edit...";
            this.menuItem1.Click += new System.EventHandler( this.menuItem1_Click );
            // 
            // menuItem2
            // 
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem2, -1 );
            this.menuItem2.Index = 1;
            this.menuItem2.OwnerDraw = true;
            this.menuItem2.Text = "-";
            // 
            // menuItem3
            // 
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem3, 1 );
            this.menuItem3.Index = 2;
            this.menuItem3.OwnerDraw = true;
            this.menuItem3.Shortcut = System.Windows.Forms.Shortcut.Ins;
            this.menuItem3.Text = "&Add...";
            this.menuItem3.Click += new System.EventHandler( this.menuItem3_Click );
            // 
            // menuItem4
            // 
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem4, 2 );
            this.menuItem4.Index = 3;
            this.menuItem4.OwnerDraw = true;
            this.menuItem4.Shortcut = System.Windows.Forms.Shortcut.Del;
            this.menuItem4.Text = "&Delete...";
            this.menuItem4.Click += new System.EventHandler( this.menuItem4_Click );
            // 
            // menuItem5
            // 
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem5, -1 );
            this.menuItem5.Index = 4;
            this.menuItem5.OwnerDraw = true;
            this.menuItem5.Text = "-";
            // 
            // menuItem6
            // 
            this.vsNetMenuProvider1.SetImageIndex( this.menuItem6, 3 );
            this.menuItem6.Index = 5;
            this.menuItem6.OwnerDraw = true;
            this.menuItem6.Text = "Login as..";
            this.menuItem6.Click += new System.EventHandler( this.menuItem6_Click );
            // 
            // imageList3
            // 
            this.imageList3.ImageStream = ( (System.Windows.Forms.ImageListStreamer)( resources.GetObject( "imageList3.ImageStream" ) ) );
            this.imageList3.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList3.Images.SetKeyName( 0, "" );
            this.imageList3.Images.SetKeyName( 1, "" );
            // 
            // vsNetMenuProvider1
            // 
            this.vsNetMenuProvider1.ImageList = this.imageList2;
            // 
            // imageList2
            // 
            this.imageList2.ImageStream = ( (System.Windows.Forms.ImageListStreamer)( resources.GetObject( "imageList2.ImageStream" ) ) );
            this.imageList2.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList2.Images.SetKeyName( 0, "" );
            this.imageList2.Images.SetKeyName( 1, "" );
            this.imageList2.Images.SetKeyName( 2, "" );
            this.imageList2.Images.SetKeyName( 3, "" );
            // 
            // FormMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
            this.ClientSize = new System.Drawing.Size( 514, 318 );
            this.Controls.Add( this.pagePanel );
            this.Controls.Add( this.panel1 );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ralvavan user management 2.5";
            this.Load += new System.EventHandler( this.FormMain_Load );
            this.Closing += new System.ComponentModel.CancelEventHandler( this.FormMain_Closing );
            this.panel1.ResumeLayout( false );
            ( (System.ComponentModel.ISupportInitialize)( this.mozPane1 ) ).EndInit();
            this.mozPane1.ResumeLayout( false );
            this.pagePanel.ResumeLayout( false );
            this.ResumeLayout( false );

		}
		#endregion

		/// <summary>
		/// Windows Forms dialogs require a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.DoEvents();

			// The log folder must exist before Logger.LogPath points into it. A failure here ends
			// the program with nothing logged.
			if ( ! BuildSpecialFolder( FolderType.FT_LogFolder ) )
			{
				return;
			}

			// This path is rebuilt by hand, so it must match what BuildSpecialFolder creates.
			string personalSettings = Environment.GetFolderPath( System.Environment.SpecialFolder.Personal ) + "\\Ralvavan Saved Files\\Personal Settings";
			// Example: an executable at C:\App\Tool.EXE gives a log file named tool.log in the
			// settings folder.
			string logFile			= personalSettings + "\\" + Path.GetFileName( Path.ChangeExtension( Application.ExecutablePath.ToLower(), ".log" ) );
			Logger.LogPath			= logFile;

			Logger.Instance.Write( LogEventType.Information, "Program " + Application.ProductName + " " + Application.ProductVersion + " started\r\n");

			// This check runs after logging has started, so a second launch is recorded before it
			// quits.
			if ( null != Utils.RunningInstance() )
			{
				ErrorMessage( "Main", "Ralvavan account management already running" );
				return;
			}

			if ( ! BuildSpecialFolder( FolderType.FT_SettingsFolder ) )
			{
				return;
			}

			settings = new SettingsProgram();
			string s = personalSettings + "\\" + Path.GetFileName( Path.ChangeExtension( Application.ExecutablePath.ToLower(), ".config" ) );
			settings.sPath = s;
			// A config with a single placeholder key is written when none exists, so ReadSettings
			// has a file to open. A write failure is only logged.
			if ( ! File.Exists( settings.sPath ) )
			{
				try
				{
					using ( StreamWriter w = new StreamWriter( settings.sPath ) )
					{
						w.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
						w.WriteLine(@"<configuration>");
						w.WriteLine("\t<appSettings>");
						w.WriteLine("\t\t<add key=\"dummy\" value=\"\" />");
						w.WriteLine("\t</appSettings>");
						w.WriteLine(@"</configuration>");
						w.Close();
					}
				}
				catch (Exception excpt)
				{
					Logger.Instance.Write( LogEventType.SingleError, "main: " + excpt.Message );
				}
			}
			settings.ReadSettings(true);

			bool bRes = true;
			lstWebSQL = new List<SQLProperty>();
			try
			{
				FenneTro.enumDb.Service proxy = new FenneTro.enumDb.Service();
				// The service returns its rows in the first table. A table named Error carries a
				// message instead of servers.
				using ( DataSet ds = proxy.RalvavanSQL() )
				{
					using ( DataTable dt = ds.Tables[0] )
					{
						if ( dt.TableName == "Error" )
						{
							// Only the first error row is shown. bRes then goes false and Main
							// ends.
							foreach ( DataRow dr in dt.Rows )
							{
								ErrorMessage( "main", dr[0].ToString() );
								bRes = false;
								break;
							}
						}
						else
						{
							// Each row must have Engine, Prefix, Connection and Site columns, or
							// the indexer throws and the catch below ends the program.
							foreach ( DataRow dr in dt.Rows )
							{
								SQLProperty a = new SQLProperty();
								a.sEngine	  = dr["Engine"].ToString();
								a.sPrefix	  = dr["Prefix"].ToString();
								a.sConnection = dr["Connection"].ToString();
								a.sWebSite	  = dr["Site"].ToString();
								lstWebSQL.Add( a );
							}
						}
					}
				}
			}
			catch( Exception excpt )
			{
				ErrorMessage( "FormMain_Load", "Couldn't connect to web service for a list of RALVAVAN Servers" );
				Logger.Instance.Write( LogEventType.SingleError, "main: " + excpt.Message );
				return;
			}
			if ( ! bRes )
			{
				return;
			}

			lstSQL		= new List<IDbEngine>();
			progress	= new FormProgress();
			try
			{
				progress.Text = "RALVAVAN Account Management";
				// ShowDialog blocks this thread until the progress dialog closes, and lstSQL is
				// read only after that.
				ThreadPool.QueueUserWorkItem( new WaitCallback( DoScanSQL ), progress );
				progress.ShowDialog();
			}
			finally
			{
				if ( progress != null )
				{
					progress.Dispose();
					progress = null;
				}
			}

			// Finding no reachable engine ends the program, and that includes a scan cancelled
			// before any engine was found.
			if ( lstSQL.Count < 1 )
			{
				ErrorMessage( "main", "Ralvavan databases not found!" );
				return;
			}
			// Main choose engine
			int selLine = -1;
			bool bIsPwd = false;
			string sDescription = settings.sSQLPath;
			for ( int i = 0; i < lstSQL.Count; i++ )
			{
				if ( lstSQL[i].GetDescription() == sDescription )
				{
					selLine = i;
					break;
				}
			}
			if ( selLine < 0 )
			{
				selLine = 0;
			}
			database		= lstSQL[selLine];
			sDescription	= lstSQL[selLine].GetDescription();
			settings.sSQLPath	= sDescription;
			// A password is required for either SQL Server description, or whenever more than one
			// engine answered. A single engine of another kind skips setup and login.
			switch ( sDescription.ToLower() )
			{
				case "sql2000": bIsPwd = true; break;
				case "sql2005": bIsPwd = true;  break;
			}

			if ( lstSQL.Count > 1 )
			{
				bIsPwd = true;
			}

			// The engine's hint and hash are copied into settings before any password dialog
			// opens.
			settings.sPwdHint	= database.GetPasswordHint();
			settings.sPwdHash	= database.GetPassword();

			if ( bIsPwd )
			{
				DialogResult res = DialogResult.OK;
				// Loops until the database reports an admin password; cancelling the dialog ends
				// the program.
				while( ! database.isAdminPasswordSet() )
				{

					{
						FormSetPassword frm = new FormSetPassword();
						res = frm.ShowDialog();
						if ( res != DialogResult.OK )
						{
							
							return;
						}
						// The new hash and hint are read back from settings and written to the
						// database.
						database.SetPassword( settings.sPwdHash, settings.sPwdHint );
					}
				}

				{
					
					// Login is required on every start once a password exists. bChangePwd leads
					// straight into setting a new one.
					FormLogin flog = new FormLogin();
					res = flog.ShowDialog();
					if ( res != DialogResult.OK )
					{
						return;
					}
					if ( flog.bChangePwd )
					{
						FormSetPassword frm = new FormSetPassword();
						res = frm.ShowDialog();
						if ( res != DialogResult.OK )
						{
							return;
						}
						database.SetPassword( settings.sPwdHash, settings.sPwdHint );
					}
				}
			}

			if ( database != null )
			{
				Application.Run( new FormMain() );
			}
			return;
		}

		/// <summary>
		/// Settings are saved on every close, including the engine choice written in Main.
		/// </summary>
		private void FormMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			FormMain.settings.SaveSettings();
			Logger.Instance.Write( LogEventType.Information, "Program stopped" );
		}

		private void FormMain_Load(object sender, System.EventArgs e)
		{
			// Appends the engine description to the title. The status bar is created here, not in
			// the designer.
			this.Text = this.Text + " - " + database.GetDescription();
			Logger.Instance.Write( LogEventType.Information, "Edit SQL database: " + database.GetDescription() );
			this._statusBar = new System.Windows.Forms.StatusBar();
			this.Controls.Add( this._statusBar );
			CenterToParent();

			_statusBar.Text = "Edit user account";
			mozItem = mozPane1.Items[0];
			
			FillUsersList( -1 );
		}

		/// <summary>
		/// Clears both collections, then reloads them from the database. It selects the row whose
		/// UserId equals iSelect, or else the first row; pass -1 to simply take the first. On an
		/// error, the message is shown and whatever EnumUsers left in Users is counted.
		/// </summary>
		public int FillUsersList( long iSelect )
		{
			Users.Clear();
			listView1.Items.Clear();
			try
			{
				int			iSel = -1;
				int			i    = 0;

				this.Cursor = Cursors.WaitCursor;
				database.EnumUsers( ref Users );
				foreach ( DBUser usr in Users )
				{
					// Example: an iSelect of 42 selects the row for user 42; if no such row
					// exists, row 0 is selected.
					if ( iSelect >= 0 && usr.UserId == Convert.ToInt64( iSelect ) )
					{
						iSel = i;
					}
					ListViewItem l = new ListViewItem(usr.UserId.ToString());
					// Alternates the two small icons by row: 0, 1, 0, 1 and so on.
					l.ImageIndex = i % 2;
					l.SubItems.Add(usr.Email);
					l.SubItems.Add(usr.FirstName);
					l.SubItems.Add(usr.LastName);
					listView1.Items.Add(l);
					i++;
				}
				if ( iSel != -1 )
				{
					listView1.Items[iSel].Selected = true;
					iUser = iSel;
				}
				else if ( listView1.Items.Count > 0 )
				{
					listView1.Items[0].Selected = true;
					iUser = 0;
				}
			}
			catch (Exception excpt)
			{
				FormMain.ErrorMessage("FillUsersList", excpt.Message);
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
			return Users.Count;
		}

		/// <summary>
		/// Actions are chosen by the item's Text, so changing an item's Text in the designer
		/// silently drops its action. SelectItem runs again after the action, once the form has
		/// taken focus back.
		/// </summary>
		private void mozPane1_ItemClick(object sender, Pabo.MozBar.MozItemClickEventArgs e)
		{
			switch (e.MozItem.Text)
			{
				case "Edit": 
				{
					mozPane1.SelectItem(0);
					_statusBar.Text = "Edit user account";
					browEditClick();
					this.Select();
					mozPane1.SelectItem(0);
			        break;
				}
				case "Add": 
				{
					mozPane1.SelectItem(1);
					_statusBar.Text = "Add user account";
					browAddClick();
					this.Select();
					mozPane1.SelectItem(1);
					break;
				}
				case "Delete":
				{
					mozPane1.SelectItem(2);
					_statusBar.Text = "Delete user account";
					browDeleteClick();
					this.Select();
					mozPane1.SelectItem(2);
					break;
				}
				case "Login as":
				{
					mozPane1.SelectItem(3);
					_statusBar.Text = "Login as Ralvavan user";
					browLoginClick();
					this.Select();
					mozPane1.SelectItem(3);
					break;
				}
				case "Help":
				{
					mozPane1.SelectItem(4);
					_statusBar.Text = "Program help";
					browHelpClick();
					this.Select();
					mozPane1.SelectItem(4);
					break;
				}
			}			
		}

		/// <summary>
		/// Only records the item; the action itself runs on a click or on Enter.
		/// </summary>
		private void mozPane1_ItemSelected(object sender, Pabo.MozBar.MozItemEventArgs e)
		{
			mozItem = e.MozItem;
		}

		/// <summary>
		/// Enter repeats the click logic for the item recorded by ItemSelected; other keys do
		/// nothing.
		/// </summary>
		private void mozPane1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( e.KeyCode == Keys.Return )
			{
				switch (mozItem.Text)
				{
					case "Edit": 
					{
						mozPane1.SelectItem(0);
						_statusBar.Text = "Edit user account";
						browEditClick();
						this.Select();
						mozPane1.SelectItem(0);
						break;
					}
					case "Add": 
					{
						mozPane1.SelectItem(1);
						_statusBar.Text = "Add user account";
						browAddClick();
						this.Select();
						mozPane1.SelectItem(1);
						break;
					}
					case "Delete":
					{
						mozPane1.SelectItem(2);
						_statusBar.Text = "Delete user account";
						browDeleteClick();
						this.Select();
						mozPane1.SelectItem(2);
						break;
					}
					case "Login as":
					{
						mozPane1.SelectItem(3);
						_statusBar.Text = "Login as Ralvavan user";
						browLoginClick();
						this.Select();
						mozPane1.SelectItem(3);
						break;
					}
					case "Help":
					{
						mozPane1.SelectItem(4);
						_statusBar.Text = "Program help";
						browHelpClick();
						this.Select();
						mozPane1.SelectItem(4);
						break;
					}
				}			
			}
		}
		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			browEditClick();
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			browAddClick();
		}

		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			browDeleteClick();
		}

		private void listView1_DoubleClick(object sender, System.EventArgs e)
		{
			browEditClick();
		}

		/// <summary>
		/// The list is reloaded, with the new user selected, only when FormAdd returns OK with a
		/// positive iUID.
		/// </summary>
		public void browAddClick()
		{
			FormAdd frm = new FormAdd();

			DialogResult res = frm.ShowDialog();

			if ( res != DialogResult.OK )
			{
				return;
			}
            if ( frm.iUID > 0 )
			{
				long iSelect = frm.iUID;
				FillUsersList( iSelect );
				Logger.Instance.Write( LogEventType.Information, "User with UID = " + iSelect.ToString() + " was created" );
			}
		}

		/// <summary>
		/// MultiSelect is off, so the loop fills the dialog from at most one row. With nothing
		/// selected, no dialog opens.
		/// </summary>
		public void browEditClick()
		{
			FormEdit frmEdit = new FormEdit();
			int iSelCnt = 0;
			foreach( ListViewItem l in listView1.SelectedItems )
      {
  			frmEdit.iUID		= Convert.ToInt64( l.SubItems[0].Text );
				frmEdit.sEmail		= l.SubItems[1].Text;
				frmEdit.sFirstName	= l.SubItems[2].Text;
				frmEdit.sLastName	= l.SubItems[3].Text;
				frmEdit.sPassword   = "my baby's garden secret";
				iSelCnt ++;
      }
			if ( iSelCnt == 0 )
			{
				return;
			}

			DialogResult res = frmEdit.ShowDialog();

			if ( res != DialogResult.OK )
			{
				return;
			}
			// The list is reloaded and the change logged only when the dialog reports that
			// something changed.
			if ( frmEdit.iUID > 0 && frmEdit.bNeedUpdate )
			{
				long iSelect = frmEdit.iUID;
				FillUsersList( iSelect );
				Logger.Instance.Write( LogEventType.Information, "User with UID = " + iSelect.ToString() + " was updated" );
			}
		}

		/// <summary>
		/// Deletes the selected user after confirmation. On SQL Server engines, sessions on the
		/// user's database are ended first, and any failure there cancels the deletion.
		/// </summary>
		public void browDeleteClick()
		{
			DialogResult res;
			int			 iSelCnt = 0;
			long		 iSelUID = -1;

			foreach( ListViewItem l in listView1.SelectedItems )
			{
				iSelUID       = Convert.ToInt64( l.SubItems[0].Text );
				iSelCnt ++;
			}
			if ( iSelCnt == 0 )
			{
				return;
			}

			res = MessageBox.Show("Do you want to delete the selected Ralvavan user?", "RALVAVAN Account Management", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
			if ( res != DialogResult.OK )
			{
				return;
			}

			try
			{
				this.Cursor				= Cursors.WaitCursor;
				bool bIsKillSessions	= false;

				switch ( database.GetDescription().ToLower() )
				{
					case "sql2000": bIsKillSessions = true; break;
					case "sql2005": bIsKillSessions = true;  break;
				}
				if ( bIsKillSessions )
				{
					SqlConnection conn = new SqlConnection();
					conn.ConnectionString = database.GetConnection();
					// The database name is the engine's picture prefix followed by the UID; for
					// example, a prefix of p and UID 7 give p7.
					string db = database.GetDbPicture() + iSelUID.ToString();
					RetCode rt = KillSessions( conn, db );
					// KillSessions leaves the connection open, so it is closed here before the
					// result is checked.
					conn.Close();
					if ( RetCode.RET_SUCCESS != rt )
					{
						ErrorMessage( "KillSessions", "Unable kill current sessions before user deletion\r\ndatabase name is " + db );
						return;
					}
				}
				
				// Reached only when the kills succeeded or were not needed. The reload then
				// selects the first row.
				database.DropUser( iSelUID );
				FillUsersList( -1 );
				Logger.Instance.Write( LogEventType.Information, "User with UID = " + iSelUID.ToString() + " was deleted" );
			}
			catch (Exception excpt)
			{
				ErrorMessage( "browDeleteClick", excpt.Message );
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		public void browHelpClick()
		{
			string url = sHelpURL;

			// Under Mono on Unix, shell execute gives up after trying the address as a program, so the
			// address goes to xdg-open, the desktop's way of opening it.
			Process.Start( Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo( "xdg-open", url ) : new ProcessStartInfo( url ) );
			this.Select();
			return;
		}
		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			browLoginClick();
		}
		/// <summary>
		/// Opens the site's login page for the selected user in a browser dialog. Success is
		/// reported when the dialog's last address is the site's default page.
		/// </summary>
		public void browLoginClick()
		{
			int iSelCnt       = 0;
			long iSelUID      = -1;
			string sEmail     = "";
			string sFirstName = "";
			string sLastName  = "";

			foreach( ListViewItem l in listView1.SelectedItems )
			{
				iSelUID    = Convert.ToInt64( l.SubItems[0].Text );
				sEmail     = l.SubItems[1].Text;
				sFirstName = l.SubItems[2].Text;
				sLastName  = l.SubItems[3].Text;
				iSelCnt ++;
			}
			if ( iSelCnt == 0 )
			{
				return;
			}

			string sHost = "";
			string sWeb = "";
			sHost = database.GetSite();
			// An empty site falls back to localhost, and a trailing slash is added when missing.
			// Example: a site of x/app gives x/app/login.aspx for login and x/app/default.aspx as
			// the success page.
			if( sHost == "" )
			{
				sHost = "http://localhost/";
			}
			if( !sHost.EndsWith("/" ) )
			{
				sHost += "/";
			}
			sWeb = sHost;
			sWeb += "default.aspx";
			Logger.Instance.Write( LogEventType.Information, "  Web server login page:  " + sHost );
			sHost += "login.aspx";

			Cursor.Current = Cursors.WaitCursor;
			{
				// The e-mail is escaped, so characters such as + or & survive in the query string.
				FormWebBrowser frm	= new FormWebBrowser( sHost + "?EMail=" + Uri.EscapeDataString( sEmail ) );
				frm.EMail			= sEmail;
				frm.User			= sFirstName + " " + sLastName;
				Cursor.Current		= Cursors.Default;
				frm.ShowDialog();
				// This is an exact string match, so a different letter case or an added query
				// string counts as no login.
				if ( frm.WebAddress != null && frm.WebAddress == sWeb )
				{
					MessageBox.Show("You are now login as\r\n'" + frm.User + "'\r\n\r\nDon't forget refresh Ralvavan browser (F5)", "RALVAVAN Account Management", MessageBoxButtons.OK, MessageBoxIcon.Information );
					Logger.Instance.Write( LogEventType.Information, "Succesfully logged as " + sEmail  );
				}
			}
		}
	}
}
