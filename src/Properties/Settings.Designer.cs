namespace MimeTor.Properties {

    /// <summary>
    /// Application settings, read from MimeTor.exe.config's applicationSettings section; the
    /// defaults below apply where the file does not name a value.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The filter executable that Program's watcher keeps in the launch folder.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("WinHandle.exe")]
        public string FILTER_EXE_NAME {
            get {
                return ((string)(this["FILTER_EXE_NAME"]));
            }
        }

        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE that holds the client's state.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("SOFTWARE\\MimeTor")]
        public string REG_PATH {
            get {
                return ((string)(this["REG_PATH"]));
            }
        }

        /// <summary>
        /// Management server, a full URL with its trailing slash.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost/")]
        public string API_BASE_URL {
            get {
                return ((string)(this["API_BASE_URL"]));
            }
        }

        /// <summary>
        /// Ports tried after 443, in order.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5938,8040")]
        public string ALTERNATE_PORTS {
            get {
                return ((string)(this["ALTERNATE_PORTS"]));
            }
        }

        /// <summary>
        /// Short name of the support desk.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MimeTor Support")]
        public string CONTACT_SUPPORT_NAME {
            get {
                return ((string)(this["CONTACT_SUPPORT_NAME"]));
            }
        }

        /// <summary>
        /// Full name of the support desk, shown in the About box.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MimeTor Support Desk")]
        public string FULL_CONTACT_SUPPORT_NAME {
            get {
                return ((string)(this["FULL_CONTACT_SUPPORT_NAME"]));
            }
        }

        /// <summary>
        /// Support mail address.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("support@localhost")]
        public string SUPPORT_EMAIL {
            get {
                return ((string)(this["SUPPORT_EMAIL"]));
            }
        }

        /// <summary>
        /// Support phone number.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("555-0100")]
        public string SUPPORT_PHONE1 {
            get {
                return ((string)(this["SUPPORT_PHONE1"]));
            }
        }

        /// <summary>
        /// File name of the downloaded installer.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MimeTorSetup.exe")]
        public string UPDATER_NAME {
            get {
                return ((string)(this["UPDATER_NAME"]));
            }
        }

        /// <summary>
        /// Host of the remote-support portal.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("127.0.0.2")]
        public string REMOTE_SUPPORT_URL {
            get {
                return ((string)(this["REMOTE_SUPPORT_URL"]));
            }
        }

        /// <summary>
        /// Name of the service installer.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MimeTorSetup.exe")]
        public string SC_INSTALLER {
            get {
                return ((string)(this["SC_INSTALLER"]));
            }
        }

        /// <summary>
        /// Name server TTLTrigger asks for the proxy's SOA.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("127.0.0.1")]
        public string NAME_SERVER {
            get {
                return ((string)(this["NAME_SERVER"]));
            }
        }
    }
}
