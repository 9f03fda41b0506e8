/*
 * Runs the setup without the wizard. install_all_steps checks the stored licence key, then calls
 * step_1_install_fsp, step_2_save_config, step_3_start_service and step_4_finalize in that order
 * on one instance, stopping at the first failure. Steps one and two report failure by throwing,
 * and step three by returning an exception. Every message, framed by start and finish timestamps,
 * is gathered into one text and written to the event log as an Information entry. All steps read
 * and change the shared static state on Program: its configs, setup mode and fsu helper.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TalriVia
{
    class NonGuiInstall
    {
        public static void install_all_steps()
        {
            NonGuiInstall ngi = new NonGuiInstall();
            string key = Program.drivers_cfg.license_key;
            StringBuilder error = new StringBuilder();
            error.AppendLine("[Starting automated setup " + time_str + "]");

            // Only a key that validate_key rates Valid lets any step run; otherwise the log just
            // records the rejected key.
            if (Program.validate_key(key) != Program.ValidateKey.Valid)
            {
                error.AppendLine("Invalid product key: " + key);
            }
            else
            {
                try
                {
                    ngi.step_1_install_fsp();
                }
                catch (Exception e)
                {
                    error.AppendLine(e.ToString());
                    // Jumping to done skips the later steps, so a failed install never saves
                    // config or starts the service.
                    goto done;
                }

                try
                {
                    ngi.step_2_save_config();
                }
                catch (Exception e)
                {
                    error.AppendLine(e.ToString());
                    goto done;
                }

                // step_3_start_service hands back its error instead of throwing; null means
                // success, and NetSat mode also returns null.
                Exception e3 = ngi.step_3_start_service();
                if (e3 != null)
                {
                    error.AppendLine(e3.ToString());
                }
                else
                {
                    // Reached only after the service started: records which properties file drove
                    // this setup, then marks the wizard complete.
                    Program.program_cfg.properties_file_that_was_used = Program.setup_props.xml_filename;
                    ngi.step_4_finalize();
                }
            }

            // The early exits and the normal path meet here, so the log entry gets its closing
            // line on each of them.
            done:
                error.AppendLine("[Finished automated setup " + time_str + "]");
            EVENTLOG.WriteEntry(Program.strings[FaxServiceConfig_Strings.NonGuiInstall_log_title], error.ToString(), EVENTLOG.EventType.Information);
        }


        /// <summary>
        /// Local time through DateTime.ToString, read fresh at each use so the start and finish
        /// stamps can differ.
        /// </summary>
        static string time_str { get { return DateTime.Now.ToString(); } }
        public void step_1_install_fsp()
        {
            int ip_fax_port_count;
            // Outside NetSat the service is stopped (limit 30) before the provider is replaced,
            // and the port count comes from the licence; NetSat registers exactly one port.
            if (Program.setup_mode != SETUP_MODE.NetSat)
            {
                Program.fsu.stop_service(Program.get_service_name(), 30);
                ip_fax_port_count = Program.drivers_cfg.licensed_ip_fax_port_count;
            }
            else
                ip_fax_port_count = 1; /* NetSat requires IP_FAX registration */

            // An installed provider is removed first, so install_fsp starts from no existing
            // install with the new port count.
            if (Program.fsu.is_fsp_installed())
                Program.fsu.uninstall_fsp();
            Program.fsu.install_fsp(ip_fax_port_count);
        }

        public void step_2_save_config()
        {
            /* Save 'Fax Service' firewall exception */
            Program.fsu.firewall_add_msfax_client_exception();

            if (Program.setup_mode == SETUP_MODE.IPFax)
                Program.fsu.firewall_add_fax_driver_exception();

            // Only PortServer copies the licence key into pc_xml, so the save below writes it with
            // the driver settings.
            if (Program.setup_mode == SETUP_MODE.PortServer)
                Program.drivers_cfg.pc_xml.license_key = Program.drivers_cfg.license_key;

            // Saves only the driver side; the Program config is saved later by step_4_finalize.
            Program.save_configs(Program.SAVE_CONFIG_FLAGS.Drivers);

            /* Wait for Location dialog in another thread */
            Thread t = new Thread(tapi_location_ep);
            // Join blocks until tapi_location_ep returns, so this step does not finish while the
            // location prompt is still open.
            t.Start();
            t.Join();
        }

        /// <summary>
        /// Prompts until a TAPI location exists: an information box on the first pass, then a
        /// Yes/No question on each later pass, where anything but Yes gives up. An error from
        /// setup_gui is shown and ends the loop, and the empty catch keeps every exception inside
        /// this thread, so step two never fails because of it.
        /// </summary>
        void tapi_location_ep()
        {
            try
            {
                Setup_utils.FAXSVC_UTILS.TAPI x = new Setup_utils.FAXSVC_UTILS.TAPI(Program.fsu);
                bool first_time = true;

                while (!x.Location_exists())
                {
                    if (first_time)
                    {
                        first_time = false;
                        MessageBox.Show("You need to specify your location by entering your area code.\r\n\r\nA Windows dialog will be displayed where you can enter this information.", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else if (MessageBox.Show("Your location is still unknown.  A location must be specified before faxes can be sent.\r\n\r\nDo you want to specify a location now?", "Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                        break;

                    Exception e = x.setup_gui(IntPtr.Zero);
                    if (e != null)
                    {
                        Program.show_error(e.Message);
                        break;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// NetSat has no service to start, so success is reported without any call.
        /// </summary>
        public Exception step_3_start_service()
        {
            if (Program.setup_mode == SETUP_MODE.NetSat)
                return null;
            return Program.fsu.start_service(Program.get_service_name(), 30);
        }

        /// <summary>
        /// Without a properties file the program exits to the fax client; with one, setup_was_good
        /// is set and its RunFaxClientAfterSetup setting decides.
        /// </summary>
        public void step_4_finalize()
        {
            /* Wizard complete */
            if (Program.setup_props != null)
            {
                Program.setup_props.setup_was_good = true;
                Program.exit_to_fax_client = Program.setup_props.RunFaxClientAfterSetup;
            }
            else
                Program.exit_to_fax_client = true;

            // Saving with only the Program flag persists wizard_is_complete, so the next launch
            // opens the config window instead of the wizard.
            Program.program_cfg.wizard_is_complete = true;
            Program.save_configs(Program.SAVE_CONFIG_FLAGS.Program);
        }
    }
}
