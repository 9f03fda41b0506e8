using TalriVia.portal_db;


namespace TalriVia.web_sockets
{
  /// <summary>
  /// A named service that receives the packets sent to it.
  /// </summary>
  public interface FB_WEB_SOCKET_SERVICE_INTERFACE
  {
    string name
    {
      get;
    }

    void received_pkt(FB_WEB_SOCKET_PACKET pkt);
  }


  /// <summary>
  /// Resource positions in a request. LAST marks the final index.
  /// </summary>
  public enum FB_WEB_SOCKET_REQUEST_RESOURCE_INDEX
  {
    REQUEST_PAYLOAD_TYPE,
    RESPONSE_PAYLOAD_TYPE,
    CLIENT_ID,
    SERVICE,
    FUNCTION,
    LAST = FUNCTION
  }

  /// <summary>
  /// Response positions put the status number and status after the request fields.
  /// </summary>
  public enum FB_WEB_SOCKET_RESPONSE_RESOURCE_INDEX
  {
    RESPONSE_PAYLOAD_TYPE,
    CLIENT_ID,
    SERVICE,
    FUNCTION,
    STATUS_NUM,
    STATUS,
    LAST = STATUS
  }

  public enum FB_WEB_SOCKET_PAYLOAD_TYPE
  {
    /// <summary>
    /// NONE is zero, the enum default. EMPTY is a separate value.
    /// </summary>
    NONE = 0,
    TEXT,
    HTML,
    JSON,
    XML,
    BIN,
    EMPTY,
    JSON_TO_JSON,

    // The names the callers use: BINARY for BIN, and JSON_TO_XML for a JSON payload the service reads as XML (the logging loader).
    BINARY = BIN,
    JSON_TO_XML = JSON
  }
}
