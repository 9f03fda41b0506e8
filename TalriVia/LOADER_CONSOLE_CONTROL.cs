using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TalriVia {
	//
	// class LOADER_CONSOLE_CONTROL
	// 	Controls LoaderConsole.exe.
	//
	public class LOADER_CONSOLE_CONTROL {
		/// <summary>
		/// Bit flags; combine with | and test with is_flag_set.
		/// </summary>
		public enum FLAGS : uint {
			NoFlags						= 0x00000000,
			WaitUntilDone				= 0x00000001,
			CallDoEventsWhileWaiting	= 0x00000002,
			UnloadConsoleAfterwards		= 0x00000004
		}

		public LOADER_CONSOLE_CONTROL(string console_program_directory) {
			m_program_path = console_program_directory;
		}

		// this constructor makes some iffy assumptions:
		public LOADER_CONSOLE_CONTROL() {
			m_program_path = Application.StartupPath;
		}

		//
		// load_all_processes()
		//
		public FB_ERROR load_all_processes(FLAGS flags) {
			FB_ERROR err = null;
			int try_count = 0;

			// set command to load the kernel:
			string command_to_run = "/l";

			// check for switches to send to run command:
			if (is_flag_set(flags, FLAGS.UnloadConsoleAfterwards)) {
				// /ni is passed only when UnloadConsoleAfterwards is set.
				command_to_run += " /ni";
			}

			// load it
			err = run_program("LoaderConsole.exe", command_to_run);

			// return on an error:
			if (err != null) {
				return err;
			}

			// are we supposed to wait for it to load?:
			if (is_flag_set(flags, FLAGS.WaitUntilDone)) {
				// create a GLOBAL_LOAD_STATE object that can query kernel state:
				GLOBAL_LOAD_STATE global_load_state = new GLOBAL_LOAD_STATE(m_program_path);

				// wait
				sleep(2000, flags);

				// loop until done:
				while((err = global_load_state.set_state()) == null) {
					++try_count;
					// After COMMAND_RETRIES polls, stop once Loaded or PartiallyLoaded; otherwise
					// keep polling up to 30 tries, about 2 s plus 30 s in all.
					if(try_count >= COMMAND_RETRIES) {
						if (global_load_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.Loaded ||
							global_load_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.PartiallyLoaded) {
							sleep(500,flags);
							break;
						} else {
							if (try_count >= 30) {
								break;
							}
						}
					}
					sleep(1000, flags);
				} // end of while..
			} // end of if wait for it to load...

			// return:
			return err;
		} // end of load_all_processes()

		//
		// unload_all_processes()
		//
		public FB_ERROR unload_all_processes(FLAGS flags) {
			FB_ERROR err = null;
			int try_count = 0;
			bool force_kill = false;

			// check to see if we currently have an open splash event:
			String event_name = LOADER_SERVER.get_ldr_console_splash_event_name(Path.Combine(m_program_path,
																							"Global.xml"));

			// create a GLOBAL_LOAD_STATE object that can query kernel state:
			GLOBAL_LOAD_STATE global_load_state = new GLOBAL_LOAD_STATE(m_program_path);

			// loop until done:
			while((err = global_load_state.set_state()) == null) {
				// tell loader console to unload the kernel:
				if (try_count++ == 0) {
					// set command to unload the kernel:
					string command_to_run = "/u";

					// check for switches to send to run command:
					if (is_flag_set(flags, FLAGS.UnloadConsoleAfterwards)) {
						command_to_run += " /ni";
					}

					err = run_program("LoaderConsole.exe", command_to_run);

					// return on an error:
					if (err != null) {
						break;
					}

					if (!is_flag_set(flags, FLAGS.WaitUntilDone)) {
						break;
					}
				}

				// if we're unloaded, just sleep and then exit loop:
				if (global_load_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.NotLoaded) {
					sleep(500, flags);
					break;
				}

				// see if we should kill it:
				if (try_count >= 3 && !force_kill) {
					try {
						uint h_event = 0;

						if ((h_event = W32Event.OpenEvent(W32Event.EVENT_FLASGS.EVENT_ALL_ACCESS,
														  false, event_name)) != 0) {
							W32Event.CloseHandle(h_event);
							force_kill = true;
						}
					}
					catch (Exception) {
					}
				}

				// see if we should give up:
				if (try_count >= 7 && 
					(force_kill || try_count >= 10) &&
					(global_load_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.Loaded ||
					global_load_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.PartiallyLoaded ||
					try_count >= 30)) {
					break;
				}

				// sleep and try again:
				sleep(1000, flags);
			} // end of while...

			// force kill it if we have a splash event:
			if (err == null) {
				// Waits up to 10 × 500 ms for the splash event to disappear; an open failure or
				// exception ends the wait.
				if (force_kill) {
					int count = 0;
					while (true) {
						uint h_event = 0;
						try {
							if ((h_event = W32Event.OpenEvent(W32Event.EVENT_FLASGS.EVENT_ALL_ACCESS,
															  false, event_name)) == 0) {
								break;
							}
							W32Event.CloseHandle(h_event);
						}
						catch (Exception) {
							break;
						}
						if (++count >= 10) {
							break;
						}
						sleep(500, flags);
					}
				}
			}

			return err;
		} // end of unload_all_processes()

		//
		// executes a win32 program...
		//
		private FB_ERROR run_program(string program_to_run, string cmd_line) {
			FB_ERROR err = null;

			// see if we have a relative path:
			if (program_to_run.IndexOfAny(new char[] {'/', '\\'}, 0) == -1) {
				String full_program_path = Path.Combine(m_program_path, program_to_run);
				if (File.Exists(full_program_path)) {
					program_to_run = full_program_path;
				}
			}

			// execute the program:
			try {
				System.Diagnostics.ProcessStartInfo start_info = new System.Diagnostics.ProcessStartInfo(program_to_run, cmd_line);
				start_info.UseShellExecute = false;
				System.Diagnostics.Process process;
				// The process handle is disposed at once; this does not wait for the program to
				// exit.
				using (process = System.Diagnostics.Process.Start(start_info)) {
				}
			}
			catch (Exception e) {
				err = new FB_ERROR(e.Message);
			}

			return err;
		}

		private void sleep(int millisecond_delay, FLAGS flags) {
			// Pumps messages every POLL_DELAY ms so a UI thread stays responsive; 250 ms sleeps
			// 100, 100, then the last 50.
			if (is_flag_set(flags, FLAGS.CallDoEventsWhileWaiting)) {
				while (true) {
					Application.DoEvents();
					if (millisecond_delay > POLL_DELAY) {
						millisecond_delay -= POLL_DELAY;
						Thread.Sleep(POLL_DELAY);
					} else{
						break;
					}
				}
			}

			if (millisecond_delay > 0) {
				Thread.Sleep(millisecond_delay);
			}
		}

		private bool is_flag_set(FLAGS flags, FLAGS this_flag) {
			return ((flags & this_flag) == this_flag);
		}

		private const int COMMAND_RETRIES = 3;
		private const int POLL_DELAY = 100;  // millisecs...

		// location of loader files:
		private String		m_program_path;
	} // end of class LOADER_CONSOLE_CONTROL
} // end of namespce TalriVia
