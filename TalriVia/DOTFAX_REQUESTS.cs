using System;

namespace TalriVia
{
  // The requests an application makes of a port. Public fields and parameterless constructors,
  // since they travel XML-serialized to a net server.

  /// <summary>
  /// Starts a send. Empty desired names take any port.
  /// </summary>
  public class DOTFAX_START_SEND_PORT
  {
    public string desired_driver_name;
    public string desired_device_name;
    public string dial_number;
    public string local_csid;
    public string sub_address;
    public string caller_id;
    /// <summary>
    /// Any value, even empty, holds the call up for the authentication callback.
    /// </summary>
    public string authorization_data;
    public string sip_identification_str;
    public string sip_user_name_str;
    public string sip_password_str;
    public string sip_custom_tags_str;
    public FAX_TRANSFER_TYPES allowed_transfer_types;
    public FAX_IMAGE_TYPES allowed_image_types;
    /// <summary>
    /// Optional: the types allowed for each page in turn.
    /// </summary>
    public FAX_IMAGE_TYPES[] allowed_image_types_array;
    public bool dont_use_dial_prefix;
    public bool sniffer_mode;

    public DOTFAX_START_SEND_PORT()
    {
    }
  }

  /// <summary>
  /// Answers an incoming call.
  /// </summary>
  public class DOTFAX_ACCEPT_RECEIVE
  {
    public string local_csid;
    public FAX_TRANSFER_TYPES allowed_transfer_types;
    public FAX_IMAGE_TYPES allowed_image_types;
    /// <summary>
    /// An NSF frame to send, at most 64 bytes; null sends none.
    /// </summary>
    public byte[] nsf;

    public DOTFAX_ACCEPT_RECEIVE()
    {
    }
  }

  /// <summary>
  /// Page data to send. offset and count move on as the session writes it.
  /// </summary>
  public class DOTFAX_WRITE
  {
    public byte[] data;
    public int offset;
    public int count;

    public DOTFAX_WRITE()
    {
    }

    public DOTFAX_WRITE(byte[] data, int offset, int count)
    {
      this.data = data;
      this.offset = offset;
      this.count = count;
    }
  }

  public class DOTFAX_END_SEND_PAGE
  {
    public bool more_pages_to_follow;
    public uint page_line_count;

    public DOTFAX_END_SEND_PAGE()
    {
    }

    public DOTFAX_END_SEND_PAGE(bool more_pages_to_follow, uint page_line_count)
    {
      this.more_pages_to_follow = more_pages_to_follow;
      this.page_line_count = page_line_count;
    }
  }

  /// <summary>
  /// Acknowledges a received page and asks for the next one.
  /// </summary>
  public class DOTFAX_NEXT_RECEIVE_PAGE
  {
    public DOTFAX_NEXT_RECEIVE_PAGE()
    {
    }
  }

  /// <summary>
  /// A line of debug text a net server sends about a session.
  /// </summary>
  public class DOTFAX_DEBUG
  {
    public string debug_str;

    public DOTFAX_DEBUG()
    {
    }
  }
}
