//------------------------------------------------------------------------------
// Application settings (user-scoped values are saved per user by Save()).
//------------------------------------------------------------------------------

namespace ALVOTOR.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// The one shared instance is built when the type is first used and wrapped by
        /// ApplicationSettingsBase.Synchronized, so reads and writes through it are serialized
        /// across threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller reaches the settings through this property, so a value set anywhere is seen
        /// everywhere at once; it reaches the user's configuration file only when Save() is called
        /// on this instance.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// User-scoped int read and written through the base indexer under the key "AllowUpdates";
        /// until a saved user value exists, the getter returns the default text "1" converted to
        /// the int 1.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int AllowUpdates
        {
            get
            {
                // The indexer returns object, so the cast unboxes: it works only while the stored
                // value is a boxed int, which the setter below provides for values written from
                // code.
                return ((int)(this["AllowUpdates"]));
            }
            set
            {
                // Assigning first raises SettingChanging, which a handler can cancel, then stores
                // the value in memory and raises PropertyChanged; nothing is written to disk until
                // Save().
                this["AllowUpdates"] = value;
            }
        }

        /// <summary>
        /// User-scoped string with the default "Slovensky"; the setter stores any string without
        /// checking it, null included.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Slovensky")]
        public string Language
        {
            get
            {
                // The cast to string passes null through, so after Language = null the getter
                // returns null rather than the default.
                return ((string)(this["Language"]));
            }
            set
            {
                this["Language"] = value;
            }
        }

        /// <summary>
        /// User-scoped string, empty by default; whatever structure it holds is a single string
        /// here, and any splitting or joining is left to the code that reads and writes it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IPHistory
        {
            get
            {
                return ((string)(this["IPHistory"]));
            }
            set
            {
                // The indexer does not compare old and new values, so assigning an equal string
                // still raises the change events.
                this["IPHistory"] = value;
            }
        }

        /// <summary>
        /// User-scoped int, default 0; the getter returns whatever int was stored, with no range
        /// check.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LevelTree
        {
            get
            {
                return ((int)(this["LevelTree"]));
            }
            set
            {
                this["LevelTree"] = value;
            }
        }

        /// <summary>
        /// UpdateConfig and the next setting, UpdateConfigLength, are separate user-scoped values:
        /// setting one does not change the other, so code that relies on them matching has to set
        /// both before Save().
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UpdateConfig
        {
            get
            {
                return ((string)(this["UpdateConfig"]));
            }
            set
            {
                this["UpdateConfig"] = value;
            }
        }

        /// <summary>
        /// Default 0; like the other int settings here it unboxes in the getter and is stored
        /// unchecked, negative values included.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int UpdateConfigLength
        {
            get
            {
                return ((int)(this["UpdateConfigLength"]));
            }
            set
            {
                this["UpdateConfigLength"] = value;
            }
        }

        /// <summary>
        /// Application-scoped settings have a getter only: ApplicationSettingsBase reads them from
        /// the application configuration, falling back to the attribute default, and Save() never
        /// writes them, so changing a text means editing that configuration.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Update")]
        public string UpdateMessage01_Title
        {
            get
            {
                // The key string must match the property name exactly; a key with no matching
                // property makes the indexer throw SettingsPropertyNotFoundException at the first
                // read.
                return ((string)(this["UpdateMessage01_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Product lines")]
        public string UpdateMessage02_Title
        {
            get
            {
                return ((string)(this["UpdateMessage02_Title"]));
            }
        }

        /// <summary>
        /// The defaults are plain English texts returned as they are; they do not go through
        /// ToolFuncs.GetText, so the current language does not change what these getters return.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Show the files of the chosen product line")]
        public string UpdateMessage03_Title
        {
            get
            {
                return ((string)(this["UpdateMessage03_Title"]));
            }
        }

        /// <summary>
        /// This and UpdateMessageProg02_Title both default to "Files"; they remain independent
        /// keys, so changing one in the configuration leaves the other as it was.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Files")]
        public string UpdateMessage04_Title
        {
            get
            {
                return ((string)(this["UpdateMessage04_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Size")]
        public string UpdateMessage05_Title
        {
            get
            {
                return ((string)(this["UpdateMessage05_Title"]));
            }
        }

        /// <summary>
        /// The numbers in these keys are only part of the names; no code here iterates over them,
        /// so each text is reached solely through its own property.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("File")]
        public string UpdateMessage07_Title
        {
            get
            {
                return ((string)(this["UpdateMessage07_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Date")]
        public string UpdateMessage08_Title
        {
            get
            {
                return ((string)(this["UpdateMessage08_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("State")]
        public string UpdateMessage09_Title
        {
            get
            {
                return ((string)(this["UpdateMessage09_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Version")]
        public string UpdateMessage10_Title
        {
            get
            {
                return ((string)(this["UpdateMessage10_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Open the folder of the definition files")]
        public string UpdateMessage11_Title
        {
            get
            {
                return ((string)(this["UpdateMessage11_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Skip")]
        public string UpdateMessage13_Title
        {
            get
            {
                return ((string)(this["UpdateMessage13_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Stop")]
        public string UpdateMessage14_Title
        {
            get
            {
                return ((string)(this["UpdateMessage14_Title"]));
            }
        }

        /// <summary>
        /// Same default as UpdateMessage01_Title, "Update"; the two are read separately, so they
        /// can differ once either is set in the configuration.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Update")]
        public string UpdateMessage15_Title
        {
            get
            {
                return ((string)(this["UpdateMessage15_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("All")]
        public string UpdateMessage16_Title
        {
            get
            {
                return ((string)(this["UpdateMessage16_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("None")]
        public string UpdateMessage17_Title
        {
            get
            {
                return ((string)(this["UpdateMessage17_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Choose the product lines whose definition files are kept up to date")]
        public string UpdateMessage18_Title
        {
            get
            {
                return ((string)(this["UpdateMessage18_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Update settings")]
        public string UpdateMessage19_Title
        {
            get
            {
                return ((string)(this["UpdateMessage19_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Do not check for updates at start")]
        public string UpdateMessage20_Title
        {
            get
            {
                return ((string)(this["UpdateMessage20_Title"]));
            }
        }

        /// <summary>
        /// Nothing here links this text or UpdateMessage20_Title to the user-scoped AllowUpdates
        /// value; any pairing is made where both are read.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Check for updates at start")]
        public string UpdateMessage21_Title
        {
            get
            {
                return ((string)(this["UpdateMessage21_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Continue")]
        public string UpdateMessage22_Title
        {
            get
            {
                return ((string)(this["UpdateMessage22_Title"]));
            }
        }

        /// <summary>
        /// Like every value here, reading it as Settings.Default.UpdateMessageProg01_Title goes
        /// through the synchronized instance, so it can be read from a worker thread as well as the
        /// UI thread.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Time left")]
        public string UpdateMessageProg01_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg01_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Files")]
        public string UpdateMessageProg02_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg02_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data")]
        public string UpdateMessageProg03_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg03_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Cancel")]
        public string UpdateMessageProg04_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg04_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Downloading updates")]
        public string UpdateMessageProg05_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg05_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Downloading files")]
        public string UpdateMessageProg06_Title
        {
            get
            {
                return ((string)(this["UpdateMessageProg06_Title"]));
            }
        }

        /// <summary>
        /// The MessageBox and OtherButton texts use the same getter-only pattern; their defaults
        /// are used as they stand, with no placeholders filled in here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Close without changing the settings")]
        public string MessageBox83_Title
        {
            get
            {
                return ((string)(this["MessageBox83_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Keep the chosen product lines")]
        public string MessageBox84_Title
        {
            get
            {
                return ((string)(this["MessageBox84_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Stop automatic update checks")]
        public string OtherButton_01_Title
        {
            get
            {
                return ((string)(this["OtherButton_01_Title"]));
            }
        }

        /// <summary>
        /// Each read goes through the indexer lookup again; the value is not cached in a field of
        /// this class.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Close without updating")]
        public string OtherButton_02_Title
        {
            get
            {
                return ((string)(this["OtherButton_02_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Select every file")]
        public string OtherButton_03_Title
        {
            get
            {
                return ((string)(this["OtherButton_03_Title"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Select no file")]
        public string OtherButton_04_Title
        {
            get
            {
                return ((string)(this["OtherButton_04_Title"]));
            }
        }

        /// <summary>
        /// The default "%APPDATA%" is returned literally: the getter does not expand environment
        /// variables, so a caller building a path from it has to expand it, for example with
        /// Environment.ExpandEnvironmentVariables.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%APPDATA%")]
        public string UpdateAddressFolderData
        {
            get
            {
                return ((string)(this["UpdateAddressFolderData"]));
            }
        }

        /// <summary>
        /// The default text "12" is converted to the double 12.0 when the settings load; the
        /// getter's cast unboxes a double, so a value given in the configuration has to parse as a
        /// number.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12")]
        public double VDSgui_TextElement_Font_fontsizeBox
        {
            get
            {
                return ((double)(this["VDSgui_TextElement_Font_fontsizeBox"]));
            }
        }
    }
}
