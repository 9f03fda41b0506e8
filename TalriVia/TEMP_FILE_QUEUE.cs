/*
 * Allocates paired request and response temp streams, either in memory or as uniquely named files
 * under a temp folder, and disposes of them afterwards. When files are kept, a queue caps how many
 * stay on disk by deleting the oldest beyond 100.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace TalriVia
{
	internal class TEMP_FILE_QUEUE
	{
		const int DEFAULT_CONTENT_LENGTH_IF_ZERO = 8192;
		const int MAX_TRACKED_TEMP_FILES = 100;

		Queue<string> temp_file_queue;
		readonly string m_temp_path;
		readonly bool m_temp_in_memory;

		public TEMP_FILE_QUEUE(string TempPath, bool temp_in_memory)
		{
			m_temp_path = TempPath;
			m_temp_in_memory = temp_in_memory;
		}

		public bool create_tmp_files
		(
			int    assumed_content_length,
			bool   alloc_for_request,
			out TMP_FILE_INFO tfi
		)
		{
			tfi = new TMP_FILE_INFO();
			try
			{
				if (m_temp_in_memory)
				{
					// A zero length guess becomes an initial MemoryStream capacity of 8192 bytes;
					// the stream can still grow.
					if (assumed_content_length==0)
						assumed_content_length = DEFAULT_CONTENT_LENGTH_IF_ZERO;
					if (alloc_for_request)
						tfi.request.new_MemoryStream(assumed_content_length);
					tfi.response.new_MemoryStream(assumed_content_length);
				}
				else
				{
					string base_name = get_unique_base_name();
					if (alloc_for_request)
						tfi.request.new_FileStream(base_name + "-Req.xml");
					tfi.response.new_FileStream(base_name + "-Rsp.xml");
				}
				tfi.opened = true;
			}
			catch
			{
				// On any failure both streams are closed and false is returned; close skips a
				// stream that was never created.
				tfi.request.close();
				tfi.response.close();
				return false;
			}
			return true;
		}

		static readonly string pid_str =
			"-" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString("X") + "-";

		static int id_next;

		/// <summary>
		/// Joins the low 40 bits of the UTC tick count in hex, the process id in hex and a 16-bit
		/// counter, e.g. ticks 1A2B3C4D5E, pid 0x4F0 and counter 7 give 1A2B3C4D5E-4F0-0007.
		/// </summary>
		public string get_unique_base_name()
		{
			return Path.Combine
			(
				m_temp_path,
				(DateTime.UtcNow.Ticks & 0xFFFFFFFFFF).ToString("X") + pid_str + 
				(System.Threading.Interlocked.Increment(ref id_next) & 0xFFFF).ToString("X4")
			);
		}

		public void close_temp_files(ref TMP_FILE_INFO tfi, bool keep_temp_files)
		{
			tfi.close();
			if (!m_temp_in_memory)
			{
				if (!keep_temp_files)
				{
					if (tfi.request.file_name != null)
					{
						try { File.Delete(tfi.request.file_name); }
						catch {}
					}
					try { File.Delete(tfi.response.file_name); }
					catch {}
				}
				else
				{
					lock (this)
					{
						// On the first kept close the queue is seeded from files already in the
						// folder, skipping names containing "copy". The current pair is not
						// enqueued on that call.
						if (temp_file_queue == null)
						{
							temp_file_queue = new Queue<string>(MAX_TRACKED_TEMP_FILES+2);
							foreach (FileInfo fi in 
								new System.IO.DirectoryInfo(m_temp_path).GetFiles("*.*"))
								if (fi.Name.IndexOf("copy",StringComparison.OrdinalIgnoreCase) < 0)
									temp_file_queue.Enqueue(fi.FullName);
						}
						else
						{
							if (tfi.request.file_name != null)
								temp_file_queue.Enqueue(tfi.request.file_name);
							temp_file_queue.Enqueue(tfi.response.file_name);
						}
						while (temp_file_queue.Count > MAX_TRACKED_TEMP_FILES)
							try { File.Delete(temp_file_queue.Dequeue()); }
							catch {}
					}
				}
			}
		}

		public static Exception get_create_temp_failure_exception()
		{
			return new Exception("HttpService: Can't create temps");
		}
	}
}
