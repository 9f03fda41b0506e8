namespace TalriVia.web_sockets
{
  /// <summary>
  /// The web socket server's messages (class WE); their texts stand in Resources\messages.xml.
  /// </summary>
  [FB_MSG_CLASS(FB_MSG_CLASSES.WE)]
  public enum FB_WEB_SOCKETS_MSG_CLASS : uint
  {
    SIGNON = 0,
    CANT_READ_WEB_SOCKETS_SETTINGS_FILE = 1,
    MISSING_WEB_SOCKETS_SETTINGS_SECTION = 2,
    UNBOUND_SERVICE_NAME = 3,
    FB_ERROR_FB_INVALID_XML_PACKET = 4,
    FB_ERROR_FB_INVALID_JSON_PACKET = 5,
  }
}
