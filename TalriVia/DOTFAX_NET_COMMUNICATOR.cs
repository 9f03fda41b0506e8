/*
 * Carries a fax session between a local fax engine and a remote server over an IPFS client
 * session. Page data and XML control messages go out on the session, and incoming XML packets are
 * deserialized and merged into the port's fax_status before status_changed_callback fires.
 * DOTFAX_NET_COMMUNICATOR owns the IPFS_CLIENT. open must run before start_send_port, and a
 * start-receive callback must be set or every incoming session is refused. Each session object
 * polls status from inside its read and page-write loops and stops once _aborting is set or mode
 * carries all_done. Most failures are folded into fax_status as an error rather than rethrown.
 */
using System;
using System.Collections;
using System.Xml;
using System.Net.Sockets;
using System.Threading ;
using System.IO ;

using TalriVia;

namespace TalriVia
{
  /// <summary>
  /// Session object handed to the fax engine. show and wait_event are delegated to the wrapped
  /// net_session, so the engine waits on the same action_event that the IPFS session and the
  /// aborting setter signal.
  /// </summary>
  class DOTFAX_NET_COMMUNICATOR_SESSION: DOTFAX_SESSION
  {
    // Callbacks
    //

    internal DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback = null;
    /// <summary>
    /// Both callbacks are internal because accept_session_callback constructs the session with
    /// nulls and then fills these fields through out parameters of start_receive_port_callback.
    /// </summary>
    internal DOTFAX_DEBUG_CALLBACK debug_callback = null;
    // Attributes
    //

    internal bool _aborting = false;
    /// <summary>
    /// close sets this to null, which is why aborting and close test it before use.
    /// </summary>
    DOTFAX_NET_SESSION net_session = null;
    /// <summary>
    /// Last transfer page number the server reported in a transfer delta; update_receive_next_page
    /// compares it with the client's own port.fax_status.transfer_page_number.
    /// </summary>
    ushort server_transfer_page_number;
    /// <summary>
    /// Created on the first audio packet received while doing_audio_get is set; read_audio_data
    /// drains it and close disposes it.
    /// </summary>
    System.IO.MemoryStream audio_ms = null;
    // Operations
    //

    public DOTFAX_NET_COMMUNICATOR_SESSION
    (
      DOTFAX_PORT                    port,
      DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback,
      DOTFAX_DEBUG_CALLBACK          debug_callback,
      DOTFAX_NET_SESSION             net_session
    ) :base( port )
    {
      this.status_changed_callback = status_changed_callback;
      this.debug_callback = debug_callback;
      this.net_session = net_session;
      debug_image_base_name = "client_" + net_session.ipfs_session.session_id_str;
    }

    public override SHOW show
    {
      get
      {
        return net_session.show;
      }
      set
      {
        net_session.show = value;
      }
    }

    public override AutoResetEvent wait_event
    {
      get
      {
        return net_session.ipfs_session.action_event;
      }
    }

    /// <summary>
    /// Any assignment, whatever its value, sets _aborting to true. Setting action_event then wakes
    /// a thread blocked in WaitOne so it re-checks _aborting and returns.
    /// </summary>
    public override bool aborting
    {
      get
      {
        return _aborting;
      }
      set
      {
        _aborting = true;

        if   ( net_session != null )
              net_session.ipfs_session.action_event.Set();
      }
    }

    /// <summary>
    /// Count of audio bytes buffered but not yet taken by read_audio_data; 0 before the first audio
    /// packet or after close.
    /// </summary>
    public override uint audio_read_buffer_count
    {
      get
      {
        if   ( audio_ms != null )
               return (uint) audio_ms.Length;
        else   return 0;
      }
    }

    /// <summary>
    /// The first error wins: a later call leaves an existing non-zero error_code untouched.
    /// protocol_state and baud_rate are always zeroed and flagged. all_done is held back while
    /// protocol_msg_received is set. Calling with (0, 0) finishes the session without recording an
    /// error, because the error bit is not flagged.
    /// </summary>
    void set_error_and_all_done
    (
      uint error_code,
      uint extended_error_code
    )
    {
      if   ( port.fax_status.error_code == 0 )
      {
        port.fax_status.error_code = error_code;
        port.fax_status.extended_error_code = extended_error_code;

        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.error;
      }

      port.fax_status.protocol_state = 0;
      port.fax_status.baud_rate = 0;

      port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.baud_rate | FAX_STATUS_DELTA_BITS.protocol_state;

      if ( ( port.fax_status.mode & FAX_STATUS_MODE.protocol_msg_received ) == 0 )
      {
        port.fax_status.mode |= FAX_STATUS_MODE.all_done;
        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.mode;
      }
    }

    /// <summary>
    /// Logs the exception, maps it to an FB_ERROR, records it through set_error_and_all_done and
    /// notifies the engine. This is how every catch block in the session ends the call.
    /// </summary>
    void set_error_from_exception
    (
      Exception e
    )
    {
      net_session.show.line_write( "Exception: " + e.ToString() );

      FB_ERROR ex_fb_error = DOTFAX.get_fb_error_from_exception( e );
      set_error_and_all_done( ex_fb_error.error_number, ex_fb_error.extended_error_number );

      status_changed_callback( this );
    }

    /// <summary>
    /// Filters an incoming status before it is merged. A transfer delta is consumed here: the
    /// server's page number is stored and the bit is cleared, so it is never merged. Example: the
    /// client has called next_receive_page, so its page is 3, while the server last reported 2. A
    /// mode delta carrying protocol_msg_received then refers to the page the client already moved
    /// past, so that bit is stripped. If the remaining mode equals the current one, the mode delta
    /// is dropped as well.
    /// </summary>
    void update_receive_next_page
    ( 
      FAX_STATUS temp_fax_status
    )
    {
      if ( 0 != ( temp_fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.transfer ))
      {
        server_transfer_page_number = temp_fax_status.transfer_page_number;
        temp_fax_status.status_delta_bits &= ~FAX_STATUS_DELTA_BITS.transfer;
      }

      if   (( temp_fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.mode ) != 0
            && ( temp_fax_status.mode & FAX_STATUS_MODE.protocol_msg_received ) != 0
            && server_transfer_page_number < port.fax_status.transfer_page_number )
      {
        // On client only.  We've lied to the server by saying next page, server waiting for msg done.
        // This is a side effect of the fax engine API.
        temp_fax_status.mode &= ~FAX_STATUS_MODE.protocol_msg_received;

        if   ( temp_fax_status.mode == port.fax_status.mode )
                temp_fax_status.status_delta_bits &= ~FAX_STATUS_DELTA_BITS.mode;
      }
    }

    /// <summary>
    /// Handles at most one XML packet per call but keeps looping over audio packets. Returns true
    /// after an XML packet, on abort or all_done, or when the pending data is of another type.
    /// Returns false only when nothing is pending (type none) or after an exception.
    /// wait_and_update_status uses that false to decide whether to block.
    /// </summary>
    bool _update_status()
    {
      IPFS_CLIENT_SESSION ipfs_session = (IPFS_CLIENT_SESSION) net_session.ipfs_session;

      try
      {
        IPFS_DATA_TYPE_INFO next_read_info = default(IPFS_DATA_TYPE_INFO);

        while ( true )
        {
          if  (( _aborting )
              || (( port.fax_status.mode & FAX_STATUS_MODE.all_done) != 0 ))
               return true;

          else if ( ipfs_session.session_state != IPFS_SESSION_STATE.ACTIVE )
          {
            // A session that is no longer ACTIVE is turned into an exception, which the catch
            // below records as the session error with all_done.
            net_session.show.line_write( "session disconnected" );
            FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_AXP_WINSOCK_INVALID_BLOCKING_CALL );
          }

          // The type and length reported here decide which branch below reads the data.
          ipfs_session.peek_next_read( out next_read_info );
                
          if   ( 0 != ( next_read_info.type & IPFS_DATA_TYPE.xml ))
          {
            byte[] packet = new byte[ next_read_info.length ];

            // A short read is treated as a socket error rather than parsing a partial packet.
            if   ( ipfs_session.read( packet, 0, next_read_info.length, out next_read_info.type ) != packet.Length )
            {
              net_session.show.line_write( "ipfs_read packet error" );
              FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_AXP_SOCKET_UNSPECIFIED_ERROR );
            }

            DOTFAX_XML_DESERIALIZER read_xml_deserializer = new DOTFAX_XML_DESERIALIZER( packet );
            object read_object;

            bool any_object_found = false;

            DOTFAX_PORT read_port = null;
            FAX_COMM fax_comm = null;
            FAX_STATUS fax_status = null;

            // One packet may hold several objects, so objects are read until the deserializer
            // returns null.
            while   (( read_object = read_xml_deserializer.read_object
                     (
                       new Type[] {
				    	typeof(DOTFAX_PORT),
				    	typeof(FAX_STATUS),
				    	typeof(FAX_COMM),
				    	typeof(FB_ERROR),
				    	typeof(DOTFAX_DEBUG),
			    	      }
                    ))
                          != null)
            {
              if   ( read_object is DOTFAX_PORT )
              {
                // A full port replaces this.port after the loop. Its transfer_page_number is
                // overwritten with the client's own count, so the server's page count never
                // replaces the local one.
                read_port = (DOTFAX_PORT) read_object;

                // The session's suffix is appended to the SIP call id, as accept_session_callback
                // does for received sessions.
                if   ( ipfs_session.append_to_sip_call_id != null )
                       read_port.fax_status.sip_call_id_str_ptr += ipfs_session.append_to_sip_call_id;

                fax_status = read_port.fax_status;

                update_receive_next_page( fax_status );

                fax_status.transfer_page_number = this.port.fax_status.transfer_page_number;

                any_object_found = true;
              }
              else if   ( read_object is FAX_STATUS )
              {
                // Only fields whose delta bit is set are copied into port.fax_status. A status
                // with zero delta bits is ignored and does not count as found.
                FAX_STATUS read_status = (FAX_STATUS) read_object;

                if    ( read_status.status_delta_bits != 0 )
                {
                  fax_status = read_status;
                  update_receive_next_page( fax_status );

                  // The delta bits are assigned, not or-ed, so the flags the callback sees
                  // describe the latest status object.
                  port.fax_status.status_delta_bits = fax_status.status_delta_bits;

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.mode ) != 0 )
                  {
                    port.fax_status.mode = fax_status.mode;

                    // End-of-page scan line counts are copied only when a message arrives while
                    // sending.
                    if   (( fax_status.mode & FAX_STATUS_MODE.protocol_msg_received ) != 0
                          && ( fax_status.mode & FAX_STATUS_MODE.doing_fax_send ) != 0 )
                    {
                      port.fax_status.end_of_page_scan_line_count = fax_status.end_of_page_scan_line_count;
                      port.fax_status.end_of_page_bad_scan_line_count = fax_status.end_of_page_bad_scan_line_count;
                    }
                  }

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.baud_rate ) != 0 )
                  {
                    port.fax_status.baud_rate = fax_status.baud_rate;
                    port.fax_status.highest_image_rate = fax_status.highest_image_rate;
                    port.fax_status.lowest_image_rate = fax_status.lowest_image_rate;
                  }

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.command_state ) != 0 )
                        port.fax_status.command_state = fax_status.command_state;

                  if   ( 0 != (fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.timer ))
                  {
                    port.fax_status.connect_seconds = fax_status.connect_seconds;
                    port.fax_status.dial_seconds = fax_status.dial_seconds;
                  }

                  if  (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.image_type ) != 0 )
                  {
                    port.fax_status.current_image_type = fax_status.current_image_type;
                    port.fax_status.current_t30_image_type = fax_status.current_t30_image_type;
                  }

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.transfer_type ) != 0 )
                        port.fax_status.current_transfer_type = fax_status.current_transfer_type;

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.error ) != 0 )
                  {
                    port.fax_status.error_code = fax_status.error_code;
                    port.fax_status.extended_error_code = fax_status.extended_error_code;
                  }

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.counters ) != 0 )
                  {
                    port.fax_status.v21_frame_error_count = fax_status.v21_frame_error_count;
                    port.fax_status.ecm_frame_error_count = fax_status.ecm_frame_error_count;
                    port.fax_status.rtn_count = fax_status.rtn_count;
                    port.fax_status.rtp_count = fax_status.rtp_count;
                  }

                  if ( 0 != (fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.sent_bytes ))
                  {
                    port.fax_status.modulation_page_bytes_sent = fax_status.modulation_page_bytes_sent;
                  }

                  if ( 0 != ( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.page_count ))
                       port.fax_status.page_count = fax_status.page_count;

                  if   (( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.protocol_state ) != 0 )
                        port.fax_status.protocol_state = fax_status.protocol_state;

                  // From here on fax_status points at the merged port status, so the later
                  // assignment to this.port.fax_status keeps the merged values.
                  fax_status = port.fax_status;
                  any_object_found = true;
                }
              }
              else if ( read_object is FAX_COMM )
              {
                fax_comm = (FAX_COMM) read_object;
                any_object_found = true;
              }
              else if ( read_object is FB_ERROR )
              {
                // Recorded through set_error_and_all_done, so an error already present is kept.
                FB_ERROR fb_error = (FB_ERROR) read_object;

                net_session.show.line_write_object( "receive_xml", fb_error );

                set_error_and_all_done( fb_error.error_number, fb_error.extended_error_number );
                any_object_found = true;
              }
              else if   ( read_object is DOTFAX_DEBUG )
              {
                // Debug text is forwarded at once. It does not set any_object_found, so a packet
                // holding only debug objects fires no status callback.
                if   ( debug_callback != null )
                       debug_callback( this, ((DOTFAX_DEBUG) read_object ).debug_str );
              }
            }

            if ( any_object_found )
            {
              if  (( read_port != null ) || ( fax_comm != null ) || ( fax_status!= null ) )
              {
                // The status string is built only when a debug file is open.
                if   ( net_session.show.debug_fs != null )
                       net_session.show.line_write( net_session.get_status_changed_str( "receive_xml", read_port, fax_comm, fax_status ));

                // A full port replaces the whole port, so a fax_comm or status from the same
                // packet is not applied separately.
                if   ( read_port != null )
                      this.port = read_port;
                else
                {
                  if   ( fax_comm != null )
                         this.port.fax_comm = fax_comm;

                  if   (fax_status!= null)
                        this.port.fax_status = fax_status;
                }
              }

              // The status callback runs once per packet, not once per object.
              status_changed_callback( this );
            }

            return true;
          }
          else if  (( next_read_info.type == IPFS_DATA_TYPE.fax_comm_page )
                    && (( port.fax_status.mode & FAX_STATUS_MODE.doing_audio_get ) != 0 )
                    && ( 0 < next_read_info.length ))
          {
            // Audio is taken only for fax_comm_page data of non-zero length while doing_audio_get
            // is set. It is appended to audio_ms, and the loop continues with the next pending
            // item.
            if   ( audio_ms == null )
                   audio_ms = new System.IO.MemoryStream();

            ipfs_session.read( audio_ms, next_read_info.length, out next_read_info.type );

            status_changed_callback( this );
          }
          else if ( next_read_info.type == IPFS_DATA_TYPE.none )
             return false;
          else
             return true;
        }
      }
      catch   ( Exception e )
      {
        // All exceptions, including the socket errors thrown above, end the session through the
        // recorded error.
        set_error_from_exception( e );
        net_session.show.line_write( "EXIT _update_status false Exception - {0}", e.Message );
        return false;
      }
    }

    public override void update_status()
    {
      // Non-blocking poll; the result is discarded.
      _update_status();
    }

    /// <summary>
    /// When nothing is pending, blocks up to 180 seconds (180 * 1000 ms) on action_event and then
    /// polls once more. A timeout throws a read-timeout exception, which this method does not
    /// catch.
    /// </summary>
    public override void wait_and_update_status()
    {
      if   ( !_update_status() )
      {
        if   ( !net_session.ipfs_session.action_event.WaitOne( 180 * 1000, false ))
        {
          FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_AXP_SOCKET_READ_TIMEOUT );
        }

        _update_status();
      }
    }

    /// <summary>
    /// Polls status before every write attempt so server status is merged during long transfers.
    /// Example: with write_length 1000 and a write that accepts 600, the offset advances by 600 and
    /// 400 remain for the next pass. When the buffer has no space it waits up to 180 seconds for
    /// action_event. On abort or all_done it returns with any remainder unsent.
    /// </summary>
    void ipfs_write_and_update_status
    (
      byte[] data,
      int write_from_buf_offset,
      int write_length,
      IPFS_DATA_TYPE type
    )
    {
      try
      {
        while ( true )
        {
          _update_status();

          if  (( _aborting )
              || (( port.fax_status.mode & FAX_STATUS_MODE.all_done) != 0 ))
               return;

          else if   ( net_session.ipfs_session.write_space_in_buffer > 0 )
          {
            int write_length_written = net_session.ipfs_session.write( data, write_from_buf_offset, write_length, type );
            write_from_buf_offset += write_length_written;
            if   ( ( write_length -= write_length_written ) == 0 )
                   return;
          }
          else if ( !net_session.ipfs_session.action_event.WaitOne( 180 * 1000, false))
          {
            FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_AXP_SOCKET_READ_TIMEOUT );
          }
        }
      }
      catch   ( Exception e )
      {
        set_error_from_exception( e );
      }
    }

    public override void write( DOTFAX_WRITE write )
    {
      try
      {
        net_session.show.line_write( "WRITE DATA count = {0} ->", write.count );

        // The outgoing page is mirrored through write_debug_page before it is sent as
        // fax_comm_page data.
        write_debug_page( write.data, write.offset, write.count );

        ipfs_write_and_update_status( write.data, write.offset, write.count, IPFS_DATA_TYPE.fax_comm_page );
      }
      catch( Exception e )
      {
        set_error_from_exception( e );
      }
    }

    /// <summary>
    /// Returns null when aborting, when done, or when a protocol message is pending; the engine
    /// then has to look at fax_status. XML packets are processed in place, a data packet is
    /// returned whole, and when nothing is pending it blocks in wait_and_update_status. A failure
    /// also returns null after recording the error.
    /// </summary>
    public override byte[] read()
    {
      try
      {
        while ( true )
        {
          if  (( _aborting )
              || (( port.fax_status.mode & FAX_STATUS_MODE.all_done) != 0 )
              || (( port.fax_status.mode & FAX_STATUS_MODE.protocol_msg_received ) != 0 ))
               return null;

          IPFS_DATA_TYPE_INFO next_read_info;
          net_session.ipfs_session.peek_next_read( out next_read_info );

          if   ( 0 != ( next_read_info.type & IPFS_DATA_TYPE.xml ))
          {
            _update_status();
          }
          else if   ( next_read_info.length > 0 )
          {
            byte[] packet = new byte[ next_read_info.length ];

            net_session.ipfs_session.read( packet, 0, next_read_info.length, out next_read_info.type );

            net_session.show.line_write( string.Format( "<- READ DATA count = {0}", packet.Length ));

            write_debug_page( packet, 0, packet.Length );

            return packet;
          }
          else
          {
            wait_and_update_status();
          }
        }
      }
      catch( Exception e )
      {
        set_error_from_exception( e );
      }

      return null;
    }

    /// <summary>
    /// Returns all buffered audio and empties the stream with SetLength(0), so the next call
    /// returns only newer audio. Before any audio arrives it returns an empty array.
    /// </summary>
    public override byte[] read_audio_data()
    {
      if   ( audio_ms != null )
      {
        byte[] data = audio_ms.ToArray();
        audio_ms.SetLength( 0 );
        return data;
      }
      else
        return new byte[0];
    }

    public override void end_send_page( DOTFAX_END_SEND_PAGE end_send_page)
    {
      try
      {
        // The local page count advances before the XML goes out. update_receive_next_page compares
        // against this count, and DOTFAX_PORT merges keep it.
        port.fax_status.transfer_page_number++;
        string write_xml = DOTFAX_XML_SERIALIZER.write_object_to_xml_str( end_send_page );
        net_session.show.line_write_object( "end_send_page", end_send_page );

        byte[] packet = System.Text.UTF8Encoding.UTF8.GetBytes( write_xml );

        // The flush flag is sent with the XML so the control message goes out with the page data
        // written before it.
        ipfs_write_and_update_status( packet, 0, packet.Length, IPFS_DATA_TYPE.xml | IPFS_DATA_TYPE.flush );
      }
      catch ( Exception e )
      {
        set_error_from_exception( e );
      }
    }

    public override void next_receive_page( DOTFAX_NEXT_RECEIVE_PAGE next_receive_page)
    {
      try
      {
        port.fax_status.transfer_page_number++;
        // The page is advanced and protocol_msg_received cleared locally before the server hears
        // of it, which is why update_receive_next_page strips stale message bits.
        port.fax_status.mode &= ~FAX_STATUS_MODE.protocol_msg_received;

        string write_xml = DOTFAX_XML_SERIALIZER.write_object_to_xml_str( next_receive_page  );

        net_session.show.line_write( "NEXT_RECEIVE_PAGE ++transfer_page_number = {0}", port.fax_status.transfer_page_number );

        // A zero protocol_state marks the session all_done without an error. The write loop below
        // then returns on its first pass, so the XML is not written.
        if ( port.fax_status.protocol_state == 0 )
          set_error_and_all_done( 0, 0 );

        status_changed_callback( this );

        byte[] packet = System.Text.UTF8Encoding.UTF8.GetBytes( write_xml );

        ipfs_write_and_update_status( packet, 0, packet.Length, IPFS_DATA_TYPE.xml | IPFS_DATA_TYPE.flush );

      }
      catch ( Exception e )
      {
        set_error_from_exception( e );
      }
    }

    /// <summary>
    /// Waits for the session to become ACTIVE, with each wait lasting up to 30 seconds. A CLOSING
    /// state or a timeout closes this session and returns without sending anything.
    /// </summary>
    public override void accept_receive( DOTFAX_ACCEPT_RECEIVE accept_receive )
    {
      while ( true )
      {
        // We get here if we abort.  We may not have gotten the session fully established yet.
        // The conditions that fail leave here with no socket to set up.
        if   ( net_session.ipfs_session.session_state == IPFS_SESSION_STATE.ACTIVE )
          break;
        else if ( net_session.ipfs_session.session_state == IPFS_SESSION_STATE.CLOSING )
        {
          close();
		  return;
        }
        else if   ( !net_session.ipfs_session.action_event.WaitOne( 30 * 1000, true ))
        {
          close();
          return;
        }
      }

      try
      {
        string write_xml = DOTFAX_XML_SERIALIZER.write_object_to_xml_str( accept_receive );
        net_session.show.line_write_object( "accept_receive", accept_receive );

        // Written through ipfs_write_xml directly, without the status-polling write loop.
        net_session.ipfs_write_xml( write_xml );
      }
      catch   ( Exception e )
      {
        set_error_from_exception( e );
      }
    }

    /// <summary>
    /// Disposes the audio buffer, closes the base session, then closes net_session with -1 and
    /// drops it. Exceptions are swallowed, and the null checks let close run more than once.
    /// </summary>
    public override void close()
    {
      try
      {
        if   ( audio_ms != null )
        {
          audio_ms.Dispose();
          audio_ms = null;
        }

        if   ( net_session != null )
               net_session.show.line_write( "close" );

        base.close();

        if   ( net_session != null )
        {
          net_session.show.line_write( "close DONE" );
          net_session.close( -1 );
          net_session = null;
        }
      }
      catch
      { }
    }
  }

  /// <summary>
  /// Owns the IPFS_CLIENT. It creates send sessions on request and turns accepted incoming sessions
  /// into DOTFAX_NET_COMMUNICATOR_SESSION objects for the start-receive callback.
  /// </summary>
  public class DOTFAX_NET_COMMUNICATOR
  {
    // Private Members
    IPFS_CLIENT ipfs_client = null;

    /// <summary>
    /// Stays null until set_start_receive_port_callback is called; while it is null,
    /// accept_session_callback refuses every session.
    /// </summary>
    DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback = null;

    // Operations
    //

    public DOTFAX_NET_COMMUNICATOR()
    { }

    /// <summary>
    /// Disposes the client and drops it; exceptions are swallowed, so repeated calls are harmless.
    /// </summary>
    public void close()
    {
      try
      {
        if   ( this.ipfs_client != null )
        {
          ipfs_client.Dispose();
          ipfs_client = null;
        }
      }
      catch
      { }
    }

    /// <summary>
    /// Builds the client around accept_session_callback and configures it from the node, or from
    /// defaults when the node is null. A non-zero config error is thrown. The client runs with
    /// receiving off until set_receive_state(true) is called. On any failure the client is closed
    /// and the exception rethrown.
    /// </summary>
    public void open( int receive_session_count, XmlNode ipfs_cfg_node )
    {
      try
      {
        ipfs_client = new IPFS_CLIENT( accept_session_callback );

        FB_ERROR ac_fb_error;

        if   ( ipfs_cfg_node != null )
               ac_fb_error = ipfs_client.set_config( ipfs_cfg_node );
        else
               ac_fb_error = ipfs_client.set_config();


        if   ( ac_fb_error != null && ac_fb_error.error_number != 0 )
               FB_EXCEPTION.throw_fb_exception( ac_fb_error );

        ipfs_client.run( IPFS_RECEIVE_STATE.off, receive_session_count, false );
      }
      catch   ( Exception e )
      {
        close();
        throw e;
      }
    }

    /// <summary>
    /// The pre-open XML must hold a DOTFAX_PORT, or the session is refused. The engine's callback
    /// fills the session's status and debug callbacks and its show. ipfs_session_open is set only
    /// when the callback returns true. Any exception refuses the session.
    /// </summary>
    bool accept_session_callback( IPFS_CLIENT_SESSION ipfs_session )
    {
      try
      {
        DOTFAX_PORT port;

        if   (( port = (DOTFAX_PORT) new DOTFAX_XML_DESERIALIZER( ipfs_session.endpoint_pre_open_xml )
                                        .read_object( new Type[] { typeof( DOTFAX_PORT ) } ))
                                           == null )
                return false;

        if   ( ipfs_session.append_to_sip_call_id != null )
                port.fax_status.sip_call_id_str_ptr += ipfs_session.append_to_sip_call_id;

       if   ( start_receive_port_callback == null )
                return false;

        DOTFAX_NET_SESSION net_session = new DOTFAX_NET_SESSION( ipfs_session, ipfs_client.log );
        DOTFAX_NET_COMMUNICATOR_SESSION communicator_session = new DOTFAX_NET_COMMUNICATOR_SESSION( port, null, null, net_session );

        DOTFAX_PROCESS_CALLBACK process_callback;

        if   ( !start_receive_port_callback( communicator_session, out communicator_session.status_changed_callback, out process_callback, out communicator_session.debug_callback ))
               {
                 net_session.show.line_write( "start_receive_port_callback returned false" );
                 return false;
               }

        net_session.show  = communicator_session.show;
        net_session.show.line_write( "Good start receive port callback - session_id = {0}", net_session.ipfs_session.session_id_str );

        net_session.ipfs_session_open = true;
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Creates a send session carrying the serialized parameters, then reads XML packets until the
    /// server answers with a DOTFAX_PORT. An FB_ERROR is thrown. Debug strings are buffered because
    /// the session object does not exist yet, and they are replayed once it is built. On failure
    /// the IPFS session is closed with 0 and the exception rethrown.
    /// </summary>
    public DOTFAX_SESSION start_send_port
    (
      DOTFAX_START_SEND_PORT start_send_port_params,
      bool                   uses_a_receive_session,
      DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback,
      DOTFAX_DEBUG_CALLBACK  debug_callback,
      SHOW                   show
    )
    {
      DOTFAX_NET_COMMUNICATOR_SESSION communicator_session = null;
      IPFS_CLIENT_SESSION ipfs_session = null;
      ArrayList debug_strings = new ArrayList();

      // A missing show is replaced with a new SHOW so logging below needs no null checks.
      if   ( show == null )
             show = new SHOW();

      try
      {
        show.line_write_object( "start_send_port", start_send_port_params );
        ipfs_session = ipfs_client.create_send_session
        (
          String.Empty,
          DOTFAX_XML_SERIALIZER.write_object_to_xml_str( start_send_port_params ),
          uses_a_receive_session
        );

        DOTFAX_NET_SESSION net_session = new DOTFAX_NET_SESSION( ipfs_session, ipfs_client.log );
        net_session.ipfs_session_open = true;
        net_session.show = show;
        show.line_write( "create send session id = {0}", net_session.ipfs_session.session_id_str );

        IPFS_DATA_TYPE ipfs_data_type;
        object read_object;
        DOTFAX_XML_DESERIALIZER read_xml_deserializer;

        while ( true )
        {
          // Each packet read waits up to 30 seconds.
          byte[] packet = net_session.ipfs_read( out ipfs_data_type, 30 * 1000 );

          if   ( 0 == ( ipfs_data_type & IPFS_DATA_TYPE.xml ))
              FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_SERVER_RETURNED_INVALID_STRING );

          read_xml_deserializer = new DOTFAX_XML_DESERIALIZER( packet );

          if   (( read_object = read_xml_deserializer.read_object
                                 (
                                   new Type[] {
				                         typeof(DOTFAX_PORT),
				                         typeof(FB_ERROR),
				                         typeof(DOTFAX_DEBUG),
                                       }
                                 ))
                            == null )
          {
            read_xml_deserializer.show_read_object_error( show, new Type[] { typeof(DOTFAX_PORT), typeof(FB_ERROR), typeof(DOTFAX_DEBUG) } );
            FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.MSG_CLSS_DOTFAX_SOCKET_SERVER_RETURNED_INVALID_OBJECT );
          }

          if   ( read_object is FB_ERROR )
                 FB_EXCEPTION.throw_fb_exception( (FB_ERROR) read_object );

          if   ( read_object is DOTFAX_DEBUG )
          {
            if   ( debug_callback != null )
                   debug_strings.Add(((DOTFAX_DEBUG) read_object ).debug_str );
          }
          else
            break;
        }

        show.line_write_object( "start_send_port receive_xml", read_object );
        communicator_session = new DOTFAX_NET_COMMUNICATOR_SESSION( (DOTFAX_PORT) read_object, status_changed_callback, debug_callback, net_session );

        foreach( string debug_str in debug_strings )
          debug_callback( communicator_session, debug_str );
      }
      catch   ( Exception e )
      {
        if   ( ipfs_session != null )
        {
          ipfs_session.close_session( 0 );
          ipfs_session = null;
        }
        throw e;
      }

      return communicator_session;
    }

    public void set_start_receive_port_callback( DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback )
    {
      this.start_receive_port_callback = start_receive_port_callback;
    }

    /// <summary>
    /// Does nothing before open or after close, when there is no client.
    /// </summary>
    public void set_receive_state( bool can_receive )
    {
      if   ( ipfs_client != null )
             ipfs_client.receive_state = can_receive ? IPFS_RECEIVE_STATE.on : IPFS_RECEIVE_STATE.off;
    }
  }
}
