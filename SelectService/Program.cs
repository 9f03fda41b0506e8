using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/**********************************************************************
 * \class Program   
 * 
 * \brief Main entry point for SelectService
 *
 * Class implementation:
 * - Processes command line arguments and determines how to configure FaxabckService.
 * 
 **********************************************************************/
namespace TalriVia.SelectService
{
	internal static class Program
	{
		static internal Dictionary<FaxServiceConfig_Strings, string> strings = new Dictionary<FaxServiceConfig_Strings, string>();

		/**
		 * @fn		Main
		 * @brief	The main entry point for the application.
		 * 
		 * @param	void
		 * @return	N/A
		 *
		 * @warning	N/A
		 */
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Strings load before the running check, so a missing or unreadable resource entry
			// fails here even when the program would exit at once.
			load_resource_strings();

			//test to make sure FaxServiceConfig is not running
			if(ConfigureService.FaxServiceConfigIsRunning() == true)
			{
				// This text is fixed rather than taken from the loaded resource strings.
				MessageBox.Show("FaxServiceConfig is running.  Please terminate FaxServiceConfig before running this application.");
				return;
			}

			ConfigureService cfg = new ConfigureService();

			// Only the VOIP_FAX_PLUG_IN and EVVITOR products show the selection window; any other
			// value matches no case, so Main returns without configuring anything.
			switch(ConfigureService.GetInstalledProduct())
			{
			case ConfigureService.INSTALLED_PRODUCT.VOIP_FAX_PLUG_IN:
				Application.Run(new SelectServiceForm());
				break;
			case ConfigureService.INSTALLED_PRODUCT.NET_SATISFAXTION:
				//this is the only time the program should get configured automatically
				cfg.SetConfigured();
				// The flag is true only when the service already installed is the NetSat mode,
				// letting the configure call tell a re-run from a switch.
				cfg.ConfigureForNetSat(ConfigureService.GetInstalledService() == SETUP_MODE.NetSat);
				break;
			case ConfigureService.INSTALLED_PRODUCT.PORT_SERVER:
				//this is the only time the program should get configured automatically
				cfg.SetConfigured();
				cfg.ConfigureForPortServer(ConfigureService.GetInstalledService() == SETUP_MODE.PortServer, false);
				break;
			case ConfigureService.INSTALLED_PRODUCT.FOIP:
				//this is the only time the program should get configured automatically
				cfg.SetConfigured();
				cfg.ConfigureForFoIP(ConfigureService.GetInstalledService() == SETUP_MODE.IPFax, false);
				break;
			case ConfigureService.INSTALLED_PRODUCT.EVVITOR:
				Application.Run(new SelectServiceForm());
				return;
			}
		}

		static internal Bitmap get_resource_bitmap(FaxServiceConfig_Bitmaps bm)
		{
			System.Type type = typeof(FaxServiceConfig_Bitmaps);
			// The resource base name is the enum's type name, so the .resources file must be named
			// after FaxServiceConfig_Bitmaps.
			ResourceManager resource_manager = new ResourceManager(type.Name, type.Assembly);
			return ((Bitmap)resource_manager.GetObject(bm.ToString()));
		}

		static void load_resource_strings()
		{
			System.Type type = typeof(FaxServiceConfig_Strings);
			ResourceManager resource_manager = new ResourceManager(type.Name, type.Assembly);
			foreach(FaxServiceConfig_Strings s in System.Enum.GetValues(type))
			{
				// Every enum member needs a matching resource entry; Add throws on a duplicate
				// key, so this must run only once per process.
				strings.Add(s, FB_MSG.read_and_deserialize_msg(resource_manager, s.ToString()).brief_str);
			}
		}

	}

	/**********************************************************************
	 * \class Wow64   
	 * 
	 * \brief Provide access to kernel wow64 access
	 *
	 * Access the kernel32.dll
	 * 
	 **********************************************************************/
	class Wow64
	{
		[DllImport("kernel32.dll")]
		public static extern bool IsWow64Process(System.IntPtr process, ref bool wow64_process);
	}

} //namespace TalriVia.SelectService
