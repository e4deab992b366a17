using System;
using System.Linq;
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
				// Children with no "key" attribute, such as a clear element, are skipped.
				if((node.Attributes != null) && (node.Attributes["key"] != null) && (node.Attributes["key"].Value == strKey))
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
                // UpdateKey does not save, so the file is saved here as on the new-key path.
                saveToConfig();
                return;
            }

            // An appSettings node that is missing is created, so the first key has a place.
            if(appSettingsNode == null)
                appSettingsNode = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement("appSettings"));

            // Create the "key/value" pair
            XmlElement newKeyNode = xmlDoc.CreateElement("add");
            newKeyNode.SetAttribute("key", strKey);
            newKeyNode.SetAttribute("value", strValue);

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

			// The children are copied first, as removing a node while enumerating its parent would
			// end the loop early; every entry with this key is removed.
			foreach(XmlNode node in appSettingsNode.ChildNodes.Cast<XmlNode>().ToList())
			{
				if((node.Attributes != null) && (node.Attributes["key"] != null) && (node.Attributes["key"].Value == strKey))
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
				if((node.Attributes != null) && (node.Attributes["key"] != null) && (node.Attributes["key"].Value == strKey))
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
			foreach(XmlNode node in xmlDoc.SelectNodes("configuration/appSettings/*"))
			{
				if((node.Attributes != null) && (node.Attributes["key"] != null) && (node.Attributes["key"].Value == strKey))
					return node.Attributes["value"].Value;
			}

			// A missing key, a missing appSettings node and an empty value all return an empty string.
			return string.Empty;
		}
		#endregion
	}
}
