/*
 * Declares a dictionary interface that adds MergeSafe and RemoveSafe, both keyed by the
 * dictionary's own key type.
 */
using System.Collections.Generic;

namespace TalriVia.SharedUtility
{
  public interface IThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
  {
    void MergeSafe(TKey key, TValue newValue);

    void RemoveSafe(TKey key);
  }
}
