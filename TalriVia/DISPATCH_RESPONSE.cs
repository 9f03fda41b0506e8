using System.IO;
using System.Xml;

namespace TalriVia
{
	/// <summary>
	/// A service's reply, written into the dispatch's XmlTextWriter: sections and tags, the
	/// status of the work in hand (Status, StatusNum, and a detail written as StatusExt), and a
	/// rollback of what was written since a marked point.
	/// </summary>
	public class DISPATCH_RESPONSE : XML_TEXT_TAGLIST
	{
		public string Status = "Command Complete";
		public int StatusNum;
		string status_detail;

		int depth;				// sections begun and not ended
		int rollback_depth;
		long rollback_position = -1;

		public DISPATCH_RESPONSE(XmlTextWriter xml_text_writer)
			: base(xml_text_writer)
		{
		}

		public new void BeginSection(string name)
		{
			base.BeginSection(name);
			depth++;
		}

		public new void EndSection()
		{
			base.EndSection();
			depth--;
		}

		public void set_status(long status_num, string status, string detail = null)
		{
			StatusNum = (int)status_num;
			Status = status;
			status_detail = detail;
		}

		public void AddStatus()
		{
			AddTag("Status", Status);
			AddTag("StatusNum", StatusNum);
		}

		public void AddStatus(string status, int status_num)
		{
			set_status(status_num, status);
			AddStatus();
		}

		public void add_final_status()
		{
			AddStatus();
			if (!string.IsNullOrEmpty(status_detail))
				AddTag("StatusExt", status_detail);
		}

		public void set_rollback_position()
		{
			// An empty raw write ends a start tag still open, so the mark falls after its '>'.
			xml_text_writer.WriteRaw(string.Empty);
			xml_text_writer.Flush();
			Stream stream = xml_text_writer.BaseStream;
			rollback_position = (stream != null && stream.CanSeek) ? stream.Position : -1;
			rollback_depth = depth;
		}

		/// <summary>
		/// Ends the sections begun since the mark, then cuts the output back to the mark; with no
		/// mark, or output that can't seek, only the sections are ended.
		/// </summary>
		public void rollback()
		{
			while (depth > rollback_depth)
				EndSection();
			xml_text_writer.Flush();

			if (rollback_position >= 0)
			{
				Stream stream = xml_text_writer.BaseStream;
				stream.SetLength(rollback_position);
				stream.Position = rollback_position;
			}
		}
	}
}
