/*
 * Acts as a COM-registered fax service provider: a native host drives it solely through
 * do_command, passing a command code and a raw pointer whose meaning depends on the command.
 * STARTUP loads configuration and registration info, chooses the NetSat or FaxSDK implementation
 * as fax_api and starts a background thread. That thread waits on shutdown, action and a named
 * config-update event, reloads configuration, starts the FaxSDK service, syncs devices and polls
 * for received faxes. Send and receive jobs carry status back to the host through UpdateFaxJob.
 * latest_config, reg_info, faxsdk_svc_act and sync_check_timeout are guarded by lock(this), while
 * active_send_jobs and rcv_manager are locked on themselves. STARTUP must come first, since the
 * other commands use fax_api and the thread it creates.
 */
using System.Runtime.InteropServices;

using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Resources;
using System.Diagnostics;
using System.Security.Permissions;
using System.Collections.Generic;

namespace TalriVia
{
	[ProgId("TalriVia.NSFaxServiceProvider")]
	[GuidAttribute("A90227FE-12C4-4529-B2E7-1759729EA341")]
	public class NSFaxServiceProvider : NS_FSP_INTERFACE
	{
		/// <summary>
		/// Static, so it is shared by every provider instance and by the job classes, which log
		/// through NSFaxServiceProvider.log.
		/// </summary>
		internal static LOG_FILE log = new LOG_FILE();
		/// <summary>
		/// Set by the constructor and read by FAX_JOB.ok_to_send_fax_job_update to limit job
		/// updates on that OS.
		/// </summary>
		internal static bool w2k = false;

		/// <summary>
		/// Guarded by lock(this); reset(0) by a config reload or a device change, and re-armed for
		/// one minute each time the worker thread's sync check fires.
		/// </summary>
		TIMEOUT sync_check_timeout = new TIMEOUT(int.MaxValue);
		/// <summary>
		/// Replaced as a whole by load_new_config and may hold an invalid config, so readers go
		/// through get_latest_config, which returns null in that case.
		/// </summary>
		MAIN_CONFIG latest_config;
		MY_REG_INFO reg_info;

		/// <summary>
		/// Raw handle of the manual-reset named event created at STARTUP and closed at SHUTDOWN;
		/// the worker thread reloads configuration when it is signalled.
		/// </summary>
		IntPtr update_cfg_event = IntPtr.Zero;
		/// <summary>
		/// Needed because the event is a raw handle rather than a .NET event, and it is
		/// manual-reset, so the worker thread must reset it itself.
		/// </summary>
		[DllImport("Kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern ushort ResetEvent(IntPtr hEvent);

		THREAD_INFO rcv_and_cfg_thread;

		FAX_API fax_api;
		HTTP_UPDATER update;
		/// <summary>
		/// Pending FaxSDK service action: set to StartService by DEVICE_CFG_CHANGE and cleared by
		/// the worker thread just before start_fdk_service.
		/// </summary>
		FAXSDK_FAX.SERVICE_ACTION faxsdk_svc_act;

		[DllImportAttribute("NSFaxServiceProviderWin32", EntryPoint = "UpdateFaxJob")]
		static extern bool UpdateFaxJob32([MarshalAs(UnmanagedType.SysInt)] IntPtr job_ptr, [MarshalAs(UnmanagedType.LPWStr)] string update_str);
		[DllImportAttribute("NSFaxServiceProviderWin64", EntryPoint = "UpdateFaxJob")]
		static extern bool UpdateFaxJob64([MarshalAs(UnmanagedType.SysInt)] IntPtr job_ptr, [MarshalAs(UnmanagedType.LPWStr)] string update_str);
		/// <summary>
		/// Picks the native DLL that matches the process bitness: an IntPtr of 4 bytes means a
		/// 32-bit process. The worker thread calls it with a zero pointer and a null string to
		/// announce newly found faxes.
		/// </summary>
		internal static bool UpdateFaxJob(IntPtr job_ptr, string update_str)
		{
			#region UpdateFaxJob
			if (IntPtr.Size == 4)
				return UpdateFaxJob32(job_ptr, update_str);
			else
				return UpdateFaxJob64(job_ptr, update_str);
			#endregion
		}

		#region Constructor
		public NSFaxServiceProvider()
		{
			try
			{
				// Windows 2000 reports version 5.0; if reading the version throws, w2k stays
				// false.
				Version os_ver = Environment.OSVersion.Version;
				// w2k is 5.0
				w2k = (os_ver.Major == 5) && (os_ver.Minor == 0);
			}
			catch
			{ }
		}
		#endregion

		#region do_command
		/// <summary>
		/// _buffer is a native pointer passed as a long. Every exception is caught and logged, and
		/// the method always returns 0, so the host never sees failure through the return value.
		/// </summary>
		uint NS_FSP_INTERFACE.do_command(FSP_COMMAND command, long _buffer)
		{
			#region Body
			try
			{
				IntPtr buffer = new IntPtr(_buffer);

				switch (command)
				{
					case FSP_COMMAND.STARTUP:
						log.open_log_file();
						log.write("Started");
						
						// Config must be loaded before the interface switch reads it, and the
						// event must exist before the thread starts, because the thread wraps
						// update_cfg_event.
						this.load_new_config();
						this.create_update_cfg_event();

						// Any other interface value leaves fax_api null, which the check below
						// turns into an exception.
						switch (latest_config.fax_interface)
						{
							case FAX_INTERFACE.NetSat:
								fax_api = new NETSAT_FAX();
								break;

							case FAX_INTERFACE.FaxSDK:
								
								Type FaxServiceConfigStrings = typeof(FaxServiceConfig_Strings);
								ResourceManager FaxServiceConfigRes = new ResourceManager(FaxServiceConfigStrings.Name, FaxServiceConfigStrings.Assembly);

								// Throws only when the resource holds a non-empty valid-key string
								// and trial-key validation fails; the outer catch then logs it,
								// and the rest of STARTUP (fax_api creation, thread start) does
								// not run.
								if 
									(
									(!String.IsNullOrEmpty(this.get_resource_str(FaxServiceConfigRes, FaxServiceConfig_Strings.R_K_ID_VALID_KEY)))
									&&
									(!FAXSVC_UTILS.validate_server_with_trial_key())
									)
								{
									string msg_invalid_key = get_resource_str(FaxServiceConfigRes, FaxServiceConfig_Strings.R_O_ID_INVALID_REG_KEY);
									log.write(LOG_TYPE.Error, msg_invalid_key);
									throw new Exception(msg_invalid_key);
								}

								fax_api = new FAXSDK_FAX();
								break;
						}

						if (fax_api == null)
						{
							throw new Exception("Invalid fax API");
						}

						try
						{
							// A failing updater is only logged; update stays null, and both the
							// worker thread and SHUTDOWN skip it.
							update = new HTTP_UPDATER();
						}
						catch (Exception e)
						{
							log.write(LOG_TYPE.Error, e.ToString());
						}
						
						fax_api.rcv_manager.init(latest_config);

						this.rcv_and_cfg_thread = new THREAD_INFO();
						this.rcv_and_cfg_thread.open_events();
						this.rcv_and_cfg_thread.start(new ThreadStart(this.rcv_and_cfg_thread_ep));

						STARTUP_INFO s_info = new STARTUP_INFO();
						s_info.device_count = latest_config.device_count;
						s_info.device_name = latest_config.virtual_device_name;
						// Writes the device count and name back into the host's buffer; false
						// means the old buffer contents are not freed first.
						Marshal.StructureToPtr(s_info, buffer, false);
						break;

					// The updater and the thread are stopped before the event handle is closed,
					// because the thread waits on that handle.
					case FSP_COMMAND.SHUTDOWN:
						if (this.update != null)
						{
							this.update.shutdown();
							this.update = null;
						}

						if (this.rcv_and_cfg_thread != null)
						{
							this.rcv_and_cfg_thread.stop(ref fax_api.receive_http_request);
							this.rcv_and_cfg_thread.close_events();
							this.rcv_and_cfg_thread = null;
						}

						this.delete_update_cfg_event();

						if ((this.latest_config.ic != null) && (latest_config.fax_interface == FAX_INTERFACE.FaxSDK))
						{
							((FAXSDK_CONFIG)this.latest_config.ic).Dispose();
						}

						log.write("Stopped");
						log.close_log_file();

						fax_api = null;
						break;

					case FSP_COMMAND.SEND_MESSAGE:
						// The send runs synchronously on the caller's thread; the using block
						// closes the job's abort event after the final update is sent.
						using (SEND_JOB sj = new SEND_JOB((SEND_MESSAGE_INFO)Marshal.PtrToStructure(buffer, typeof(SEND_MESSAGE_INFO))))
						{
							MAIN_CONFIG config = this.get_latest_config();
							if (config == null)
							{
								// Even with no valid config the job still gets a final update
								// carrying this status.
								sj.StatusId = FAX_DEV.FS_LINE_UNAVAILABLE;
							}
							else if (this.reg_info.can_send_fax == false)
							{
								// invalid or expired registration key
								this.display_talrivia_html();
								sj.StatusId = FAX_DEV.FS_USER_ABORT;
							}
							else
							{
								// Copy send tiffs
								if (config.copy_send_tiff_path != null)
								{
									// Copies are named "Fax Copy [yyyyMMdd-HHmmss.fff].tif" and
									// overwrite an existing file; a failed copy is logged and the
									// send still goes ahead.
									string fn = Path.Combine(config.copy_send_tiff_path, String.Concat("Fax Copy [", DateTime.Now.ToString("yyyyMMdd-HHmmss.fff"), "].tif"));
									try
									{
										File.Copy(sj.smi.FileName, fn, true);
										NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "Fax copied to " + fn);
									}
									catch(Exception e)
									{
										NSFaxServiceProvider.log.write(LOG_TYPE.Error, String.Format("Fax copy failed from {0} to {1}: {2}",sj.smi.FileName, fn, e.Message));
									}
								}

								sj.set_VALIDATED_SEND_INFO(config);

								Int64 job_id;
								job_id = sj.smi.job_ptr.ToInt64();

								// The job is registered under its native job pointer so
								// ABORT_MESSAGE can find it, and removed afterwards even if
								// sending threw, because the exception is caught above.
								lock (fax_api.active_send_jobs)
								{
									fax_api.active_send_jobs[job_id] = sj;
								}

								INTERFACE_CONFIG net_msg = null;
								try
								{
									if ((net_msg = fax_api.send_message(config, reg_info, sj)) != null)
									{
										fax_api.track_submitted_message(rcv_and_cfg_thread, config, net_msg, sj);
									}
								}
								catch (Exception e)
								{
									log.write(LOG_TYPE.Error, e.ToString());
								}

								lock (fax_api.active_send_jobs)
								{
									fax_api.active_send_jobs.Remove(job_id);
								}

								// message_handle is set during sending; net_msg may be null here
								// if send_message returned null or threw.
								if (sj.message_handle != null)
								{
									fax_api.delete_message(config, net_msg, sj.message_handle);
								}
							}
							sj.send_fax_job_update(true);
						}
						break;

					case FSP_COMMAND.ABORT_MESSAGE:
						// For this command the buffer value is the job pointer itself, not a
						// pointer to a structure.
						IntPtr abort_thread = buffer;

						log.write("Abort requested...");

						Int64 abort_ptr = abort_thread.ToInt64();
						FAX_JOB job;
						lock (fax_api.active_send_jobs)
						{
							// A matching abortable send job is signalled and abort_thread is
							// zeroed to skip the receive lookup. A missing send job, or one
							// flagged cannot_be_aborted, falls through to the receive jobs.
							if ((fax_api.active_send_jobs.TryGetValue(abort_ptr, out job)) && (!job.cannot_be_aborted))
							{
								job.aborted.Set();
								abort_thread = IntPtr.Zero;
							}
						}

						if (abort_thread != IntPtr.Zero)
						{
							lock (fax_api.rcv_manager)
							{
								var job_ptr = fax_api.rcv_manager.get_msg_from_job_ptr(abort_thread);
								if (job_ptr != null)
								{
									job_ptr.rj.aborted.Set();
								}
							}
						}
						break;

					case FSP_COMMAND.RECEIVE_MESSAGE:
						using (RECEIVE_JOB rj = new RECEIVE_JOB((RECEIVE_MESSAGE_INFO)Marshal.PtrToStructure(buffer, typeof(RECEIVE_MESSAGE_INFO))))
						{
							MAIN_CONFIG config = this.get_latest_config();
							if (config == null)
							{
								rj.StatusId = FAX_DEV.FS_LINE_UNAVAILABLE;
							}
							else
							{
								// The host first gets a non-final update reporting completion,
								// then the final update with the real status.
								fax_api.common_get_next_unprocessed_received_message(config, rj);
								rj.send_rcv_pre_final_fju();

								lock (fax_api.rcv_manager)
								{
									// When no received messages remain, the worker thread is woken
									// to poll again at once.
									if (fax_api.rcv_manager.total_msg_count == 0)
									{
										this.rcv_and_cfg_thread.m_action_event.Set();
									}
								}
							}
							rj.send_fax_job_update(true);
						}
						break;

					case FSP_COMMAND.LOG_WRITE:
						log.write(Marshal.PtrToStringAnsi(buffer));
						break;

					case FSP_COMMAND.DEVICE_CFG_CHANGE:
						// Expected form is "text[~]device,flags": "Line changed[~]2,5" logs "Line
						// changed" and sets flags 5 on device index 1 (1-based to 0-based). A
						// marker at position 0 or no marker skips the flag update.
						string dcc = Marshal.PtrToStringAnsi(buffer);
						int ix = dcc.IndexOf("[~]");
						if (ix > 0)
						{
							log.write(dcc.Substring(0, ix));
							try
							{
								string[] lines = dcc.Substring(ix + 3).Split(new char[] { ',' });
								if (lines.Length >= 2)
								{
									lock (fax_api.rcv_manager)
									{
										fax_api.rcv_manager.set_device_flags(Convert.ToInt32(lines[0]) - 1, Convert.ToUInt32(lines[1]));
									}
								}
							}
							catch (Exception e)
							{
								log.write(LOG_TYPE.Error, e.ToString());
							}
						}

						// Runs whatever the text contained: it schedules one FaxSDK service start
						// unless one is already pending, forces an immediate device sync and wakes
						// the worker thread.
						lock (this)
						{
							if (this.faxsdk_svc_act == FAXSDK_FAX.SERVICE_ACTION.None)
							{
								this.faxsdk_svc_act = FAXSDK_FAX.SERVICE_ACTION.StartService;
								this.sync_check_timeout.reset(0);
								this.rcv_and_cfg_thread.m_action_event.Set();
							}
						}
						break;

					case FSP_COMMAND.GET_RECEIVE_MAP:
						// The structure is read from the host buffer, updated by the receive
						// manager and written back to the same buffer.
						RECEIVE_MAP rec_map = (RECEIVE_MAP)Marshal.PtrToStructure(buffer, typeof(RECEIVE_MAP));
						lock (fax_api.rcv_manager)
						{
							fax_api.rcv_manager.process_receive_map(ref rec_map);
						}
						Marshal.StructureToPtr(rec_map, buffer, false);
						break;
				}
			}
			catch (Exception e)
			{
				string err = e.ToString();
				Trace.WriteLine(err);
				log.write(LOG_TYPE.Error, err);
			}

			return 0;
			#endregion
		}
		#endregion

		#region get_resource_str
		/// <summary>
		/// Looks up the resource entry named after the enum member, deserializes it via FB_MSG and
		/// returns its brief_str.
		/// </summary>
		private string get_resource_str(ResourceManager rm, FaxServiceConfig_Strings str_enum)
		{
			#region Body
			return FB_MSG.read_and_deserialize_msg(rm, str_enum.ToString()).brief_str;
			#endregion
		}
		#endregion

		#region display_talrivia_html
		private void display_talrivia_html()
		{
			#region Body
			// Opens the page with its default shell handler, and only if the file exists; start
			// failures and exceptions are just logged.
			string html_fn = Path.Combine(FB_PATH.fb_utils_dir_name, "NSFaxServiceProvider.htm");
			if (File.Exists(html_fn))
			{
				try
				{
					ProcessStartInfo info = new ProcessStartInfo(html_fn);

					Process p = new Process();
					p.StartInfo = info;

					if (!p.Start())
					{
						log.write("Failed to show message.");
					}
				}
				catch (Exception e)
				{
					log.write(LOG_TYPE.Error, e.ToString());
				}
			}
			#endregion
		}
		#endregion

		#region load_new_config
		private MAIN_CONFIG load_new_config()
		{
			#region Body
			// Config and registration info are replaced together under one lock; the nested
			// get_latest_config call is fine because Monitor locks are re-entrant on the same
			// thread.
			lock (this)
			{
				this.latest_config = new MAIN_CONFIG();
				this.latest_config.load();

				this.reg_info = new MY_REG_INFO(this.latest_config.fax_interface);
				this.reg_info.load();

				return this.get_latest_config();
			}
			#endregion
		}
		#endregion

		#region get_latest_config
		private MAIN_CONFIG get_latest_config()
		{
			#region Body
			lock (this)
			{
				// Null signals "no usable config", which callers map to FS_LINE_UNAVAILABLE or to
				// skipping a worker pass.
				return (this.latest_config.is_valid) ?
					this.latest_config :
					null;
			}
			#endregion
		}
		#endregion

		#region create_update_cfg_event
		private void create_update_cfg_event()
		{
			#region Body
			// Manual reset, initially unsignalled, and named so that other code can open and
			// signal it to request a config reload.
			this.update_cfg_event = KERNEL32_IMPORTS.CreateEvent(IntPtr.Zero, true, false, "TALRIVIA_NSFSP_ACTION_EVENT");

			SECURITY_UTIL.all_access = this.update_cfg_event;
			#endregion
		}
		#endregion

		#region delete_update_cfg_event
		private void delete_update_cfg_event()
		{
			#region Body
			// The field is not zeroed after closing, so a second call would close the same handle
			// value again.
			if (this.update_cfg_event != IntPtr.Zero)
				KERNEL32_IMPORTS.CloseHandle(this.update_cfg_event);
			#endregion
		}
		#endregion

		#region rcv_and_cfg_thread_ep
		private void rcv_and_cfg_thread_ep()
		{
			#region Body
			// Wait index 0 is shutdown, which ends the loop; the action event, the update event or
			// a timeout all run one pass of work.
			MY_WAIT_HANDLE update_wait_handle = new MY_WAIT_HANDLE(this.update_cfg_event);

			WaitHandle[] wait_handles = new WaitHandle[] { this.rcv_and_cfg_thread.m_shutdown_event, this.rcv_and_cfg_thread.m_action_event, update_wait_handle };

			// The first pass runs after 3 seconds; later passes use 30 seconds, or the poll
			// interval set below.
			int wait_time = 3000;

			while (true)
			{
				MAIN_CONFIG config = null;

				try
				{
					if (WaitHandle.WaitAny(wait_handles, wait_time, false) == 0) break;

					wait_time = 30000;

					// Checked with a zero timeout to tell a reload request apart from an action
					// wake-up or a timeout.
					if (update_wait_handle.WaitOne(0, false))
					{
						ResetEvent(this.update_cfg_event);
						lock (this)
						{
							sync_check_timeout.reset(0);
						}

						if ((config = this.load_new_config()) != null)
						{
							fax_api.rcv_manager.init(config);
						}
					}
					else
					{
						config = this.get_latest_config();
					}

					// With no valid config the pass is skipped and the loop waits again using the
					// current wait_time.
					if (config == null) continue;

					if (config.fax_interface == FAX_INTERFACE.FaxSDK)
					{
						bool do_device_sync = false;
						bool do_service_action = false;

						lock (this)
						{
							if (this.sync_check_timeout.timeout())
							{
								sync_check_timeout.reset(TIMER_VALUES_MSEC.ONE_MINUTE);
								do_device_sync = true;
							}

							if (this.faxsdk_svc_act == FAXSDK_FAX.SERVICE_ACTION.StartService)
							{
								do_service_action = true;
							}
						}

						if (do_service_action)
						{
							// at startup/restart give FDK a chance to recover first
							int w = Environment.TickCount;
							// TickCount is milliseconds since boot, so under two minutes of uptime
							// the start waits 20 seconds, otherwise 2 seconds. Once TickCount
							// wraps negative, w > 0 routes it to the short wait.
							if (w > 0 && w < TIMER_VALUES_MSEC.TWO_MINUTES)
							{
								NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "Delayed startup");
								w = TIMER_VALUES_MSEC.TWENTY_SECONDS;
							}
							else
							{
								w = TIMER_VALUES_MSEC.TWO_SECONDS;
							}
							// Waiting on the shutdown event lets SHUTDOWN interrupt the delay
							// instead of blocking it.
							if (this.rcv_and_cfg_thread.m_shutdown_event.WaitOne(w, false)) break;

							lock (this)
							{
								// Cleared before the start call, so a DEVICE_CFG_CHANGE arriving
								// during the start schedules another one.
								this.faxsdk_svc_act = FAXSDK_FAX.SERVICE_ACTION.None;
							}

							((FAXSDK_FAX)fax_api).start_fdk_service();
						}

						if (do_device_sync)
						{
							((FAXSDK_FAX)fax_api).sync_device_settings();
						}
					}

					// not polling
					if (config.inbound_poll_msecs == 0)
					{
						// -1 waits forever, so the thread then wakes only on shutdown, action or
						// update events.
						wait_time = -1;
					}
					else
					{
						bool found_new_message = false;

						// Timed-out checked-out receives count as new messages, so the host is
						// asked to check for work.
						lock (fax_api.rcv_manager)
						{
							found_new_message = fax_api.rcv_manager.timeout_checked_out_rcvs_with_no_RECEIVE_JOB();
						}

						if (fax_api.common_find_new_received_faxes(config) > 0)
						{
							found_new_message = true;
						}

						if (found_new_message)
						{
							// Notifies the host with no specific job.
							NSFaxServiceProvider.UpdateFaxJob(IntPtr.Zero, null);
						}

						wait_time = config.inbound_poll_msecs;
						
					}

					if (this.update != null)
					{
						if (config.receive_path != null)
						{
							// Pulses the updater only when both it and a receive path exist; it
							// runs on every pass that has a valid config.
							this.update.pulse(config.receive_path);
						}
					}
				}
				catch
				{
				}

			}
			#endregion
		}
		#endregion
	}

	/// <summary>
	/// Base job state that is reported to the host as key=value text. StatusId defaults to
	/// FS_FATAL_ERROR, so a job whose status is never set reports failure.
	/// </summary>
	internal class FAX_JOB : IDisposable
	{
		public IntPtr job_ptr = IntPtr.Zero;
		public int StatusId = FAX_DEV.FS_FATAL_ERROR;
		public int PageCount = 0;
		public string message_handle;
		public string remote_CSID;
		public string local_CSID;
		public string CallerId;
		public string RoutingInfo;
		public int ErrorCode;
		public int connect_seconds;
		public int connect_speed;
		public bool cannot_be_aborted;
		/// <summary>
		/// Signalled by ABORT_MESSAGE; Dispose closes it and sets it to null.
		/// </summary>
		public ManualResetEvent aborted = new ManualResetEvent(false);

		StringBuilder job_update_sb = new StringBuilder(256);
		/// <summary>
		/// Records the time of the last update so that send_fax_job_update can throttle updates.
		/// </summary>
		TIMEOUT job_update_last = new TIMEOUT(0);
		bool w2k_update = true;

		public FAX_JOB(IntPtr job_ptr)
		{
			this.job_ptr = job_ptr;
		}

		public void Dispose()
		{
			if (this.aborted != null)
			{
				this.aborted.Close();
				this.aborted = null;
			}
		}

		/// <summary>
		/// Returns true only when the value changes, so callers can send an update only on change;
		/// set_local_CSI works the same way.
		/// </summary>
		public bool set_remote_CSI(string new_remote_csi)
		{
			if (this.remote_CSID != new_remote_csi)
			{
				this.remote_CSID = new_remote_csi;
				return true;
			}
			return false;
		}
		
		public bool set_local_CSI(string new_local_csi)
		{
			if (this.local_CSID != new_local_csi)
			{
				this.local_CSID = new_local_csi;
				return true;
			}
			return false;
		}

		public void send_fax_job_update(bool final_update)
		{
			// Lines are joined with AppendLine, except RoutingInfo, which is added last without a
			// line terminator. A final update starts with "FinalUpdate=1".
			this.job_update_sb.Length = 0;

			if (final_update)
				this.job_update_sb.AppendLine("FinalUpdate=1");

			this.job_update_sb.AppendLine("StatusId=" + this.StatusId);
			this.job_update_sb.AppendLine("PageCount=" + this.PageCount);
			this.job_update_sb.AppendLine("ErrorCode=" + this.ErrorCode);

			if (this.remote_CSID != null)
				this.job_update_sb.AppendLine("RemoteCSID=" + this.remote_CSID);
			if (this.local_CSID != null)
				this.job_update_sb.AppendLine("LocalCSID=" + this.local_CSID);
			if (this.CallerId != null)
				this.job_update_sb.AppendLine("CallerId=" + this.CallerId);
			if (this.RoutingInfo != null)
				this.job_update_sb.Append("RoutingInfo=" + this.RoutingInfo);

			int elapsed_ticks = job_update_last.get_elapsed_ticks();
			// Keeps updates at least 250 ms apart by blocking the caller: if 100 ms have passed
			// since the last one, it sleeps 150 ms.
			if (elapsed_ticks < 250)
				System.Threading.Thread.Sleep(250 - elapsed_ticks);
			
			NSFaxServiceProvider.UpdateFaxJob(this.job_ptr, this.job_update_sb.ToString());

			job_update_last.reset(0);
		}

		public void send_rcv_pre_final_fju()
		{
			// The status is reported as completed in a non-final update, then restored so the
			// final update carries the real status.
			int sid = this.StatusId;
			this.StatusId = FAX_DEV.FS_COMPLETED;
			this.send_fax_job_update(false);
			this.StatusId = sid;
		}

		protected void common_log(XmlNode log_node, bool completed_rcv_msg)
		{
			XmlDoc.AddAttribute(log_node, "PageCount", this.PageCount.ToString());
			XmlDoc.AddAttribute(log_node, "RemoteCSID", (this.remote_CSID != null) ? this.remote_CSID : String.Empty);

			// CallerId and RoutingInfo are written empty for a completed receive, written when
			// non-empty otherwise, and left out in the remaining cases.
			if (completed_rcv_msg || (!String.IsNullOrEmpty(this.CallerId)))
				XmlDoc.AddAttribute(log_node, "CallerId", (this.CallerId != null) ? this.CallerId : String.Empty);

			if (completed_rcv_msg || (!String.IsNullOrEmpty(this.RoutingInfo)))
				XmlDoc.AddAttribute(log_node, "RoutingInfo", (this.RoutingInfo != null) ? this.RoutingInfo : String.Empty);

			// Seconds are formatted as a TimeSpan: 125 seconds becomes "00:02:05".
			XmlDoc.AddAttribute(log_node, "Duration", new TimeSpan(0, 0, this.connect_seconds).ToString());
			XmlDoc.AddAttribute(log_node, "Speed", this.connect_speed.ToString());
			XmlDoc.AddAttribute(log_node, "MsgHandle", (this.message_handle != null) ? this.message_handle : String.Empty);
		}

		// If OS is W2K send at most one FJU to stop intermittent crashes in COSTDLL.EXE 
		public void ok_to_send_fax_job_update(ref bool send_fax_job_update)
		{
			// Only ever sets the flag to true; when refused, the caller's value is left unchanged.
			// On W2K only the first call for a job grants an update.
			if (NSFaxServiceProvider.w2k)
			{
				if (!this.w2k_update) return;

				this.w2k_update = false;
			}

			send_fax_job_update = true;
		}
	}

	/// <summary>
	/// A send job: smi holds the host's request as given, and vsi holds the receiver name, number
	/// and billing code after config validation.
	/// </summary>
	internal class SEND_JOB : FAX_JOB
	{
		public SEND_MESSAGE_INFO smi;
		public VALIDATED_SEND_INFO vsi;

		public SEND_JOB(SEND_MESSAGE_INFO smi)
			: base(smi.job_ptr)
		{
			this.smi = smi;
		}

		public void set_VALIDATED_SEND_INFO(MAIN_CONFIG config)
		{
			// The billing code is split off at the last delimiter, then the remaining number is
			// validated. With delimiter "#", "5551234#77" gives billing code "77" and number
			// "5551234", and "1#2#3" gives code "3" and number "1#2".
			vsi.receiver_name = config.validate_name(smi.ReceiverName);
			vsi.receiver_address = smi.ReceiverNumber;

			vsi.custom_billing_code = String.Empty;
			if (config.billing_code_delimeter != String.Empty)
			{
				int pos = vsi.receiver_address.LastIndexOf(config.billing_code_delimeter);
				if (pos != -1)
				{
					vsi.custom_billing_code = vsi.receiver_address.Substring(pos+1);
					vsi.receiver_address = vsi.receiver_address.Substring(0, pos);
				}
			}

			vsi.receiver_address = config.validate_number(vsi.receiver_address);
		}

		/// <summary>
		/// Logs both the validated and the original receiver values, followed by the common job
		/// attributes.
		/// </summary>
		public void add_log_attributes(XmlNode log_node)
		{
			if (!String.IsNullOrEmpty(this.smi.DeviceName))
				XmlDoc.AddAttribute(log_node, "FaxDevice", this.smi.DeviceName);

			XmlDoc.AddAttribute(log_node, "Name", (this.vsi.receiver_name != null) ? this.vsi.receiver_name : String.Empty);
			XmlDoc.AddAttribute(log_node, "Number", (this.vsi.receiver_address != null) ? this.vsi.receiver_address : String.Empty);
			XmlDoc.AddAttribute(log_node, "OrigName", this.smi.ReceiverName);
			XmlDoc.AddAttribute(log_node, "OrigNumber", this.smi.ReceiverNumber);
			this.common_log(log_node, false);
		}

		public struct VALIDATED_SEND_INFO
		{
			public string receiver_address;
			public string receiver_name;
			public string custom_billing_code;
		}
	}

	/// <summary>
	/// A receive job, built from the host's RECEIVE_MESSAGE_INFO; its ReceiverName is logged as the
	/// fax device.
	/// </summary>
	internal class RECEIVE_JOB : FAX_JOB
	{
		public RECEIVE_MESSAGE_INFO rmi;

		public RECEIVE_JOB(RECEIVE_MESSAGE_INFO rmi) : 
			base(rmi.job_ptr)
		{
			this.rmi = rmi;
		}

		public void add_log_attributes(XmlNode log_node, bool completed_rcv_msg)
		{
			if (!String.IsNullOrEmpty(this.rmi.ReceiverName))
				XmlDoc.AddAttribute(log_node, "FaxDevice", this.rmi.ReceiverName);

			this.common_log(log_node, completed_rcv_msg);
		}
	}

	/// <summary>
	/// Names a list of UNPROC_RCV_MSG and adds no members of its own.
	/// </summary>
	internal class UNPROC_RCV_QUEUE : List<UNPROC_RCV_MSG>
	{
	}
}
