/*
 * Delegate types through which the fax layer reports status, processing and debug text, runs
 * authentication, and asks the application whether to take an incoming session.
 */
namespace TalriVia
{
  public delegate void DOTFAX_PROCESS_CALLBACK(DOTFAX_SESSION session);

  public delegate void DOTFAX_STATUS_CHANGED_CALLBACK(DOTFAX_SESSION session);

  /// <summary>
  /// Returning true accepts the receive session; the three out callbacks are written straight into
  /// that session's own fields.
  /// </summary>
  public delegate bool DOTFAX_START_RECEIVE_PORT_CALLBACK(DOTFAX_SESSION session, out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback);

  public delegate FB_ERROR DOTFAX_AUTHENTICATION_CALLBACK(string authorization_data, AUTHENTICATION_INFO authentication_info, out string authorization_str);

  public delegate void DOTFAX_DEBUG_CALLBACK(DOTFAX_SESSION session, string str);
}
