namespace BrivoTra.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.5.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("host=10.0.1.61")]
        public string MqConnectionString {
            get {
                return ((string)(this["MqConnectionString"]));
            }
            set {
                this["MqConnectionString"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("FlexDisk")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string DiskMode {
            get {
                return ((string)(this["DiskMode"]));
            }
            set {
                this["DiskMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("\\\\machine\\somepath")]
        public string VirtualDiskPath {
            get {
                return ((string)(this["VirtualDiskPath"]));
            }
            set {
                this["VirtualDiskPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4")]
        public int VirtualDiskSizeInGB {
            get {
                return ((int)(this["VirtualDiskSizeInGB"]));
            }
            set {
                this["VirtualDiskSizeInGB"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool VirtualDiskCompression {
            get {
                return ((bool)(this["VirtualDiskCompression"]));
            }
            set {
                this["VirtualDiskCompression"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Expandable")]
        public string VirtualDiskFormat {
            get {
                return ((string)(this["VirtualDiskFormat"]));
            }
            set {
                this["VirtualDiskFormat"] = value;
            }
        }
    }
}
