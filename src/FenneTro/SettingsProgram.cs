namespace FenneTro
{
	/// <summary>
	/// The program's settings. Only sSQLPath, the description of the server used last, is kept in
	/// the file sPath; the password's hash and hint come from the database.
	/// </summary>
	public class SettingsProgram
	{
		private const string sKeySQLPath = "SQLPath";
		private SetReader reader = new SetReader();

		public string sPath = "";
		public string sSQLPath = "";
		public string sPwdHash = "";
		public string sPwdHint = "";

		/// <summary>
		/// Loads the file; with bAddMissing the keys that it lacks are added to it.
		/// </summary>
		public void ReadSettings( bool bAddMissing )
		{
			reader.loadFromConfig( sPath );
			if ( bAddMissing && ! reader.KeyExists( sKeySQLPath ) )
			{
				reader.AddKey( sKeySQLPath, sSQLPath );
			}
			sSQLPath = reader.GetValue( sKeySQLPath );
		}

		public void SaveSettings()
		{
			reader.UpdateKey( sKeySQLPath, sSQLPath );
			reader.saveToConfig();
		}
	}
}
