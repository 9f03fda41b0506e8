using System;
using System.IO;
using System.Threading;

namespace TalriVia
{
  /// <summary>
  /// One fax call on a port, whatever carries it (a direct driver, the PortaFax engine or the net
  /// client). The communicator drives every kind through these members.
  /// </summary>
  public abstract class DOTFAX_SESSION
  {
    public DOTFAX_PORT port;

    /// <summary>
    /// Set by the communicator when the call starts; page dumps are named after it.
    /// </summary>
    public string debug_image_base_name;

    public DOTFAX_FILTERS_SESSION filters = new DOTFAX_FILTERS_SESSION();

    private FileStream debug_page_fs;
    private ushort debug_page_number;

    protected DOTFAX_SESSION(DOTFAX_PORT port)
    {
      this.port = port;
    }

    public abstract SHOW show { get; set; }

    public abstract AutoResetEvent wait_event { get; }

    public abstract bool aborting { get; set; }

    public abstract uint audio_read_buffer_count { get; }

    public abstract void update_status();

    public abstract void wait_and_update_status();

    public abstract void write(DOTFAX_WRITE write);

    /// <summary>
    /// The next data of the page being received; null at the end of the page or of the call.
    /// </summary>
    public abstract byte[] read();

    public abstract byte[] read_audio_data();

    public abstract void end_send_page(DOTFAX_END_SEND_PAGE end_send_page);

    public abstract void next_receive_page(DOTFAX_NEXT_RECEIVE_PAGE next_receive_page);

    public abstract void accept_receive(DOTFAX_ACCEPT_RECEIVE accept_receive);

    public virtual void close()
    {
      if (debug_page_fs != null)
      {
        debug_page_fs.Close();
        debug_page_fs = null;
      }
    }

    /// <summary>
    /// Puts the session into send state once the port's fax_comm holds the call's numbers: the
    /// configured filters rewrite the dial number and caller id before they are used.
    /// </summary>
    public void start_send()
    {
      port.fax_comm.dial_number = filters.init_filtered_send_dial_number(port.fax_comm.dial_number);
      port.fax_comm.caller_id = filters.init_filtered_send_caller_id(port.fax_comm.caller_id);
      port.fax_status.mode |= FAX_STATUS_MODE.SENDING_MASK;
      port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.MODE_DELTA_MASK | FAX_STATUS_DELTA_BITS.ACTIVE_FAX_COMM_DELTA_MASK;
    }

    /// <summary>
    /// Puts the session into receive state once the port's fax_comm holds the caller's numbers,
    /// filtered as configured.
    /// </summary>
    public void start_receive()
    {
      port.fax_comm.caller_id = filters.init_filtered_received_caller_id(port.fax_comm.caller_id);
      port.fax_comm.dial_number = filters.init_filtered_did_received_dial_number(port.fax_comm.dial_number);
      port.fax_status.mode |= FAX_STATUS_MODE.RECEIVING_MASK;
      port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.MODE_DELTA_MASK | FAX_STATUS_DELTA_BITS.ACTIVE_FAX_COMM_DELTA_MASK;
    }

    /// <summary>
    /// While the session's SHOW writes a debug file, the page data is dumped beside it, one file a
    /// page: <debug_image_base_name>_<page>.fax.
    /// </summary>
    protected void write_debug_page(byte[] data, int offset, int count)
    {
      SHOW show = this.show;

      if (show == null || show.debug_fs == null || show.file_path_and_name == null || debug_image_base_name == null)
        return;

      if (debug_page_fs == null || debug_page_number != port.fax_status.transfer_page_number)
      {
        if (debug_page_fs != null)
          debug_page_fs.Close();
        debug_page_number = port.fax_status.transfer_page_number;
        debug_page_fs = new FileStream(Path.Combine(Path.GetDirectoryName(show.file_path_and_name),
                                                    debug_image_base_name + "_" + debug_page_number + ".fax"),
                                       FileMode.Append, FileAccess.Write);
      }
      debug_page_fs.Write(data, offset, count);
    }
  }
}
