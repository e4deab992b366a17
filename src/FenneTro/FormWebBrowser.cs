using System;
using System.Windows.Forms;

namespace FenneTro
{
	/// <summary>
	/// Logs in to the Ralvavan site as a user: the browser opens the address given to the
	/// constructor, the title tells whom as, and WebAddress follows each navigation (null before
	/// any). The administrator closes it.
	/// </summary>
	public class FormWebBrowser : System.Windows.Forms.Form
	{
		private System.Windows.Forms.WebBrowser webBrowser1;
		private System.ComponentModel.Container components = null;

		private string sUrl;
		public string EMail = "";
		public string User = "";
		public string WebAddress = null;

		public FormWebBrowser( string url )
		{
			InitializeComponent();
			sUrl = url;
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
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.TabIndex = 0;
			this.webBrowser1.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler( this.webBrowser1_Navigated );
			// 
			// FormWebBrowser
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 800, 600 );
			this.Controls.Add( this.webBrowser1 );
			this.Name = "FormWebBrowser";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler( this.FormWebBrowser_Load );
			this.ResumeLayout( false );
		}
		#endregion

		private void FormWebBrowser_Load( object sender, System.EventArgs e )
		{
			this.Text = "Login as " + User + " <" + EMail + ">";
			webBrowser1.Navigate( sUrl );
		}

		private void webBrowser1_Navigated( object sender, WebBrowserNavigatedEventArgs e )
		{
			WebAddress = e.Url.ToString();
		}
	}
}
