//------------------------------------------------------------------------------
// The logging overlay's setting for a loader config without a LoggingLoaderService section.
//------------------------------------------------------------------------------

namespace TalriVia.LoggingLoader.Properties {
    
    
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
        public bool UseLoaderWebService {
            get {
                return ((bool)(this["UseLoaderWebService"]));
            }
            set {
                this["UseLoaderWebService"] = value;
            }
        }
    }
}
