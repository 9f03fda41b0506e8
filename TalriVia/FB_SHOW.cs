/*
 * Writes debug text to a per-instance text file or to a caller-supplied callback, optionally
 * prefixing each entry with a date, a clock time or the seconds elapsed since a stored tick count.
 * open picks the target and closes any earlier one first; line_write and write_line then emit
 * text, and close releases the target. All instances with open files share one static list and one
 * background thread that flushes every listed writer once a minute. That thread starts with the
 * first file opened, and it is signalled to exit and joined when the last file closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;



namespace TalriVia {
/*
 * Bits 0-31.
 */
[Flags]
public enum SHOW_TYPE_AND_MODE : uint
{
	/// <summary>
	/// The low four bits hold the output type and the date, time and wait flags sit above them, so
	/// masking with this isolates the type whatever flags are set.
	/// </summary>
	SHOW_OUTPUT_TYPE_MASK			= 0x1 | 0x2 | 0x4 | 0x8,
	SHOW_OUTPUT_TYPE_CONSOLE		= 0 << 0,
	SHOW_OUTPUT_TYPE_FILE			= 1 << 0,
	SHOW_OUTPUT_TYPE_FBLOGGER		= 2 << 0,		/* Not directly supported in C#. */
	SHOW_OUTPUT_TYPE_NONE			= 0xF,

	SHOW_OUTPUT_DISPLAY_DATE_MASK	= 1 << 4,	/* Displays date as in "Mon, 21 Jun 2004 18:02:40 GMT". */
	SHOW_OUTPUT_DISPLAY_TIME_MASK	= 1 << 5,	/* Displays time in "hh:mm:ss.fff" if this and */
												/* SHOW_OUTPUT_DISPLAY_DATE_MASK are not set, then the 
											 	 * display is seconds since start_tick_count. */ 

	SHOW_RING3_WAIT_OUTPUT_MASK		= 1 << 6,	/* Not directly supported in C#. */

	/* The plug-in's names. */
	TO_NOTHING						= SHOW_OUTPUT_TYPE_NONE,
	/// <summary>
	/// Masking this with SHOW_OUTPUT_TYPE_MASK gives SHOW_OUTPUT_TYPE_FILE, so open treats it as
	/// file output.
	/// </summary>
	TO_FILE_AND_TO_RING3			= SHOW_OUTPUT_TYPE_FILE | SHOW_RING3_WAIT_OUTPUT_MASK,
}

public class SHOW {

	// Instance variables

	public SHOW_TYPE_AND_MODE mode;
	/// <summary>
	/// Set between a file open and close, and also the lock object shared by the write methods and
	/// the flush thread.
	/// </summary>
	public StreamWriter debug_fs;
	/// <summary>
	/// Used only when no file writer is set, and cleared by every close, including the one at the
	/// start of each open.
	/// </summary>
	public DEBUG_CALLBACK debug_callback;

	public delegate void DEBUG_CALLBACK(string debug_str);

	public string file_path_and_name;
	/// <summary>
	/// Zero turns off the elapsed-seconds prefix; otherwise it is compared against
	/// Environment.TickCount.
	/// </summary>
	public uint start_tick_count;
	
	/// <summary>
	/// Guarded by its own lock, which the flush thread also holds while walking it.
	/// </summary>
	private static List<SHOW> opened_show_file_list = new List<SHOW>();

	private static Thread purge_thread = null;
	private static AutoResetEvent purge_thread_event = null;

	// Constructor

	public SHOW()
	{
	}

	// Purge thread

	private void purge_thread_func()
	{
		List <SHOW> safe_list;
		StreamWriter sw;

		// WaitOne returns false on each 60 second timeout, which triggers a flush pass; it returns
		// true once close sets the event after the last file closes, and the thread ends.
		while (!((bool) purge_thread_event.WaitOne(60*1000)))
		{	// Timeout

			lock (safe_list = opened_show_file_list)
			{
				foreach (SHOW show in opened_show_file_list)
				{
					// Holding the writer's lock keeps a flush from landing in the middle of a line
					// being written.
					lock (sw = show.debug_fs)
					{
						show.debug_fs.Flush();
					}
				}
			}
		}
	}

	// Close

	public void close()
	{
		if (debug_fs != null)
		{
			// open takes the same class-wide lock around adding to the list and starting the
			// thread, so this empty-list check and the thread shutdown do not overlap with that
			// start.
			lock (typeof(SHOW))
			{
				lock (opened_show_file_list)
				{
					debug_fs.Close();
					debug_fs = null;

					opened_show_file_list.Remove(this);
				}

				// List empty

				if (opened_show_file_list.Count==0)
				{	// Closed last file

					if (purge_thread != null)
					{
						purge_thread_event.Set();
						// Joining before the event is closed keeps the exiting thread from
						// touching a closed handle.
						purge_thread.Join();
						purge_thread = null;
					}

					if (purge_thread_event != null)
					{
						purge_thread_event.Close();
						purge_thread_event = null;
					}
				}
			}
		}

		// Runs even when no file was open, so close also detaches a callback set through the
		// callback overload of open.
		debug_callback = null;
	}
	
	// Open

	public void open(SHOW_TYPE_AND_MODE mode, string file_path, string default_file_name)
	{
		this.mode = mode;

		close();
		
		// Any type other than file, such as console or TO_NOTHING, leaves neither a writer nor a
		// callback, so later writes do nothing.
		if ((mode & SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_MASK) != SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_FILE)
			return;

		// A non-blank path is trimmed; a rooted one is used as is and a relative one is placed
		// under FB_PATH.fb_utils_dir_name, while a null or blank one puts the file straight in
		// that directory. For example " logs " becomes FB_PATH.fb_utils_dir_name joined with logs
		// and then default_file_name.
		if ((file_path != null) && ((file_path = file_path.Trim()) != String.Empty))
		{
			if (Path.IsPathRooted(file_path))
				file_path_and_name = Path.Combine(file_path, default_file_name);
			else
				file_path_and_name = Path.Combine(Path.Combine(FB_PATH.fb_utils_dir_name, file_path), default_file_name);
		}
		else
		{
			file_path_and_name = Path.Combine(FB_PATH.fb_utils_dir_name, default_file_name);
		}

        // File.CreateText overwrites any existing file of the same name.
        debug_fs = File.CreateText(file_path_and_name);

		lock (typeof(SHOW))
		{
			lock (opened_show_file_list)
			{
				opened_show_file_list.Add(this);
			}

			if (purge_thread == null)
			{	// First opened one.

				purge_thread_event = new AutoResetEvent(false);
    			// The second argument caps the thread's stack at 131072 bytes.
    			purge_thread = new Thread(purge_thread_func, 131072);
    			purge_thread.Start();
			}
		}
	}

	public void open(SHOW_TYPE_AND_MODE show_type_and_mode, string file_path, FAX_DEVICE fax_device)
	{
		open(show_type_and_mode, file_path, fax_device.fax_device_name + ".dbg");
	}

	public void open(DEBUG_CALLBACK debug_callback)
	{
		// Closing first drops any open file, so output goes only to the new callback.
		close();
		this.debug_callback = debug_callback;
	}
	
	/*
	 * Writes a string to the debug display with a new line first, leaves the
	 * caret on the debug display so status can be written on the same line.
	 */

	private string check_and_prepend_time(string str)
	{
		// The date flag wins when both flags are set; the date uses the "r" format and the time
		// uses the hh:mm:ss.fff custom format.
		if ((mode & (SHOW_TYPE_AND_MODE.SHOW_OUTPUT_DISPLAY_DATE_MASK | SHOW_TYPE_AND_MODE.SHOW_OUTPUT_DISPLAY_TIME_MASK)) != 0)
		{
			DateTime now = System.DateTime.Now;

			if ((mode & SHOW_TYPE_AND_MODE.SHOW_OUTPUT_DISPLAY_DATE_MASK) != 0)
				return String.Format("{0:r} {1}" /* Mon, 21 Jun 2004 18:02:40 GMT */, now, str);
			else
				return String.Format("{0:hh:mm:ss.fff} {1}" /* hh:mm:ss.fff */, now, str);
		}
		else if (start_tick_count != 0)
		{
			// Subtracting as int and then casting to uint survives TickCount wrapping in the
			// default unchecked context: a stored 4294967000 reads as -296, so a current count of
			// 704 gives 1000, which is printed as [1].
			return String.Format("[{0}] {1}" /* seconds floating point */, (uint) (System.Environment.TickCount - (int) start_tick_count)/1000.0, str);
		}
		else
			return str;
	}

	public void line_write(string str)
	{
		if (debug_fs != null)
		{
			lock (debug_fs)
			{
				// The newline goes before the text, so the caret stays at the end of it and a
				// following write could finish the same line.
				debug_fs.WriteLine(); // Write new line first.
				debug_fs.Write(check_and_prepend_time(str));
			}
		}
		else if (debug_callback != null)
			debug_callback(check_and_prepend_time(str));
	}

	public void line_write(string format_str, params object[] args)
	{
		if (debug_fs != null)
		{
			lock (debug_fs)
			{
				debug_fs.WriteLine(); // Write new line first.	
				debug_fs.Write(check_and_prepend_time(String.Format(format_str, args)));
			}
		}
		else if (debug_callback != null)
			debug_callback(check_and_prepend_time(String.Format(format_str, args)));
	}

	/*
	 * Writes a string to the debug display followed by a new line.
	 */

	public void write_line(string str)
	{
		if (debug_fs != null)
		{
			lock (debug_fs)
			{
				// Here the newline follows the text; the callback receives the same string from
				// both kinds of write.
				debug_fs.WriteLine(check_and_prepend_time(str));
			}
		}
		else if (debug_callback != null)
			debug_callback(check_and_prepend_time(str));
	}
	
	public void write_line(string format_str, params object[] args)
	{
		if (debug_fs != null)
		{
			lock (debug_fs)
			{	
				debug_fs.WriteLine(check_and_prepend_time(String.Format(format_str, args)));
			}
			
		}
		else if (debug_callback != null)
			debug_callback(check_and_prepend_time(String.Format(format_str, args)));
	}

	public void line_write_object(string message_str, object object_to_write, Type serialize_from_object_type)
	{
		// Returning early skips the reflection walk when there is nowhere to write.
		if ((debug_fs == null) && (debug_callback==null))
			return;

		line_write(STRING_SERIALIZER.serialize_object_to_string(message_str, object_to_write, serialize_from_object_type));
	}

	public void line_write_object(object object_to_write, Type serialize_from_object_type)
	{
		if ((debug_fs == null) && (debug_callback==null))
			return;

		line_write_object(null, object_to_write, serialize_from_object_type);
	}

	public void line_write_object(string message_str, object object_to_write)
	{
		if ((debug_fs == null) && (debug_callback==null))
			return;

		// The runtime type is used so the members of derived types are listed.
		line_write_object(message_str, object_to_write, object_to_write.GetType());
	}

	public void line_write_object(object object_to_write)
	{
		if ((debug_fs == null) && (debug_callback==null))
			return;

		line_write_object(null, object_to_write, object_to_write.GetType());
	}

	public void change_mode(SHOW_TYPE_AND_MODE mode)
	{
		this.mode = mode;
	}
}
}
