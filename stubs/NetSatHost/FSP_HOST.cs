// Host example for the NetSat fax service provider: plays the Windows fax service and the
// native NSFaxServiceProvider DLL it loads. It creates the provider (NSFaxServiceProvider, which
// makes NETSAT_FAX at startup), drives do_command with the buffers the native DLL passes (startup,
// device config change, send, abort, receive map, receive, log write, shutdown), and takes the
// UpdateFaxJob calls the provider makes through the native DLL's stand-in
// (stubs/native/NSFaxServiceProviderWin64.c).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalriVia.NetSatHost
{
	public class FSP_HOST
	{
		/// <summary>One UpdateFaxJob call: the job and its "key=value" lines.</summary>
		public class JOB_UPDATE
		{
			public IntPtr job;
			public Dictionary<string, string> values = new Dictionary<string, string>();
			public bool final { get { return values.ContainsKey("FinalUpdate"); } }
			public int status_id { get { return int.Parse(values["StatusId"]); } }
			public override string ToString() { return string.Join(", ", values); }
		}

		// The native DLL's layouts of the do_command buffers.
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct SEND_MESSAGE_INFO
		{
			public IntPtr job_ptr;
			public string FileName, CallerName, CallerNumber, ReceiverName, ReceiverNumber, DeviceName;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct RECEIVE_MESSAGE_INFO
		{
			public IntPtr job_ptr;
			public string FileName, ReceiverName;
			public int device_index;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct RECEIVE_MAP
		{
			public int device_start_index;
			public uint device_ready_map, device_routed_map;
		}

		delegate bool FAX_SERVICE_UPDATE(IntPtr job_ptr, [MarshalAs(UnmanagedType.LPWStr)] string update_str);

		[DllImport("NSFaxServiceProviderWin64")]
		static extern void SetFaxServiceUpdate(FAX_SERVICE_UPDATE fn);

		static FAX_SERVICE_UPDATE fax_service_update = on_update;
		static FSP_HOST current;
		static int last_job;

		readonly NS_FSP_INTERFACE fsp = new NSFaxServiceProvider();
		public readonly List<JOB_UPDATE> updates = new List<JOB_UPDATE>();
		/// <summary>Set when the provider says received faxes are waiting.</summary>
		public readonly AutoResetEvent received_waiting = new AutoResetEvent(false);
		public Action<JOB_UPDATE> show_update = u => { };
		public int device_count;
		public string device_name;

		public FSP_HOST()
		{
			current = this;
			SetFaxServiceUpdate(fax_service_update);
		}

		static bool on_update(IntPtr job_ptr, string update_str)
		{
			FSP_HOST host = current;
			if (job_ptr == IntPtr.Zero && update_str == null)
			{
				host.received_waiting.Set();
				return true;
			}
			JOB_UPDATE u = new JOB_UPDATE { job = job_ptr };
			foreach (string line in update_str.Split('\n'))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					u.values[line.Substring(0, eq)] = line.Substring(eq + 1).TrimEnd('\r');
			}
			lock (host.updates)
				host.updates.Add(u);
			host.show_update(u);
			return true;
		}

		public List<JOB_UPDATE> updates_of(IntPtr job)
		{
			lock (updates)
				return updates.FindAll(u => u.job == job);
		}

		public static IntPtr new_job()
		{
			return new IntPtr(0x10000 + Interlocked.Increment(ref last_job));
		}

		/// <summary>The provider answers with its device count and name (a BSTR).</summary>
		public bool startup()
		{
			IntPtr buffer = Marshal.AllocHGlobal(2 * IntPtr.Size);
			Marshal.WriteInt64(buffer, 0, 0);
			Marshal.WriteIntPtr(buffer, IntPtr.Size, IntPtr.Zero);
			fsp.do_command(FSP_COMMAND.STARTUP, buffer.ToInt64());
			device_count = Marshal.ReadInt32(buffer);
			IntPtr bstr = Marshal.ReadIntPtr(buffer, IntPtr.Size);
			if (bstr != IntPtr.Zero)
			{
				device_name = Marshal.PtrToStringBSTR(bstr);
				Marshal.FreeBSTR(bstr);
			}
			Marshal.FreeHGlobal(buffer);
			return device_count > 0;
		}

		public void shutdown()
		{
			fsp.do_command(FSP_COMMAND.SHUTDOWN, 0);
		}

		/// <summary>Device (1-based) settings changed; flag 1 is auto-receive.</summary>
		public void device_config_change(int device, uint flags)
		{
			ansi_command(FSP_COMMAND.DEVICE_CFG_CHANGE, "Fax device " + device + " configured[~]" + device + "," + flags);
		}

		public void log_write(string text)
		{
			ansi_command(FSP_COMMAND.LOG_WRITE, text);
		}

		void ansi_command(FSP_COMMAND command, string text)
		{
			IntPtr buffer = Marshal.StringToHGlobalAnsi(text);
			fsp.do_command(command, buffer.ToInt64());
			Marshal.FreeHGlobal(buffer);
		}

		/// <summary>Returns once the provider has ended the job; its updates tell how.</summary>
		public List<JOB_UPDATE> send(IntPtr job, string file_name, string receiver_number, string receiver_name)
		{
			SEND_MESSAGE_INFO smi = new SEND_MESSAGE_INFO
			{
				job_ptr = job, FileName = file_name, CallerName = "TalriVia", CallerNumber = "5550100",
				ReceiverName = receiver_name, ReceiverNumber = receiver_number, DeviceName = device_name + "0"
			};
			command(FSP_COMMAND.SEND_MESSAGE, smi);
			return updates_of(job);
		}

		public void abort(IntPtr job)
		{
			fsp.do_command(FSP_COMMAND.ABORT_MESSAGE, job.ToInt64());
		}

		/// <summary>
		/// Waits for the provider to say faxes are waiting, asks which ready devices it routed
		/// one to, and receives the first into file_name. False when none came.
		/// </summary>
		public bool receive(IntPtr job, string file_name, int wait_ms)
		{
			if (!received_waiting.WaitOne(wait_ms))
				return false;
			RECEIVE_MAP map = new RECEIVE_MAP { device_ready_map = (uint)((1L << device_count) - 1) };
			IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(map));
			Marshal.StructureToPtr(map, buffer, false);
			fsp.do_command(FSP_COMMAND.GET_RECEIVE_MAP, buffer.ToInt64());
			map = (RECEIVE_MAP)Marshal.PtrToStructure(buffer, typeof(RECEIVE_MAP));
			Marshal.FreeHGlobal(buffer);

			for (int device = 0; device < device_count; device++)
				if ((map.device_routed_map & (1u << device)) != 0)
				{
					command(FSP_COMMAND.RECEIVE_MESSAGE, new RECEIVE_MESSAGE_INFO { job_ptr = job, FileName = file_name, ReceiverName = device_name + device, device_index = device });
					return true;
				}
			return false;
		}

		void command(FSP_COMMAND command, object info)
		{
			IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
			Marshal.StructureToPtr(info, buffer, false);
			fsp.do_command(command, buffer.ToInt64());
			Marshal.DestroyStructure(buffer, info.GetType());
			Marshal.FreeHGlobal(buffer);
		}
	}
}
