/*
 * Typed access to the application settings, each with a default. All three are user-scoped, so a
 * changed and saved value applies to the current user only. The single Default instance is wrapped
 * by ApplicationSettingsBase.Synchronized so it can be shared across threads.
 */
namespace JitCut.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized returns a thread-safe wrapper around the new instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8080/api/")]
        public string ApiUrlBase {
            get {
                // The value is stored under the property's name as a string key, so renaming the
                // property without renaming the key loses any saved value.
                return ((string)(this["ApiUrlBase"]));
            }
            set {
                this["ApiUrlBase"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Validate {
            get {
                // The unboxing cast expects the stored value to be a bool.
                return ((bool)(this["Validate"]));
            }
            set {
                this["Validate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ExecuteOnActivation {
            get {
                return ((bool)(this["ExecuteOnActivation"]));
            }
            set {
                this["ExecuteOnActivation"] = value;
            }
        }
    }
}
