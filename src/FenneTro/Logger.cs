using System;
using System.IO;

namespace FenneTro
{
	/// <summary>
	/// Appends one timestamped line per event, with its type, to the file named by LogPath.
	/// </summary>
	public class Logger
	{
		private static readonly Logger oInstance = new Logger();
		private static string sLogPath = "";

		public static string LogPath
		{
			get { return sLogPath; }
			set { sLogPath = value; }
		}

		public static Logger Instance
		{
			get { return oInstance; }
		}

		/// <summary>
		/// Nothing is written before LogPath is set, and a file that can't be written is skipped so
		/// that logging never stops the program.
		/// </summary>
		public void Write( LogEventType type, string sMessage )
		{
			if ( sLogPath == "" )
			{
				return;
			}
			lock ( oInstance )
			{
				try
				{
					File.AppendAllText( sLogPath, DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + " " + type.ToString() + ": " + sMessage.TrimEnd() + Environment.NewLine );
				}
				catch ( Exception )
				{
				}
			}
		}
	}
}
