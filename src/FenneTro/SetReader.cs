using System;
using System.Xml;

namespace FenneTro
{
	/// <summary>
	/// Reads and writes the appSettings key/value pairs of a configuration file.
	/// </summary>
	public class SetReader
	{
		/// <summary>
		/// Stays null until loadFromConfig runs; every other method dereferences it, so load first.
		/// </summary>
		private XmlDocument xmlDoc = null;
		/// <summary>
		/// Only set when the load succeeds, so a failed load leaves saves with no file name.
		/// </summary>
		private string sFileName = null;

		#region Public Methods
		/// <summary>
		/// A load failure is logged, not thrown, leaving an empty document in place.
		/// </summary>
		public void loadFromConfig(string sFile)
		{
			xmlDoc = new XmlDocument();
			try
			{
				// load the xml file
				xmlDoc.Load(sFile);
				// Store the name of this file for later reference
				sFileName = sFile;
			}
			catch(Exception ex)
			{
				Logger.Instance.Write(LogEventType.SingleError, "SetReader.loadFromConfig: " + ex.Message);
			}
		}

		public bool KeyExists(string strKey)
		{
			XmlNode appSettingsNode = xmlDoc.SelectSingleNode("configuration/appSettings");
			if(appSettingsNode == null)
				return false;

			foreach(XmlNode node in appSettingsNode)
			{
				// A child with attributes but no "key" attribute makes this throw.
				if((node.Attributes != null) && (node.Attributes["key"].Value == strKey))
					return true;
			}
			
			return false;
		}

        public void AddKey(string strKey, string strValue)
        {
            // Get the node that has all the appsettings. "key/value" pairs
            XmlNode appSettingsNode = xmlDoc.SelectSingleNode("configuration/appSettings");

            // Check to see if the key is already there. If it is, just update the value
            if(KeyExists(strKey))
            {
                // Update the value of the existing key
                UpdateKey(strKey, strValue);
                // UpdateKey does not save, so this path changes the file only in memory.
                return;
            }

            // Create the "key/value" pair
            XmlNode newKeyNode = appSettingsNode.FirstChild.Clone();
            newKeyNode.Attributes["key"].Value = strKey;
            newKeyNode.Attributes["value"].Value = strValue;

            // Add the "key/value" pair to the list
            appSettingsNode.AppendChild(newKeyNode);

            // save back to the file
            try
            {
                xmlDoc.Save(sFileName);
            }
            catch(Exception ex)
            {
				Logger.Instance.Write(LogEventType.SingleError, "SetReader.AddKey: " + ex.Message);
            }
        }

		/// <summary>
		/// Changes stay in memory until saveToConfig runs.
		/// </summary>
		public void DeleteKey(string strKey)
		{
			if(!KeyExists(strKey))
				return;

			XmlNode appSettingsNode = xmlDoc.SelectSingleNode("configuration/appSettings");

			// Removing a node while enumerating its parent can end the loop early; only one match
			// per call is certain.
			foreach(XmlNode node in appSettingsNode)
			{
				if((node.Attributes != null) && (node.Attributes["key"].Value == strKey))
					appSettingsNode.RemoveChild(node);
			}
		}

		public void UpdateKey(string strKey, string newValue)
		{
			// If the key isn't already there, add it
			if(!KeyExists(strKey))
			{
				// AddKey and UpdateKey call each other, but each only does so after its own
				// KeyExists check, so they do not recurse.
				AddKey(strKey, newValue);
				return;
			}

			// Get a node that will point us to each key/value pair
			XmlNode appSettingsNode = xmlDoc.SelectSingleNode("configuration/appSettings");

			// Go through each "key/value" pair and find the key we want
			foreach(XmlNode node in appSettingsNode)
			{
				// If the key is found...
				if((node.Attributes != null) && (node.Attributes["key"].Value == strKey))
				{
					// Every entry with this key is updated, not just the first.
					node.Attributes["value"].Value = newValue; // Update the value
				}
			}
		}

		public void saveToConfig()
		{
			try
			{
				xmlDoc.Save(sFileName);
			}
			catch(Exception ex)
			{
				Logger.Instance.Write(LogEventType.SingleError, "SetReader.saveToConfig: " + ex.Message);
			}
		}

		public string GetValue(string strKey)
		{
			foreach(XmlNode node in xmlDoc.SelectSingleNode("configuration/appSettings"))
			{
				if((node.Attributes != null) && (node.Attributes["key"].Value == strKey))
					return node.Attributes["value"].Value;
			}

			// A missing key and an empty value both return an empty string; a missing appSettings
			// node throws here instead.
			return string.Empty;
		}
		#endregion
	}
}
