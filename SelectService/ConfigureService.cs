using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Data;
using System.Xml;


namespace TalriVia.SelectService
{
	/// <summary>
	/// This object is used to launch the sequence of installs
	/// </summary>
	public class ConfigureService
	{
		/// <summary>
		/// Which configuration the XML files in the startup folder currently hold; Unknown means
		/// no recognised configuration was found.
		/// </summary>
		public static SETUP_MODE setup_mode = SETUP_MODE.Unknown;
		public enum INSTALLED_PRODUCT {VOIP_FAX_PLUG_IN, NET_SATISFAXTION, PORT_SERVER, FOIP, EVVITOR};
		private SETUP_MODE InstalledService = SETUP_MODE.Unknown;
		private FBServiceController SController = new FBServiceController();
		/// <summary>
		/// All three modes swap the same three file names, so only the subfolder passed with the
		/// list decides which mode's copies are used.
		/// </summary>
		private string[] PSFiles ={"Global.xml", "FaxOverIPPlugin.xml", "FaxServiceConfig.xml"};
		private string[] NSFiles ={"Global.xml", "FaxOverIPPlugin.xml", "FaxServiceConfig.xml"};
		private string[] IPFiles ={"Global.xml", "FaxOverIPPlugin.xml", "FaxServiceConfig.xml"};

		public static GetProductKey.ValidateKey ValidatedKey = GetProductKey.ValidateKey.BadProduct;
		public static string StaticProgramName = "";
		private static string HKLM_reg_root;
		private static string HKCU_reg_root;

		//--------------------------------------------------------
		/// <summary>
		/// Determine which Product Initially installed this service.
		/// </summary>
		/// <returns>ProductName Name</returns>
		public static INSTALLED_PRODUCT GetInstalledProduct()
		{
			// Check Registry Key for "product key" value 
			string ProductName = get_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "Product", "");
			// Reading the key also sets the static ValidatedKey as a side effect, so callers that
			// need it must call this method first.
			string KeyString =get_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "product key", "");
			ValidatedKey = GetProductKey.validate_key(KeyString);
			switch (ProductName)
			{
				case "MS Fax Plug-In" :
					return INSTALLED_PRODUCT.PORT_SERVER;
				case "NET SatisFAXtion Plug In for Microsoft Fax" :
					return INSTALLED_PRODUCT.NET_SATISFAXTION;
				case "VoIP Plug-In for Microsoft-Fax" :
					return INSTALLED_PRODUCT.VOIP_FAX_PLUG_IN;
				case "SelteTra Plug-In for Microsoft-Fax" :
					return INSTALLED_PRODUCT.EVVITOR;
			}
			// An empty, missing or unrecognised product name falls back to the VoIP plug-in, never
			// to FOIP, which no product name maps to.
			return INSTALLED_PRODUCT.VOIP_FAX_PLUG_IN;
		}

		//--------------------------------------------------------
		/// <summary>
		/// Find out if FaxServiceConfig is still running.  Since setup runs by running
		/// FaxServiceConfig.Exe with parameters, FaxServiceConfig will still be running
		/// when setup is done so we need to be sure that FaxServiceConfig.exe finishes
		/// before we are going to do anything
		/// </summary>
		/// <returns>true if FaxServiceConfig is running</returns>
		public static bool FaxServiceConfigIsRunning()
		{
			bool Result = false;
			string FilePath = Path.Combine(Application.StartupPath, "FaxServiceConfig.exe");
			try
			{
				// Opening the executable for writing fails while a process has it loaded, so any
				// failure counts as still running. A missing file is created by OpenWrite rather
				// than reported.
				FileStream ConfigExe = File.OpenWrite(FilePath);
				if (ConfigExe == null)
				{
					// OpenWrite throws instead of returning null, so in practice only the catch
					// below reports the tool as running.
					Result = true;
				}
				else
				{
					ConfigExe.Close();
				}
			}
			catch
			{
				Result = true;
			}
			return Result;
		}

		//--------------------------------------------------------
		public static SETUP_MODE GetInstalledService()
		{
			string FilePath = Path.Combine(Application.StartupPath, "FaxOverIPPlugin.xml");
			if(File.Exists(FilePath))
			{
				XmlDocument XMLDoc = new XmlDocument();
				XMLDoc.Load(FilePath);
				
				// Interface "0" means NET SatisFAXtion, and "2" is shared by IP fax and Port
				// Server; the clientinstalled registry flag tells those two apart.
				XmlNode Interface = XMLDoc.SelectSingleNode("Configuration/FaxServiceProvider/Interface");
				if (Interface != null)
				{
					switch (Interface.InnerText)
					{
						case "0":
							return SETUP_MODE.NetSat;
						case "2":
							// Any stored value other than "0" counts as Port Server, including a
							// value other than "1".
							if (get_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "ClientInstalled", "0") != "0")
							{
								return SETUP_MODE.PortServer;
							}
							return SETUP_MODE.IPFax;
					}
					// A missing Interface node skips this message; only an unknown value shows it.
					// Both cases return None.
					show_error("Your configuration is invalid.  Please re-install the software");
				}
			}
			// A missing file or Interface node means no mode is installed, so
			// PrepareForServiceChange has nothing to remove.
			return SETUP_MODE.Unknown;
		}

		//--------------------------------------------------------
		public void ConfigureForEvvitor()
		{
			SController.SetStartUpAutomatic("FaxOverIPPlugin");
			SetClientInstalled("0");
			string FilePath = Path.Combine(Application.StartupPath, "FaxServiceConfig.exe");
			// This path is quoted because the startup folder may contain spaces;
			// LaunchFSCForInstall passes no path.
			string ParamString = "/install \"" +Path.Combine(Application.StartupPath, "FaxSetupProperties.xml") + "\"";
			Launch(FilePath, ParamString);
		}

		//--------------------------------------------------------
		public void PrepareEvvitorFiles()
		{
			PrepareForServiceChange();
			InstallFiles("IP", IPFiles);
		}

		//--------------------------------------------------------
		public void ConfigureForNetSat(bool ServiceInstalled)
		{
			if (!ServiceInstalled)
			{
				PrepareForServiceChange();
				InstallFiles("NS", NSFiles);
			}
			// NetSat calls the overload without /autonext and leaves the startup type and the
			// clientinstalled flag unchanged.
			LaunchFSCForInstall();
		}

		//--------------------------------------------------------
		/// <summary>
		/// Setup the files and launch the FaxServiceConfig to configure
		/// the Generic service
		/// </summary>
		public void ConfigureForFoIP(bool ServiceInstalled, bool ValidProductKey)
		{
			if (!ServiceInstalled)
			{
				PrepareForServiceChange();
				InstallFiles("IP", IPFiles);
				SController.SetStartUpAutomatic("FaxOverIPPlugin");
				SetClientInstalled("0");
			}
			LaunchFSCForInstall(ValidProductKey);
		}

		//--------------------------------------------------------
		/// <summary>
		/// Setup the files and launch the FaxServiceConfig to configure
		/// the Port Server service
		/// </summary>
		public void ConfigureForPortServer(bool ServiceInstalled, bool ValidProductKey)
		{
			// If the service is already installed, only the tool is relaunched; files, startup
			// type and flag stay as they are.
			if (!ServiceInstalled)
			{
				PrepareForServiceChange();
				InstallFiles("PS", PSFiles);
				SController.SetStartUpAutomatic("FaxOverIPPlugin");
				// "1" marks Port Server; GetInstalledService reads this flag to tell it apart from
				// IP fax.
				SetClientInstalled("1");
			}
			LaunchFSCForInstall(ValidProductKey);
		}

		//--------------------------------------------------------
		public void SetConfigured()
		{
			set_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "Configured", "true");
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Setup the clientinstalled flag for the services.  clientnstalled
		/// means that this product is using Port-Server
		/// </summary>
		/// <param name="Service">"1" is Port Server, "0" is any other product</param>
		public void SetClientInstalled(string Service)
		{
			set_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "ClientInstalled", Service);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Uninstall any prior Fax over IP services and files
		/// </summary>
		public void PrepareForServiceChange()
		{
			// Order matters: the tool must finish uninstalling before the service is stopped and
			// its files are copied back, or the files would change under it.
			InstalledService = GetInstalledService();
			switch (InstalledService)
			{
				case SETUP_MODE.IPFax:
					LaunchFSCForUninstall();
					SController.SetStartUpManual("FaxOverIPPlugin");
					SController.stop_service("FaxOverIPPlugin", 30);
					UninstallFiles("IP", IPFiles);
					break;
				// The NetSat branch leaves the startup type and the service's running state
				// unchanged.
				case SETUP_MODE.NetSat:
					LaunchFSCForUninstall();
					UninstallFiles("NS", NSFiles);
					break;
				case SETUP_MODE.PortServer:
					LaunchFSCForUninstall();
					SController.SetStartUpManual("FaxOverIPPlugin");
					SController.stop_service("FaxOverIPPlugin", 30);
					UninstallFiles("PS", PSFiles);
					break;
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Launch a program
		/// </summary>
		/// <param name="fileName">Full path to the filename that we are going to execute</param>
		/// <param name="Arguments">parameters for the command line</param>
		/// <returns>The started process</returns>
		public Process Launch(string fileName, string Arguments)
		{
			// The Process object is returned even when Start fails, so callers get an unstarted
			// process; WaitForExit on it throws, which LaunchFSCForUninstall swallows.
			Process ReturnProcess = new Process();
			try
			{
				ProcessStartInfo ProcessStartData = new ProcessStartInfo();
				ProcessStartData.UseShellExecute = true;
				ProcessStartData.FileName = fileName;
				ProcessStartData.Arguments = Arguments;
				ReturnProcess.StartInfo = ProcessStartData;
				ReturnProcess.Start();
			}
			catch (Exception e)
			{
				show_error(e.ToString());
			}
			return ReturnProcess;
		}

		// locations:
		// SourcePath is source real directory
		// DestPath is destination real directory
		//-------------------------------------------------------------------
		public void CopyFiles(string SourcePath, string DestPath, string[] ConfigFiles)
		{
			// for each configuration file, copy them to the
			// content directory
			foreach (string SourceFile in ConfigFiles)
			{
				// The target file is deleted first because File.Copy without overwrite throws if
				// the target exists. A failed copy after that leaves the target missing.
				string SourceFileName = Path.Combine(SourcePath, SourceFile);
				string DestFileName = Path.Combine(DestPath, SourceFile);
				
				// if the destination file exits, delete it
				if(File.Exists(DestFileName))
					File.Delete(DestFileName);

				// copy the file
				try
				{
					File.Copy(SourceFileName, DestFileName);
				}
				catch(Exception e)
				{
					// One failed file does not stop the rest, so a mode can end up with mixed file
					// sets.
					show_error("Copy failed: "+e.Message);
				}
			}
		}

		//-------------------------------------------------------------------
		private void InstallFiles(string SubFolder, string[] ConfigFIles) 
		{
			CopyFiles(Path.Combine(Application.StartupPath, SubFolder), Application.StartupPath, ConfigFIles);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// The files are stored in all 3 folders (NS, PS and IP).  
		/// This method copies the current version of the files from
		/// the staging folder back to the subfolder
		/// </summary>
		/// <param name="SubFolder">Which subfolder the file is in</param>
		public void UninstallFiles(string SubFolder, string[] ConfigFIles)
		{
			// This copies the live files back into the mode's subfolder so changes made in that
			// mode are kept for the next time it is installed.
			CopyFiles(Application.StartupPath, Path.Combine(Application.StartupPath, SubFolder), ConfigFIles);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Launch FaxServiceConfig with the command line that tells it to
		/// uninstall and then wait for it to complete so that we don't
		/// change out the files out from under it
		/// </summary>
		public void LaunchFSCForUninstall()
		{
			string FilePath = Path.Combine(Application.StartupPath, "FaxServiceConfig.exe");
			Process FSCProcess = Launch(FilePath, "/uninstall");
			try
			{
				FSCProcess.WaitForExit();
			}
			catch { }
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Launch FaxServiceConfig with the command line that tells it to
		/// install.  If we pass valid, then automatically advance screens
		/// </summary>
		/// <param name="ValidProductKey">true if the ProductKey is valid</param>
		public void LaunchFSCForInstall(bool ValidProductKey)
		{
			string FSCInstallCommands = "/install";
			if (ValidProductKey)
			{
				FSCInstallCommands += " /autonext";
			}
			string FilePath = Path.Combine(Application.StartupPath, "FaxServiceConfig.exe");
			Launch(FilePath, FSCInstallCommands);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Launch FaxServiceConfig with the command line that tells it to
		/// install.
		/// </summary>
		public void LaunchFSCForInstall()
		{
			string FilePath = Path.Combine(Application.StartupPath, "FaxServiceConfig.exe");
			Launch(FilePath, "/install");
		}

		//-------------------------------------------------------------------
		internal static string get_HKLM_reg_root()
		{
			// Loaded lazily on first use. If loading failed, the root stays null and every call
			// retries the load and shows the error again.
			if (HKLM_reg_root == null) set_reg_roots();
			return HKLM_reg_root;
		}

		//-------------------------------------------------------------------
		internal static string get_HKCU_reg_root()
		{
			if (HKCU_reg_root == null) set_reg_roots();
			return HKCU_reg_root;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Loads the xml file that contains the registry paths
		/// </summary>
		private static void set_reg_roots()
		{
			try
			{
				XmlDocument xml_doc = new XmlDocument();

				// load the messages xml file
				string xml_doc_path = Path.Combine(Application.StartupPath, "Resources\\GENERIC_MSG_CLASS.xml");

				// if the file is not found, try the backup
				if (!File.Exists(xml_doc_path))
					xml_doc_path = Path.Combine(Application.StartupPath, "Resources\\messages.xml");
				// GENERIC_MSG_CLASS.xml takes precedence; messages.xml is read only when it is
				// missing.
				xml_doc.Load(xml_doc_path);

				// get the x0000000F registry path
				HKLM_reg_root = get_fixed_reg_path(xml_doc, "*/class_x00000000/x0000000F", Registry.LocalMachine.Name);
				HKCU_reg_root = get_fixed_reg_path(xml_doc, "*/class_x00000000/x00000011", Registry.CurrentUser.Name);
			}
			catch (Exception ex)
			{
				show_error("Unable to locate registry paths:\r\n\r\n"+ex.Message);
			}
		}

		//--------------------------------------------------------
		/// <summary>
		/// Gets a registry path relative to the HKLM registry path and removes the unnecessary
		/// leading "\" in the path
		/// </summary>
		/// <param name="xml_doc">The xml document to extract the registry path from</param>
		/// <param name="xpath">The xpath to get the path from</param>
		/// <param name="reg_key_name">The name of hive for the key</param>
		/// <returns>The registry path without the hive name</returns>
		private static string get_fixed_reg_path(XmlDocument xml_doc, string xpath, string reg_key_name)
		{
			// A missing node makes SelectSingleNode return null and this throws, which
			// set_reg_roots catches and reports.
			string regpath = xml_doc.SelectSingleNode(xpath).InnerText;

			// strip off "HKEY_LOCAL_MACHINE" and the last "\" in the string that happen to be at the front of the returned path
			regpath = regpath.Replace(reg_key_name, "");
			// Example: "HKEY_LOCAL_MACHINE\Software\X" becomes "Software\X" after the hive name is
			// removed and the separators are trimmed.
			return regpath.Trim(new char[] { '\\' });
		}


		//-------------------------------------------------------------------
		/// <summary>
		/// Read the name of the service from the registry.  The case can vary
		/// from product to product since this path just lists what was installed
		/// here
		/// </summary>
		/// <returns>The name of the service</returns>
		public static string get_service_name()
		{
			return get_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "ServiceName", "");
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Get a value from the registry
		/// </summary>
		/// <param name="key_path">The path to the Reg key</param>
		/// <param name="value_name">The name of the value to get</param>
		/// <param name="default_value">The default value if it is not present</param>
		/// <returns>The value retrieved, default_value if it was not found</returns>
		private static string get_reg_str(RegistryKey root_key, string key_path, string value_name, string default_value)
		{
			RegistryKey subkey = null;
			string str = default_value;
			try
			{
				subkey = Utils.RegOpenSubKey(root_key, key_path);
				if (subkey != null)
				{
					object val = subkey.GetValue(value_name);
					if (val != null)
					{
						str = val.ToString();
					}
				}
			}
			catch {}
			// The key is closed outside the try so it is released even if GetValue throws. Any
			// read failure silently yields the default.
			if (subkey != null)
				subkey.Close();

			// This only returns null when the caller passed a null default and the value is
			// absent.
			if (str == null)
				return null;
			return str.Trim();
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Set a value in the registry
		/// </summary>
		/// <param name="key_path">The path to the Reg key</param>
		/// <param name="value_name">The name of the value to get</param>
		/// <param name="new_value">The value to set</param>
		/// <returns>True if it succeeded otherwise false</returns>
		private static bool set_reg_str(RegistryKey root_key, string key_path, string value_name, string new_value)
		{
			RegistryKey subkey = null;
			bool success = true;
			try
			{
				subkey = Utils.RegOpenSubKey(root_key, key_path, true);
				// A subkey that fails to open shows an error but still returns true; only an
				// exception returns false.
				if (subkey != null)
					subkey.SetValue(value_name, new_value);
				else
				{
					show_error("Registry configuration failed: Failed to open subkey");
				}
			}
			catch (Exception e)
			{
				show_error("Registry configuration failed: "+e.Message);
				success = false;
			}
			if (subkey != null)
				subkey.Close();
			return success;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Display an error dialog
		/// </summary>
		/// <param name="error">The error message to display</param>
		public static void show_error(string error)
		{
			show_error(null, error);
		}

		//-------------------------------------------------------------------
		//  display the error message
		internal static void show_error(IWin32Window parent, string error) 
		{
			// A null parent lets MessageBox pick the owner; the caption is whatever
			// StaticProgramName holds at call time.
			MessageBox.Show(parent, error, StaticProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		//-------------------------------------------------------------------
		public static void SaveProductKey(string ProductKeyText)
		{
			set_reg_str(Registry.LocalMachine, get_HKLM_reg_root(), "product key", ProductKeyText);
		}
	}
}
