using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace FenneTro
{
	public class Utils
	{
		private const string sTokenChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

		/// <summary>
		/// Returns another running instance of this program, or null. Under Mono another instance
		/// does not carry the program's name but mono's; its command line names the program's exe.
		/// </summary>
		public static Process RunningInstance()
		{
			Process current = Process.GetCurrentProcess();
			string sExe = Path.GetFileName( Application.ExecutablePath ).ToLower();

			foreach ( Process p in Process.GetProcesses() )
			{
				if ( p.Id == current.Id )
				{
					continue;
				}
				if ( p.ProcessName == current.ProcessName )
				{
					return p;
				}
				if ( p.ProcessName.StartsWith( "mono" ) && RunsExe( p.Id, sExe ) )
				{
					return p;
				}
			}
			return null;
		}

		private static bool RunsExe( int iPid, string sExe )
		{
			try
			{
				foreach ( string sArg in File.ReadAllText( "/proc/" + iPid.ToString() + "/cmdline" ).Split( '\0' ) )
				{
					if ( Path.GetFileName( sArg ).ToLower() == sExe )
					{
						return true;
					}
				}
			}
			catch ( Exception )
			{
				// the process has ended, or the system has no /proc
			}
			return false;
		}

		/// <summary>
		/// A random token of iLength letters and digits.
		/// </summary>
		public static string GenerateToken( int iLength )
		{
			byte[] bytes = new byte[iLength];
			using ( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
			{
				rng.GetBytes( bytes );
			}
			StringBuilder sb = new StringBuilder( iLength );
			foreach ( byte b in bytes )
			{
				sb.Append( sTokenChars[b % sTokenChars.Length] );
			}
			return sb.ToString();
		}

		/// <summary>
		/// The hash under which every dialog stores a password: SHA-1 as upper-case hex.
		/// </summary>
		public static string HashPassword( string sPassword )
		{
			using ( SHA1 sha = SHA1.Create() )
			{
				StringBuilder sb = new StringBuilder();
				foreach ( byte b in sha.ComputeHash( Encoding.UTF8.GetBytes( sPassword ) ) )
				{
					sb.Append( b.ToString( "X2" ) );
				}
				return sb.ToString();
			}
		}
	}
}
