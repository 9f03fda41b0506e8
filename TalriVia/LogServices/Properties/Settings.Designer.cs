//------------------------------------------------------------------------------
// The logging server's settings, edited by LogServiceSetup and kept by CustomSettingsProvider.
//------------------------------------------------------------------------------

namespace TalriVia.LogServices.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.Configuration.SettingsProviderAttribute(typeof(global::TalriVia.SharedUtility.CustomSettingsProvider))]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool LogToFile {
            get {
                return ((bool)(this["LogToFile"]));
            }
            set {
                this["LogToFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Logs")]
        public string LogPath {
            get {
                return ((string)(this["LogPath"]));
            }
            set {
                this["LogPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LoggingServer.LOG")]
        public string LogService_FileLogName {
            get {
                return ((string)(this["LogService_FileLogName"]));
            }
            set {
                this["LogService_FileLogName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Application")]
        public string LogService_EventLogName {
            get {
                return ((string)(this["LogService_EventLogName"]));
            }
            set {
                this["LogService_EventLogName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CompressLog {
            get {
                return ((bool)(this["CompressLog"]));
            }
            set {
                this["CompressLog"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int MaxLogSize {
            get {
                return ((int)(this["MaxLogSize"]));
            }
            set {
                this["MaxLogSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int MaxLogCount {
            get {
                return ((int)(this["MaxLogCount"]));
            }
            set {
                this["MaxLogCount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8080")]
        public int HostPort {
            get {
                return ((int)(this["HostPort"]));
            }
            set {
                this["HostPort"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LoggingService")]
        public string HostLoaderDispatchName {
            get {
                return ((string)(this["HostLoaderDispatchName"]));
            }
            set {
                this["HostLoaderDispatchName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HostLoaderDispatchPassword {
            get {
                return ((string)(this["HostLoaderDispatchPassword"]));
            }
            set {
                this["HostLoaderDispatchPassword"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TCPLog_Capture {
            get {
                return ((bool)(this["TCPLog_Capture"]));
            }
            set {
                this["TCPLog_Capture"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("21003")]
        public int TCPLog_Port {
            get {
                return ((int)(this["TCPLog_Port"]));
            }
            set {
                this["TCPLog_Port"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Debug")]
        public global::TalriVia.LogServices.LogEventType TCPLog_LogLevel {
            get {
                return ((global::TalriVia.LogServices.LogEventType)(this["TCPLog_LogLevel"]));
            }
            set {
                this["TCPLog_LogLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TCPLog_LogTo {
            get {
                return ((string)(this["TCPLog_LogTo"]));
            }
            set {
                this["TCPLog_LogTo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TraceLog_Capture {
            get {
                return ((bool)(this["TraceLog_Capture"]));
            }
            set {
                this["TraceLog_Capture"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TraceLog_LogTo {
            get {
                return ((string)(this["TraceLog_LogTo"]));
            }
            set {
                this["TraceLog_LogTo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SysLog_Capture {
            get {
                return ((bool)(this["SysLog_Capture"]));
            }
            set {
                this["SysLog_Capture"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("514")]
        public int SysLog_Port {
            get {
                return ((int)(this["SysLog_Port"]));
            }
            set {
                this["SysLog_Port"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Debug")]
        public global::TalriVia.LogServices.LogEventType SysLog_LogLevel {
            get {
                return ((global::TalriVia.LogServices.LogEventType)(this["SysLog_LogLevel"]));
            }
            set {
                this["SysLog_LogLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SysLog_LogTo {
            get {
                return ((string)(this["SysLog_LogTo"]));
            }
            set {
                this["SysLog_LogTo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool EventLog_Capture {
            get {
                return ((bool)(this["EventLog_Capture"]));
            }
            set {
                this["EventLog_Capture"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Application")]
        public string EventLog_LogFrom {
            get {
                return ((string)(this["EventLog_LogFrom"]));
            }
            set {
                this["EventLog_LogFrom"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Debug")]
        public global::TalriVia.LogServices.LogEventType EventLog_LogLevel {
            get {
                return ((global::TalriVia.LogServices.LogEventType)(this["EventLog_LogLevel"]));
            }
            set {
                this["EventLog_LogLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EventLog_LogTo {
            get {
                return ((string)(this["EventLog_LogTo"]));
            }
            set {
                this["EventLog_LogTo"] = value;
            }
        }
    }
}
