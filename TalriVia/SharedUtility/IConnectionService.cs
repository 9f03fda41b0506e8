/*
 * Declares a contract that registers and unregisters ServiceDispatcher delegates by service name
 * and dispatches a TAGLIST request to a named service.
 */
using System;

namespace TalriVia.SharedUtility
{
  /// <summary>
  /// Summary description for IConnectionService
  /// </summary>
  public interface IConnectionService
  {
    void RegisterService(String serviceName, ServiceDispatcher dispatch);
    TAGLIST Dispatch(String serviceName, TAGLIST request);
    void UnregisterService(String serviceName);
  }
}
