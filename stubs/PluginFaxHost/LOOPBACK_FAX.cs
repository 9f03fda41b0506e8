// Stand-in for a plug-in fax device and its line: LOOPBACK_FAX, a PLUGIN_FAX whose line is
// another such device, which the host example opens (see below).
using System;
using System.IO;
using System.Runtime.InteropServices;
using TalriVia.Stubs;

namespace TalriVia.PluginFaxHost
{
    /// <summary>
    /// Stand-in: the plug-in fax device the host example opens, a PLUGIN_FAX whose line goes to
    /// another such device. A dial rings the device the dial number names; when that device is
    /// answered (manual receive), the page data the server writes into the caller's image ring is
    /// moved into the answerer's, a page at a time: the next page's data waits until the
    /// answering server has taken the page before it, and each page's end gives the lines the
    /// answerer counted in the data it got. The call ends when the caller's last page is over, or
    /// when either side hangs up (reset or close).
    /// </summary>
    public class LOOPBACK_FAX : PLUGIN_FAX
    {
        /// <summary>
        /// How the line ends a call (the fax engine class 0x119, as the PortaFax stand-in's):
        /// nobody at the other end, or the other end hung up.
        /// </summary>
        public const uint NO_ANSWER = 0x01190001;
        public const uint CONNECTION_LOST = 0x01190004;

        static readonly object line = new object();

        LOOPBACK_FAX remote;
        bool connected;
        MemoryStream received_page = new MemoryStream();

        public LOOPBACK_FAX( string fax_device_name )
        {
            fax_device.fax_device_name = fax_device_name;
        }

        /// <summary>
        /// Runs a call from the server under the line's lock, and under both ends' own locks, the
        /// ones their status is read under; an exception ends the call as the plug-in ends it.
        /// Then both ends' status changes are signalled, still under the line's lock, so that no
        /// other change to a device's mode bits comes between.
        /// </summary>
        void run( Action action )
        {
            lock ( line )
            {
                LOOPBACK_FAX other = remote ?? this;

                lock ( this )
                    lock ( other )
                    {
                        try
                        {
                            action();
                        }

                        catch ( Exception e )
                        {
                            set_exception_error_and_all_done( e );
                        }
                    }

                signal();

                if ( ( other = remote ?? other ) != this )
                    other.signal();
            }
        }

        void signal()
        {
            if ( fax_comm != null )
                check_and_set_wait_status_change_event();
        }

        public override uint fax_comm_open( IntPtr fax_comm_ptr )
        {
            return _fax_comm_open( fax_comm_ptr );
        }

        public override void fax_comm_close()
        {
            run( hang_up );
            _fax_comm_close();
        }

        /// <summary>
        /// A call still ringing here rings on (the caller, not this device, ends it), as it
        /// does when the server resets its port before it answers.
        /// </summary>
        public override void fax_comm_reset()
        {
            run( () =>
            {
                bool ringing = remote != null && !connected && ( fax_status.mode & FAX_STATUS_MODE.NEW_CALL ) != 0;

                if ( !ringing )
                    hang_up();

                _fax_comm_reset();

                if ( ringing )
                    fax_status.mode |= FAX_STATUS_MODE.RECEIVE | FAX_STATUS_MODE.NEW_CALL;
            } );
        }

        public override void fax_comm_set_auto_answer_mode()
        {
            run( _fax_comm_set_auto_answer_mode );
        }

        public override void fax_comm_dial( bool dont_use_dial_prefix )
        {
            run( () =>
            {
                _fax_comm_dial( dont_use_dial_prefix );

                LOOPBACK_FAX callee = get_plugin_fax( fax_comm.dial_number ) as LOOPBACK_FAX;

                if ( callee == null || callee == this || callee.fax_comm == null
                  || ( callee.fax_status.mode & ( FAX_STATUS_MODE.SEND | FAX_STATUS_MODE.RECEIVE ) ) != 0 )
                {
                    set_error_and_all_done( NO_ANSWER );
                    return;
                }

                // The callee rings: a call is offered to its server.
                remote = callee;
                callee.remote = this;
                callee.fax_status.mode |= FAX_STATUS_MODE.RECEIVE | FAX_STATUS_MODE.NEW_CALL;
                callee.set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );
            } );
        }

        public override void fax_comm_manual_receive()
        {
            run( () =>
            {
                _fax_comm_manual_receive();

                if ( remote == null )
                {
                    set_error_and_all_done( NO_ANSWER );
                    return;
                }

                fax_status.mode &= ( FAX_STATUS_MODE ) 0xFFFFFFFF ^ FAX_STATUS_MODE.NEW_CALL;
                connected = remote.connected = true;
                received_page = new MemoryStream();

                // Both ends take what both allow; each learns the other's CSID.
                fax_status.current_image_type = remote.fax_status.current_image_type =
                  remote.fax_comm.allowed_send_image_types & fax_comm.allowed_receive_image_types;
                fax_status.current_transfer_type = remote.fax_status.current_transfer_type =
                  remote.fax_comm.allowed_send_transfer_types & fax_comm.allowed_receive_transfer_types;
                fax_comm.remote_csid = remote.fax_comm.local_csid;
                remote.fax_comm.remote_csid = fax_comm.local_csid;

                foreach ( LOOPBACK_FAX end in new LOOPBACK_FAX[] { this, remote } )
                {
                    end.set_status_transfer_size_and_free_kbytes();
                    end.set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE | FAX_STATUS_DELTA_BITS.CURRENT_IMAGE_TYPE_DELTA_MASK
                      | FAX_STATUS_DELTA_BITS.CURRENT_TRANSFER_TYPE_DELTA_MASK | FAX_STATUS_DELTA_BITS.MODEM_PARAMETERS );
                }
            } );
        }

        /// <summary>
        /// A call held for its server (as DotFax holds one): accepted, it is answered.
        /// </summary>
        public override void fax_comm_release_holdup( bool accept_call )
        {
            if ( accept_call )
            {
                fax_comm_manual_receive();
                return;
            }

            run( () =>
            {
                base.fax_comm_release_holdup( accept_call );
                hang_up();
            } );
        }

        public override void fax_comm_put_write_image_ptr( uint count_to_put )
        {
            run( () => { _fax_comm_put_write_image_ptr( count_to_put ); pump(); } );
        }

        public override void fax_comm_end_send_transfer_page( bool more_pages_to_follow, uint page_line_count )
        {
            run( () => { _fax_comm_end_send_transfer_page( more_pages_to_follow, page_line_count ); pump(); } );
        }

        public override void fax_comm_put_read_image_ptr( uint count_to_put )
        {
            run( () =>
            {
                _fax_comm_put_read_image_ptr( count_to_put );

                if ( remote != null )
                    remote.pump();
            } );
        }

        public override void fax_comm_next_receive_transfer_page()
        {
            run( () =>
            {
                _fax_comm_next_receive_transfer_page();
                mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.DO_NEXT_RECEIVE_PAGE_MASK;

                if ( remote != null )
                    remote.pump();
            } );
        }

        /// <summary>
        /// Ends this side of the call; a connected remote then has lost the connection, a remote
        /// that was only ringing stops ringing.
        /// </summary>
        void hang_up()
        {
            LOOPBACK_FAX other = remote;

            remote = null;

            if ( other == null )
                return;

            other.remote = null;

            if ( connected )
                other.set_error_and_all_done( CONNECTION_LOST );

            else
            {
                other.fax_status.mode &= ( FAX_STATUS_MODE ) 0xFFFFFFFF ^ ( FAX_STATUS_MODE.RECEIVE | FAX_STATUS_MODE.NEW_CALL );
                other.set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );
            }

            connected = other.connected = false;
        }

        /// <summary>
        /// On the sending end: moves the image data on to the receiving end while it has room and
        /// has no page waiting for its server; a page whose end the server has sent is over once
        /// all its data has moved, and after the last page the call is done at both ends.
        /// </summary>
        void pump()
        {
            LOOPBACK_FAX receiver = remote;

            if ( receiver == null || !connected || ( fax_status.mode & FAX_STATUS_MODE.SEND ) == 0 )
                return;

            while ( ( receiver.fax_status.mode & FAX_STATUS_MODE.ERROR ) == 0 )
            {
                long count = Math.Min( image_buffer_count, image_buffer_end_ptr.ToInt64() - image_buffer_out_ptr.ToInt64() );

                count = Math.Min( count, receiver.io_buffer_size - receiver.image_buffer_count );
                count = Math.Min( count, receiver.image_buffer_end_ptr.ToInt64() - receiver.image_buffer_in_ptr.ToInt64() );

                if ( count == 0 )
                    break;

                byte[] data = new byte[ count ];

                Marshal.Copy( image_buffer_out_ptr, data, 0, data.Length );
                Marshal.Copy( data, 0, receiver.image_buffer_in_ptr, data.Length );
                receiver.received_page.Write( data, 0, data.Length );

                _fax_comm_put_read_image_ptr( ( uint ) count );
                receiver._fax_comm_put_write_image_ptr( ( uint ) count );
            }

            if ( ( mode & PLUGIN_FAX_MODE.DO_END_SEND_PAGE_WHEN_BUFFER_EMPTY_MASK ) == 0 || image_buffer_count != 0
              || ( receiver.fax_status.mode & FAX_STATUS_MODE.ERROR ) != 0 )
                return;

            mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.DO_END_SEND_PAGE_WHEN_BUFFER_EMPTY_MASK;
            fax_status.page_count++;
            set_status_transfer_size_and_free_kbytes();
            set_status_delta_bits( FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK );

            receiver.fax_status.page_count++;
            // The receiving end counts the lines it got, in the coding the call uses.
            receiver.fax_status.end_of_page_scan_line_count = PAGE_LINES.count( receiver.received_page, receiver.fax_status.current_image_type );
            receiver.received_page = new MemoryStream();
            receiver.fax_status.mode |= FAX_STATUS_MODE.ERROR;
            receiver.set_status_delta_bits( FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK | FAX_STATUS_DELTA_BITS.RECEIVE_PAGE_HANDSHAKE_BITS );

            if ( ( mode & PLUGIN_FAX_MODE.MORE_PAGES_TO_FOLLOW_MASK ) == 0 )
            {
                remote = receiver.remote = null;
                connected = receiver.connected = false;

                set_error_and_all_done( ( uint ) PLUGIN_FAX_MSG_CLASS.SUCCESS );
                receiver.set_error_and_all_done( ( uint ) PLUGIN_FAX_MSG_CLASS.SUCCESS );
            }
        }
    }
}
