using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace TalriVia
{
    /// <summary>
    /// Runs the device browse of BrowseForVoIPFaxDevices.dll and reads its device list once a
    /// second. Every listed device goes to the board list of AUDIOCODES.audiocodes, which keeps
    /// the newest browse data; a device seen for the first time is also reported to the found
    /// board callback.
    /// </summary>
    public class AUDIOCODES_BROWSE
    {
        /// <summary>
        /// Created once, because the framework does not cache XmlSerializer instances made with a
        /// root attribute, and each new one builds another assembly.
        /// </summary>
        private static XmlSerializer device_list_serializer =
            new XmlSerializer(typeof(AUDIOCODES_BROWSE_BOARD[]), new XmlRootAttribute("Devices"));

        private String flags;
        private Thread browse_thread;
        private ManualResetEvent stop_event = new ManualResetEvent(false);
        private List<String> found_ip_addresses = new List<String>();

        public AUDIOCODES_BROWSE(String flags)
        {
            this.flags = flags;
        }

        public void start()
        {
            // The native browse must be running before the thread polls it. When it fails to
            // start, no thread is created.
            if (INTEROP_IMPORTS.start_browse(flags) == IntPtr.Zero)
                throw new Exception("Start browse error");

            stop_event.Reset();
            browse_thread = new Thread(browse_thread_proc);
            browse_thread.IsBackground = true;
            browse_thread.Start();
        }

        public void stop()
        {
            // Setting the event ends the thread's one-second wait at once. Joining before
            // stop_browse keeps get_device_list from running after the browse has stopped.
            stop_event.Set();
            if (browse_thread != null)
                browse_thread.Join();
            INTEROP_IMPORTS.stop_browse();
        }

        private void browse_thread_proc()
        {
            String list_file = Path.GetTempFileName();
            do
            {
                try
                {
                    // In a do-while, continue jumps to the condition, so an empty or failed read
                    // still waits one second before the next try.
                    if (INTEROP_IMPORTS.get_device_list(list_file, true) <= 0)
                        continue;

                    AUDIOCODES_BROWSE_BOARD[] browse_boards;
                    using (FileStream fs = File.OpenRead(list_file))
                        browse_boards = (AUDIOCODES_BROWSE_BOARD[])device_list_serializer.Deserialize(fs);

                    foreach (AUDIOCODES_BROWSE_BOARD browse_board in browse_boards)
                    {
                        // Null while AUDIOCODES closes.
                        AUDIOCODES_BOARD board = AUDIOCODES.audiocodes.add_audiocodes_board_to_list(
                            new AUDIOCODES_BOARD(browse_board));
                        // Every round adds the board again so the list keeps the newest data. The
                        // callback fires only once per IP address for the life of this object.
                        if (board == null || found_ip_addresses.Contains(browse_board.IPAddress))
                            continue;

                        found_ip_addresses.Add(browse_board.IPAddress);
                        if (AUDIOCODES.audiocodes.found_audiocodes_browse_board_callback != null)
                            AUDIOCODES.audiocodes.found_audiocodes_browse_board_callback(board);
                    }
                }
                catch
                {
                }
            }
            while (!stop_event.WaitOne(1000));

            File.Delete(list_file);
        }
    }
}
