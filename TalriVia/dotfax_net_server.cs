/*
 * Callback signature for handing a single log line to the host.
 */
namespace TalriVia
{
  public delegate void DOTFAX_NET_SERVER_LOG_WRITE_CALLBACK(string str);
}
