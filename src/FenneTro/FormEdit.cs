/*
 * Copies the caller's current values into the fields on Load. On OK it checks that the trimmed
 * e-mail is non-empty and held by no other user before it calls UpdateUser. The password box
 * starts with the placeholder sPassword; if it is left unchanged, an empty hash is passed, and the
 * engine then keeps the stored password. bNeedUpdate and DialogResult.OK are set only after the
 * update succeeds.
 */
using System;
using System.Windows.Forms;

namespace FenneTro
{
	/// <summary>
	/// Edits a Ralvavan user. FormMain fills iUID, sEmail, sFirstName, sLastName and sPassword (a
	/// placeholder, not the real password) and reads bNeedUpdate, true when OK saved a change.
	/// </summary>
	public class FormEdit : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelEmail;
		private System.Windows.Forms.Label labelFirstName;
		private System.Windows.Forms.Label labelLastName;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textEmail;
		private System.Windows.Forms.TextBox textFirstName;
		private System.Windows.Forms.TextBox textLastName;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public long iUID = -1;
		public string sEmail = "";
		public string sFirstName = "";
		public string sLastName = "";
		public string sPassword = "";
		/// <summary>
		/// Set only on a successful save; a refused or failed OK leaves it false and the dialog
		/// open.
		/// </summary>
		public bool bNeedUpdate = false;

		public FormEdit()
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
			this.labelEmail = new System.Windows.Forms.Label();
			this.labelFirstName = new System.Windows.Forms.Label();
			this.labelLastName = new System.Windows.Forms.Label();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textEmail = new System.Windows.Forms.TextBox();
			this.textFirstName = new System.Windows.Forms.TextBox();
			this.textLastName = new System.Windows.Forms.TextBox();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelEmail
			// 
			this.labelEmail.Location = new System.Drawing.Point( 12, 15 );
			this.labelEmail.Name = "labelEmail";
			this.labelEmail.Size = new System.Drawing.Size( 110, 20 );
			this.labelEmail.Text = "e-mail/Nickname:";
			// 
			// labelFirstName
			// 
			this.labelFirstName.Location = new System.Drawing.Point( 12, 43 );
			this.labelFirstName.Name = "labelFirstName";
			this.labelFirstName.Size = new System.Drawing.Size( 110, 20 );
			this.labelFirstName.Text = "First name:";
			// 
			// labelLastName
			// 
			this.labelLastName.Location = new System.Drawing.Point( 12, 71 );
			this.labelLastName.Name = "labelLastName";
			this.labelLastName.Size = new System.Drawing.Size( 110, 20 );
			this.labelLastName.Text = "Last name:";
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point( 12, 99 );
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size( 110, 20 );
			this.labelPassword.Text = "Password:";
			// 
			// textEmail
			// 
			this.textEmail.Location = new System.Drawing.Point( 128, 12 );
			this.textEmail.Name = "textEmail";
			this.textEmail.Size = new System.Drawing.Size( 200, 20 );
			this.textEmail.TabIndex = 0;
			// 
			// textFirstName
			// 
			this.textFirstName.Location = new System.Drawing.Point( 128, 40 );
			this.textFirstName.Name = "textFirstName";
			this.textFirstName.Size = new System.Drawing.Size( 200, 20 );
			this.textFirstName.TabIndex = 1;
			// 
			// textLastName
			// 
			this.textLastName.Location = new System.Drawing.Point( 128, 68 );
			this.textLastName.Name = "textLastName";
			this.textLastName.Size = new System.Drawing.Size( 200, 20 );
			this.textLastName.TabIndex = 2;
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point( 128, 96 );
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size( 200, 20 );
			this.textPassword.TabIndex = 3;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point( 172, 132 );
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size( 75, 23 );
			this.buttonOK.TabIndex = 4;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler( this.buttonOK_Click );
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point( 253, 132 );
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size( 75, 23 );
			this.buttonCancel.TabIndex = 5;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormEdit
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size( 342, 167 );
			this.Controls.Add( this.labelEmail );
			this.Controls.Add( this.labelFirstName );
			this.Controls.Add( this.labelLastName );
			this.Controls.Add( this.labelPassword );
			this.Controls.Add( this.textEmail );
			this.Controls.Add( this.textFirstName );
			this.Controls.Add( this.textLastName );
			this.Controls.Add( this.textPassword );
			this.Controls.Add( this.buttonOK );
			this.Controls.Add( this.buttonCancel );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormEdit";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Edit Ralvavan user";
			this.Load += new System.EventHandler( this.FormEdit_Load );
			this.ResumeLayout( false );
		}
		#endregion

		private void FormEdit_Load( object sender, System.EventArgs e )
		{
			// Load runs after the caller has filled the public fields, so the values set before
			// ShowDialog are the ones shown here.
			this.Text = "Edit Ralvavan user " + iUID.ToString();
			textEmail.Text = sEmail;
			textFirstName.Text = sFirstName;
			textLastName.Text = sLastName;
			textPassword.Text = sPassword;
		}

		private void buttonOK_Click( object sender, System.EventArgs e )
		{
			string sNewEmail = textEmail.Text.Trim();
			if ( sNewEmail == "" )
			{
				FormMain.WarningMessage( "Please enter the user's e-mail" );
				return;
			}

			// Passing iUID leaves this user's own row out of the count, so keeping the same e-mail
			// gives 0 and is allowed.
			long lResult = FormMain.database.CheckUser( sNewEmail, iUID );
			if ( lResult > 0 )
			{
				FormMain.WarningMessage( "The e-mail " + sNewEmail + " is already in use" );
				return;
			}
			if ( lResult < 0 )
			{
				// the engine has shown the error
				return;
			}

			// The placeholder left as it is keeps the stored password.
			string sHash = ( textPassword.Text == sPassword ) ? "" : Utils.HashPassword( textPassword.Text );
			if ( FormMain.database.UpdateUser( iUID, sNewEmail, textFirstName.Text.Trim(), textLastName.Text.Trim(), sHash ) < 0 )
			{
				return;
			}
			bNeedUpdate = true;
			this.DialogResult = DialogResult.OK;
		}
	}
}
