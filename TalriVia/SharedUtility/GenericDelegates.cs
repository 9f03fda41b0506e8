/*
 * Declares three void delegate types, taking a string, nothing, or an object.
 */
namespace TalriVia.SharedUtility
{
  public delegate void GenericVoidStringDelegate(string value);
  public delegate void GenericVoidVoidDelegate();
  public delegate void GenericVoidObjectDelegate(object value);
}
