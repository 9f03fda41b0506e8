/*
 * Stores application settings as one XML file per program, at
 * DataPath\CompanyName\ExeName\ExeName.xml, and acts as the .NET settings provider for them. Reads
 * go through a static cache keyed by ApplicationName. The cache holds the file's root element, or
 * null when no file exists, and the file is parsed on the first read for that name. Writes rebuild
 * the whole file from the given values and then reload the cache, so later reads see what was
 * saved. DataPath is static and shared, so it has to be chosen before the first read or write.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia.SharedUtility {

	[SettingsProvider(typeof(CustomSettingsProvider))]
	public class CustomSettingsProvider : SettingsProvider, IApplicationSettingsProvider {
		/// <summary>
		/// Read on every file lookup; Global.SetConfigDataPath replaces it for the whole process.
		/// </summary>
		public static Environment.SpecialFolder DataPath = Environment.SpecialFolder.CommonApplicationData;

		public override string ApplicationName { get; set; }
		public override string Description => string.Empty;
		public override string Name => "CustomSettingsProvider";

		/// <summary>
		/// Creates the company folder and then the program folder inside it when they are missing,
		/// so the returned path always has an existing parent folder.
		/// </summary>
		private string getConfigFile() {
			string assembly = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
			string company = Application.CompanyName;
			string folder = Environment.GetFolderPath(DataPath);

			string fullFolder = Path.Combine(folder, company);
			if (!Directory.Exists(fullFolder)) {
				Directory.CreateDirectory(fullFolder);
			}
			fullFolder = Path.Combine(fullFolder, assembly);
			if (!Directory.Exists(fullFolder)) {
				Directory.CreateDirectory(fullFolder);
			}
			return Path.ChangeExtension(Path.Combine(fullFolder, assembly), ".xml");
		}
		/// <summary>
		/// Shared by every instance. A null entry means the file was absent when last loaded; it
		/// stays cached, so the disk is not checked again on each read.
		/// </summary>
		private static Dictionary<string, XmlNode> configs = new Dictionary<string, XmlNode>();
		/// <summary>
		/// Both callers hold the lock on configs while this runs. A file that fails to parse throws
		/// from doc.Load and leaves the cache unchanged.
		/// </summary>
		private void loadConfig() {
			string configFile = getConfigFile();
			if (File.Exists(configFile)) {
				XmlDocument doc = new XmlDocument();
				doc.Load(configFile);
				configs[ApplicationName] = doc.DocumentElement;
			} else {
				configs[ApplicationName] = null;
			}
		}


		/// <summary>
		/// The settings base may leave ApplicationName unset after this call (Mono's does), and the
		/// cache below is keyed by it, so it starts as the product name.
		/// </summary>
		public override void Initialize(string name, NameValueCollection values) { ApplicationName = Application.ProductName; }

		/// <summary>
		/// Each property keeps its default unless the root has a child element with the property's
		/// name. In that case the element's text, trimmed of CR, LF and spaces, becomes the
		/// serialized value; for example &lt;Width&gt;\n 640 \n&lt;/Width&gt; yields "640".
		/// </summary>
		public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection) {
			lock (configs) {
				if (!configs.ContainsKey(ApplicationName)) {
					loadConfig();
				}
				SettingsPropertyValueCollection returnCollection = new SettingsPropertyValueCollection();
				XmlNode config = configs[ApplicationName];
				if (config == null) {
					foreach (SettingsProperty setting in collection) {
						returnCollection.Add(new SettingsPropertyValue(setting));
					}
				} else {
					foreach (SettingsProperty setting in collection) {
						SettingsPropertyValue value = new SettingsPropertyValue(setting);
						XmlNode node = config.SelectSingleNode(setting.Name);
						if (node != null) {
							string s = node.InnerText.Trim('\r', '\n', ' ');
							value.SerializedValue = s;
							value.IsDirty = true;
						}
						returnCollection.Add(value);
					}
				}
				return returnCollection;
			}
		}

		/// <summary>
		/// Overwrites the file with a Config root holding one element per value. Each element gets
		/// the serialized form when there is one, else the value itself if it is a string, else
		/// empty text.
		/// </summary>
		public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection) {
			XmlTextWriter xw = new XmlTextWriter(getConfigFile(), System.Text.Encoding.UTF8);

			xw.WriteStartElement("Config");
			foreach (SettingsPropertyValue setting in collection) {
				if (setting.SerializedValue == null) {
					if (setting.PropertyValue != null && setting.PropertyValue.GetType() == typeof(string)) {
						xw.WriteElementString(setting.Name, (string)setting.PropertyValue);
					} else {
						xw.WriteElementString(setting.Name, "");
					}
				} else {
					xw.WriteElementString(setting.Name, (string)setting.SerializedValue);
				}
			}
			xw.WriteEndElement();
			xw.Close();
			// Replaces the cached root with the one just written, so the next GetPropertyValues
			// reads the new values without reparsing on demand.
			lock (configs) { loadConfig(); }
		}

		/// <summary>
		/// Only writes a trace line; the returned value holds the property's default.
		/// </summary>
		public SettingsPropertyValue GetPreviousVersion(SettingsContext context, SettingsProperty property) {
			Global.Trace("CustomSettingsProvider: GetPreviousVersion Not Implemented");
			return new SettingsPropertyValue(property);
		}

		public void Reset(SettingsContext context) {
			Global.Trace("CustomSettingsProvider: Reset Not Implemented");
		}

		public void Upgrade(SettingsContext context, SettingsPropertyCollection properties) {
			Global.Trace("CustomSettingsProvider: Upgrade Not Implemented");
		}
	}
}
