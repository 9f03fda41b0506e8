/*
 * Declares an enum of edit states, None through Selected, with None as zero.
 */
namespace TalriVia.SharedUtility
{
  public enum ModifiedStates
  {
    None,
    Added,
    Modified,
    Deleted,
    Selected
  }
}
