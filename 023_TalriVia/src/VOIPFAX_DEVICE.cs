using System;

namespace TalriVia
{
	public class VOIPFAX_DEVICE
	{
		public bool updated_info;
		public bool bootp_flag;

		public string DeviceID = String.Empty;
		public string Capabilities = String.Empty;
		public string IPAddress = String.Empty;
		public string Platform = String.Empty;
		public string Version = String.Empty;
		public string SerialNumber = String.Empty;
		public string Device { get { return DeviceID + " " + Platform; } }

		public override string ToString()
		{
			// A device in bootp mode shows a prompt to assign an address in place of its details.
			if (bootp_flag)
				return VoIPFaxSetupLib.vfs.get_string(VoIPFaxSetupLib.Strings.AssignAddrToGateway);
			else
				return DeviceID == String.Empty ?
					IPAddress : Device + " (" + IPAddress + ")";
		}
	}
}
