using System;
using System.Text.RegularExpressions;

namespace TalriVia
{
  /// <summary>
  /// Rewrites a number with a regular expression. The filter is "pattern/replacement", split at
  /// its last '/': "^\+1(\d{10})$/$1" turns +15551234567 into 5551234567. With no '/', the number
  /// becomes the first match of the pattern ("\d+" keeps the first run of digits), or stays as it
  /// is when nothing matches.
  /// </summary>
  public class REGEX_FILTER
  {
    private Regex regex;
    private string replacement;

    public REGEX_FILTER(string filter_str)
    {
      int index = filter_str.LastIndexOf('/');

      if (index >= 0)
      {
        regex = new Regex(filter_str.Substring(0, index));
        replacement = filter_str.Substring(index + 1);
      }
      else
        regex = new Regex(filter_str);
    }

    public string run(string in_str, out string pre_filtered_str)
    {
      pre_filtered_str = in_str;

      if (in_str == null)
        return null;

      if (replacement != null)
        return regex.Replace(in_str, replacement);

      Match match = regex.Match(in_str);
      return match.Success ? match.Value : in_str;
    }
  }
}
