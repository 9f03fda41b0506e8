/*
 * Plain record of a content type plus attachment and no-cache flags.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using System.Web;

namespace TalriVia
{
	class FB_CACHED_EXTENSION
	{
		public string content_type;
		public bool send_as_attachment;
		public bool browser_should_not_cache;
	}
}
