// Stand-in for the FaxSDK interface of the NetSat fax service provider (Interface=2 in
// NSDesktopService.xml): the fax SDK engine, and the provider's classes that drive it
// (FAXSDK_CONFIG, FAXSDK_FAX), are not in the repository. Only the members the provider calls are
// here. The provider reaches FAXSDK_FAX only once its licence check at STARTUP has passed; the
// configuration reports no devices, and every operation ends in "engine not available".
using System;
using System.Xml;

namespace TalriVia
{
	internal class FAXSDK_CONFIG : INTERFACE_CONFIG, IDisposable
	{
		public FAXSDK_CONFIG(XmlNode cfg_node, out bool match_tag_device_count)
		{
			NSFaxServiceProvider.log.write(LOG_TYPE.Error, FAXSDK_FAX.not_available);
			match_tag_device_count = false;
		}

		public void Dispose()
		{
		}
	}

	internal class FAXSDK_FAX : FAX_API
	{
		public enum SERVICE_ACTION { None, StartService }

		internal const string not_available = "The FaxSDK engine is not available";

		public void start_fdk_service() { throw new NotSupportedException(not_available); }
		public void sync_device_settings() { throw new NotSupportedException(not_available); }

		public override INTERFACE_CONFIG send_message(MAIN_CONFIG config, MY_REG_INFO reg_info, SEND_JOB sj) { throw new NotSupportedException(not_available); }
		public override bool track_submitted_message(THREAD_INFO rcv_and_cfg_thread, MAIN_CONFIG config, INTERFACE_CONFIG ic, SEND_JOB sj) { throw new NotSupportedException(not_available); }
		public override void delete_message(MAIN_CONFIG config, INTERFACE_CONFIG ic, string message_handle) { throw new NotSupportedException(not_available); }
		public override bool abort_message(MAIN_CONFIG config, INTERFACE_CONFIG ic, string message_handle) { throw new NotSupportedException(not_available); }
		public override int find_new_received_faxes(MAIN_CONFIG config) { throw new NotSupportedException(not_available); }
		public override void get_unprocessed_received_message(MAIN_CONFIG config, RECEIVE_JOB rj, UNPROC_RCV_MSG urm) { throw new NotSupportedException(not_available); }
	}
}
