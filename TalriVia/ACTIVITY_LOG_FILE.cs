/*
 * Writes timestamped XML event elements into a rolling set of dated log files in one folder, one
 * CRLF-terminated line per event, and serves paged reads of those files forward or backward.
 * write_event serializes each event into a reusable memory buffer under the instance lock. It
 * rolls to a new file when none is open, the day changes or the size limit would be reached, and
 * then appends the buffer. new_log_file_name picks the new name and deletes the oldest files
 * beyond the count limit. query turns a key of the form name:begin,end into a file and position,
 * lets the nested LogQuery scan lines with a block reader, and answers with a new key the caller
 * passes back for the next page.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace TalriVia
{
	public class ACTIVITY_LOG_FILE
	{
		/// <summary>
		/// Prefix shared by every log file name and by the directory search pattern
		/// "&lt;base&gt;*.log".
		/// </summary>
		private string m_base_name;
		private FileStream m_fs;
		/// <summary>
		/// Reusable buffer holding one serialized event plus its line ending; it is emptied before
		/// each event and copied to the file afterwards.
		/// </summary>
		private MemoryStream m_ms;
		/// <summary>
		/// Writes into m_ms, so serialized events land in the buffer and not in the file.
		/// </summary>
		private XmlTextWriter m_xml_tw;
		private string m_log_path;
		/// <summary>
		/// Day of month of the last chosen file name, or -1 before the first one; a different day
		/// in write_event forces a new file.
		/// </summary>
		private int m_last_log_day;
		/// <summary>
		/// The yyyy-MM-dd text of the last chosen name, compared as a string to reset the index
		/// when the date advances.
		/// </summary>
		private string m_last_log_now_str;
		/// <summary>
		/// Byte limit checked against the current file length plus the pending event; the file is
		/// replaced once the sum reaches it.
		/// </summary>
		private int m_max_file_size;
		private int m_max_file_count;
		/// <summary>
		/// Created on the first query, or whenever a query key names no file.
		/// </summary>
		private LogQuery m_query;
		/// <summary>
		/// Optional second destination; every event is also passed to it, whether or not the file
		/// write succeeded.
		/// </summary>
		private TalriVia.LogServices.UniversalLogWriter ulw;
		
		internal ACTIVITY_LOG_FILE(string log_path, string name, int max_file_size, int max_file_count, TalriVia.LogServices.UniversalLogWriter ulw)
			: this(log_path, name, max_file_size, max_file_count)
		{
			this.ulw = ulw;
		}
		
		/// <summary>
		/// CR LF follows each event, and the query readers use these line ends to find event
		/// boundaries.
		/// </summary>
		byte [] eol = { 13, 10 };
		byte [] utf8_preamble = Encoding.UTF8.GetPreamble();
		
		public ACTIVITY_LOG_FILE(string log_path, string name, int max_file_size, int max_file_count)
		{
			m_log_path = log_path;
			m_base_name = name;
			
			m_fs = null;
			m_ms = new MemoryStream(256);
			m_xml_tw = new XmlTextWriter(m_ms, Encoding.UTF8);
			m_last_log_day = -1;
			m_last_log_now_str = string.Empty;
			m_query = null;
			
			// Flushing and then truncating discards any bytes the writer produced on creation,
			// such as an encoding preamble, so the buffer starts empty. File preambles are written
			// separately in write_event.
			m_xml_tw.Flush();
			m_ms.SetLength(0);
			
			set_log_info(max_file_size, max_file_count);
		}
		
		/// <summary>
		/// Query-only form: no buffer or writer is created, and the empty base name makes the
		/// search pattern "*.log" match every log file in the folder.
		/// </summary>
		public ACTIVITY_LOG_FILE(string log_path)
		{
			m_log_path = log_path;
			m_base_name = string.Empty;
			
			m_fs = null;
			m_ms = null;
			m_xml_tw = null;
			m_query = null;
		}
		
		public void set_log_info(int max_file_size, int max_file_count)
		{
			m_max_file_size = max_file_size;
			m_max_file_count = max_file_count;
		}
		
		/// <summary>
		/// Takes no lock itself; write_event calls it while holding the lock.
		/// </summary>
		public void close()
		{
			if (m_fs != null)
			{
				m_fs.Close();
				m_fs = null;
			}
		}
		
		public void flush()
		{
			lock(this)
			{
				if (m_fs != null)
					m_fs.Flush();
			}
		}
		
		/// <summary>
		/// The payload comes from the reader if one is given, else from the stream (closed when its
		/// reader is disposed), else from xml_str. Exceptions while building or writing the file
		/// are swallowed, and the method returns true.
		/// </summary>
		public bool write_event(DateTime now, string process, string brief_message, XmlTextReader xml_input, Stream xml_stream_input, string xml_str)
		{
			try
			{
				if (xml_input != null)
				{
					xml_str = xml_input.ReadOuterXml();
				}
				else if (xml_stream_input != null)
				{
					using (StreamReader sr = new StreamReader(xml_stream_input, Encoding.UTF8))
						xml_str = sr.ReadToEnd();
				}
				
				lock (this)
				{
					m_ms.SetLength(0);
					
					m_xml_tw.WriteStartElement("Event");
					// Sortable time pattern, then a dot and three-digit milliseconds, so 7 ms
					// gives the suffix ".007".
					m_xml_tw.WriteAttributeString("Time", now.ToString("s") + "."  + now.Millisecond.ToString("D3"));
					m_xml_tw.WriteAttributeString("Process", process);
					m_xml_tw.WriteAttributeString("Message", brief_message);
					
					// The payload goes in unescaped as the element's content, so it has to be XML
					// text already. A null payload gives an Event with attributes only.
					if (xml_str != null)
						m_xml_tw.WriteRaw(xml_str);
					
					m_xml_tw.WriteEndElement();
					m_xml_tw.Flush();
					
					m_ms.Write(eol, 0, 2);
					
					// Example: with a limit of 1000, a 950-byte file and a 60-byte event sum to
					// 1010, so the file is closed and a new name is chosen before writing.
					if (m_fs == null ||
						now.Day != m_last_log_day ||
						m_fs.Seek(0, SeekOrigin.End) + m_ms.Length >= m_max_file_size)
					{
						close();
						try
						{
							// The pending length lets the naming logic decide whether the newest
							// file is too full for this event.
							string file_name = new_log_file_name(now, (int)m_ms.Length);
							bool file_exists = File.Exists(file_name);
							
							m_fs = new FileStream(file_name, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
							// Only a brand-new file gets the UTF-8 preamble, because appending to
							// an existing file would otherwise put it mid-file.
							if (!file_exists)
								m_fs.Write(utf8_preamble, 0, utf8_preamble.Length);
						}
						catch(Exception exc)
						{
							Trace.WriteLine("Log create: " + exc.Message);
							close();
							throw;
						}
					}
					// The whole event is copied in one write while the lock is held, so events
					// from concurrent callers do not interleave within a line.
					m_ms.WriteTo(m_fs);
				}
			}
			catch {}
			
			if (ulw != null)
			{
				try
				{
					if (string.IsNullOrEmpty(xml_str))
					{
						ulw.Write(LogServices.LogEventType.tevInformation, brief_message, string.Empty, m_base_name, process);
					}
					else
					{
						// The last argument is true only when the payload starts with '<'.
						ulw.WriteWithData(LogServices.LogEventType.tevNormal, brief_message, string.Empty, m_base_name, process, xml_str, (xml_str[0] == '<'));
					}
				}
				catch {}
			}
			
			return true;	// ignore failures
		}
		
		
		/// <summary>
		/// Returns whether a response was emitted. An exception is reported through
		/// response.set_status with -1, and the method then returns false.
		/// </summary>
		public bool query(string key, bool forward_query, int max_line_count, DISPATCH_RESPONSE response)
		{
			bool emitted_response = false;
			try
			{
				FileInfo target_log_file = null;
				PARSED_KEY parsed_key = new PARSED_KEY(key);
				
				lock(this)
				{
					// The query reads the files, so events still in the writer's buffer go out first
					if (m_fs != null)
						m_fs.Flush();
					FileStream fs = null;
					try
					{
						// A key without a file name starts a fresh scan, forward from the first
						// sorted file or backward from the last. With no log files, nothing is
						// emitted and the method returns false.
						if (parsed_key.log_file_base_name == null || m_query == null)
						{
							m_query = new LogQuery();
							SortedList<string, FileInfo> sorted_files = get_current_sorted_logs();
							if (sorted_files == null)
								goto EXIT_QUERY;
							target_log_file = sorted_files.Values[forward_query ? 0 : sorted_files.Count - 1];
						}
						else
						{
							// Open log file indicated by key
							fs = m_query.open_file(Path.Combine(m_log_path, parsed_key.log_file_base_name));
							// Forward reading continues from the key's end offset. At or past the
							// file length it moves to the next newer file at offset 0, or, if
							// there is none, repeats the same key with no events.
							if (forward_query)
							{
								// see if the key points at the end of this log
								if (parsed_key.block_end_offset >= fs.Length)
								{
									// the key is for the end of the log, so see if we have another one
									// the next one needs to start at 0
									var sorted_files = get_current_sorted_logs();
									if (sorted_files != null && sorted_files.Count > 1)
									{
										int idx = parsed_key.log_index_in_sorted_list(sorted_files);
										if (idx >= 0 && idx < sorted_files.Count - 1)
										{
											target_log_file = sorted_files.Values[idx + 1];
											parsed_key.block_end_offset = 0;
											goto TARGET_LOG_FILE_DETERMINED;
										}
									}
									// no newer log, so report the current position without events
									emitted_response = m_query.emit_query_response(fs, parsed_key.block_begin_offset, parsed_key.block_end_offset, null, response);
									goto EXIT_QUERY;
								}
							}
							else
							{
								// reverse query - check to see if the log is positioned at the beginning
								if (parsed_key.block_begin_offset == 0)
								{
									// Backward reading continues from the key's begin offset. At 0
									// it moves to the previous file, or, if there is none, repeats
									// the key with no events.
									var sorted_files = get_current_sorted_logs();
									if (sorted_files != null && sorted_files.Count > 1)
									{
										int idx = parsed_key.log_index_in_sorted_list(sorted_files);
										if (idx > 0)
										{
											target_log_file = sorted_files.Values[idx - 1];
											goto TARGET_LOG_FILE_DETERMINED;
										}
									}
									emitted_response = m_query.emit_query_response(fs, parsed_key.block_begin_offset, parsed_key.block_end_offset, null, response);
									goto EXIT_QUERY;
								}
							}
						}
					// Reached after a fresh start or a move to a neighbour file; otherwise fs is
					// still the file the key named.
					TARGET_LOG_FILE_DETERMINED:
						if (target_log_file != null)
						{
							if (fs != null)
								fs.Close();
							fs = m_query.open_file(target_log_file.FullName);
							if (!forward_query)
							{
								// Example: a 500-byte file gives a start of 499, its final byte,
								// which is normally the LF ending the last event.
								parsed_key.block_begin_offset = ((int)fs.Length);
								if (parsed_key.block_begin_offset > 0)
									parsed_key.block_begin_offset--;	// go to the last char of the log
							}
						}
						
						if (forward_query)
							emitted_response = m_query.read_forward(fs, parsed_key.block_end_offset, max_line_count, response);
						else
							emitted_response = m_query.read_backward(fs, parsed_key.block_begin_offset, max_line_count, response);
					EXIT_QUERY:;
					}
					finally
					{
						if (fs != null)
							fs.Close();
					}
				}
			}
			catch(Exception exc)
			{
				response.set_status(-1, exc.Message, exc.StackTrace);
			}
			
			return emitted_response;
		}
		
		#region Support Functions
		
		/// <summary>
		/// Parsed query key "name:begin,end". An empty or null key gives a null name and zero
		/// offsets, and any other malformed key throws "Bad key".
		/// </summary>
		private struct PARSED_KEY
		{
			static char[] comma_array = { ',' };
			
			public int block_begin_offset;
			public int block_end_offset;
			public string log_file_base_name;
			
			public PARSED_KEY(string key)
			{
				if (!string.IsNullOrEmpty(key))
				{
					try
					{
						int idx = key.IndexOf(":");
						if (idx != -1)
						{
							log_file_base_name = key.Substring(0, idx);
							// The name has to be a bare file name. "a/b:1,2" fails because
							// Path.GetFileName returns "b", and an empty name, "." and ".." fail
							// too.
							if (log_file_base_name.Length == 0 ||
								log_file_base_name == "." ||
								log_file_base_name == ".." ||
								log_file_base_name != Path.GetFileName(log_file_base_name))
								throw new FormatException();
							// Example: "x.log:120,480" gives begin 120 and end 480. A missing
							// comma or a non-number throws and turns into "Bad key".
							string[] start_end = key.Substring(idx + 1).Split(comma_array);
							block_begin_offset = Convert.ToInt32(start_end[0]);
							block_end_offset = Convert.ToInt32(start_end[1]);
							return;
						}
					}
					catch{}
					throw new Exception("Bad key");
				}
				
				block_begin_offset = block_end_offset = 0;
				log_file_base_name = null;
			}
			
			/// <summary>
			/// Scans from the last entry down, comparing names case-insensitively, and returns the
			/// position, or -1 when the file is not in the list.
			/// </summary>
			public int log_index_in_sorted_list(SortedList<string, FileInfo> sorted_files)
			{
				// search for log_name in array
				int idx = sorted_files.Count;
				while (--idx >= 0)
				{
					if (log_file_base_name.Equals(sorted_files.Values[idx].Name, StringComparison.OrdinalIgnoreCase))
						break;
				}
				return idx;
			}
		}
		
		/// <summary>
		/// Splits a name of the form base[date#index].log. Without '#', only the date is set and
		/// the index stays 0. Without both brackets, every field stays null or 0.
		/// </summary>
		private class PARSE_LOG_FILE_NAME
		{
			public string log_name;
			public string log_date_str;
			public int log_index;
			
			public PARSE_LOG_FILE_NAME(string log_file_name)
			{
				int left_bracket = log_file_name.IndexOf("[");
				if (left_bracket != -1)
				{
					int right_bracket = log_file_name.IndexOf("]", left_bracket+1);
					if (right_bracket != -1)
					{
						log_name = log_file_name.Substring(0, left_bracket);
						int pound_index = log_file_name.IndexOf('#', left_bracket+1);
						if (pound_index > 0)
						{
							log_date_str = log_file_name.Substring(left_bracket+1, pound_index - left_bracket - 1);
							log_index = int.Parse(log_file_name.Substring(pound_index + 1, right_bracket - pound_index - 1));
						}
						else
						{
							log_date_str = log_file_name.Substring(left_bracket+1, right_bracket - left_bracket - 1);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Builds base[yyyy-MM-dd#index].log in the log folder. The index starts from the newest
		/// file's index and grows by one when that file has today's date and cannot take the
		/// pending bytes. It resets to 0 when the date has advanced since the previous call on this
		/// instance.
		/// </summary>
		private string new_log_file_name(DateTime now, int additional_bytes_pending_write)
		{
			string now_str = now.ToString("yyyy-MM-dd");
			
			int last_log_index = 0;
			try
			{
				SortedList<string, FileInfo> found = get_current_sorted_logs();
				if (found != null)
				{
					int count = found.Count;
					// The last entry of the sorted list is taken as the newest file.
					FileInfo file_info = found.Values[count-1];
					
					PARSE_LOG_FILE_NAME parsed_log_file_name = new PARSE_LOG_FILE_NAME(file_info.Name);
					last_log_index = parsed_log_file_name.log_index;
					
					// Make sure we don't go across the end of our logging
					if (parsed_log_file_name.log_date_str == now_str &&
						file_info.Length + additional_bytes_pending_write >= m_max_file_size)
					{
						last_log_index++;
						count++;
					}
					
					// clean up any extra logs
					if (count > m_max_file_count)
					{
						// The count includes the file about to be created. With a limit of 5, five
						// files and a full newest one give a count of 6, so the first sorted file
						// is deleted.
						int excess = count - m_max_file_count;
						for (int i = 0; i < excess; ++i)
						{
							// delete them quietly - if one fails to delete, then it will be
							// replaced below anyway
							try
								{ found.Values[i].Delete(); }
							catch {}
						}
					}
				}
			}
			catch
			{
			}
			
			// Skipped on the first call, while m_last_log_day is still -1; yyyy-MM-dd strings
			// compare in date order.
			if (m_last_log_day != -1 &&
				string.Compare(now_str, m_last_log_now_str) > 0)
				last_log_index = 0;
			
			m_last_log_day = now.Day;
			m_last_log_now_str = now_str;
			
			return Path.Combine(m_log_path, m_base_name + "[" + now_str + "#" + last_log_index + "]" + ".log");
		}
		
		/// <summary>
		/// Returns the matching files keyed by name, ordered by the shared sorter, or null when
		/// none match or the folder cannot be read. Callers treat the first entry as oldest and the
		/// last as newest.
		/// </summary>
		public SortedList<string, FileInfo> get_current_sorted_logs()
		{
			try
			{
				DirectoryInfo di = new DirectoryInfo(m_log_path);
				
				FileInfo[] file_array = di.GetFiles(m_base_name + "*.log");
				if (file_array.Length > 0)
				{
					SortedList<string, FileInfo> sorted_logs = new SortedList<string, FileInfo>(file_array.Length, EVENT_LOG_SERVICE_FILE.LOG_FILE_SORTER.lfs);
					foreach (FileInfo log_fi in file_array)
					{
						sorted_logs.Add(log_fi.Name, log_fi);
					}
					return sorted_logs;
				}
			}
			catch {}
			
			return null;
		}
		
		#endregion
		
		private class LogQuery
		{
			/// <summary>
			/// A line that reaches this size is emitted as it stands, and collection starts again.
			/// </summary>
			const int MAX_EVENT_SIZE = 16384;
			static byte[] utf8_preamble = Encoding.UTF8.GetPreamble();
			
			/// <summary>
			/// Collects events from start_offset toward the end of the file, stopping at
			/// max_line_count events or at the end. The End offset it reports is one past the last
			/// byte read.
			/// </summary>
			public bool read_forward(FileStream fs, long start_offset, int max_line_count, DISPATCH_RESPONSE response)
			{
				try
				{
					List<string> events = new List<string>();
					byte[] ev_array = new byte[MAX_EVENT_SIZE];
					int ev_index = 0;
					
					BYTE_READER br = new BYTE_READER(fs, start_offset);
					int state = 0;
					for (;;)
					{
						byte b;
						if (br.read_forward(out b) == false)
						{
							state = -1;	// EOF
						}
						else
						{
							// Skips the preamble bytes at offsets 0 to 2 so they never become part
							// of the first event.
							if ((br.file_offset <= 2) && (utf8_preamble[br.file_offset] == b))
								continue;
							
							if (ev_index == MAX_EVENT_SIZE)
							{
								state = 1;	// Cut off
							}
							else
							{
								ev_array[ev_index++] = b;
								if (b == 10)
								{
									// found an eol
									state = 1;
									// A newline ends an event only when the last non-whitespace
									// byte before it is '>'. Otherwise the payload held a line
									// break, and collection continues across it.
									int i = ev_index;
									while (--i >= 0)
									{
										byte ch = ev_array[i];
										if (ch == 10 || ch == 13 || ch == (byte)' ')
											continue;
										if (ch != (byte)'>')
											state = 0;
										break;
									}
									// Drops the LF and any CR just before it.
									if (state != 0)
									{
										// we have a good line - strip any trailing crlf's
										if (--ev_index > 0 && ev_array[ev_index - 1] == (byte)'\r')
											ev_index--;	// strip the trailing carriage return
									}
								}
							}
						}
						if (state != 0)
						{
							// The end of the file after the last newline is no event
							if (state > 0 || ev_index > 0)
								events.Add(Encoding.UTF8.GetString(ev_array, 0, ev_index));
							if (events.Count >= max_line_count || state < 0)
								break;
							
							state = ev_index = 0;
						}
					}
					// Example: starting at 0 in a 10-byte file, the last byte read is at 9, so End
					// is 10. That equals the length, so the next forward query moves to the newer
					// file.
					return emit_query_response(fs, start_offset, br.file_offset + 1, events, response);
				}
				catch(Exception exc)
				{
					response.set_status(-1, exc.Message, exc.StackTrace);
				}
				return false;
			}
			
			/// <summary>
			/// Walks from start_offset toward the start of the file and returns events oldest
			/// first. Begin becomes the offset of the last byte read: normally the LF before the
			/// earliest returned event, or 0 at the start of the file.
			/// </summary>
			public bool read_backward(FileStream fs, long start_offset, int max_line_count, DISPATCH_RESPONSE response)
			{
				try
				{
					List<string> events = new List<string>();
					byte[] ev_array = new byte[MAX_EVENT_SIZE];
					int ev_index = MAX_EVENT_SIZE;
					
					BYTE_READER br = new BYTE_READER(fs, start_offset);
					int state = 0;
					// Bytes read before the first LF are a partial line and are ignored. When
					// start_offset is itself an LF, collection begins with the next byte.
					bool start_collecting = false;
					for (;;)
					{
						byte b;
						if (br.read_backward(out b) == false)
						{
							state = -1;	// EOF
						}
						else
						{
							if ((br.file_offset <= 2) && (utf8_preamble[br.file_offset] == b))
								continue;
							
							if (ev_index == 0)
							{
								state = 1;	// Cut off
							}
							else if (start_collecting)
							{
								ev_array[--ev_index] = b;
								if (b == 10)
								{
									// found an eol
									state = 1;
									// A newline starts an event only when the first non-whitespace
									// byte after it is '<' not followed by '/'. Otherwise it is a
									// break inside a payload, and collection continues.
									int i = ev_index;
									while (i < MAX_EVENT_SIZE)
									{
										byte ch = ev_array[i++];
										if (ch == 10 || ch == 13 || ch == (byte)' ')
											continue;
										if (ch != (byte)'<' || ev_array[i] == (byte)'/')
											state = 0;
										break;
									}
									if (state != 0)
									{
										// we have a good line
										ev_index++;		// strip leading eol
									}
								}
							}
							else if (b == 10)
							{
								start_collecting = true;
							}
						}
						if (state != 0)
						{
							if (start_collecting)
							{
								// A trailing CR left from the CRLF is dropped.
								int len = MAX_EVENT_SIZE - ev_index;
								if (len > 1 && ev_array[ev_index + len - 1] == (byte)'\r')
									len--;		// strip the trailing carriage return
								events.Add(Encoding.UTF8.GetString(ev_array, ev_index, len));
							}
							
							if (events.Count >= max_line_count || state < 0)
								break;
							
							state = 0;
							ev_index = MAX_EVENT_SIZE;
						}
					}
					// Events were collected newest first, so reversing puts them in file order.
					events.Reverse();
					return emit_query_response(fs, br.file_offset, start_offset, events, response);
				}
				catch(Exception exc)
				{
					response.set_status(-1, exc.Message, exc.StackTrace);
				}
				return false;
			}
			
			/// <summary>
			/// The Key tag joins the file name and offsets as name:begin,end, the form PARSED_KEY
			/// reads back. With null events, only the position tags are written and there is no
			/// Events section.
			/// </summary>
			public bool emit_query_response(FileStream m_fs, long block_begin_offset, long block_end_offset, List<string> events, DISPATCH_RESPONSE response)
			{
				string logfile_name = Path.GetFileName(m_fs.Name);
				
				string begin_offset_str = block_begin_offset.ToString();
				string end_offset_str = block_end_offset.ToString();
				
				response.AddTag("Count", (events != null) ? events.Count : 0);
				response.AddTag("LogSize", ((int)m_fs.Length));
				response.AddTag("LogFile", logfile_name);
				response.AddTag("Begin", begin_offset_str);
				response.AddTag("End", end_offset_str);
				response.AddTag("Key", (logfile_name + ":" + begin_offset_str + "," + end_offset_str));
				
				if (events != null)
				{
					response.BeginSection("Events");
					{
						XmlTextWriter xmlw = response.xml_text_writer;
						foreach (string s in events)
						{
							// Events are written unescaped, exactly as they were read from the
							// file.
							xmlw.WriteRaw(s);
						}
					}
					response.EndSection();
				}
				
				return true;
			}
			
			public FileStream open_file(string full_file_name)
			{
				return new FileStream(full_file_name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
			
			/// <summary>
			/// Buffered byte source for one direction per instance. file_offset is the offset of
			/// the byte most recently returned; it starts at start_offset, and the first byte does
			/// not move it.
			/// </summary>
			class BYTE_READER
			{
				private const int READ_BLOCK_SIZE = 8192;
				
				FileStream fs;
				long start_offset;
				public long file_offset;
				
				long bytes_remaining;
				byte[] buffer;
				int bytes_in_buffer;
				int index;
				int bytes_output;
				
				public BYTE_READER(FileStream fs, long start_offset)
				{
					this.fs = fs;
					this.start_offset = file_offset = start_offset;
				}
				
				public bool read_forward(out byte the_byte)
				{
					if (buffer == null)
					{
						buffer = new byte[READ_BLOCK_SIZE];
						
						// The first forward call seeks to start_offset and counts the bytes to the
						// end; reads then go in 8192-byte blocks.
						bytes_remaining = fs.Length - start_offset;
						fs.Seek(start_offset, SeekOrigin.Begin);
					}
					
					if (index >= bytes_in_buffer)
					{
						if (bytes_remaining == 0)
						{
							the_byte = 0;
							return false;
						}
						
						bytes_in_buffer = (bytes_remaining >= READ_BLOCK_SIZE) ? READ_BLOCK_SIZE : ((int)bytes_remaining);
						bytes_remaining -= bytes_in_buffer;
						
						fs.Read(buffer, 0, bytes_in_buffer);
						
						index = 0;
					}
					
					the_byte = buffer[index++];
					if (bytes_output++ > 0)
						file_offset++;
					return true;
				}
				
				public bool read_backward(out byte the_byte)
				{
					if (buffer == null)
					{
						buffer = new byte[READ_BLOCK_SIZE];
						
						// Example: start_offset 10000 gives 10001 bytes. The first block covers
						// offsets 1809 to 10000 and is consumed from its end, and the second
						// covers 0 to 1808.
						bytes_remaining = start_offset + 1;
					}
					
					if (index <= 0)
					{
						if (bytes_remaining == 0)
						{
							the_byte = 0;
							return false;
						}
						
						bytes_in_buffer = (bytes_remaining >= READ_BLOCK_SIZE) ? READ_BLOCK_SIZE : ((int)bytes_remaining);
						bytes_remaining -= bytes_in_buffer;
						
						// After the subtraction, bytes_remaining is the offset where this block
						// starts.
						fs.Seek(bytes_remaining, SeekOrigin.Begin);
						
						fs.Read(buffer, 0, bytes_in_buffer);
						
						index = bytes_in_buffer;
					}
					
					the_byte = buffer[--index];
					if (bytes_output++ > 0)
						file_offset--;
					return true;
				}
			}
		}
	}
}
