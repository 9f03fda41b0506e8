/*
 * A dialog that walks through the steps of stopping the fax server and this program's own service,
 * saving configuration through caller-supplied callbacks, and then restarting both services. For
 * each step index, get_next_message does that step's work and returns the prompt for the next one.
 * The callbacks return text when passed true, and their results are discarded when passed false.
 * Any exception in a step shows an error message, returns a null prompt and sets action_index to
 * -1.
 */
using System;
using System.Windows.Forms;


namespace TalriVia
{
    /// <summary>
    /// Implements GetNextAction itself and registers itself with the base through the constructor,
    /// so the base calls back into this class for each step.
    /// </summary>
    class UnloadReload : ActionDialog, ActionDialog.GetNextAction
    {
        /// <summary>
        /// The callouts are held by value: the struct is copied into this field, so later changes
        /// to the caller's copy are not seen here.
        /// </summary>
        CALLOUTS callouts;
        FAXSVC_UTILS fsu;
        
        public delegate string SAVE_CONFIG_DELEGATE(bool get_prompt);
        public delegate string AFTER_SAVE_DELEGATE(bool get_prompt);
        [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct CALLOUTS
        {
            public SAVE_CONFIG_DELEGATE save_config;
            public AFTER_SAVE_DELEGATE after_save;
        }

        /// <summary>
        /// skip_action_steps_ahead is passed straight to the base, and null is passed as its first
        /// argument.
        /// </summary>
        public UnloadReload(ref CALLOUTS callouts, int skip_action_steps_ahead)
            : base(null, skip_action_steps_ahead)
        {
            this.callouts = callouts;
            this.fsu = Program.fsu;
            base.getNextAction = this;
            this.StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>
        /// Steps run in order from 0 to 8. Step 0 only returns a prompt, and each later step does
        /// its work before choosing the prompt to return.
        /// </summary>
        string ActionDialog.GetNextAction.get_next_message(int action_index)
        {
            string prompt = null;
            try
            {
                switch (action_index)
                {
                    case 0:
                        prompt = Program.strings[FaxServiceConfig_Strings.STOP_FAX_SERVER_PROMPT];
                        break;
                    case 1:
                        {
                            // stop_service returns its failure instead of throwing it, so the
                            // failure is rethrown here to reach the shared error handler below.
                            Exception ex = fsu.stop_service(fsu.cfg_msfax_service_name, 45);
                            if (ex != null)
                            {
                                throw ex;
                            }
                            prompt = Program.strings[FaxServiceConfig_Strings.FAX_SERVER_STOPPED];
                            break;
                        }
                    case 2:
                    case 3:
                        // Steps 2 and 3 share the save_config(true) prompt below. Step 2 stops
                        // this program's service first, and step 3 calls save_config(false) first.
                        if (action_index == 2)
                        {
                            Exception ex = fsu.stop_service(Program.get_service_name(), 45);
                            if (ex != null)
                            {
                                throw ex;
                            }
                        }
                        else
                        {
                            callouts.save_config(false);
                            // Moving action_index two steps ahead passes over steps 4 and 5, which
                            // would otherwise call the null after_save delegate.
                            if (callouts.after_save == null)
                            {
                                // We won't need to unload notification
                                this.action_index += 2;
                            }
                        }
                        prompt = callouts.save_config(true);
                        break;
                    case 4:
                        prompt = callouts.after_save(true);
                        break;
                    case 5:
                        callouts.after_save(false);
                        prompt = callouts.after_save(true); // Note: MUST close pipe
                        break;
                    case 6:
                        // SCM is locked until AFD loads.
                        if (Program.setup_mode == SETUP_MODE.NetSat)
                        {
                            Program.fsu.signal_fsp_cfg_change_event();
                            prompt = null;
                        }
                        else
                        {
                            prompt = Program.strings[FaxServiceConfig_Strings.RELOADING_MODEM_PROMPT];
                        }
                        break;
                    case 7:
                        {
                            Exception ex = fsu.start_service(Program.get_service_name(), 45);
                            if (ex != null)
                                throw ex;
                            // The loader is given 30 seconds to load after the service starts,
                            // before the reloaded message is shown.
                            LDR_UTIL.wait_for_load(30);
                            prompt = Program.strings[FaxServiceConfig_Strings.MODEM_RELOADED];
                            break;
                        }
                    case 8:
                        // The returned exception is not checked here, and prompt stays null.
                        fsu.start_service(fsu.cfg_msfax_service_name, 20);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error text ends with two line breaks, so the exception message appears as a
                // separate paragraph.
                string erroMsg = "An error has occurred:\r\n\r\n";
                erroMsg += ex.Message;
                Program.show_error(this, erroMsg);
                prompt = null;
                this.action_index = -1;
            }
            return (prompt);
        }

    }
    
}
