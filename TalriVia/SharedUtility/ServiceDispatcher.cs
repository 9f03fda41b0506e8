/*
 * Declares a delegate that takes a request TAGLIST and returns a TAGLIST.
 */
namespace TalriVia.SharedUtility
{
  public delegate TAGLIST ServiceDispatcher(TAGLIST request);
}
