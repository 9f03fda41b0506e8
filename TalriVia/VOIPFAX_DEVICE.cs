using System;

namespace TalriVia
{
	/// <summary>
	/// A browsed device as the setup lists it; the browse record's fields (DeviceID,
	/// Capabilities, IPAddress, Platform, Version, SerialNumber) come from AUDIOCODES_BROWSE_BOARD.
	/// </summary>
	public class VOIPFAX_DEVICE : AUDIOCODES_BROWSE_BOARD
	{
		public bool updated_info;
		public bool bootp_flag;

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
