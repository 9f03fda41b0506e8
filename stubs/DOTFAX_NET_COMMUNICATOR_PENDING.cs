// Placeholder, not a stand-in of outside code: 003's dotfax_communicator.2.cs, which holds the
// real DOTFAX_NET_COMMUNICATOR (DotFax's net ports over the IPFS client), stays out of the build
// until the IPFS client (IPFS_CLIENT, IPFS_ACTIVITY_LOG; issue 10) is in it. Until then
// DOTFAX_COMMUNICATOR keeps no net ports: opening them refuses. Delete this file when
// dotfax_communicator.2.cs comes into the build.
using System.Xml;

namespace TalriVia
{
	public class DOTFAX_NET_COMMUNICATOR
	{
		public void open(int receive_session_count, XmlNode ipfs_cfg_node)
		{
			FB_EXCEPTION.throw_fb_exception("DotFax net ports are not in this build (they wait on the IPFS client)");
		}

		public void close()
		{
		}

		public DOTFAX_SESSION start_send_port(DOTFAX_START_SEND_PORT start_send_port_params, bool uses_a_receive_session,
			DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, DOTFAX_DEBUG_CALLBACK debug_callback, SHOW show)
		{
			FB_EXCEPTION.throw_fb_exception("DotFax net ports are not in this build (they wait on the IPFS client)");
			return null;
		}

		public void set_start_receive_port_callback(DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback)
		{
		}

		public void set_receive_state(bool can_receive)
		{
		}
	}
}
