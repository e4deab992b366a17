/*
 * Requires a non-empty password typed the same way twice, then writes its hash and the hint text
 * into FormMain.settings and closes with DialogResult.OK. A refusal shows a warning and keeps the
 * dialog open.
 */
using System;
using System.Windows.Forms;

namespace FenneTro
{
	/// <summary>
	/// Sets the administrator password: OK leaves its hash and the hint in FormMain.settings.
	/// </summary>
	public class FormSetPassword : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.Label labelConfirm;
		private System.Windows.Forms.Label labelHint;
		private System.Windows.Forms.TextBox textPassword;
		private System.Windows.Forms.TextBox textConfirm;
		private System.Windows.Forms.TextBox textHint;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		public FormSetPassword()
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
			this.labelConfirm = new System.Windows.Forms.Label();
			this.labelHint = new System.Windows.Forms.Label();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.textConfirm = new System.Windows.Forms.TextBox();
			this.textHint = new System.Windows.Forms.TextBox();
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
			// labelConfirm
			// 
			this.labelConfirm.Location = new System.Drawing.Point( 12, 43 );
			this.labelConfirm.Name = "labelConfirm";
			this.labelConfirm.Size = new System.Drawing.Size( 110, 20 );
			this.labelConfirm.Text = "Confirm password:";
			// 
			// labelHint
			// 
			this.labelHint.Location = new System.Drawing.Point( 12, 71 );
			this.labelHint.Name = "labelHint";
			this.labelHint.Size = new System.Drawing.Size( 110, 20 );
			this.labelHint.Text = "Hint:";
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point( 128, 12 );
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size( 200, 20 );
			this.textPassword.TabIndex = 0;
			// 
			// textConfirm
			// 
			this.textConfirm.Location = new System.Drawing.Point( 128, 40 );
			this.textConfirm.Name = "textConfirm";
			this.textConfirm.PasswordChar = '*';
			this.textConfirm.Size = new System.Drawing.Size( 200, 20 );
			this.textConfirm.TabIndex = 1;
			// 
			// textHint
			// 
			this.textHint.Location = new System.Drawing.Point( 128, 68 );
			this.textHint.Name = "textHint";
			this.textHint.Size = new System.Drawing.Size( 200, 20 );
			this.textHint.TabIndex = 2;
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point( 172, 104 );
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size( 75, 23 );
			this.buttonOK.TabIndex = 3;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler( this.buttonOK_Click );
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point( 253, 104 );
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size( 75, 23 );
			this.buttonCancel.TabIndex = 4;
			this.buttonCancel.Text = "Cancel";
			// 
			// FormSetPassword
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size( 342, 139 );
			this.Controls.Add( this.labelPassword );
			this.Controls.Add( this.labelConfirm );
			this.Controls.Add( this.labelHint );
			this.Controls.Add( this.textPassword );
			this.Controls.Add( this.textConfirm );
			this.Controls.Add( this.textHint );
			this.Controls.Add( this.buttonOK );
			this.Controls.Add( this.buttonCancel );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormSetPassword";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Set the administrator password";
			this.ResumeLayout( false );
		}
		#endregion

		private void buttonOK_Click( object sender, System.EventArgs e )
		{
			// Checked before the confirmation, so an empty password is refused even when both
			// boxes are empty, unlike the empty-hash case that the login accepts.
			if ( textPassword.Text == "" )
			{
				FormMain.WarningMessage( "Please enter a password" );
				return;
			}
			if ( textPassword.Text != textConfirm.Text )
			{
				FormMain.WarningMessage( "The password and its confirmation differ" );
				return;
			}
			// Only the hash goes into settings, and the hint is stored exactly as typed, even when
			// it is empty.
			FormMain.settings.sPwdHash = Utils.HashPassword( textPassword.Text );
			FormMain.settings.sPwdHint = textHint.Text;
			this.DialogResult = DialogResult.OK;
		}
	}
}
