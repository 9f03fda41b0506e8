/*
 * Declares the event handler delegate that takes a sender and RequestReceivedEventArgs.
 */
namespace TalriVia.SharedUtility
{
  public delegate void RequestReceivedEventHandler(object sender, RequestReceivedEventArgs e);


}
