/*
 * Implements the per-session core of a message-based transfer. Application writes go into a send
 * buffer and are exported as XML SW elements, whose data bytes travel in a separate binary stream.
 * Imported SW blocks are put in order by sequence number and written into a receive buffer for
 * reads. Flow control is credit-based: the session exports only while the remote's receive space
 * exceeds a quarter of its original value, and it reports bytes the application has read as FB in
 * SU elements. Closing uses CS elements carrying the send sequence number, so a remote close waits
 * until every earlier block has arrived and been read.
 */
using System;
using System.Xml;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace TalriVia
{
/// <summary>
/// Subclasses supply io_notification, flush and close_session. Public calls lock on the object; the
/// export, import and close-parsing methods take no lock of their own and collect follow-up flags
/// for their caller.
/// </summary>
public abstract class IPFS_SESSION
{
    /// <summary>
    /// Written as the SID attribute on every SU, SW and CS element this session emits.
    /// </summary>
    public string session_id_str;

    public string endpoint_pre_open_xml;
    public string con_serv_pre_open_xml;
    public bool one_exchange;

    public string create_response_xml;

    /// <summary>
    /// Signalled by set_action_event when data, freed remote space or a close needs attention;
    /// do_flush waits on it.
    /// </summary>
    public AutoResetEvent action_event;
        /// <summary>
        /// Read without the lock in set_action_event; group_action_event is signalled only while
        /// this is true.
        /// </summary>
        internal volatile bool group_action_event_set;
        internal AutoResetEvent group_action_event;

    /// <summary>
    /// Open/close status codes carried in the Stat attribute of CS elements; a received
    /// OC_STAT_FAST_CLOSE closes the session at once.
    /// </summary>
    internal const uint OC_STAT_NO_ERROR = 0;
    internal const uint OC_STAT_FAST_CLOSE = 100;
    internal const uint OC_STAT_SESSION_REJECTED = 101;
    internal const uint OC_STAT_NO_ANSWER_REPLY = 102;
    internal const uint OC_STAT_START_TIMEOUT = 103;
    internal const uint OC_STAT_CS_TO_PS_UNANSWERED = 104;
    internal const uint OC_STAT_GENERIC_ANSWER_FAILURE = 105;

    internal IPFS_SESSION_STATE _session_state;
    internal enum TRACE_MODE : int
    {
        None        = 0x00,
    }
        private IPFS_ACTIVITY_LOG log;

    /// <summary>
    /// Credit: bytes the remote can still accept. Each exported fragment subtracts its length, and
    /// add_remote_freed_this_much adds back what the remote reports freed.
    /// </summary>
    internal int remote_receive_space_in_buffer;
    /// <summary>
    /// Credit as last set; do_flush treats the remote as fully drained once the credit climbs back
    /// to this value.
    /// </summary>
    internal int original_remote_receive_space_in_buffer;
    /// <summary>
    /// A quarter of the original credit; with 65536 bytes of credit, export starts only while more
    /// than 16384 remain.
    /// </summary>
    private int export_if_remote_receive_space_above_this;
    /// <summary>
    /// Bytes the application has read from in_buf since the last SU element; export reports this as
    /// FB and resets it.
    /// </summary>
    private int local_receive_buf_freed_this_much;
                /// <summary>
                /// True only while do_flush waits for the remote to drain, so each credit update
                /// wakes the flusher.
                /// </summary>
                private bool doing_flush_on_remote_receive;

    /// <summary>
    /// Sequence number for the next SW element; it advances only when an SW carrying data is
    /// written.
    /// </summary>
    private uint next_send_sequence_number;
    /// <summary>
    /// Sequence number of the next SW block to apply to in_buf; blocks ahead of it wait in
    /// out_of_sequence_rcv.
    /// </summary>
    private uint next_receive_sequence_number;
    /// <summary>
    /// SQN from the remote CS element; uint.MaxValue until one arrives, so the delayed close in
    /// common_read cannot fire before then.
    /// </summary>
    private uint close_at_this_sequence_number;
    
    /// <summary>
    /// An SW block that arrived ahead of its turn, kept with its binary payload until the blocks
    /// before it are applied.
    /// </summary>
    private class OUT_OF_SEQ_RCV
    {
        public uint seq_num;
        public byte[] bin_data;
        public XmlNode cmd_node;
        public OUT_OF_SEQ_RCV(uint seq_num,byte[] bin_data,XmlNode cmd_node)
        {
            this.seq_num = seq_num;
            this.bin_data = bin_data;
            this.cmd_node = cmd_node;
        }
    }
    /// <summary>
    /// Keyed by sequence number in default ascending order, so index 0 holds the lowest waiting
    /// block.
    /// </summary>
    SortedList<uint,OUT_OF_SEQ_RCV> out_of_sequence_rcv = new SortedList<uint,OUT_OF_SEQ_RCV>();

    internal IPFS_BUFFER in_buf,out_buf;

    /// <summary>
    /// Sent as Stat by emit_CloseSession_xml and set from Stat by parse_CloseSession_node.
    /// </summary>
    internal uint open_close_status;
    /// <summary>
    /// Hold the unknown-remote-error number and message until a CS element from the remote replaces
    /// them.
    /// </summary>
    internal uint close_status_num;
    internal string close_status_str;
    private static readonly FB_ERROR fb_err_unknown_remote_err
        = new FB_ERROR(IPFS_MSG_CLASS.UnknownIpfsRemoteErr);

    /// <summary>
    /// When set, the next export that has no data writes an SW with SQN "+", which moves a peer in
    /// WaitInboundConnect to Connected.
    /// </summary>
    internal bool send_first_write_ack_to_remote;
    internal bool is_send;
    /// <summary>
    /// Reset whenever an export writes anything.
    /// </summary>
    internal IPFS_TIMEOUT export_last_ticks;

    /// <summary>
    /// UpdateOnImport ends on the first imported fragment whose type is exactly Stream,
    /// UpdateOnExport on the first such exported fragment; both fall back to Off and raise
    /// ACCELERATION_DONE.
    /// </summary>
    internal enum ACCELERATION_STATE : int
    {
        Off,
        UpdateOnImport,
        UpdateOnExport,
        // The names IPFS_CLIENT_SESSION gives these: a send session accelerates until its first
        // stream export; after that it is in cruise mode.
        SessionStartup = UpdateOnExport,
        CruiseMode = Off,
    }
    internal ACCELERATION_STATE acceleration_state;
    /// <summary>
    /// Number of further non-packet writes that still raise DOWNSHIFT; set to 4 when the send
    /// buffer runs low.
    /// </summary>
    private int downshift_counter;
    private int downshift_if_out_buf_space_below_this;

    /// <summary>
    /// Called outside the lock with the combined IPFS_SESSION_IO flags that a write or read
    /// produced.
    /// </summary>
    internal abstract void io_notification(IPFS_SESSION_IO io);

    public abstract bool flush(int wait_ms,bool wait_for_remote_receive);
    public abstract void close_session(int flush_ms);

    /// <summary>
    /// Sizes both buffers from buf_size_cfg; an init_* method must still run before use, since only
    /// those create action_event and reset the sequence state.
    /// </summary>
    internal IPFS_SESSION(IPFS_BUF_CFG buf_size_cfg)
    {
        in_buf.init(this,buf_size_cfg.in_size,true);
        out_buf.init(this,buf_size_cfg.out_size,false);

        downshift_if_out_buf_space_below_this = buf_size_cfg.out_size / 4;
    }

    /// <summary>
    /// Starts with zero remote credit, so nothing is exported until
    /// set_remote_receive_space_in_buffer supplies the remote's receive space.
    /// </summary>
    internal void init_local_started(string con_serv_pre_open_xml,string endpoint_pre_open_xml,string session_id_str,bool one_exchange,IPFS_SESSION_STATE session_state,IPFS_ACTIVITY_LOG log,TRACE_MODE trace_mode)
    {
        init_remote_started(con_serv_pre_open_xml,endpoint_pre_open_xml,session_id_str,session_state,0,one_exchange,log,trace_mode);
    }

    /// <summary>
    /// Resets sequence numbers, credit, close status, acceleration and the out-of-sequence store,
    /// and creates a fresh action_event.
    /// </summary>
    internal void init_remote_started(
        string con_serv_pre_open_xml,string endpoint_pre_open_xml,
        string session_id_str,
        IPFS_SESSION_STATE session_state,
        int remote_receive_space_in_buffer,
        bool one_exchange,
        IPFS_ACTIVITY_LOG log,
        TRACE_MODE trace_mode)
    {
        this.con_serv_pre_open_xml = con_serv_pre_open_xml;
        this.endpoint_pre_open_xml = endpoint_pre_open_xml;
        this.session_id_str = session_id_str;
        this._session_state = session_state;
        this.one_exchange = one_exchange;

        this.log = log;

        set_remote_receive_space_in_buffer(remote_receive_space_in_buffer);

        open_close_status = 0;
        close_status_num = fb_err_unknown_remote_err.error_number;
        close_status_str = fb_err_unknown_remote_err.error_message;

        next_send_sequence_number = next_receive_sequence_number = 0;
        close_at_this_sequence_number = uint.MaxValue;

        local_receive_buf_freed_this_much = 0;
            doing_flush_on_remote_receive = send_first_write_ack_to_remote = false;

        out_of_sequence_rcv.Clear();

        action_event = new System.Threading.AutoResetEvent(false);

        export_last_ticks = new IPFS_TIMEOUT(0);

        acceleration_state = ACCELERATION_STATE.Off;
        downshift_counter = 0;
    }

    /// <summary>
    /// Releases the buffers and event only on the first call, because action_event is nulled there;
    /// later calls only set Closed again.
    /// </summary>
    public void Dispose()
    {
        lock(this)
        {
            this._session_state = IPFS_SESSION_STATE.Closed;

            if(this.action_event != null)
            {
                in_buf.Dispose();
                out_buf.Dispose();

                try
                {
                    // Errors while closing the event are ignored, so the fields below are still
                    // cleared.
                    action_event.Close();
                }
                catch {}

                action_event = null;
                out_of_sequence_rcv = null;
            }
        }
    }

    /// <summary>
    /// Exceptions from setting an event, such as one already closed by Dispose, are swallowed so
    /// callers never see them.
    /// </summary>
    internal void set_action_event()
    {
        if(action_event != null)
        {
            try
            {
                action_event.Set();
            }
            catch {}
        }

        if(group_action_event_set)
        {
            if(group_action_event != null)
            {
                try
                {
                    group_action_event.Set();
                }
                catch {}
            }
        }
    }

    internal void set_remote_receive_space_in_buffer(int how_much)
    {
        // Current and original credit start equal; for example 8192 gives an export threshold of
        // 2048.
        original_remote_receive_space_in_buffer = remote_receive_space_in_buffer = how_much;
        export_if_remote_receive_space_above_this = original_remote_receive_space_in_buffer / 4;
    }

    /// <summary>
    /// Returns true when an export is worth doing now: data is waiting, credit is above the
    /// threshold and the next queued fragment fits in the credit.
    /// </summary>
    internal bool add_remote_freed_this_much(int how_much)
    {
        remote_receive_space_in_buffer += how_much;
                // Wakes do_flush so it can compare the new credit against the original.
                if(doing_flush_on_remote_receive)
                {
                    set_action_event();
                }

        return out_buf.bytes_in_buffer > 0
            && remote_receive_space_in_buffer > export_if_remote_receive_space_above_this
            && out_buf.dti_queue.next_out_fits_in_buffer(remote_receive_space_in_buffer);
    }

    public void trace(string message)
	{
	}

    /// <summary>
    /// Both write overloads go through common_write, passing null for the source they don't use.
    /// </summary>
    public int write(byte[] write_from_buf,int write_from_buf_offset,int write_length,IPFS_DATA_TYPE type)
    {
        return common_write(null,write_from_buf,write_from_buf_offset,write_length,type);
    }
    public int write(Stream write_from_stream,int write_length,IPFS_DATA_TYPE type)
    {
        return common_write(write_from_stream,null,0,write_length,type);
    }

    /// <summary>
    /// Accepts data only while Connected and returns the bytes taken, 0 otherwise; any notification
    /// is raised after the lock is released.
    /// </summary>
    private int common_write(Stream write_from_stream,byte[] write_from_buf,int write_from_buf_offset,int write_length,IPFS_DATA_TYPE type)
    {
        int result = 0;
        IPFS_SESSION_IO notification = 0;

        lock(this)
        {
            if(_session_state == IPFS_SESSION_STATE.Connected)
            {
                if((result = out_buf.write(write_from_stream,write_from_buf,write_from_buf_offset,write_length,type)) > 0)
                {
                    // With out_size 65536, a stream write that leaves less than 16384 bytes free
                    // arms four DOWNSHIFT notifications.
                    if(out_buf.space_in_buffer < downshift_if_out_buf_space_below_this
                    && (type & IPFS_DATA_TYPE.Stream) != 0)
                        downshift_counter = 4;

                    // Asks for an export only when the remote has enough credit; otherwise a later
                    // credit update has to trigger it.
                    if(remote_receive_space_in_buffer > export_if_remote_receive_space_above_this)
                        notification = IPFS_SESSION_IO.OUT_BUF | IPFS_SESSION_IO.WRITE;
                }
            }

            // Runs even if the write took nothing or the session isn't Connected, and skips packet
            // writes, so the four notifications go to the next four non-packet writes, this one
            // included.
            if(downshift_counter > 0 && (type & IPFS_DATA_TYPE.Packet) == 0)
            {
                downshift_counter--;
                notification |= IPFS_SESSION_IO.DOWNSHIFT;
            }
        }

        if(notification != 0)
            io_notification(notification);

        return result;
    }

    public int read(byte[] read_to_buf,int read_to_buf_offset,int read_length,out IPFS_DATA_TYPE type)
    {
        return common_read(null,read_to_buf,read_to_buf_offset,read_length,out type);
    }
    public int read(Stream read_to_stream,int read_length,out IPFS_DATA_TYPE type)
    {
        return common_read(read_to_stream,null,0,read_length,out type);
    }

    /// <summary>
    /// Returns 0 with type Unknown unless Connected.
    /// </summary>
    private int common_read(Stream read_to_stream,byte[] read_to_buf,int read_to_buf_offset,int read_length,out IPFS_DATA_TYPE type)
    {
        int result = 0;
        IPFS_SESSION_IO notification = 0;

        lock(this)
        {
            if(_session_state != IPFS_SESSION_STATE.Connected)
            {
                type = IPFS_DATA_TYPE.Unknown;
            }
            else
            {
                if((result = in_buf.read(read_to_stream,read_to_buf,read_to_buf_offset,read_length,out type)) > 0)
                {
                    // Freed space is batched: IN_BUF|READ is raised once 2048 bytes have been read
                    // or the buffer is empty, e.g. reads of 500 bytes notify on the fifth read
                    // unless the buffer empties first.
                    local_receive_buf_freed_this_much += result;
                    if(local_receive_buf_freed_this_much >= 2048
                    || in_buf.bytes_in_buffer == 0)
                        notification = IPFS_SESSION_IO.IN_BUF | IPFS_SESSION_IO.READ;
                    // Data is still buffered, so readers are woken again.
                    if(in_buf.bytes_in_buffer > 0)
                        notification |= IPFS_SESSION_IO.ACTION_EVENT;
                }
                    // Delayed close: once every block up to the CS sequence is applied and all
                    // data is read, the session closes and reports DELAYED_CLOSE, even on a read
                    // that returned nothing.
                    if(next_receive_sequence_number >= close_at_this_sequence_number
                    && in_buf.bytes_in_buffer == 0)
                    {
                        _session_state = IPFS_SESSION_STATE.Closed;
                        notification |= IPFS_SESSION_IO.DELAYED_CLOSE;
                    }
            }
        }

        // A lone ACTION_EVENT needs no subclass call, only the event set below; any other non-zero
        // flag set goes to io_notification.
        switch(notification)
        {
        case 0:
            break;

        case IPFS_SESSION_IO.ACTION_EVENT:
            break;

        default:
            io_notification(notification);
            break;
        }

        if((notification & IPFS_SESSION_IO.ACTION_EVENT) != 0)
            set_action_event();

        return result;
    }

    /// <summary>
    /// Writes pending SU/SW XML into tw and data bytes into the stream from ipfs_xmlbs, returning a
    /// rough size estimate; returns 0 unless Connected or StartClose.
    /// </summary>
    internal int export_xml_data_and_receive_freed(XmlTextWriter tw,XMLBIN_SEND ipfs_xmlbs,ref IPFS_SESSION_IO after_lock_flags_ntf)
    {
        if(_session_state != IPFS_SESSION_STATE.Connected
        && _session_state != IPFS_SESSION_STATE.StartClose)
            return 0;

        int xml_length = 0;

        try
        {
            bool write_data_tag = false;
            // The SU element tells the remote how much receive space the application freed, so it
            // can raise its credit for this side.
            if(local_receive_buf_freed_this_much > 0)
            {
                tw.WriteStartElement("SU");
                tw.WriteAttributeString("SID",session_id_str);
                tw.WriteAttributeString("FB",local_receive_buf_freed_this_much.ToString());
                tw.WriteEndElement();
                local_receive_buf_freed_this_much = 0;

                xml_length += 50;
            }
            // Entering needs credit above the quarter threshold, but the loop then spends the
            // credit down to zero.
            if(out_buf.bytes_in_buffer > 0 && remote_receive_space_in_buffer > export_if_remote_receive_space_above_this)
            {
                after_lock_flags_ntf |= IPFS_SESSION_IO.ACTION_EVENT;

                do
                {
                    IPFS_DATA_TYPE_INFO dti;
                    out_buf.peek_next_read(out dti);

                    int this_fragment_length;
                    // A zero-length fragment while bytes remain means the queue and buffer
                    // disagree; it is logged and export stops.
                    if((this_fragment_length = dti.length) == 0)
                    {
                        log.write("Error: Export sync failure, bytes=" + out_buf.bytes_in_buffer + ",space=" + out_buf.space_in_buffer + ",q=" + out_buf.dti_queue.count + ",sid=" + session_id_str);
                        break;
                    }

                    // Stream fragments may be split to fit the credit: 3000 queued bytes with 1000
                    // credit send B=1000 and leave 2000. A packet goes whole or not at all, so a
                    // 3000-byte packet with 1000 credit ends the loop.
                    if((dti.type & IPFS_DATA_TYPE.Packet) == 0)
                    {
                        if(this_fragment_length > remote_receive_space_in_buffer)
                            this_fragment_length = remote_receive_space_in_buffer;
                    }
                    else
                    {
                        if(remote_receive_space_in_buffer < this_fragment_length)
                            break;
                    }

                    // One SW wrapper per export, opened at the first fragment and carrying the
                    // current send sequence number.
                    if(! write_data_tag)
                    {
                        write_data_tag = true;
                        tw.WriteStartElement("SW");
                        tw.WriteAttributeString("SID",session_id_str);
                        tw.WriteAttributeString("SQN",next_send_sequence_number.ToString());

                        xml_length += 50;
                    }
                    tw.WriteStartElement("D");

                    // F encodes packet or stream as P or S and XML or binary as X or B;
                    // import_xml_data decodes the same letters.
                    if((dti.type & IPFS_DATA_TYPE.Packet) == 0)
                        tw.WriteAttributeString("F",(dti.type & IPFS_DATA_TYPE.XmlUtf8) == 0 ? "SB" : "SX");
                    else    // Packet
                        tw.WriteAttributeString("F",(dti.type & IPFS_DATA_TYPE.XmlUtf8) == 0 ? "PB" : "PX");

                    tw.WriteAttributeString("B",this_fragment_length.ToString());

                    // O is the stream position before the bytes are appended, so the receiver
                    // takes B bytes at offset O of the binary payload.
                    Stream stream = ipfs_xmlbs.get_stream();
                    tw.WriteAttributeString("O",stream.Position.ToString());

                    IPFS_DATA_TYPE type2;

                    if(out_buf.read(stream,null,0,this_fragment_length,out type2) != this_fragment_length)
                        log.write("Error: Mismatched export bytes, SID=" + session_id_str);

                    // The estimate counts 50 per SU or SW header, 25 per D element plus its data
                    // bytes, and 25 for a "+" ack.
                    xml_length += this_fragment_length + 25;

                    if(acceleration_state == ACCELERATION_STATE.UpdateOnExport && type2 == IPFS_DATA_TYPE.Stream)
                    {
                        acceleration_state = ACCELERATION_STATE.Off;
                        after_lock_flags_ntf |= IPFS_SESSION_IO.ACCELERATION_DONE;
                    }

                    tw.WriteEndElement();
                    remote_receive_space_in_buffer -= this_fragment_length;
                }
                while(remote_receive_space_in_buffer > 0 && out_buf.bytes_in_buffer > 0);
            }

            if(write_data_tag)
            {
                tw.WriteEndElement();
                // Advanced only when a data SW was written, which keeps it in step with the
                // receiver's next_receive_sequence_number.
                next_send_sequence_number++;
                after_lock_flags_ntf |= IPFS_SESSION_IO.OUT_BUF | IPFS_SESSION_IO.READ;
            }
                else if(send_first_write_ack_to_remote)
                {
                    // A data-less "+" SW carries no sequence number, so the receiver's count is
                    // unaffected.
                    tw.WriteStartElement("SW");
                    tw.WriteAttributeString("SID",session_id_str);
                    tw.WriteAttributeString("SQN","+");
                    tw.WriteEndElement();

                    xml_length += 25;
                }

                // Cleared after every export, including one where a data SW went out instead of
                // the "+" ack.
                send_first_write_ack_to_remote = false;
        }
        catch(Exception e)
        {
            // Writer errors are logged and the estimate gathered so far is returned.
            log.write(e);
        }

        if(xml_length > 0)
            export_last_ticks.reset(0);

        return xml_length;
    }

    /// <summary>
    /// Applies one received SW block, or stores it if earlier blocks are missing, and collects
    /// flags for the caller in after_lock_flags_ntf.
    /// </summary>
    internal void import_xml_data(XMLBIN_RECEIVE xml_bin,XmlNode cmd_node,ref IPFS_SESSION_IO after_lock_flags_ntf)
    {
        try
        {
            string sqn_attr = cmd_node.Attributes["SQN"].Value;
            // Before connection only WaitInboundConnect accepts SW: the first one connects it, and
            // a "+" ack has nothing further to apply.
            if(_session_state != IPFS_SESSION_STATE.Connected)
            {
                if(_session_state != IPFS_SESSION_STATE.WaitInboundConnect)
                    return;

                _session_state = IPFS_SESSION_STATE.Connected;

                if(sqn_attr == "+")
                {
                    after_lock_flags_ntf |= IPFS_SESSION_IO.ACTION_EVENT;
                    return;
                }
            }

            uint RCV_CMD_seq = uint.Parse(sqn_attr);

            byte[] bin_recv_buf = xml_bin.bin_data;

            if(next_receive_sequence_number != RCV_CMD_seq)
            {
                // Rejected when the number is lower than expected, or when this block's bytes plus
                // those of all waiting blocks exceed free receive space. A repeated ahead-of-turn
                // number makes SortedList.Add throw, which the catch logs.
                if(RCV_CMD_seq < next_receive_sequence_number
                || pending_out_of_sequence_bytes(cmd_node) > in_buf.space_in_buffer)
                {
                    log.write("Error: Out of sequence data rejected,SID=" + session_id_str + ",SQN=" + RCV_CMD_seq + ",NSQ=" + next_receive_sequence_number,cmd_node.OuterXml,true);
                    return;
                }

                out_of_sequence_rcv.Add(RCV_CMD_seq,new OUT_OF_SEQ_RCV(RCV_CMD_seq,bin_recv_buf,cmd_node));
                if(log.is_debug)
                    log.write("OOS+" + RCV_CMD_seq + "@" + next_receive_sequence_number + "," + session_id_str,cmd_node.OuterXml,true);
            }
            else
            {
                int before_bytes = in_buf.bytes_in_buffer;
                // Applies this block, then keeps applying stored blocks while the lowest is the
                // next expected number; with 5 and 6 stored, applying 4 also applies 5 and 6 and
                // leaves next at 7.
                for(;;)
                {
                    for(XmlNode sub_node = cmd_node.FirstChild;sub_node != null;sub_node = sub_node.NextSibling)
                    {
                        IPFS_DATA_TYPE f = IPFS_DATA_TYPE.Unknown;
                        int B = -1;
                        int O = -1;

                        foreach(XmlAttribute attr in sub_node.Attributes)
                        {
                            switch(attr.Name[0])
                            {
                            case 'F':
                                // A leading P marks a packet, any other letter a stream; X as the
                                // second letter adds XmlUtf8.
                                f |= attr.Value[0] == 'P' ? IPFS_DATA_TYPE.Packet : IPFS_DATA_TYPE.Stream;
                                if(attr.Value[1] == 'X')
                                    f |= IPFS_DATA_TYPE.XmlUtf8;
                                break;

                            case 'B':
                                B = int.Parse(attr.Value);
                                break;

                            case 'O':
                                O = int.Parse(attr.Value);
                                break;
                            }
                        }

                        // Testing B against length minus O avoids overflow in O + B; O=10, B=20 on
                        // 25 bytes is rejected because 20 > 15.
                        if(B < 0 || O < 0 || bin_recv_buf == null || O > bin_recv_buf.Length || B > bin_recv_buf.Length - O)
                            log.write("Error: Invalid data format,SID=" + session_id_str,sub_node.OuterXml,true);
                        else
                        {
                            int wrote;
                            if((wrote = in_buf.write(null,bin_recv_buf,O,B,f)) != B)
                                log.write("Error: Mismatched import bytes,SID=" + session_id_str + ",wrote=" + wrote + ",data=" + bin_recv_buf.Length + ",sib=" + in_buf.space_in_buffer + ",q=" + in_buf.dti_queue.count + ",snd=" + is_send,sub_node.OuterXml,true);

                            if(acceleration_state == ACCELERATION_STATE.UpdateOnImport && f == IPFS_DATA_TYPE.Stream)
                            {
                                acceleration_state = ACCELERATION_STATE.Off;
                                after_lock_flags_ntf |= IPFS_SESSION_IO.ACCELERATION_DONE;
                            }
                        }
                    }

                    next_receive_sequence_number++;
                    if(out_of_sequence_rcv.Count == 0)
                        break;

                    OUT_OF_SEQ_RCV oosr = out_of_sequence_rcv.Values[0];
                    if(oosr.seq_num != next_receive_sequence_number)
                        break;

                    if(log.is_debug)
                        log.write("OOS-" + next_receive_sequence_number + "," + session_id_str);

                    out_of_sequence_rcv.RemoveAt(0);

                    bin_recv_buf = oosr.bin_data;
                    cmd_node = oosr.cmd_node;
                }

                // SYNC_XMLBC_RECV is added only when in_buf was empty before this import.
                after_lock_flags_ntf |= before_bytes == 0 ?
                    IPFS_SESSION_IO.ACTION_EVENT | IPFS_SESSION_IO.READ | IPFS_SESSION_IO.IN_BUF | IPFS_SESSION_IO.SYNC_XMLBC_RECV :
                    IPFS_SESSION_IO.ACTION_EVENT | IPFS_SESSION_IO.READ;
            }
        }
        catch(Exception e)
        {
            log.write(null,e, 
                "SID=" + session_id_str
                + ",NSQ=" + next_receive_sequence_number
                + ",SND=" + is_send
                + "," + _session_state.ToString(),
                cmd_node);
        }
    }

    /// <summary>
    /// Sums, as long, the B attributes of this block and of every block already waiting.
    /// </summary>
    private long pending_out_of_sequence_bytes(XmlNode cmd_node)
    {
        long total = block_data_bytes(cmd_node);
        foreach(OUT_OF_SEQ_RCV oosr in out_of_sequence_rcv.Values)
            total += block_data_bytes(oosr.cmd_node);
        return total;
    }

    /// <summary>
    /// Negative B values count as 0, and child nodes without attributes are skipped.
    /// </summary>
    private static long block_data_bytes(XmlNode cmd_node)
    {
        long total = 0;
        for(XmlNode sub_node = cmd_node.FirstChild;sub_node != null;sub_node = sub_node.NextSibling)
        {
            XmlAttribute b_attr = sub_node.Attributes == null ? null : sub_node.Attributes["B"];
            if(b_attr != null)
                total += Math.Max(0,int.Parse(b_attr.Value));
        }
        return total;
    }

    /// <summary>
    /// Sends the next send sequence number so the remote knows how many SW blocks precede the
    /// close, and marks this side Closed at once.
    /// </summary>
    internal void emit_CloseSession_xml(XML_TEXT_TAGLIST tl)
    {
        tl.BeginSection("CS");
        tl.AddAttr("SID",session_id_str);
        tl.AddAttr("SQN",next_send_sequence_number.ToString());
        tl.AddAttr("Stat",open_close_status.ToString());
        tl.EndSection();

        _session_state = IPFS_SESSION_STATE.Closed;
    }

    internal IPFS_SESSION_STATE parse_CloseSession_node(XmlNode node)
    {
        // In an open session a missing StatusNum means success (0); before connection it defaults
        // to the unknown-remote-error number.
        if(_session_state == IPFS_SESSION_STATE.Connected || _session_state == IPFS_SESSION_STATE.StartClose)
        {
            close_status_num = IPFS_CORE.xml_node_uint(node,"StatusNum",0);
            close_status_str = IPFS_CORE.xml_node_str(node,"Status",null);
        }
        else
        {
            close_status_num = IPFS_CORE.xml_node_uint(node,"StatusNum",(uint)IPFS_MSG_CLASS.UnknownIpfsRemoteErr);
            close_status_str = IPFS_CORE.xml_node_str(node,"Status",null);
        }

        // Without a text status, 0 reads "Ok"; otherwise the loaded brief message for the number
        // is used, or "Error".
        if(close_status_str == null)
        {
            if(close_status_num == 0)
                close_status_str = "Ok";
            else
            {
                MESSAGE_DLL_RETURN mret;
                FB_RESOURCE_MSG rmsg;

                if(null != (rmsg = FB_MSG.get_msg(close_status_num,out mret))
                && mret == MESSAGE_DLL_RETURN.Loaded)
                    close_status_str = rmsg.brief_str;
                else
                    close_status_str = "Error";
            }
        }

        XmlAttributeCollection attributes = node.Attributes;

        // A fast close ends the session whatever its state.
        if((open_close_status = IPFS_CORE.xml_attr_uint(attributes,"Stat")) == OC_STAT_FAST_CLOSE)
            _session_state = IPFS_SESSION_STATE.Closed;
        else if(_session_state == IPFS_SESSION_STATE.WaitInboundConnect
              || _session_state == IPFS_SESSION_STATE.WaitOutboundConnect)
        {
            // A close before connection with status 0 is recorded as OC_STAT_SESSION_REJECTED.
            if(open_close_status == 0)
                open_close_status = OC_STAT_SESSION_REJECTED;

            _session_state = IPFS_SESSION_STATE.Closed;
        }
        else
        {
            // Otherwise the close takes effect only once all SW blocks up to its SQN have arrived
            // and been read; common_read completes it.
            close_at_this_sequence_number = IPFS_CORE.xml_attr_uint(attributes,"SQN");

            // check_buf stays null when nothing is pending; an empty string means something is
            // pending but there is nothing to log because debug is off.
            string check_buf = null;
            if(next_receive_sequence_number < close_at_this_sequence_number)
                check_buf = log.is_debug ? "Received CloseSession OOS, " + session_id_str : string.Empty;
            else if(in_buf.bytes_in_buffer > 0)
                check_buf = log.is_debug ? "Received CloseSession, rcv bytes remain=" + in_buf.bytes_in_buffer + ","+session_id_str : string.Empty;

            if(check_buf != null)
            {
                if(check_buf.Length > 0)
                    log.write(check_buf,node.OuterXml,true);
                set_action_event();
                return _session_state;
            }

            _session_state = IPFS_SESSION_STATE.Closed;
        }

        set_action_event();
        return _session_state;
    }

    public void peek_next_read(out IPFS_DATA_TYPE_INFO dti)
    {
        lock(this)
        {
            in_buf.peek_next_read(out dti);
        }
    }

    /// <summary>
    /// Waits up to wait_ms for out_buf to empty and, if wait_for_remote_receive, for the credit to
    /// return to its original value; true only when that happens, false on timeout or Closed.
    /// </summary>
    internal bool do_flush(int wait_ms,bool wait_for_remote_receive)
    {
        bool result = false;

        IPFS_TIMEOUT to = new IPFS_TIMEOUT(wait_ms);
        bool timed_out = false;

        for(;;)
        {
            lock(this)
            {
                    // Set on each pass so add_remote_freed_this_much wakes this loop as credit
                    // returns.
                    doing_flush_on_remote_receive = wait_for_remote_receive;

                if(_session_state == IPFS_SESSION_STATE.Closed)
                    break;
                if(out_buf.bytes_in_buffer == 0)
                {
                    if(! wait_for_remote_receive
                    || remote_receive_space_in_buffer == original_remote_receive_space_in_buffer)
                    {
                        result = true;
                        break;
                    }
                }
            }

            int remaining_ms = wait_ms - to.get_elapsed_ticks();
            if(remaining_ms <= 0)
                break;

            // Wakes on set_action_event or when the remaining time runs out; either way the loop
            // checks again.
            action_event.WaitOne(remaining_ms,false);
            // Records that a wait took place, not that it expired.
            timed_out = true;
            }

            lock(this)
            {
                doing_flush_on_remote_receive = false;
            }
            // A wait on the auto-reset event may have consumed a signal another waiter needed, so
            // the event is raised again.
            if(timed_out)
                set_action_event();

        return result;
    }

    public int write_bytes_in_buffer
    {
        get
        {
            lock(this)
            {
                return out_buf.bytes_in_buffer;
            }
        }
    }

    public int write_space_in_buffer
    {
        get
        {
            lock(this)
            {
                return out_buf.space_in_buffer;
            }
        }
    }

    public int read_bytes_in_buffer
    {
        get
        {
            lock(this)
            {
                return in_buf.bytes_in_buffer;
            }
        }
    }

    public int read_space_in_buffer
    {
        get
        {
            lock(this)
            {
                return in_buf.space_in_buffer;
            }
        }
    }

    /// <summary>
    /// Snapshot taken under one lock; reading session_state re-enters the same monitor, which C#
    /// locks allow.
    /// </summary>
    public IPFS_SESSION_STATE get_write_state(out int write_space_in_buffer,out int written_fragments_in_buffer)
    {
        IPFS_SESSION_STATE result;
        lock(this)
        {
            write_space_in_buffer = out_buf.space_in_buffer;
            written_fragments_in_buffer = out_buf.dti_queue.count;
            result = session_state;
        }

        return result;
    }

    public IPFS_SESSION_STATE session_state
    {
        get
        {
            lock(this)
            {
                return _session_state;
            }
        }
    }
};


/// <summary>
/// A SortedList with a custom key order: negative keys first in ascending order, then non-negative
/// keys in descending order; keys 5, -3, 10, -7 sort as -7, -3, 10, 5.
/// </summary>
internal class PRIORITIZED_EXPORT<TValue> : SortedList<int,TValue>
{
        /// <summary>
        /// The lowest negative value, so it sorts ahead of every other key.
        /// </summary>
        public const int FIRST_IN_LIST_INT_VALUE = int.MinValue;

    private class SORT_PRIORITY : IComparer<int>
    {
        /// <summary>
        /// Never returns 0, so equal keys never count as a match and Add accepts a repeated key
        /// instead of throwing.
        /// </summary>
        public int Compare(int ticks_x,int ticks_y)
        {
            if(ticks_x < 0)
            {
                if(ticks_y < 0)
                {
                    if(ticks_x >= ticks_y)
                        return 1;
                    return -1;
                }
                return -1;
            }
            if(ticks_y < 0)
                return 1;
            if(ticks_x <= ticks_y)
                return 1;
            return -1;
        }
    }

    private static SORT_PRIORITY sort_priority = new SORT_PRIORITY();

    public PRIORITIZED_EXPORT() : base(sort_priority)
    {
    }
}

public class IPFS_BUF_CFG
{
    public int out_size;
    public int in_size;

    public IPFS_BUF_CFG(IPFS_BUF_CFG copy_obj)
    {
        out_size = copy_obj.out_size;
        in_size = copy_obj.in_size;
    }
    /// <summary>
    /// Reads OutBufferBytes and InBufferBytes from the Sending or Receiving child of cfg_node, or
    /// uses both defaults when that child is absent.
    /// </summary>
    public IPFS_BUF_CFG(XmlNode cfg_node,bool sending,int default_out_size,int default_in_size)
    {
        XmlNode buf_node = cfg_node.SelectSingleNode(sending ? "Sending" : "Receiving");

        if(buf_node == null)
        {
            out_size = default_out_size;
            in_size = default_in_size;
        }
        else
        {
            out_size = IPFS_CORE.xml_node_int(buf_node  ,"OutBufferBytes"   ,default_out_size);
            in_size = IPFS_CORE.xml_node_int(buf_node   ,"InBufferBytes"    ,default_in_size);
        }
    }
    /// <summary>
    /// Returns a new config holding the larger of each size; neither argument is changed.
    /// </summary>
    internal static IPFS_BUF_CFG  get_max(IPFS_BUF_CFG max1,IPFS_BUF_CFG max2)
    {
        IPFS_BUF_CFG result = new IPFS_BUF_CFG(max1);

        if(result.in_size < max2.in_size)
            result.in_size = max2.in_size;
        if(result.out_size < max2.out_size)
            result.out_size = max2.out_size;

        return result;
    }
}

}//end of namespace TalriVia
