// Stand-in for the Windows Fax Service extended COM API (FAXCOMEXLib), which only Windows has.
// Just the members FAXSVC_UTILS calls. Registered device providers are kept where the fax
// service keeps them, under HKLM\SOFTWARE\Microsoft\Fax\Device Providers, in Mono's registry.
using System.Collections.Generic;
using Microsoft.Win32;

namespace FAXCOMEXLib
{
	public interface FaxServer
	{
		void Connect(string server_name);
		void Disconnect();
		void RegisterDeviceProvider(string guid, string friendly_name, string image_name, string tsp_name, int fspi_version);
		void UnregisterDeviceProvider(string unique_name);
		IEnumerable<FaxDeviceProvider> GetDeviceProviders();
	}

	public class FaxDeviceProvider
	{
		public string UniqueName { get; set; }
		public string FriendlyName { get; set; }
		public string ImageName { get; set; }
	}

	public class FaxServerClass : FaxServer
	{
		const string providers_key = @"SOFTWARE\Microsoft\Fax\Device Providers";

		/// <summary>
		/// Connect does nothing and never fails in this stub, unlike the real one, which fails when
		/// the fax server cannot be reached.
		/// </summary>
		public void Connect(string server_name) { }

		public void Disconnect() { }

		public void RegisterDeviceProvider(string guid, string friendly_name, string image_name, string tsp_name, int fspi_version)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(providers_key + "\\" + guid))
			{
				key.SetValue("FriendlyName", friendly_name);
				key.SetValue("ImageName", image_name);
				key.SetValue("ProviderName", tsp_name);
				key.SetValue("APIVersion", fspi_version);
			}
		}

		public void UnregisterDeviceProvider(string unique_name)
		{
			Registry.LocalMachine.DeleteSubKeyTree(providers_key + "\\" + unique_name, false);
		}

		public IEnumerable<FaxDeviceProvider> GetDeviceProviders()
		{
			List<FaxDeviceProvider> list = new List<FaxDeviceProvider>();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(providers_key))
				if (key != null)
					foreach (string name in key.GetSubKeyNames())
						using (RegistryKey p = key.OpenSubKey(name))
							list.Add(new FaxDeviceProvider { UniqueName = name, FriendlyName = (string)p.GetValue("FriendlyName"), ImageName = (string)p.GetValue("ImageName") });
			return list;
		}
	}
}
