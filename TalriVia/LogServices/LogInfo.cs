using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    /// <summary>
    /// What a log service tells about one log. It is a TAGLIST, so a list of them goes into a
    /// response as it is, and a filtered view's info is a response of its own.
    /// </summary>
    public class LogInfo : TAGLIST
    {
        public LogInfo()
        {
        }

        public LogInfo(string name, int recordCount, int usageCount, string type)
        {
            SetProperty("LogName", name);
            SetProperty("RecordCount", recordCount);
            SetProperty("UsageCount", usageCount);
            SetProperty("Type", type);
        }

        public LogInfo(string name, int recordCount, int usageCount, string type, long length)
            : this(name, recordCount, usageCount, type)
        {
            SetProperty("Length", length);
        }

        public LogInfo(string name, int recordCount, int usageCount, string type, int id, bool active)
            : this(name, recordCount, usageCount, type)
        {
            SetProperty("LogId", id);
            SetProperty("Active", active);
        }

        public int ID
        {
            get { return GetProperty<int>("LogId"); }
        }

        public int RecordCount
        {
            get { return GetProperty<int>("RecordCount"); }
        }

        public bool Active
        {
            get { return GetProperty<bool>("Active"); }
        }
    }
}
