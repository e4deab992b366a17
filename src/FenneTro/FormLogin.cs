/*
 * Checks the typed administrator password against the hash stored in FormMain.settings and closes
 * with DialogResult.OK only on a match. It also passes on whether the change-password box was
 * ticked, and it reads the hint from the same settings when it loads.
 */
using System;
using System.Windows.Forms;

namespace FenneTro
{
	/// <summary>
	/// Asks for the administrator password, showing its hint. OK closes it only for the password
	/// whose hash is FormMain.settings.sPwdHash; with no hash stored, only an empty password.
	/// bChangePwd tells FormMain to set a new password afterwards.
	/// </summary>
	public class FormLogin : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.Label labelHint;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.CheckBox checkChangePwd;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public bool bChangePwd = false;

		public FormLogin()
		{
			InitializeComponent();
		}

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
		private void InitializeComponent()
		{
			this.labelPassword = new System.Windows.Forms.Label();
			this.labelHint = new System.Windows.Forms.Label();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.checkChangePwd = new System.Windows.Forms.CheckBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point( 12, 15 );
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size( 110, 20 );
			this.labelPassword.Text = "Password:";
			// 
			// labelHint
			// 
			this.labelHint.Location = new System.Drawing.Point( 12, 43 );
			this.labelHint.Name = "labelHint";
			this.labelHint.Size = new System.Drawing.Size( 316, 20 );
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point( 128, 12 );
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size( 200, 20 );
			this.textPassword.TabIndex = 0;
			// 
			// checkChangePwd
			// 
			this.checkChangePwd.Location = new System.Drawing.Point( 12, 68 );
			this.checkChangePwd.Name = "checkChangePwd";
			this.checkChangePwd.Size = new System.Drawing.Size( 200, 20 );
			this.checkChangePwd.TabIndex = 1;
			this.checkChangePwd.Text = "Change password";
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point( 172, 100 );
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size( 75, 23 );
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler( this.buttonOK_Click );
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point( 253, 100 );
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size( 75, 23 );
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormLogin
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size( 342, 135 );
			this.Controls.Add( this.labelPassword );
			this.Controls.Add( this.labelHint );
			this.Controls.Add( this.textPassword );
			this.Controls.Add( this.checkChangePwd );
			this.Controls.Add( this.buttonOK );
			this.Controls.Add( this.buttonCancel );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormLogin";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "RALVAVAN Account Management - administrator login";
			this.Load += new System.EventHandler( this.FormLogin_Load );
			this.ResumeLayout( false );
		}
		#endregion

		private void FormLogin_Load( object sender, System.EventArgs e )
		{
			labelHint.Text = "Hint: " + FormMain.settings.sPwdHint;
		}

		private void buttonOK_Click( object sender, System.EventArgs e )
		{
			string sHash = FormMain.settings.sPwdHash;
			// The empty-hash case is tested first, so an unset password is never compared against
			// a hash of the entry.
			bool bRight = ( sHash == "" ) ? ( textPassword.Text == "" ) : ( Utils.HashPassword( textPassword.Text ) == sHash );
			// A wrong entry clears the box and returns, so the user can retry without the dialog
			// closing.
			if ( ! bRight )
			{
				FormMain.WarningMessage( "Wrong password" );
				textPassword.Text = "";
				return;
			}
			// Read only after a right password, so bChangePwd stays false whenever the dialog is
			// cancelled.
			bChangePwd = checkChangePwd.Checked;
			this.DialogResult = DialogResult.OK;
		}
	}
}
