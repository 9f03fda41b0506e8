/*
 * Base class for fax back-end adapters. Derived classes supply sending, tracking, aborting,
 * deleting and back-end receiving. This class adds a local drop-folder receive path, abort-aware
 * assignment of send handles, mapping of completion codes to statuses, and helpers for XML
 * logging. common_find_new_received_faxes queues folder messages in rcv_manager and otherwise asks
 * the derived class. common_get_next_unprocessed_received_message then takes a routed, checked-out
 * message and either delivers it here or hands it to the derived class. rcv_manager's monitor is
 * held around each queue call in this class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace TalriVia
{
    internal abstract class FAX_API
    {
        public HttpWebRequest receive_http_request;
        /// <summary>
        /// Counts failed deliveries of folder messages. Once it reaches 2 the folder scan is
        /// skipped for good, since nothing in this class resets it.
        /// </summary>
        private int internal_msg_rcv_failure_count;

        public abstract INTERFACE_CONFIG send_message(MAIN_CONFIG config, MY_REG_INFO reg_info, SEND_JOB sj);
        public abstract bool track_submitted_message(THREAD_INFO rcv_and_cfg_thread, MAIN_CONFIG config, INTERFACE_CONFIG ic, SEND_JOB sj);
        public abstract void delete_message(MAIN_CONFIG config, INTERFACE_CONFIG ic, string message_handle);
        public abstract bool abort_message(MAIN_CONFIG config, INTERFACE_CONFIG ic, string message_handle);
        public abstract int find_new_received_faxes(MAIN_CONFIG config);
        public abstract void get_unprocessed_received_message(MAIN_CONFIG config, RECEIVE_JOB rj, UNPROC_RCV_MSG urm);

        /// <summary>
        /// Holds received messages that are pending or checked out. Its own monitor is the lock
        /// used around every queue call here.
        /// </summary>
        public UNPROC_RCV_MANAGER rcv_manager = new UNPROC_RCV_MANAGER();
        /// <summary>
        /// Its monitor is the lock taken in set_submitted_job_message_handle around the abort
        /// check.
        /// </summary>
        public Dictionary<long, FAX_JOB> active_send_jobs = new Dictionary<long, FAX_JOB>();
        public LOG_FILE log = NSFaxServiceProvider.log;

        /// <summary>
        /// A received fax found in the local receive folder rather than through the back end. Its
        /// message_handle is the full .tif path, and base(null) leaves its interface config null.
        /// </summary>
        private class INTERNAL_MSG : UNPROC_RCV_MSG
        {
            public string remote_csid;
            public string DID;
            public string local_csid;
            public string caller_id;
            public int page_count;

            internal INTERNAL_MSG() : base(null)
            {
            }
        }

        /// <summary>
        /// Returns the number of newly queued messages. Folder messages come first: the derived
        /// find_new_received_faxes is asked only when the scan queues none, receive_path is null,
        /// or two folder deliveries have failed.
        /// </summary>
        public int common_find_new_received_faxes(MAIN_CONFIG config)
        {
            if ((config.receive_path != null) && (internal_msg_rcv_failure_count < 2))
            {
                int p = 0;
                // Each .msgxml describes a fax whose image is the .tif of the same name, so
                // in\a1.msgxml pairs with in\a1.tif. A description without its image is left for a
                // later scan.
                foreach (string message_file_name in Directory.GetFiles(config.receive_path, "*.msgxml"))
                {
                    string tif_file = Path.ChangeExtension(message_file_name, ".tif");

                    //
                    // If
                    //  1) The expected TIF file exists,
                    //  2) The message is not pending or checked-out.
                    // Then add this message to the received queue.
                    //
                    if (File.Exists(tif_file))
                    {
                        bool lock_taken = false;
                        try
                        {
                            // The queue lock is held per file. Because is_msg_queued is keyed on
                            // the .tif path, a message that is already pending or checked out is
                            // not added a second time on later scans.
                            Monitor.Enter(rcv_manager, ref lock_taken);
                            if (!rcv_manager.is_msg_queued(tif_file))
                            {
                                try
                                {
                                    XmlDocument msg_xml = new XmlDocument();
                                    // With no resolver, external entities or DTD references in the
                                    // file are not fetched while loading.
                                    msg_xml.XmlResolver = null;
                                    msg_xml.Load(message_file_name);
                                    XmlNode document_element = msg_xml.DocumentElement;
                                    INTERNAL_MSG fax_msg = new INTERNAL_MSG();

                                    fax_msg.message_handle = tif_file;
                                    // Missing elements fall back to fixed defaults, so a bare root
                                    // element still yields a message.
                                    fax_msg.remote_csid = get_xml_str(document_element, "RemoteCSID", "Information");
                                    fax_msg.DID = get_xml_str(document_element, "DID", "User");
                                    fax_msg.caller_id = get_xml_str(document_element, "CallerId", "TalriVia");
                                    fax_msg.local_csid = get_xml_str(document_element, "LocalCSID", "Fax");
                                    // Worked case: a Pages value of "abc" makes TryParse set 0,
                                    // and the increment then gives 1. A value of "3" parses to 3
                                    // and skips the increment.
                                    if (!int.TryParse(get_xml_str(document_element, "Pages", "1"), out fax_msg.page_count))
                                        fax_msg.page_count += 1; // an unreadable page count becomes one page

                                    UNPROC_RCV_MANAGER.ROUTE_PROPERTY_INFO route_properties = new UNPROC_RCV_MANAGER.ROUTE_PROPERTY_INFO();
                                    rcv_manager.add_new(fax_msg, null, ref route_properties);
                                    ++p;
                                }
                                catch (Exception exception)
                                {
                                    // A file that fails to load is logged and skipped without
                                    // counting as a failure, so it is read and logged again on
                                    // every scan.
                                    log.write(LOG_TYPE.Error, exception.ToString());
                                }
                            }
                        }
                        finally { if (lock_taken) { Monitor.Exit(rcv_manager); } }
                    }
                }

                if (p > 0) 
                {
                    log_receive_detected("Found " + p + " new internal message(s)");
                    return p;
                }
            }
            return find_new_received_faxes(config);
        }

        /// <summary>
        /// Returns the inner text of the first node matching the XPath relative to node, or
        /// default_value when nothing matches.
        /// </summary>
        private string get_xml_str(XmlNode node, string xpath, string default_value)
        {
            if ((node = node.SelectSingleNode(xpath)) != null)
                return (node.InnerText);
            return (default_value);
        }

        /// <summary>
        /// Takes the message that rcv_manager has routed and checked out to rj under the queue
        /// lock, then handles it outside the lock. Back-end messages go to the derived
        /// get_unprocessed_received_message, which is left to finish them. Folder messages are
        /// delivered here and are checked back in at the end, after success or failure.
        /// </summary>
        public void common_get_next_unprocessed_received_message(MAIN_CONFIG config, RECEIVE_JOB rj)
        {
            UNPROC_RCV_MSG unprocessed_message;
            bool lock_taken = false;
            try
            {
                Monitor.Enter(rcv_manager, ref lock_taken);
                unprocessed_message = rcv_manager.get_routed_checked_out_msg(rj);
            }
            finally { if (lock_taken) { Monitor.Exit(rcv_manager); } }

            // No message has been routed to this job yet, so there is nothing to do.
            if (unprocessed_message == null)
                return;

            if (!(unprocessed_message is INTERNAL_MSG))
                get_unprocessed_received_message(config, rj, unprocessed_message);
            else
            {
                INTERNAL_MSG message = (INTERNAL_MSG)unprocessed_message;
                try
                {
                    // The job handle is the bare file name, so C:\rcv\a1.tif gives a1.
                    rj.message_handle = Path.GetFileNameWithoutExtension(message.message_handle);
                    // Reports the job as receiving, with the parsed header data, before the copy
                    // starts.
                    rj.StatusId = (int) FAX_DEVICE_STATUS.fsRECEIVING;
                    rj.remote_CSID = message.remote_csid;
                    rj.local_CSID = message.local_csid;
                    rj.CallerId = message.caller_id;
                    rj.RoutingInfo = message.DID;
                    rj.PageCount = message.page_count;
                    // Fixed connect figures, because a folder message has no real call behind it.
                    rj.connect_seconds = 0;
                    rj.connect_speed = 56000;
                    rj.send_fax_job_update(false);

                    log_receive_started(rj);
                    // Overwrites any file already at the job's target path.
                    File.Copy(message.message_handle, rj.rmi.FileName, true);
                    log_receive_completed(message, "Ok", 0);

                    try { File.Delete(message.message_handle); }
                    catch { } // don't treat a delete error as fatal since this should be rare

                    // The .tif is removed before the .msgxml. Once the image is gone the scan
                    // ignores the description even if it remains, so it cannot be queued again.
                    File.Delete(Path.ChangeExtension(message.message_handle, ".msgxml"));
                    log.write("Deleted internal message");
                    rj.StatusId = (int) FAX_DEVICE_STATUS.fsRECEIVED;
                }
                catch (Exception exception)
                {
                    // Each failure moves the counter toward the limit of 2 that turns the folder
                    // scan off.
                    ++internal_msg_rcv_failure_count;
                    log_receive_completed(message, exception.ToString(), -1);
                    rj.StatusId = (int) FAX_DEVICE_STATUS.fsERROR_RECEIVING;

                    // give the device a chance to polling and get straightened out
                    Thread.Sleep(5000);
                }

                //
                // Delete the checked-out queue entry.
                //
                lock_taken = false;
                try
                {
                    Monitor.Enter(rcv_manager, ref lock_taken);
                    // After a failure the files stay on disk. Once this entry is gone, a later
                    // scan can queue the same .tif again while the failure count is under 2.
                    rcv_manager.dequeue_check_in(unprocessed_message);

                } finally {
                  if (lock_taken) {
                      Monitor.Exit(rcv_manager);
                  }
                }
            }
        }

        /// <summary>
        /// Stores message_handle on the job and returns true only when the handle is non-null and
        /// the job's aborted event is not yet set. Storing the handle and testing the event happen
        /// together under the active_send_jobs monitor. If the job was already aborted,
        /// abort_message is called on the new handle outside the lock, the status becomes fsABORT,
        /// and false is returned. A null handle returns false with no abort check.
        /// </summary>
        protected bool set_submitted_job_message_handle(SEND_JOB sj, MAIN_CONFIG config, INTERFACE_CONFIG ic, string message_handle)
        {
            bool status = false;
            //
            // Synchronize the abort message check with this thread.  This section
            // determines if the send job has already been aborted and decides
            // if set the message handle and start transmitting or abort the
            // outgoing job.
            //
            bool lock_taken = false; bool aborted = false;
            try
            {
                Monitor.Enter(active_send_jobs, ref lock_taken);
                if ((sj.message_handle = message_handle) != null)
                    if (!(aborted = sj.aborted.WaitOne(0, false)))
                        status = true;
            }
            finally { if (lock_taken) { Monitor.Exit(active_send_jobs); } }
            if (aborted)
            {
                abort_message(config, ic, sj.message_handle);
                sj.StatusId = (int)FAX_DEVICE_STATUS.fsABORT;
            }
            return status;
        }

        /// <summary>
        /// Streams the file into the writer as base64 in 8192-byte chunks, so the whole file is
        /// never held in memory at once.
        /// </summary>
        protected void WriteFileToTextWriter(string FileName, XmlTextWriter Out)
        {
            int iNumRead;
            byte[] buffer = new byte[8192];
            using (FileStream TIFF_FILE = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                while ((iNumRead = TIFF_FILE.Read(buffer, 0, buffer.Length)) > 0)
                    Out.WriteBase64(buffer, 0, iNumRead);
                TIFF_FILE.Close();
            }
        }

        /// <summary>
        /// Turns a back-end completion code into a FAX_DEVICE_STATUS value, using the error type
        /// from FB_MSG.get_send_error_type.
        /// </summary>
        protected int cvt_cas_completion_code_to_fax_dev_status(int completion_code)
        {
            int completion_code_id = completion_code;

            //
            // Catch these two codes and map them to what the calling software currently expects.  They were
            // errors added after the cas codes where last revised, and that software wants 
            // different behaviour, so they are special cased here.
            // 
            if ((completion_code_id == 0x8373) || (completion_code_id == 0x8B28))
            {
                return ((int)FAX_DEVICE_STATUS.fsNOANSWER);
            }

            // Map the source error to a status
            switch (FB_MSG.get_send_error_type((uint)completion_code))
            {
                // success
                case FB_SEND_ERROR_TYPE.fbser_SUCCESS_CC_POS:
                    return (int) (FAX_DEVICE_STATUS.fsSENT);

                // hard, recipient/machine failure, retry logic would be a waste
                case FB_SEND_ERROR_TYPE.fbser_HARD_NO_RETRY_SC:
                    return (int)(FAX_DEVICE_STATUS.fsERR_NO_RETRY);

                // soft, modem/line failure, retry logic is appropriate
                case FB_SEND_ERROR_TYPE.fbser_SOFT_RETRY_APC:
                    return (int)(FAX_DEVICE_STATUS.fsERR_RETRY);

                // could not contact recipient, retry logic is appropriate
                case FB_SEND_ERROR_TYPE.fbser_WEAK_CONTACT_RETRY:
                    return ((int)FAX_DEVICE_STATUS.fsNOANSWER);

                // user abort in the state machine, no retry logic should be used
                case FB_SEND_ERROR_TYPE.fbser_FAXSERVICE_ABORT_SC:
                    return ((int)FAX_DEVICE_STATUS.fsABORT);

                // Message, internal and unknown errors return the completion code itself rather
                // than a status, leaving the caller to interpret the raw code.
                case FB_SEND_ERROR_TYPE.fbser_FAXSERVICE_BAD_MESSAGE:
                case FB_SEND_ERROR_TYPE.fbser_SERVER_INTERNAL:
                case FB_SEND_ERROR_TYPE.fbser_UNKNOWN_ERROR:
                    return ((int)(completion_code));

                case FB_SEND_ERROR_TYPE.none:
                    // A code with no error type reports a generic send error.
                    return ((int)FAX_DEVICE_STATUS.fsERROR_SENDING);
            }

            // something wrong with this routine if the code gets here
            return ((int)completion_code);
        }

        /// <summary>
        /// Each log helper builds one XML node, sets its Message attribute, adds the job's
        /// attributes and writes it.
        /// </summary>
        protected void log_send_started(SEND_JOB sj)
        {
            XmlNode log_node = log.create_log_node(LOG_TYPE.SendStarted);
            log_message(log_node, "Send started");
            sj.add_log_attributes(log_node);
            log.write(log_node);
        }

        protected void log_send_completed(SEND_JOB sj, string status_str, int status_num)
        {
            log_send_completed(sj, status_str, status_num, null);
        }

        /// <summary>
        /// A status_num of 0 selects the success wording. When exception_str is present, a second
        /// Debug node carries it as its Status, with the same status number.
        /// </summary>
        protected void log_send_completed(SEND_JOB sj, string status_str, int status_num, string exception_str)
        {
            XmlNode log_node = log.create_log_node(LOG_TYPE.SendCompleted);
            log_message(log_node, (status_num == 0) ? "Sent successfully" : "Send error");
            sj.add_log_attributes(log_node);
            log_status(log_node, status_str, status_num);
            log.write(log_node);
            if (!string.IsNullOrEmpty(exception_str))
            {
              log_node = log.create_log_node(LOG_TYPE.Debug);
              log_message(log_node, "Exception Detail");
              sj.add_log_attributes(log_node);
              log_status(log_node, exception_str, status_num);
              log.write(log_node);
            }
        }

        protected void log_receive_detected(string info)
        {
            log.write(LOG_TYPE.ReceiveDetected, info);
        }

        protected void log_receive_started(RECEIVE_JOB rj)
        {
            XmlNode log_node = log.create_log_node(LOG_TYPE.ReceiveStarted);
            log_message(log_node, "Receive started");
            rj.add_log_attributes(log_node, false);
            log.write(log_node);
        }

        protected void log_receive_completed(UNPROC_RCV_MSG msg, string status_str, int status_num)
        {
            XmlNode log_node = log.create_log_node(LOG_TYPE.ReceiveCompleted);
            log_message(log_node, (status_num == 0) ? "Received successfully" : "Receive error");
            msg.rj.add_log_attributes(log_node, true);
            log_status(log_node, status_str, status_num);
            if (msg.routing_error_str == null)
                log.write(log_node);
            else
            {
                // With a routing error, both entries are written while this code holds the log's
                // monitor, so they stay together with respect to other writers that lock the log.
                bool lock_taken = false;
                try
                {
                    Monitor.Enter(log, ref lock_taken);
                    log.write(log_node);
                    log.write(LOG_TYPE.Error, msg.routing_error_str);

                } finally { if (lock_taken) { Monitor.Exit(log); } }
            }
        }

        private void log_message(XmlNode log_node, string message_str)
        {
            XmlDoc.AddAttribute(log_node, "Message", message_str);
        }

        /// <summary>
        /// An empty status string is filled in: 0 becomes Ok, and any other number becomes its
        /// brief message from FB_MSG, with -1 looked up as 0xFFFFFFFF. A failed lookup is ignored,
        /// and the attribute keeps the empty or null value.
        /// </summary>
        private void log_status(XmlNode log_node, string status_str, int status_num)
        {
            if (string.IsNullOrEmpty(status_str))
            {
                try
                {
                    status_str = (status_num == 0) ? "Ok" : FB_MSG.get_brief_msg_string((uint)(Convert.ToInt32(status_num)));
                }
                catch { }
            }
            XmlDoc.AddAttribute(log_node, "Status", status_str);
            XmlDoc.AddAttribute(log_node, "StatusNum", status_num.ToString());
        }

        /// <summary>
        /// Returns 0 for null, malformed or out-of-range input, so a failure cannot be told apart
        /// from a real "0".
        /// </summary>
        public static int int_parse(string input_str)
        {
            try
            {
                return int.Parse(input_str);
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Applies the same rule as int_parse, for long values.
        /// </summary>
        public static long long_parse(string input_str)
        {
            try
            {
                return long.Parse(input_str);
            }
            catch
            {
            }
            return 0;
        }
    }
}
