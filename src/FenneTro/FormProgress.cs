/*
 * Lets a worker thread report a range, a position, a text and the end of its work through
 * IProgressCallback, while the Cancel button raises a flag that the worker polls. Every report
 * stores its value under oLock and then queues ShowProgress on the UI thread with BeginInvoke.
 * ShowProgress copies the stored state to the label and bar, and it closes the form once End has
 * been reported. Reports made before the window exists are only stored, and Load shows them.
 */
using System;
using System.Windows.Forms;

namespace FenneTro
{
	/// <summary>
	/// Shows the progress of a worker thread. The worker's calls only store what they report; the
	/// controls are brought up to date on the UI thread, or by Load when the dialog has no window yet.
	/// </summary>
	public class FormProgress : System.Windows.Forms.Form, IProgressCallback
	{
		private System.Windows.Forms.Label labelText;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button buttonCancel;
		private System.ComponentModel.Container components = null;

		private readonly object oLock = new object();
		/// <summary>
		/// Written by the UI thread and read by the worker through IsAborting without the lock, so
		/// it is volatile to make the write visible across threads.
		/// </summary>
		private volatile bool bAborting = false;
		private bool bEnded = false;
		private int iMinimum = 0;
		private int iMaximum = 0;
		private int iValue = 0;
		private string sText = "";

		public FormProgress()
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
			this.labelText = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelText
			// 
			this.labelText.Location = new System.Drawing.Point( 12, 12 );
			this.labelText.Name = "labelText";
			this.labelText.Size = new System.Drawing.Size( 360, 20 );
			this.labelText.TabIndex = 0;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point( 12, 38 );
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size( 360, 20 );
			this.progressBar1.TabIndex = 1;
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point( 297, 68 );
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size( 75, 23 );
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler( this.buttonCancel_Click );
			// 
			// FormProgress
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 384, 101 );
			this.ControlBox = false;
			this.Controls.Add( this.labelText );
			this.Controls.Add( this.progressBar1 );
			this.Controls.Add( this.buttonCancel );
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FormProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Load += new System.EventHandler( this.FormProgress_Load );
			this.ResumeLayout( false );
		}
		#endregion

		#region IProgressCallback
		public void Begin( int minimum, int maximum )
		{
			lock ( oLock )
			{
				iMinimum = minimum;
				iMaximum = maximum;
				iValue = minimum;
			}
			UpdateControls();
		}

		public void SetText( string text )
		{
			lock ( oLock )
			{
				sText = text;
			}
			UpdateControls();
		}

		public void StepTo( int val )
		{
			lock ( oLock )
			{
				iValue = val;
			}
			UpdateControls();
		}

		public bool IsAborting
		{
			get { return bAborting; }
		}

		public void End()
		{
			lock ( oLock )
			{
				bEnded = true;
			}
			UpdateControls();
		}
		#endregion

		private void UpdateControls()
		{
			lock ( oLock )
			{
				if ( ! IsHandleCreated )
				{
					return;
				}
			}
			BeginInvoke( new MethodInvoker( ShowProgress ) );
		}

		private void ShowProgress()
		{
			lock ( oLock )
			{
				labelText.Text = sText;
				progressBar1.Minimum = iMinimum;
				progressBar1.Maximum = iMaximum;
				// Clamps into the range before assigning, because ProgressBar rejects a value
				// outside Minimum..Maximum; for example, a range of 0..10 with StepTo(15) shows
				// 10.
				progressBar1.Value = Math.Min( Math.Max( iValue, iMinimum ), iMaximum );
				if ( bEnded )
				{
					Close();
				}
			}
		}

		private void FormProgress_Load( object sender, System.EventArgs e )
		{
			UpdateControls();
		}

		private void buttonCancel_Click( object sender, System.EventArgs e )
		{
			bAborting = true;
			buttonCancel.Enabled = false;
		}
	}
}
