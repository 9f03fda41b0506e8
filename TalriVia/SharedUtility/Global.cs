/*
 * Process-wide helpers: a name-to-object configuration store, a generator of increasing ids, and
 * trace, event-log and error-box output. The event-log helper keeps its EventLog in the same store
 * under the key "EventLog", so that key is shared with callers' own entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TalriVia.SharedUtility {
	public static class Global {
		private  static Dictionary<string, object> ConfigData = new Dictionary<string, object>();
		/// <summary>
		/// Changes where CustomSettingsProvider looks for its file, so it needs to run before
		/// settings are first read.
		/// </summary>
		public static void SetConfigDataPath(Environment.SpecialFolder DataPath) {
			CustomSettingsProvider.DataPath = DataPath;
		}
		public static bool ConfigContainsKey(string itemName) {
			lock(ConfigData) { return ConfigData.ContainsKey(itemName); }
		}
		public static void ConfigRemoveItem(string itemName) {
			if(ConfigData.ContainsKey(itemName)) { ConfigData.Remove(itemName); }
		}
		/// <summary>
		/// A missing key gives default(T). Otherwise the stored object is cast to T: a value of
		/// another type throws InvalidCastException, and a stored null with a value-type T throws
		/// NullReferenceException.
		/// </summary>
		public static T GetConfig<T>(string propertyName) {
			if(ConfigData.ContainsKey(propertyName)) {
				return (T)ConfigData[propertyName];
			}
			return default(T);
		}
		public static T GetConfig<T>(string propertyName, T defaultValue) {
			if(ConfigData.ContainsKey(propertyName)) {
				return (T)ConfigData[propertyName];
			}
			return defaultValue;
		}
		public static void SetConfig(string propertyName, object propertyValue) {
			lock(ConfigData) { ConfigData[propertyName] = propertyValue; }
		}
		[Obsolete()]
		public static object ConfigGetItem(string itemName) {
			lock(ConfigData) { return ConfigData[itemName]; }
		}
		[Obsolete()]
		public static object ConfigGetItem(string itemName, object defaultValue) {
			lock(ConfigData) { if(ConfigData.ContainsKey(itemName)) { return ConfigData[itemName]; } else { return defaultValue; } }
		}
		[Obsolete()]
		public static void ConfigSetItem(string itemName, object value) {
			lock(ConfigData) { ConfigData[itemName] = value; }
		}

private  static long lastUniqueId;
		/// <summary>
		/// Uses the clock's ticks but never returns the same or a smaller value twice. If two calls
		/// fall in the same tick, and both read 1000, the second returns 1001.
		/// </summary>
		public static long GetUniqueId() {
			long result = 0;
			lock(typeof(Global)) {
				result = DateTime.Now.Ticks;
				if(result <= lastUniqueId) {
					result = lastUniqueId + 1;
				}
				lastUniqueId = result;
			}
			return result;
		}

		public static void Trace(string message) {
			// hh is the 12-hour clock, so morning and afternoon times print alike.
			System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("hh:mm:ss.fff") + " " + message);
		}
		public static void WinEvent(string message) {
			EventLog log;
			// The log and its source are set up once and then reused from the store; creating a
			// missing source needs administrator rights.
			if(ConfigData.ContainsKey("EventLog")) {
				log = GetConfig<EventLog>("EventLog");
			} else {
				string assembly = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
				log = new EventLog("Application");
				if(!EventLog.SourceExists(assembly)) {
					EventSourceCreationData data = new EventSourceCreationData(assembly, "Application");
					EventLog.CreateEventSource(data);
				}
				log.Source = assembly;
				ConfigData.Add("EventLog", log);
			}
			log.WriteEntry(message);
		}
		public static void ShowError(Exception err) {
			System.Diagnostics.Trace.WriteLine(err.ToString());
			// Frame 1 is the method that called ShowError, and its name becomes the message box
			// title.
			StackFrame parent = new StackFrame(1);

			MessageBox.Show(err.Message, parent.GetMethod().Name, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}
}
