/*
 * Declares a client connection contract: Open with named settings, exchange TAGLIST requests
 * addressed by service name, and Close.
 */
using System;
using System.Collections.Generic;

namespace TalriVia.SharedUtility
{
  /// <summary>
  /// Summary description for IConnectionClient
  /// </summary>
  public interface IConnectionClient
  {
    Credentials DefaultCredentials { get; set; }
    void Open(Dictionary<string, object> settings);
    /// <summary>
    /// Returns the reply TAGLIST directly, whereas SendRequest returns nothing.
    /// </summary>
    TAGLIST Send(String serviceName, TAGLIST request);
    void SendRequest(String serviceName, TAGLIST request);
    TAGLIST ReadResponse();
    void Close();
  }
}
