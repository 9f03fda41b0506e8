/*
 * Restarts the running program through the Windows runas verb when it lacks administrator rights,
 * passing on its command-line arguments. relaunched_if_required checks whether that is needed,
 * quotes each argument and runs a tiny invisible form inside Application.Run. When the form is
 * shown it starts the elevated copy and closes itself, which ends Application.Run.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace TalriVia.SharedUtility {
	/// <summary>
	/// Borderless 1×1 form placed off screen at (-10,-10) and kept out of the taskbar, so it has a
	/// window handle without being seen.
	/// </summary>
	public class RUNAS_FORM:Form {
		public RUNAS_FORM(string exe_to_run, string cmd_line_args) {
			this.exe_to_run = exe_to_run;
			this.cmd_line_args = cmd_line_args;

			FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;

			MinimumSize = ClientSize = new System.Drawing.Size(1, 1);

			StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			Location = new System.Drawing.Point(-10, -10);

			ShowInTaskbar = false;

			Shown += new EventHandler(HIDDEN_FORM_Shown);
		}
		private string exe_to_run;
		private string cmd_line_args;
		/// <summary>
		/// Any failure to start the process, such as a declined elevation prompt, is swallowed; the
		/// form closes either way, which lets Application.Run return.
		/// </summary>
		private void HIDDEN_FORM_Shown(object sender, EventArgs e) {
			Elevation.SetForegroundWindow(Handle);
			SendKeys.Send("1");
			try {
				ProcessStartInfo p = new ProcessStartInfo();
				p.FileName = exe_to_run;
				p.Verb = "runas";
				p.Arguments = cmd_line_args;

				using (Process.Start(p)) {

				}
			} catch {
				// Return without elavation
			}
			Close();
		}
	}
	public class Elevation {
		[DllImport("user32", EntryPoint = "SetForegroundWindow")]
		internal static extern bool SetForegroundWindow(IntPtr hWnd);
		/// <summary>
		/// Quotes an argument so that Windows command-line parsing gives it back unchanged.
		/// Backslashes are doubled only before a quote or the closing quote, and each quote is
		/// escaped. For example C:\My Dir\ becomes "C:\My Dir\\" and a "b becomes "a \"b". An
		/// argument without space, tab or quote is returned as is, and an empty one becomes "".
		/// </summary>
		private static string quote_arg(string arg) {
			if (String.IsNullOrEmpty(arg)) {
				return "\"\"";
			}
			if (arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) {
				return arg;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in arg) {
				if (c == '\\') {
					backslashes++;
					continue;
				}
				if (c == '"') {
					sb.Append('\\', backslashes * 2 + 1);
				} else {
					sb.Append('\\', backslashes);
				}
				sb.Append(c);
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			return sb.Append('"').ToString();
		}
		/// <summary>
		/// Returns true when no relaunch is needed. It returns false after a relaunch was
		/// attempted, whether or not the attempt succeeded, because Application.Run only blocks
		/// until the helper form closes.
		/// </summary>
		public static bool relaunched_if_required(string[] args) {
			if (!is_elevation_required()) {
				return true;
			}
			// Relaunch Parent with elevated permissions
			try {
				if (args != null) {
					// Each argument is quoted as needed and joined with single spaces, so the new
					// process receives the same arguments.
					Application.Run(new RUNAS_FORM(Application.ExecutablePath, " " + String.Join(" ", Array.ConvertAll(args, quote_arg))));
				} else {
					Application.Run(new RUNAS_FORM(Application.ExecutablePath, String.Empty));
				}
			} catch {

			}
			// But Continue
			return false;
		}
		/// <summary>
		/// True only when the OS major version is 6 or higher and the current identity is not in
		/// the Administrators role. Under UAC a non-elevated administrator also reports as not in
		/// the role.
		/// </summary>
		internal static bool is_elevation_required() {
			Version osVersion = System.Environment.OSVersion.Version;

			if (osVersion.Major >= 6) { // Vista and up
				WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
					return true;
				}
			}
			return false;
		}
	}
}
