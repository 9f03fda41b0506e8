/*
 * Holds received faxes until they are processed: one queue per device when inbound routing is
 * configured, or one shared queue otherwise. add_new chooses a device by matching router rules
 * against message properties supplied by a callback, falling back to device 0 with an error
 * message. process_receive_map and get_routed_checked_out_msg check a queued message out to a
 * device and attach its receive job, and dequeue_check_in removes the message when done.
 * checked_out_msgs holds at most one message per device, and a message's checked_out_queue marks
 * it as checked out. init rebuilds the queues only when the routing config changes, after waiting
 * for outstanding checkouts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading;
using System.Xml;
using System.Diagnostics;

namespace TalriVia
{
    class UNPROC_RCV_MANAGER
    {
        /// <summary>
        /// Built from the InboundRouting node, only when that node exists, device_count is above 1,
        /// and Enabled is missing or true; otherwise routing_list stays null and config_hashcode 0.
        /// </summary>
        public class ROUTING_CONFIG
        {
            public class ROUTER
            {
                public string tag;
                public string value;
                public int device;
                /// <summary>
                /// An empty tag value never matches. A value of "*" followed by more text is a
                /// case-insensitive substring match on the rest, so "*sales" matches "East Sales".
                /// Any other value needs whole-string equality ignoring case, so a lone "*" matches
                /// only "*".
                /// </summary>
                public bool compare_value(string tag_val)
                {
                    if (String.IsNullOrEmpty(tag_val))
                        return false;
                    if (value[0] == '*' && value.Length > 1)     // is wild?
                        return tag_val.IndexOf(value.Substring(1), 0, StringComparison.InvariantCultureIgnoreCase) >= 0;
                    return string.Compare(tag_val, value, true) == 0;
                }
            }

            /// <summary>
            /// Compared by init to decide whether to rebuild; it stays 0 when routing is off.
            /// </summary>
            public int config_hashcode;
            public List<ROUTER> routing_list;
            public ROUTING_CONFIG(int device_count, XmlNode ibr_node)
            {
                routing_list = null;
                config_hashcode = 0;
                if (ibr_node != null && device_count > 1)
                {
                    XmlAttribute attr;
                    attr = ibr_node.Attributes["Enabled"];
                    if (attr == null || MAIN_CONFIG.parse_bool(attr.Value, false))
                    {
                        // Hashes the whole XML text, so any edit to the node, even to a disabled
                        // route, counts as a changed config.
                        config_hashcode = ibr_node.OuterXml.GetHashCode();
                        foreach (XmlNode node in ibr_node.SelectNodes("Route"))
                        {
                            ROUTER r = new ROUTER();
                            bool skip_route = false;
                            // Attributes are handled in document order, and the loop stops once
                            // the route is rejected or skipped. An unparseable Device nulls r,
                            // which is logged as bad config; a Device at or above device_count is
                            // skipped silently (device_count 4, Device="4"). A route without
                            // Device goes to device 0.
                            foreach (XmlAttribute route_attr in node.Attributes)
                            {
                                switch (route_attr.Name)
                                {
                                    case "Device":
                                        if (int.TryParse(route_attr.Value, out r.device) == false)
                                            r = null;
                                        else if (r.device >= device_count)
                                            skip_route = true;
                                        break;

                                    case "Tag":
                                        r.tag = route_attr.Value;
                                        break;

                                    case "Value":
                                        r.value = route_attr.Value;
                                        break;

                                    case "Enabled":
                                        if (MAIN_CONFIG.parse_bool(route_attr.Value, false) == false)
                                            skip_route = true;
                                        break;
                                }
                                if (r == null || skip_route)
                                    break;
                            }
                            if (skip_route)
                                continue;
                            // Value is required; a missing Tag defaults to RECEIVER_INFO.
                            if (r == null || r.value == null)
                                NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Bad config:" + node.OuterXml);
                            else
                            {
                                // If no route is accepted, routing_list stays null, so the config
                                // behaves like routing off with a single queue, although its hash
                                // is non-zero.
                                if (routing_list == null)
                                    routing_list = new List<ROUTER>();
                                if (r.tag == null)
                                    r.tag = "RECEIVER_INFO";
                                routing_list.Add(r);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the message's value for info.tag; add_new sets info.tag before each call, one
        /// router at a time.
        /// </summary>
        public delegate string ROUTE_PROPERTY(ref ROUTE_PROPERTY_INFO info);
        public struct ROUTE_PROPERTY_INFO
        {
            public string tag;
            public XmlNode msg_node;
            public int msg_tl;
        }



        #region members_and_initialization

        /// <summary>
        /// Enqueued messages minus dequeued ones that were not flagged oos_dequeue, held at 0 or
        /// above.
        /// </summary>
        public int total_msg_count;
        public UNPROC_RCV_QUEUE[] device_rcv_queues;
        /// <summary>
        /// One slot per device index; a non-null slot means that device has a message checked out.
        /// </summary>
        UNPROC_RCV_MSG[] checked_out_msgs;
        /// <summary>
        /// add_new reads only bit 0 (value 1); the log text calls a device without it not
        /// configured for auto-receive.
        /// </summary>
        uint[] device_flags;
        /// <summary>
        /// Case-insensitive. After a rebuild it starts with the handles of the messages abandoned
        /// during the pause.
        /// </summary>
        HashSet<string> known_msg_handles;
        public bool paused;

        /// <summary>
        /// Rebuilds only when there is no config yet or the hash differs; an unchanged config
        /// leaves config.tmp_routing_cfg in place and unused. Queued messages that were not checked
        /// out are dropped with the old queue array.
        /// </summary>
        public void init(MAIN_CONFIG config)
        {
            lock (this)
            {
                try
                {
                    if (routing_cfg == null || routing_cfg.config_hashcode != config.tmp_routing_cfg.config_hashcode)
                    {
                        // this part must wit until all outstanding receive jobs are done.
                        //   if an outstandng receives job refernce this object and we deallocate it before it calls FSPConfirmJob, we will cause a crash
                        known_msg_handles = pause_for_re_init();

                        routing_cfg = config.tmp_routing_cfg;

                        config.tmp_routing_cfg = null;

                        total_msg_count = 0;
                        // One queue per device when routing, else one shared queue that every
                        // device draws from.
                        device_rcv_queues = new UNPROC_RCV_QUEUE[routing_cfg.routing_list != null ? config.device_count : 1];
                        // Always sized by device count, because checkout slots are per device even
                        // when all devices share queue 0.
                        checked_out_msgs = new UNPROC_RCV_MSG[config.device_count];
                        paused = false;

                        virtual_device_name = config.virtual_device_name;

                        // Flags already set for existing indices survive the rebuild.
                        resize_device_flags(config.device_count);

                        int i = device_rcv_queues.Length;
                        while (--i >= 0)
                            device_rcv_queues[i] = new UNPROC_RCV_QUEUE();
                    }
                }
                catch (Exception e)
                {
                    NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Rcv manager not initialized: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Loops for up to 10 s. While any slot is occupied and time remains, it sets paused, which
        /// stops process_receive_map from checking messages out, and waits up to 2 s. On each pass
        /// it also checks in idle messages that have no receive job. Once time is up, any slots
        /// still occupied are flagged oos_dequeue and their handles returned. On the first init the
        /// set is empty.
        /// </summary>
        HashSet<string> pause_for_re_init()
        {
            HashSet<string> old_hash_set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (checked_out_msgs != null)
            {
                TIMEOUT timeout = new TIMEOUT(10 * 1000);
                while (true)    // Unwind all the checked out messages.
                {
                    bool wait_for_fcs = false;
                    bool time_is_up = timeout.timeout();
                    foreach (UNPROC_RCV_MSG msg in checked_out_msgs)
                    {
                        if (msg != null)
                        {
                            if (time_is_up == false)
                            {
                                wait_for_fcs = true;
                                paused = true;
                                // Monitor.Wait needs the lock on this, which init holds; it
                                // releases the lock while waiting so other threads can check
                                // messages in, and it returns after 2 s or when the monitor is
                                // pulsed.
                                Monitor.Wait(this, 2000);
                                break;
                            }
                            else
                            {
                                // The message will never be deallocated since we never dequeue the message (we let the it leak).
                                // The main reason for deallocation is reset we want to reallocate them with a new size
                                msg.oos_dequeue = true;
                                old_hash_set.Add(msg.message_handle);
                            }
                        }
                    }

                    if (wait_for_fcs == false)
                        break;

                    // checked out messages that never got a receive job are checked back in once they have been inactive too long
                    if (timeout_checked_out_rcvs_with_no_RECEIVE_JOB())
                        continue;
                }
            }

            return old_hash_set;
        }

        /// <summary>
        /// Copies the overlapping prefix into an array of the new size: growing from 2 to 4 keeps
        /// flags 0–1 and zeroes 2–3, and shrinking drops the higher entries.
        /// </summary>
        void resize_device_flags(int device_count)
        {
            uint[] old_flags = new uint[device_count];
            if (device_flags != null)
                Array.Copy(device_flags, old_flags, Math.Min(device_flags.Length, old_flags.Length));
            device_flags = old_flags;
        }
        public bool is_msg_queued(string message_handle)
        {
            return known_msg_handles.Contains(message_handle);
        }
        #endregion


        #region locked_helpers
        /// <summary>
        /// Grows the flag array when the index is past its end (length 2, index 5 gives length 6);
        /// checked_out_msgs is not resized.
        /// </summary>
        public void set_device_flags(int device_index, uint flags)
        {
            if (device_index >= device_flags.Length)
                resize_device_flags(device_index + 1);
            device_flags[device_index] = flags;
        }

        /// <summary>
        /// Linear search of every queue for the message whose attached receive job has this
        /// pointer; returns null if none matches.
        /// </summary>
        public UNPROC_RCV_MSG get_msg_from_job_ptr(IntPtr job_ptr)
        {
            foreach (UNPROC_RCV_QUEUE queue in device_rcv_queues)
                foreach (UNPROC_RCV_MSG msg in queue)
                    if (msg.rj != null && msg.rj.job_ptr == job_ptr)
                        return msg;
            return null;
        }

        /// <summary>
        /// Builds one debug log line. A normal message decrements the count (held at 0), is removed
        /// from the queue it was checked out from, and is checked in to free its device slot. An
        /// oos_dequeue message skips all of this. Exceptions in the queue step are swallowed, so
        /// check_in and the handle removal still run.
        /// </summary>
        public void dequeue_check_in(UNPROC_RCV_MSG msg)
        {
            StringBuilder sb = new StringBuilder("Dequeue Rcv: ");
            if (msg.oos_dequeue)        // this message was dequeed in a pause_for_re_init
                sb.Append("oos_dequeue,");
            else
            {
                if (--total_msg_count < 0)
                    total_msg_count = 0;

                sb.Append("TotalMsgCount="); sb.Append(total_msg_count); sb.Append(',');
                try
                {
                    if (msg.checked_out_queue.Contains(msg) == false)
                        sb.Append("Unknown Msg,");
                    else
                        msg.checked_out_queue.Remove(msg);
                    sb.Append("Msg Queue Count="); sb.Append(msg.checked_out_queue.Count); sb.Append(',');
                }
                catch { }
                check_in(msg);
            }
            try
            {
                if (known_msg_handles.Contains(msg.message_handle) == false)
                    sb.Append("Unknown ");
                else
                    known_msg_handles.Remove(msg.message_handle);
                sb.Append("MsgHandle="); sb.Append(msg.message_handle);
            }
            catch { }

            NSFaxServiceProvider.log.write(LOG_TYPE.Debug, sb.ToString());
        }

        /// <summary>
        /// Takes the first message in the device's queue that is not already checked out, records
        /// its queue and device, and starts a 5 s inactivity timer. With routing off, all devices
        /// share queue 0, and checked-out messages are skipped, so each device gets a different
        /// message. An invalid index gives null.
        /// </summary>
        public UNPROC_RCV_MSG check_out(int device_index)
        {
            UNPROC_RCV_QUEUE queue = get_device_rcv_queue(device_index);
            if (queue != null)
                foreach (UNPROC_RCV_MSG msg in queue)
                {
                    if (msg.checked_out_queue == null)
                    {
                        msg.checked_out_queue = queue;
                        checked_out_msgs[msg.checked_out_device_index = device_index] = msg;
                        msg.checked_out_inaction.reset(5000);
                        return msg;
                    }
                }
            return null;
        }
        /// <summary>
        /// Clears both links but leaves the message in its queue, so it can be checked out again; a
        /// second call does nothing.
        /// </summary>
        public void check_in(UNPROC_RCV_MSG msg)
        {
            if (msg.checked_out_queue != null)
            {
                msg.checked_out_queue = null;
                checked_out_msgs[msg.checked_out_device_index] = null;
            }
        }
        /// <summary>
        /// Messages checked out for 5 s with no receive job attached are checked back in; returns
        /// whether any were.
        /// </summary>
        public bool timeout_checked_out_rcvs_with_no_RECEIVE_JOB()
        {
            bool checked_out_some_rcvs = false;
            foreach (UNPROC_RCV_MSG msg in checked_out_msgs)
                if (msg != null && msg.rj == null && msg.checked_out_inaction.timeout())
                {
                    check_in(msg);
                    checked_out_some_rcvs = true;
                }
            return checked_out_some_rcvs;
        }
        #endregion

        #region unlocked_helpers

        /// <summary>
        /// With routing off, every index maps to queue 0; with routing on, an out-of-range index
        /// gives null.
        /// </summary>
        UNPROC_RCV_QUEUE get_device_rcv_queue(int device_index)
        {
            if (routing_cfg.routing_list == null)
                device_index = 0;   // If you are not routing by drid then just use com device 0 to round robin
            else if (device_index < 0 || device_index >= device_rcv_queues.Length)
                return null;
            return device_rcv_queues[device_index];
        }

        #endregion

        #region routing
        ROUTING_CONFIG routing_cfg;
        string virtual_device_name;
        /// <summary>
        /// Routers are tried in list order and the first match wins. No match, or a device past the
        /// queue array, sends the message to device 0 with routing_error_str set. If the chosen
        /// device lacks flag bit 0, the message also falls back to device 0: the message gets an
        /// error when device 0 has the bit, otherwise only a log entry is written. For example, a
        /// route to device 2 with flags[2]=0 and flags[0]=1 queues the message on device 0 with an
        /// error naming device 2.
        /// </summary>
        public void add_new(UNPROC_RCV_MSG msg, ROUTE_PROPERTY route_property, ref ROUTE_PROPERTY_INFO info)
        {
            int device_index;
            if (route_property == null || routing_cfg.routing_list == null)
            {
                device_index = 0;   // If you are not routing by drid then just use com device 0 to round robin
            }
            else
            {
                device_index = -1;
                foreach (ROUTING_CONFIG.ROUTER router in routing_cfg.routing_list)
                {
                    info.tag = router.tag;
                    // The callback may run once per router until one matches.
                    if (router.compare_value(route_property(ref info)))
                    {
                        device_index = router.device;
                        break;
                    }
                }

                if (device_index < 0 || device_index >= device_rcv_queues.Length)
                {
                    msg.routing_error_str = string.Format("Unable to match routing information to a specific Windows fax device for the last received fax.  The fax was instead routed to {0}0.", virtual_device_name);
                    device_index = 0;
                }
            }

            // With routing off, the index is already 0, so this check can only log.
            if ((device_flags[device_index] & 1u) == 0)
            {
                if ((device_flags[0] & 1u) != 0)
                    msg.routing_error_str = string.Format("The Windows fax device that was to receive the last fax, {0}{1}, is not configured for auto-receive.  The fax was instead routed to {0}0.", virtual_device_name, device_index);
                else
                    NSFaxServiceProvider.log.write(LOG_TYPE.Error, string.Format(
                        "A received fax was routed to {0}0, but that Windows fax device is not configured for auto-receive.  To receive the fax, enable auto-receive on that device.", virtual_device_name));

                device_index = 0;
            }

            // The message is queued even when device 0 also lacks the flag.
            UNPROC_RCV_QUEUE dev_queue = device_rcv_queues[device_index];
            dev_queue.Add(msg);
            ++total_msg_count;
            known_msg_handles.Add(msg.message_handle);
            NSFaxServiceProvider.log.write(LOG_TYPE.Debug, string.Format("Enqueue Rcv: TotalMsgCount={0},Msg Queue Count={1},MsgHandle={2}", total_msg_count, dev_queue.Count, msg.message_handle));
        }

        /// <summary>
        /// Reuses the message already checked out for the job's device, or checks one out; with
        /// none available, the job gets FS_NOT_FAX_CALL and null is returned. Attaching rj keeps
        /// the inactivity timeout from checking the message back in.
        /// </summary>
        public UNPROC_RCV_MSG get_routed_checked_out_msg(RECEIVE_JOB rj)
        {
            UNPROC_RCV_MSG msg = checked_out_msgs[rj.rmi.device_index];
            if (msg == null && (msg = check_out(rj.rmi.device_index)) == null)
            {
                rj.StatusId = FAX_DEV.FS_NOT_FAX_CALL;
                return null;
            }

            msg.rj = rj;
            return msg;
        }

        /// <summary>
        /// Bit k of device_ready_map stands for device device_start_index + k, and sel tracks the
        /// same bit for device_routed_map. A ready device with a free slot that gets a message has
        /// its bit set. With start 2 and ready map 0b101, devices 2 and 4 are tried; if only device
        /// 4 gets a message, the routed map gains 0b100. The loop ends once no ready bits remain,
        /// and nothing happens while paused.
        /// </summary>
        public void process_receive_map(ref RECEIVE_MAP rm)
        {
            if (paused == false)
            {
                uint device_ready_map = rm.device_ready_map;
                uint sel = 1;
                int device_index = rm.device_start_index;
                for (; device_ready_map != 0; ++device_index, device_ready_map >>= 1, sel <<= 1)
                {
                    if ((device_ready_map & 1) != 0 && checked_out_msgs[device_index] == null && check_out(device_index) != null)
                        rm.device_routed_map |= sel;
                }
            }
        }
        #endregion
    }
}
