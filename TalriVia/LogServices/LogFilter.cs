/*
 * Holds the criteria used to select log records and tests records against them. Each of the four
 * text properties is split by its setter into a "contains" part and an "except" part around a
 * "-not:" marker. Test then requires a case-insensitive match of the first and the absence of the
 * second, on top of a level cap and an optional time window. A filter can be built from a TAGLIST
 * or written back to one with ToTAGLIST, and ToString gives a readable summary. ActiveFilterList
 * is one static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Xml.Xsl;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
    {
    public class LogFilter
        {
            public bool Disconnected = false;
            public bool IsTempFile = false;
            public string LogFile = null;
            public ILogClient LOG;
            public DateTime? StartTime = null;
            public DateTime? EndTime = null;

            public static Dictionary<string, LogFilter> ActiveFilterList = new Dictionary<string, LogFilter>();

            /// <summary>
            /// These split parts are written only by the property setters. Assigning the backing
            /// fields directly would leave them out of step with the properties.
            /// </summary>
            private string _Source = null;
            private string SourceContains = null;
            private string SourceExcept = null;
            private string _Class = null;
            private string ClassContains = null;
            private string ClassExcept = null;
            private string _Category = null;
            private string CategoryContains = null;
            private string CategoryExcept = null;
            private string _Message = null;
            private string MessageContains = null;
            private string MessageExcept = null;

            /// <summary>
            /// Example: "web -not:test" finds the marker at 4, giving contains "web" and except
            /// "test". "-not:debug" gives no contains part, and text with no marker is taken whole
            /// as the contains part. The match is case-insensitive, only the first marker splits,
            /// and the text after it is not trimmed. The input must not be null, since IndexOf is
            /// called on it.
            /// </summary>
            private void FindExceptStrings(string input, out string contains, out string except)
                {
                int found = input.IndexOf("-not:", StringComparison.OrdinalIgnoreCase);
                if (found == 0)
                    {
                    contains = null;
                    except = input.Substring(found + 5);
                    }
                else if (found > 0)
                    {
                    contains = input.Substring(0, found).TrimEnd();
                    except = input.Substring(found + 5);
                    }
                else
                    {
                    contains = input;
                    except = null;
                    }
                }
            public string Source
                {
                get { return _Source; }
                set
                    {
                    _Source = value;
                    FindExceptStrings(value, out SourceContains, out SourceExcept);
                    }
                }

            public string Class
                {
                get { return _Class; }
                set
                    {
                    _Class = value;
                    FindExceptStrings(value, out ClassContains, out ClassExcept);
                    }
                }

            public string Category
                {
                get { return _Category; }
                set
                    {
                    _Category = value;
                    FindExceptStrings(value, out CategoryContains, out CategoryExcept);
                    }
                }
            public string Message
                {
                get { return _Message; }
                set
                    {
                    _Message = value;
                    FindExceptStrings(value, out MessageContains, out MessageExcept);
                    }
                }

            /// <summary>
            /// Highest level a record may have to pass. Every constructor sets it to Debug, which
            /// is also the value is_empty_filter treats as no constraint.
            /// </summary>
            public LogEventType Level;

            /// <summary>
            /// Filter on the logs to look for specific well-known 
            /// variables, or omit records containing specific strings
            /// </summary>
            public LogFilter()
                {
                Level = LogEventType.Debug;
                }

            /// <summary>
            /// Missing text properties default to empty strings, so the setters never see null.
            /// Times are read with DateTime.Parse, the reverse of the DateTime.ToString text that
            /// ToTAGLIST writes.
            /// </summary>
            public LogFilter(TAGLIST tl)
                {
                if(tl == null)
                    throw new InvalidOperationException("No arguments were provided to construct the filter");

                Class = tl.GetProperty<string>("Class", string.Empty);
                Source = tl.GetProperty<string>("Source", string.Empty);
                Category = tl.GetProperty<string>("Category", string.Empty);
                Message = tl.GetProperty<string>("Message", string.Empty);
                string s = tl.GetProperty<string>("StartTime", string.Empty);
                if(!string.IsNullOrEmpty(s))
                    StartTime = DateTime.Parse(s);
                string e = tl.GetProperty<string>("EndTime", string.Empty);
                if(!string.IsNullOrEmpty(e))
                    EndTime = DateTime.Parse(e);

                Level = LogEventType.Debug;

                // If Level is missing or is not a LogEventType name, the exception is ignored and
                // Level stays Debug.
                try
                    {
                    string l = tl.GetProperty<string>("Level");
                    Level = (LogEventType)Enum.Parse(typeof(LogEventType), l);
                    }
                catch
                    {
                    }
                }

            /// <summary>
            /// Filter on the logs to look for specific well-known 
            /// variables, or omit records containing specific strings
            /// </summary>
            /// <param name="lc"></param>
            /// <param name="logName"></param>
            public LogFilter(ILogClient lc, string logName)
                {
                LOG = lc;
                // The log name becomes the Source criterion, so records pass only if their source
                // contains it, with any "-not:" part split off as usual.
                Source = logName;
                Level = LogEventType.Debug;
                }

            /// <summary>
            /// The four text properties and Level are always written. Each time is written only
            /// when set, so a round trip through the TAGLIST constructor leaves unset times null.
            /// </summary>
            public TAGLIST ToTAGLIST()
                {
                TAGLIST tl = new TAGLIST();
                tl.SetProperty("Class", Class);
                tl.SetProperty("Source", Source);
                tl.SetProperty("Category", Category);
                tl.SetProperty("Message", Message);
                tl.SetProperty("Level", Level.ToString());
                if(StartTime != null)
                    tl.SetProperty("StartTime", StartTime.Value.ToString());
                if(EndTime != null)
                    tl.SetProperty("EndTime", EndTime.Value.ToString());
                return tl;
                }

            /// <summary>
            /// A filter with only an EndTime still counts as empty, because EndTime is not checked.
            /// </summary>
            public static bool is_empty_filter(LogFilter lf)
                {
                if(lf == null)
                    return true;
                return (string.IsNullOrEmpty(lf.Source) && string.IsNullOrEmpty(lf.Class)
                    && string.IsNullOrEmpty(lf.Category) && string.IsNullOrEmpty(lf.Message)
                    && (lf.Level == LogEventType.Debug) && (lf.StartTime == null));
                }

            /// <summary>
            /// Null text properties are replaced through their setters, which changes the filter
            /// itself. With empty parts, TestFilterString then passes everything. The time window
            /// is listed only when both ends are set, matching Test.
            /// </summary>
            public override string ToString()
                {
                if(Class == null)
                    Class = string.Empty;
                if(Source == null)
                    Source = string.Empty;
                if(Category == null)
                    Category = string.Empty;
                if(Message == null)
                    Message = string.Empty;

                List<string> list = new List<string>();

                if(is_empty_filter(this))
                    {
                    list.Add("None");
                    return "Filter: " + string.Join(",", list.ToArray());
                    }

                if(Source.Length > 0)
                    list.Add("Source='" + Source + "'");
                if(Class.Length > 0)
                    list.Add("Class='" + Class + "'");
                if(Category.Length > 0)
                    list.Add("Category='" + Category + "'");
                if(Message.Length > 0)
                    list.Add("Message contains '" + Message + "'");
                if(Level != LogEventType.Debug)
                    list.Add("LogLevel<='" + Level.ToString() + "'");
                if(StartTime != null && EndTime != null)
                    list.Add("TimeStamp between '" + StartTime.Value.ToString("MM-dd-yyyy HH:mm:ss")
                        + "' and '" + EndTime.Value.ToString("MM-dd-yyyy HH:mm:ss") + "'");
                return "Filter: " + string.Join(",", list.ToArray());
                }

            /// <summary>
            /// Passes the filter's own Level as the record's level, so this overload never rejects
            /// on level and never checks time.
            /// </summary>
            public bool Test(string _source, string _class, string _message, string _category)
                {
                return Test(_source, _class, _message, _category, Level);
                }

            /// <summary>
            /// The window applies only when both ends are set, and both ends are inclusive: with
            /// 10:00 to 11:00, a record at 11:00 passes. If only one end is set, no time check is
            /// made.
            /// </summary>
            public bool Test(string _source, string _class, string _message, string _category, LogEventType _level, DateTime _time)
                {
                if(Test(_source, _class, _message, _category, _level))
                    {
                    if(StartTime != null && EndTime != null)
                        {
                        if(StartTime.Value <= _time && EndTime.Value >= _time)
                            return true;
                        }
                    else
                        return true;
                    }
                return false;
                }

            /// <summary>
            /// A record fails when its level value is above Level. The text checks then run in
            /// order (source, class, category, message), and the first failure returns false.
            /// </summary>
            public bool Test(string _source, string _class, string _message, string _category, LogEventType _level)
                {
                if(_level > Level)
                    return false;
                if (!TestFilterString(_source, SourceContains, SourceExcept)) return false;
                if (!TestFilterString(_class, ClassContains, ClassExcept)) return false;
                if (!TestFilterString(_category, CategoryContains, CategoryExcept)) return false;
                if (!TestFilterString(_message, MessageContains, MessageExcept)) return false;

                return true;
                }

            /// <summary>
            /// Example: contains "web" and except "test" pass "WebServer" but reject "WebTest" and
            /// "Mail". Empty parts pass any input. When a part is set, the input must not be null.
            /// </summary>
            private bool TestFilterString(string input, string filterContains, string filterExcept)
                {
                if (string.IsNullOrEmpty(filterContains) || input.IndexOf(filterContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                    if (string.IsNullOrEmpty(filterExcept) || input.IndexOf(filterExcept, StringComparison.OrdinalIgnoreCase) < 0)
                        return true;
                    }
                return false;
                }
            }
    }
