/*
 * Connects the fax service to a remote fax server over HTTP. It submits outgoing faxes, polls
 * their progress, lists and downloads received faxes, and deletes or aborts messages. Most
 * requests are XML tag lists built between start_prepared_tl and finish_prepared_tl, which must be
 * called as a pair. Sending can instead use a MIME form upload whose reply comes back as a query
 * string. Stored message handles carry each server's unique_handle_suffix, and
 * message_handle_sans_suffix cuts that back at the first '@' before a handle goes to a server.
 * Access to the shared rcv_manager and active_send_jobs objects is serialized with Monitor locks.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using TalriVia;
using System.Threading;
using System.Collections.Specialized;
using System.Web;

// ============================================================================

namespace TalriVia
{
/// <summary>
/// Fax interface for a server reached through NETSAT_CONFIG entries; one configuration may hold
/// several servers, each with its own URLs, credentials and handle suffix.
/// </summary>
internal class NETSAT_FAX : FAX_API
{
    // ------------------------------------------------------------------------
    public NETSAT_FAX()
    {
        // Builds the delegate once, so every add_new call in find_new_received_faxes passes the
        // same instance for later tag lookups in a received message node.
        route_property_delegate = new UNPROC_RCV_MANAGER.ROUTE_PROPERTY(route_property);
    }
    // ------------------------------------------------------------------------
    override public INTERFACE_CONFIG
    send_message(
        MAIN_CONFIG config,
        MY_REG_INFO reg_info,
        SEND_JOB    sj
        )
    {
        // The cast sits outside the try, so a configuration of the wrong type throws to the caller
        // instead of being logged per server.
        NETSAT_CONFIG netsat_config = (NETSAT_CONFIG)config.ic;
        // The try is the whole loop body. An exception on one server logs the send as failed, sets
        // SND_FAILED and moves on to the next server. Success returns that server. A break or the
        // end of the list returns null.
        foreach (NETSAT_CONFIG ns in netsat_config.get_lowest_problem_servers()) 
        try
        {
            // Chooses between uploading the file as a MIME form part and writing its contents
            // inside the XML tag list.
            if (ns.use_MIME_to_send_fax)
            {
                // Form fields for the upload, sent as an array from tl.ToArray(); empty-valued
                // tags such as TAGLIST and SEND_MESSAGE mark structure or the function.
                STR_TL tl = new STR_TL();
                tl.AddTag(    "ServiceName",              "NetSatEx"          );
                tl.AddTag(    "Function",                 "CASDrive"          );
                tl.AddTag(    "ErrorUrl",                 "http://error"      );
                tl.AddTag(    "SuccessUrl",               "http://success"    );
                tl.AddTag(    "TAGLIST",                  String.Empty        );
                tl.AddTag(    "SEND_MESSAGE",             String.Empty        );

                tl.AddTag(    "REGISTERED_NAME",          ns.cas_registered_name                  );
                // Only this path percent-escapes the password; the tag-list path at
                // start_prepared_tl adds it unchanged.
                tl.AddTag(    "REGISTERED_PASSWORD",      Uri.EscapeDataString(ns.cas_registered_password_scrambled));

                tl.AddTag(    "TRANSFER_TYPE",            "0"                 );
                tl.AddTag(    "SUPPRESS_PAGE_HEADERS",    "1"                 );
                tl.AddTag(    "SOURCE_NUM",               "20"                );
                tl.AddTag(    "RETRIES",                  "0"                 );

                // An empty caller number or billing code leaves its tag out entirely.
                if (sj.smi.CallerNumber != String.Empty)
                    tl.AddTag("SENDER_CSID",              sj.smi.CallerNumber );
                if (sj.vsi.custom_billing_code != String.Empty)
                    tl.AddTag("CUSTOM_BILLING_CODE",      sj.vsi.custom_billing_code);

                // The receiver name is nested inside the section opened with the receiver address
                // as its value.
                tl.BeginSection( "RECEIVER_ADDRESS",      sj.vsi.receiver_address);
                tl.AddTag(       "RECEIVER_NAME",         sj.vsi.receiver_name);
                tl.EndSection();

                tl.BeginSection( "CONTENT_PART",          "3");
                tl.AddTag(       "CONTENT_TYPE",          "7");
                tl.AddTag(       "ORIGINAL_FILENAME",     "Fax.tif");
                tl.AddTag(       "CURRENT_FILESPEC",      "UPLOAD,0,SavedAs");
                tl.EndSection();

                tl.BeginSection( "CUSTOM_SECTION",        String.Empty);
                tl.AddTag(       "EMAIL_SENT",            "0");
                tl.EndSection();

                // Read-only with FileShare.Read, so other readers may keep the file open; a
                // missing file throws into the per-server catch.
                using (FileStream fs = new FileStream(sj.smi.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    HTTP_FORM_UPLOAD form_upload = new HTTP_FORM_UPLOAD();
                    // Example: a 9 MB file keeps 90 seconds; 10 MB (10,485,760 bytes) or more gets
                    // 300 seconds.
                    int upload_timeout_seconds = 90;
                    if (fs.Length >= 10 * 1024 * 1024)
                        upload_timeout_seconds = 300;
                    DateTime start_upload_time = DateTime.UtcNow;
                    // Passed by ref so the upload can hand back the request it created; nothing
                    // here uses it afterwards.
                    HttpWebRequest         forms_upload_request = null;
                    string response_string = form_upload.upload(
                        ref forms_upload_request,
                        ns.cas_server_MIME_url,
                        tl.ToArray(),
                        fs,
                        "Fax.tif",
                        "application/octet-stream", 
                        upload_timeout_seconds);

                    // Debug record of elapsed time against the chosen timeout, for example "Upload
                    // seconds: 12.5, Timeout seconds: 90, File size: 250000".
                    XmlNode log_node = log.create_log_node(LOG_TYPE.Debug);
                    XmlDoc.AddAttribute(log_node, "Message", String.Format("Upload seconds: {0}, Timeout seconds: {1}, File size: {2}",
                        (DateTime.UtcNow-start_upload_time).TotalSeconds,
                        upload_timeout_seconds,
                        fs.Length
                    ));
                    log.write(log_node);

                    // A null reply means the upload failed before the service answered. The server
                    // is marked NOT_WORKING, and the loop then goes on to the next server because
                    // this branch neither returns nor breaks.
                    if (response_string == null)
                    {
                        netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.NOT_WORKING);
                        log_send_completed(sj, form_upload.last_error_str, -1, form_upload.last_exception_str);
                    }
                    else
                    {
                        // Defaults that stay in force when the reply lacks STATUS, STATUS_NUM or
                        // MESSAGE_HANDLE; a missing STATUS_NUM keeps -1 and so counts as a
                        // failure.
                        int service_response_code = -1;
                        string service_status = "Unknown error";
                        string message_handle = null;

                        // Any reply marks the server reachable, even one carrying an error status.
                        netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.WORKING);
                        // The reply is parsed from its first '?' on. Example:
                        // "x?STATUS=OK&STATUS_NUM=0&MESSAGE_HANDLE=77" gives status OK, code 0 and
                        // handle "77" plus the suffix.
                        int stat_delim = response_string.IndexOf('?');
                        if (stat_delim < 0)
                        {
                            service_status = "Unrecognized error response: " + response_string;
                        }
                        else
                        {
                            NameValueCollection kvs = HttpUtility.ParseQueryString(response_string.Substring(stat_delim));
                            // Keys match case-insensitively, only the first value of a repeated
                            // key is used, and unknown keys are ignored.
                            foreach (string key in kvs.AllKeys)
                            {
                                string[] ss = kvs.GetValues(key);
                                string value = ss != null && ss.Length > 0 ? ss[0] : String.Empty;

                                if (key.Equals("STATUS", StringComparison.OrdinalIgnoreCase))
                                    service_status = value;
                                else if (key.Equals("STATUS_NUM", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A non-numeric STATUS_NUM replaces the status text with the
                                    // whole reply and forces -1.
                                    if (!int.TryParse(value, out service_response_code))
                                    {
                                        service_status = "Invalid response format: " + response_string;
                                        service_response_code = -1;
                                    }
                                }
                                else if (key.Equals("MESSAGE_HANDLE", StringComparison.OrdinalIgnoreCase))
                                    message_handle = value + ns.unique_handle_suffix;
                            }
                        }
                        // Any nonzero code is logged. Code 4208 ends the search with a permanent
                        // failure; other codes try the next server.
                        if (service_response_code != 0)
                        {
                            log_send_completed(sj, service_status, service_response_code, form_upload.last_exception_str);
                            if (service_response_code == 4208)
                            {
                                //--- Can't access cas_drive file --- config error???
                                sj.StatusId = (int)FAX_DEV_STATUS.SND_FAILED_PERMANENT;
                                break;
                            }
                            continue;
                        }
                        // If the handle cannot be stored on the job, the send is logged as aborted
                        // with code 311 and no other server is tried.
                        if (!set_submitted_job_message_handle(sj, config, ns, message_handle))
                        {
                            log_send_completed(sj, "Aborted", 311);
                            break;
                        }
                        // Success: the returned server config is the INTERFACE_CONFIG later passed
                        // back for tracking and aborting this job.
                        log_send_started(sj);
                        reg_info.sent_fax();
                        return ns;
                    }
                }
            }
            else
            {
                // Opens the CAS and TAGLIST sections with SEND_MESSAGE and credentials;
                // finish_prepared_tl below closes both.
                CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(ns, "SEND_MESSAGE");

                tl.AddTag("TRANSFER_TYPE", "0");
                tl.AddTag("SUPPRESS_PAGE_HEADERS", "1");
                tl.AddTag("SOURCE_NUM", "20");
                tl.AddTag("RETRIES", "0");

                if (sj.smi.CallerNumber != String.Empty)
                    tl.AddTag("SENDER_CSID", sj.smi.CallerNumber);
                if (sj.vsi.custom_billing_code != String.Empty)
                    tl.AddTag("CUSTOM_BILLING_CODE", sj.vsi.custom_billing_code);

                tl.BeginSection("RECEIVER_ADDRESS", sj.vsi.receiver_address);
                tl.AddTag("RECEIVER_NAME", sj.vsi.receiver_name);
                tl.EndSection();

                tl.BeginSection("CONTENT_PART", "3");
                tl.AddTag("CONTENT_TYPE", "7");
                tl.AddTag("ORIGINAL_FILENAME", "Fax.tif");
                // CONTENT_DATA sits inside CONTENT_PART. The file is written straight into the tag
                // list's XML writer, and the two EndSection calls close CONTENT_DATA and then
                // CONTENT_PART.
                tl.BeginSection("CONTENT_DATA");
                WriteFileToTextWriter(
                    sj.smi.FileName,
                    tl.xml_text_writer);
                tl.EndSection();
                tl.EndSection();

                tl.BeginSection("CUSTOM_SECTION");
                tl.AddTag("EMAIL_SENT", "0");
                // Registration info is inserted raw, as given, inside the custom section.
                tl.AddRaw(reg_info.get_reg_info());
                tl.EndSection();

                finish_prepared_tl(tl);

                // Same size thresholds as the MIME path. If FileInfo fails, the error is
                // swallowed, and the timeout stays 90 seconds with size 0 in the log.
                int timeout_seconds = 90;
                long file_size = 0;
                try
                {
                    FileInfo fi = new FileInfo(sj.smi.FileName);
                    if ((file_size = fi.Length) >= 10 * 1024 * 1024)
                        timeout_seconds = 300;
                } catch {}

                DateTime start_response_time = DateTime.UtcNow;
                XmlDocument xmldoc = tl.http_send(
                    ns.cas_server_url,
                    true,
                    timeout_seconds);

                XmlNode log_node = log.create_log_node(LOG_TYPE.Debug);
                XmlDoc.AddAttribute(log_node, "Message", String.Format("Upload seconds: {0}, Timeout seconds: {1}, File size: {2}",
                    (DateTime.UtcNow-start_response_time).TotalSeconds,
                    timeout_seconds,
                    file_size
                ));
                log.write(log_node);

                int cas_response_code;
                // Code 4208 marks the server WORKING, because it answered, and stops with a
                // permanent failure. Other failures mark it NOT_WORKING and try the next server.
                if (!tl.get_cas_status(xmldoc, out cas_response_code))
                {
                    log_send_completed(sj, tl.last_error_str, cas_response_code, tl.last_exception_str);
                    if (cas_response_code == 4208)
                    {
                        //--- Can't access cas_drive file --- config error???
                        netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.WORKING);
                        sj.StatusId = (int)FAX_DEV_STATUS.SND_FAILED_PERMANENT;
                        break;
                    }
                    else
                    {
                        netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.NOT_WORKING);
                    }
                    continue;
                }

                // The handle is read from TAGLIST/MESSAGE_HANDLE under the reply's root and given
                // this server's suffix so it can later be cut back.
                string message_handle =
                    XmlDoc.GetElementText(
                        (XmlNode)xmldoc.DocumentElement,
                        "TAGLIST/MESSAGE_HANDLE") + ns.unique_handle_suffix;

                netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.WORKING);
                if (!set_submitted_job_message_handle(sj, config, ns, message_handle))
                {
                    log_send_completed(sj, "Aborted", 311);
                    break;
                }
                log_send_started(sj);
                reg_info.sent_fax();
                return ns;
            }
        } 
        catch (Exception e)
        {
            log_send_completed(sj, e.ToString(), -1);
            sj.StatusId = (int)FAX_DEV_STATUS.SND_FAILED;
        }
        // Reached when every server failed or a break ended the loop.
        return null;
    }
    // ------------------------------------------------------------------------
    override public bool
    track_submitted_message(
        THREAD_INFO   rcv_and_cfg_thread, 
        MAIN_CONFIG   config,
        INTERFACE_CONFIG ic,
        SEND_JOB      sj
        )
    {
        bool     ret = false;
        bool     done = false;
        bool     abort_has_been_sent = false;
        // Stays true until the first poll that reports transferred pages, so a job already
        // underway when tracking began starts its page count at 1.
        bool     first_update = true;
        // Set once dialing has been reported, so connecting states that arrive first are shown as
        // dialing, and a later pending state is handled as completion.
        bool     is_dialing = false;
        int      page_count = 0;
        NETSAT_CONFIG netsat_config = (NETSAT_CONFIG) ic;

        try
        {
        // The job is reported as queued before the first poll.
        sj.StatusId = (int)FAX_DEV_STATUS.SND_IN_Q;
        sj.send_fax_job_update(false);

        // Each pass queries the server for this one handle, maps its status to the job and waits
        // up to 4 seconds. The loop ends on completion, on a failed query, on shutdown while still
        // queued, or on an exception.
        while (true)
        {
            CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(netsat_config, "GET_Q_ENTRIES_INFO");
            tl.AddTag("USER_NAME", netsat_config.cas_registered_name);
            tl.AddTag("SPECIFIED_MESSAGE_HANDLE", message_handle_sans_suffix(sj.message_handle));
            // Lists the fields that the status handling below reads from the reply.
            tl.BeginSection("RESPONSE_INCLUDE_ONLY");
            tl.AddTag("MESSAGE_STATUS",              String.Empty);
            tl.AddTag("PAGES_TRANSFERRED",           String.Empty);
            tl.AddTag("MESSAGE_COMPLETION_CODE",     String.Empty);
            tl.AddTag("MESSAGE_COMPLETION_CODE_STRING", String.Empty);
            tl.AddTag("RECEIVER_CSID",               String.Empty);
            tl.AddTag("SENDER_CSID",                 String.Empty);
            tl.AddTag("CONNECTION_SECONDS",          String.Empty);
            tl.AddTag("CONNECTION_BPS",              String.Empty);
            tl.EndSection();

            finish_prepared_tl(tl);
            XmlDocument xmldoc = tl.http_send(
                    netsat_config.cas_server_url,
                    true,
                    20);

            int cas_response_code;
            // A failed query ends tracking at once with SND_FAILED; it is not retried.
            if (!tl.get_cas_status(xmldoc, out cas_response_code))
            {
                log_send_completed(sj, tl.last_error_str, cas_response_code, tl.last_exception_str);
                sj.StatusId = (int)FAX_DEV_STATUS.SND_FAILED;
                done = true;
            }
            else
            {
                XmlNode message_handle_node = xmldoc.DocumentElement.SelectSingleNode("TAGLIST/MESSAGE_HANDLE");
                // If the reply has no MESSAGE_HANDLE node, nothing changes this pass and the loop
                // polls again after the wait.
                if (message_handle_node != null)
                { 
                    bool update_sj_with_remote_csi = false;
                    // A missing status reads as -1 and falls through to the default case
                    // unchanged.
                    int msg_status = XmlDoc.GetElementInt((XmlNode)message_handle_node, "MESSAGE_STATUS", -1);

                    int new_page_count = XmlDoc.GetElementInt((XmlNode)message_handle_node, "PAGES_TRANSFERRED", 0);
                    // Pages count only outside pending and dialing, and only when the reported
                    // number rises. Example: a first reply of 3 sets 1, and a later reply of 3
                    // sets 3.
                    if (msg_status != CAS_MESSAGE_STATUS_PENDING && msg_status != CAS_MESSAGE_STATUS_DIALING && new_page_count > page_count)
                    {
                        if (first_update && new_page_count > 0)
                        {
                            // Sending started before we began tracking it, so
                            // fudge back off the page count by a page because
                            // we might not have the correct value.
                            new_page_count = 1;
                            first_update = false;
                        }

                        if (!first_update)
                        {
                            page_count = new_page_count;
                            update_sj_with_remote_csi = true;
                        }
                    }


                    // Starts from the current status so that only a real change forces an update.
                    int new_status_id = sj.StatusId;
                    switch (msg_status)
                    {
                        case CAS_MESSAGE_STATUS_DIALING:
                            new_status_id = (int)FAX_DEV_STATUS.SND_DIALING;
                            is_dialing = true;
                            break;
                        // Before any dialing has been seen, a connecting or sending report first
                        // shows as dialing; the next such report moves the job to SND_SENDING with
                        // at least one page.
                        case CAS_MESSAGE_STATUS_CONNECTING:
                        case CAS_MESSAGE_STATUS_SENDING_OR_RECEIVING:
                            if (is_dialing)
                            {
                                new_status_id = (int)FAX_DEV_STATUS.SND_SENDING;
                                if (page_count == 0)
                                    page_count++;
                            }
                            else
                            {
                                new_status_id = (int)FAX_DEV_STATUS.SND_DIALING;
                                is_dialing = true;
                            }
                            break;
                        case CAS_MESSAGE_STATUS_PENDING:
                        case CAS_MESSAGE_STATUS_COMPLETED:
                            // Pending before any dialing is left untouched. Pending after dialing
                            // falls through to the completion handling below.
                            if (msg_status == CAS_MESSAGE_STATUS_PENDING && !is_dialing)
                            {
                                // Not setting status in sj here so that we can detect
                                // aborted jobs in main_send_thread()
                                break;
                            }
                            /* To allow main_send_thread() to detect aborted messages, we
                               need to indicate that this job is not aborted. The following 
                               extreme measures are taken to guarantee that we can set the
                               cannot_be_aborted flag before main_send_thread can take any
                               action.
                            */
                            {
                                bool got_lock = false;
                                try
                                {
                                    // The ref overload sets got_lock only once the lock is held,
                                    // so the finally releases it only when it was taken; the same
                                    // pattern appears elsewhere in this class.
                                    Monitor.Enter( active_send_jobs, ref got_lock );
                                    sj.cannot_be_aborted = true;
                                }
                                finally
                                {
                                    if (got_lock) Monitor.Exit(active_send_jobs);
                                }
                            }

                            // The final page count is taken as reported, even if it is lower than
                            // the running count.
                            page_count = new_page_count;
                            sj.connect_seconds = XmlDoc.GetElementInt((XmlNode)message_handle_node, "CONNECTION_SECONDS", 0);
                            sj.connect_speed = XmlDoc.GetElementInt((XmlNode)message_handle_node, "CONNECTION_BPS", 0);

                            // A missing completion code reads as -1 and is passed on to the log
                            // and to cvt_cas_completion_code_to_fax_dev_status.
                            int completion_code = XmlDoc.GetElementInt((XmlNode)message_handle_node, "MESSAGE_COMPLETION_CODE", -1);

                            string completion_status = XmlDoc.GetElementText((XmlNode)message_handle_node, "MESSAGE_COMPLETION_CODE_STRING");
                            if (completion_status == null)
                                completion_status = String.Empty;

                            log_send_completed(sj, completion_status, completion_code);
                            new_status_id = cvt_cas_completion_code_to_fax_dev_status(completion_code);

                            done = true;
                            break;
                        case CAS_MESSAGE_STATUS_ABORTING:
                            new_status_id = (int)FAX_DEV_STATUS.SND_ABORTING;
                            break;
                        default:
                            break;
                    }
                    // Any status change forces a job update on this pass.
                    if (new_status_id != sj.StatusId)
                    {
                        sj.StatusId = new_status_id;
                        update_sj_with_remote_csi = true;
                    }

                    // When set_remote_CSI or set_local_CSI returns true, the update flag goes by
                    // ref to ok_to_send_fax_job_update, which may change it.
                    if (sj.set_remote_CSI(
                        XmlDoc.GetElementText(message_handle_node, "RECEIVER_CSID")))
                        sj.ok_to_send_fax_job_update(ref update_sj_with_remote_csi);

                    if (sj.set_local_CSI(
                        XmlDoc.GetElementText(message_handle_node, "SENDER_CSID")))
                        sj.ok_to_send_fax_job_update(ref update_sj_with_remote_csi);

                    // Sends one update per page step so that each page is reported. Example:
                    // PageCount 1 and page_count 3 give updates at 2 and 3; equal counts give a
                    // single update.
                    if (update_sj_with_remote_csi)
                    {
                        do
                        {
                            if (sj.PageCount < page_count)
                                sj.PageCount++;
                            sj.send_fax_job_update(false);
                        } while (sj.PageCount < page_count);
                    }
                }
            }
            if (done) break;

            //--- possible user aborted while we weren't in between calls
            if (     sj.StatusId == (int)FAX_DEV_STATUS.SND_IN_Q && 
                (rcv_and_cfg_thread.m_shutdown_event.WaitOne(0,false)))
            {
                sj.StatusId = (int)FAX_DEV_STATUS.SND_ABORTED;
                break;
            }

            // The 4-second wait is the poll interval. Once the abort event is set, abort_message
            // is sent on each pass until it returns true, and each such pass sleeps one more
            // second.
            if (sj.aborted.WaitOne(4000, false))
            {
                if (!abort_has_been_sent)
                    abort_has_been_sent = abort_message(
                                            config,
                                            ic,
                                            sj.message_handle);
                Thread.Sleep(1000);
            }
        }

        } 
        catch (Exception e)
        {
            // An exception ends tracking as aborted, not failed.
            log_send_completed(sj, e.ToString(), -1);
            sj.StatusId = (int)FAX_DEV_STATUS.SND_ABORTED;
        }

        // The final page count is written on every exit path.
        sj.PageCount = page_count;
        return ret;
    }

    // ------------------------------------------------------------------------
    class NETSAT_RECEIVED_MSG : UNPROC_RCV_MSG
    {
        /// <summary>
        /// Filled from the received-queue listing and copied onto the receive job before the image
        /// is downloaded.
        /// </summary>
        public string      receiver_csid;
        public string      sender_csid;
        public string      receiver_info;
        public string      sender_name;

        public string message_completion_code_str;
        public int    message_completion_code;
        public int    transfer_type;
        public int    page_count;
        public int    connect_seconds;
        public int    connect_speed;

        /// <summary>
        /// The base class keeps the server config, so the download and delete later go to the
        /// server that listed the message.
        /// </summary>
        public NETSAT_RECEIVED_MSG(INTERFACE_CONFIG ic) : base(ic) { }
    }

    // ------------------------------------------------------------------------
    private const int CAS_MESSAGE_STATUS_PENDING               = 0;
    /// <summary>
    /// MESSAGE_STATUS values handled by track_submitted_message; a value of 4 has no constant and
    /// goes to the default case.
    /// </summary>
    private const int CAS_MESSAGE_STATUS_DIALING               = 1;
    private const int CAS_MESSAGE_STATUS_CONNECTING            = 2;
    private const int CAS_MESSAGE_STATUS_SENDING_OR_RECEIVING  = 3;
    private const int CAS_MESSAGE_STATUS_COMPLETED             = 5;
    private const int CAS_MESSAGE_STATUS_ABORTING              = 6;

    // ------------------------------------------------------------------------
    override public int
    find_new_received_faxes(MAIN_CONFIG config)
    {
        // Counts new messages across all servers.
        int ret = 0;
        NETSAT_CONFIG netsat_config = (NETSAT_CONFIG)config.ic;
        // Every configured server is polled. The try covers one server, so a failure is logged and
        // the remaining servers are still polled.
        foreach (NETSAT_CONFIG ns in netsat_config.all_servers) 
        {
            int new_faxes = 0;
            try
            {
            CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(ns, "GET_Q_ENTRIES_INFO");
            tl.AddTag("USER_NAME",               ns.cas_registered_name);
            // Asks for at most 20 entries of the received queue per call.
            tl.AddTag("Q_ID",                    "Q_ID_RECEIVED");
            tl.AddTag("NUMBER_OF_Q_ENTRIES",     "20");
            tl.BeginSection("RESPONSE_INCLUDE_ONLY");
            tl.AddTag("TRANSFER_TYPE",           String.Empty);
            tl.AddTag("PAGE_COUNT",              String.Empty);
            tl.AddTag("MESSAGE_COMPLETION_CODE", String.Empty);
            tl.AddTag("MESSAGE_COMPLETION_CODE_STRING", String.Empty);
            tl.AddTag("RECEIVER_CSID",           String.Empty);
            tl.AddTag("SENDER_CSID",             String.Empty);
            tl.AddTag("RECEIVER_INFO",           String.Empty);
            tl.AddTag("SENDER_NAME",             String.Empty);
            tl.AddTag("CONNECTION_SECONDS",      String.Empty);
            tl.AddTag("CONNECTION_BPS",          String.Empty);
            tl.EndSection();

            finish_prepared_tl(tl);

            // Reuses the shared receive_http_request by ref and allows 30 seconds.
            XmlDocument xmldoc = tl.http_send(
                    ref receive_http_request,
                    ns.cas_server_url,
                    false,
                    30);

            // A timeout gets its own message; any other failure includes the tag list's last
            // error.
            if (!tl.get_cas_status(xmldoc))
            {
                string err_msg;
                if (tl.web_exception_status == System.Net.WebExceptionStatus.Timeout)
                {
                    err_msg = "Time-out attempting to contact " + ns.cas_server_url;
                } else {
                    err_msg = "An error occurred when contacting the fax server ("
                            + ns.cas_server_url + "): " + tl.last_error_str;
                }
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, err_msg);
                netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.NOT_WORKING);
            }
            else
            {
                netsat_config.set_problem_state(ns, NETSAT_CONFIG.PROBLEM_STATE.WORKING);
                // Each MESSAGE_HANDLE node is one entry, and its first child's text is taken as
                // the handle. An entry whose handle is already queued is skipped, so repeated
                // polls do not add it twice.
                foreach (XmlNode message_handle_node in xmldoc.DocumentElement.SelectNodes("TAGLIST/MESSAGE_HANDLE"))
                { 
                    string message_handle = message_handle_node.FirstChild.InnerText + ns.unique_handle_suffix; 
                    bool got_lock = false;
                    try
                    {
                        // The queued check and the later add_new each take the lock separately.
                        Monitor.Enter( rcv_manager, ref got_lock );
                        if (rcv_manager.is_msg_queued(message_handle))
                            message_handle = null;
                    }
                    finally
                    {
                        if (got_lock) Monitor.Exit(rcv_manager);
                    }
                    if (!String.IsNullOrEmpty(message_handle))
                    {
                        NETSAT_RECEIVED_MSG urm = new NETSAT_RECEIVED_MSG(ns);
                        urm.message_handle  = message_handle;
                        urm.receiver_csid   = XmlDoc.GetElementText((XmlNode) message_handle_node, "RECEIVER_CSID");
                        urm.sender_csid     = XmlDoc.GetElementText((XmlNode) message_handle_node, "SENDER_CSID");
                        urm.receiver_info   = XmlDoc.GetElementText((XmlNode) message_handle_node, "RECEIVER_INFO");
                        urm.sender_name     = XmlDoc.GetElementText((XmlNode) message_handle_node, "SENDER_NAME");
                        urm.page_count      = XmlDoc.GetElementInt ((XmlNode) message_handle_node, "PAGE_COUNT",                 0);
                        urm.transfer_type   = XmlDoc.GetElementInt ((XmlNode) message_handle_node, "TRANSFER_TYPE",              0);
                        urm.connect_seconds = XmlDoc.GetElementInt ((XmlNode) message_handle_node, "CONNECTION_SECONDS",         0);
                        urm.connect_speed   = XmlDoc.GetElementInt ((XmlNode) message_handle_node, "CONNECTION_BPS",             0);
                        // A missing completion code defaults to 0 here, unlike the -1 used while
                        // tracking sends.
                        urm.message_completion_code     = XmlDoc.GetElementInt((XmlNode) message_handle_node, "MESSAGE_COMPLETION_CODE", 0);
                        urm.message_completion_code_str = XmlDoc.GetElementText((XmlNode)message_handle_node, "MESSAGE_COMPLETION_CODE_STRING");

                        // Carries the entry's XML node so that route_property can look up tags in
                        // it later.
                        UNPROC_RCV_MANAGER.ROUTE_PROPERTY_INFO rpi = new UNPROC_RCV_MANAGER.ROUTE_PROPERTY_INFO();
                        rpi.msg_node = message_handle_node;

                        got_lock = false;
                        try
                        {
                            Monitor.Enter( rcv_manager, ref got_lock );
                            rcv_manager.add_new(urm, route_property_delegate, ref rpi);
                        }
                        finally
                        {
                            if (got_lock) Monitor.Exit(rcv_manager);
                        }
                        ret++;
                        new_faxes++;
                    }
                }
                if (new_faxes > 0)
                {
                    string msg = "Found " + new_faxes + " new message(s) on fax server";
                    // The server URL is added to the log only when more than one server is
                    // configured.
                    if (((NETSAT_CONFIG)config.ic).all_servers.Length > 1)
                        msg += " @ " + ns.cas_server_url;
                    log_receive_detected(msg);
                }
            }
            } 
            catch (Exception e)
            {
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, e.ToString());
            }
        }
        return ret;
    }

    // ------------------------------------------------------------------------
    UNPROC_RCV_MANAGER.ROUTE_PROPERTY    route_property_delegate;
    // ------------------------------------------------------------------------
    string route_property(
        ref UNPROC_RCV_MANAGER.ROUTE_PROPERTY_INFO info)
    {
        // info.tag is evaluated as an XPath relative to the entry node; the node's text is
        // returned, or null when no node matches.
        XmlNode temp = info.msg_node.SelectSingleNode(info.tag);
        if (temp != null)
            return temp.InnerText;
        return null;
    }

    // ------------------------------------------------------------------------
    override public void
    delete_message(
        MAIN_CONFIG   config,
        INTERFACE_CONFIG ic,
        string        message_handle)
    {
        NETSAT_CONFIG netsat_config = (NETSAT_CONFIG)ic;
        try {
        // Asks the server to delete the message; the reply is not examined.
        CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(netsat_config, "DELETE_MESSAGE");
        tl.AddTag("MESSAGE_HANDLE", message_handle_sans_suffix(message_handle));
        finish_prepared_tl(tl);
        XmlDocument xmldoc = tl.http_send(
                netsat_config.cas_server_url,
                true,
                20);
        // Written whenever http_send returns without throwing.
        NSFaxServiceProvider.log.write("Deleted message [" + message_handle + "] on fax server");
        }
        catch (Exception e)
        {
            NSFaxServiceProvider.log.write(LOG_TYPE.Error, e.ToString());
        }
        return;
    }

    // ------------------------------------------------------------------------
    override public bool 
    abort_message(
        MAIN_CONFIG   config,
        INTERFACE_CONFIG ic,
        string        message_handle)
    {
        NETSAT_CONFIG netsat_config = (NETSAT_CONFIG)ic;
        bool ok = false;
        try
        {
        // Asks the server to abort the message under its unsuffixed handle.
        CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(netsat_config, "ABORT_MESSAGE_FUNCTION");
        tl.AddTag("MESSAGE_HANDLE", message_handle_sans_suffix(message_handle));
        finish_prepared_tl(tl);
        XmlDocument xmldoc = tl.http_send(
                netsat_config.cas_server_url,
                true,
                20);
        // The result is the server's status check; an exception leaves it false, so the tracking
        // loop retries on its next pass.
        ok = tl.get_cas_status(xmldoc);
        // Logged whether or not the status check succeeded.
        NSFaxServiceProvider.log.write("Aborted message [" + message_handle + "] on fax server");
        }
        catch (Exception e)
        {
            NSFaxServiceProvider.log.write(LOG_TYPE.Error, e.ToString());
        }
        return ok;
    }


    // ------------------------------------------------------------------------
    override public void 
    get_unprocessed_received_message(
        MAIN_CONFIG   config,
        RECEIVE_JOB   rj,
        UNPROC_RCV_MSG urm)
    {
        NETSAT_RECEIVED_MSG ns_rcv_msg = (NETSAT_RECEIVED_MSG) urm;
        NETSAT_CONFIG       netsat_config = (NETSAT_CONFIG)urm.ic;
        try {
        // The job gets the listing's details and is reported as RCV_IN_Q before the image is
        // requested.
        rj.message_handle = ns_rcv_msg.message_handle;
        rj.StatusId = (int)FAX_DEV_STATUS.RCV_IN_Q;
        rj.remote_CSID = ns_rcv_msg.receiver_csid;
        rj.local_CSID = ns_rcv_msg.sender_csid;
        rj.CallerId = ns_rcv_msg.sender_name;
        rj.RoutingInfo = ns_rcv_msg.receiver_info;
        rj.PageCount = ns_rcv_msg.page_count;
        rj.connect_seconds = ns_rcv_msg.connect_seconds;
        rj.connect_speed = ns_rcv_msg.connect_speed;
        rj.send_fax_job_update(false);

        log_receive_started(rj);

        // Requests the received image using the same content type value, 7, as the send path, with
        // page headers suppressed.
        CAS_HTTP_TEXT_TAGLIST tl = start_prepared_tl(netsat_config, "BUILD_FAX_IMAGE_FUNCTION");
        tl.AddTag("MESSAGE_HANDLE",          message_handle_sans_suffix(ns_rcv_msg.message_handle));
        tl.AddTag("CONTENT_TYPE",            "7");
        tl.AddTag("SUPPRESS_PAGE_HEADERS",   "1");

        finish_prepared_tl(tl);
        XmlDocument xmldoc = tl.http_send(
                netsat_config.cas_server_url,
                true,
                60);

        int cas_response_code;
        // Codes 4107, 4120 and 4134 are tolerated. Any other failure throws only when the listed
        // completion code is 0; with a nonzero code, processing continues without an image.
        if (!tl.get_cas_status(xmldoc, out cas_response_code))
            switch (cas_response_code) 
            {
            case 4107: case 4120: case 4134: break;
            default:
                if (ns_rcv_msg.message_completion_code == 0)
                    throw new Exception(tl.last_error_str);
                break;
            }

        // The CONTENT_DATA text is base64-decoded into the job's file, which FileMode.Create
        // overwrites. Without that node, no file is written, but the message is still logged,
        // deleted and given its final status.
        XmlNode file_node = xmldoc.DocumentElement.SelectSingleNode("TAGLIST/CONTENT_DATA");
        if (file_node != null)
        using (FileStream writer = new FileStream(rj.rmi.FileName, FileMode.Create)) 
        {
            byte[] inData = Convert.FromBase64String(file_node.InnerXml);
            writer.Write(inData, 0, inData.Length);
            writer.Close();
        }

        log_receive_completed(ns_rcv_msg, ns_rcv_msg.message_completion_code_str, ns_rcv_msg.message_completion_code);

        // Deletes the message on the server only after the image was handled and the receive
        // logged.
        delete_message(
            config,
            urm.ic,
            ns_rcv_msg.message_handle);

        // The final status comes from the completion code recorded at listing time.
        rj.StatusId = cvt_cas_completion_code_to_fax_dev_status(ns_rcv_msg.message_completion_code);

        } 
        catch (Exception e)
        {
            // On failure the job is set to RCV_FAILED and delete_message is skipped; the 5-second
            // pause comes before the check-in below.
            log_receive_completed(ns_rcv_msg, e.ToString(), -1);
            rj.StatusId = (int)FAX_DEV_STATUS.RCV_FAILED;
            Thread.Sleep(5000);
        }
        bool got_lock = false;
        try
        {
            // Check-in runs after success and failure alike, under the same lock used when the
            // entry was added.
            Monitor.Enter( rcv_manager, ref got_lock );
            rcv_manager.dequeue_check_in(urm);
        }
        finally
        {
            if (got_lock) Monitor.Exit(rcv_manager);
        }
    }

    // ========================================================================
    private CAS_HTTP_TEXT_TAGLIST
    start_prepared_tl(NETSAT_CONFIG netsat_config, string function_name)
    {
        // Produces CAS{DOMAIN_NAME, REMOTE_LOGON_NAME, PROTOCOL, TAGLIST{function,
        // REGISTERED_NAME, REGISTERED_PASSWORD, ...}}, leaving both sections open for the caller's
        // tags.
        CAS_HTTP_TEXT_TAGLIST tl = new CAS_HTTP_TEXT_TAGLIST();

        tl.BeginSection(  "CAS");
        tl.AddTag(        "DOMAIN_NAME",              netsat_config.cas_domain);
        tl.AddTag(        "REMOTE_LOGON_NAME",        netsat_config.cas_server);
        tl.AddTag(        "PROTOCOL",                 netsat_config.cas_protocol);
        tl.BeginSection(  "TAGLIST" );
        tl.AddTag(        function_name,              String.Empty);

        tl.AddTag(        "REGISTERED_NAME",          netsat_config.cas_registered_name);
        tl.AddTag(        "REGISTERED_PASSWORD",      netsat_config.cas_registered_password_scrambled);
        return tl;
    }

    private void
    finish_prepared_tl(CAS_HTTP_TEXT_TAGLIST tl)
    {
        // Closes TAGLIST and then CAS; every section the caller opened must already be closed, or
        // these calls close the wrong ones.
        tl.EndSection();
        tl.EndSection();
    }

    // ========================================================================
    private string
    message_handle_sans_suffix(string message_handle)
    {
        // Example: "12345@s1" gives "12345". A handle with no '@', or one starting with '@', is
        // returned unchanged.
        int cas_stuff = message_handle.IndexOf('@');
        if (cas_stuff > 0)
            return message_handle.Substring(0 /* start */, cas_stuff /* up to */);
        return message_handle;
    }

}
}

// ============================================================================
// ============================================================================
