/*
 * Checks a remote update endpoint for a newer program package and for changed XML definition
 * files, lets the user pick what to download, and keeps a per-product-line filter in the
 * application settings. AutoUpdateHandle either shows the filter prompt, or probes the endpoint
 * and starts AutoUpdater, which raises the parse handler and then the check handler. The parse
 * handler deserializes the JSON reply, compares file sizes with local copies to fill ColUpdateInfo
 * and the counters, and rebuilds the filter list from the server's types. The check handler uses
 * those results to open the update window and the download dialog.
 */
using AutoUpdaterDotNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ALVOTOR.Tools;

namespace ALVOTOR.AutoUpdate
{
    /// <summary>
    /// The instance fields carry state from AutoUpdaterOnParseUpdateInfoEvent to
    /// AutoUpdaterOnCheckForUpdateEvent, so both handlers must run on the instance that called
    /// AutoUpdateHandle.
    /// </summary>
    public class AutoUpdateClass
    { 
        /// <summary>
        /// Entries offered in the update window: New and Repair definitions from the parse handler,
        /// plus one entry for the program package added in the check handler.
        /// </summary>
        private ObservableCollection<UpdateXMLObj> ColUpdateInfo = new ObservableCollection<UpdateXMLObj>();
        /// <summary>
        /// Product-line filter, first loaded from settings and then replaced with the server's type
        /// list; the settings prompt and update window set SelectedProperty on its items in place.
        /// </summary>
        private ObservableCollection<ProductTypes> ColFilterTypes = new ObservableCollection<ProductTypes>();
        /// <summary>
        /// Every FromSettingsToCollection call clears, refills and returns this same instance, so a
        /// collection obtained earlier changes when the method is called again.
        /// </summary>
        public ObservableCollection<ProductTypes> returnCollection = new ObservableCollection<ProductTypes>();
        /// <summary>
        /// Counts of definition files missing locally (New), differing in size (Repair) or matching
        /// (normal); only the first two decide whether the update window opens.
        /// </summary>
        private int NewXmlCount = 0;
        private int RepairXmlCount = 0;
        private int NormalXmlCount = 0;
        /// <summary>
        /// True for a check at program start: suppresses the no-update and no-connection messages
        /// and enables the product-line filter.
        /// </summary>
        private bool StartupState = false;

        /// <summary>
        /// Roaming application-data folder for downloaded definitions; created on demand in the
        /// parse handler and passed to the progress dialog as the download target.
        /// </summary>
        public static readonly string FolderXml = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CYRETEC\\VDS\\xml\\";
        /// <summary>
        /// When the executable runs from this fixed folder, the definition comparison in the parse
        /// handler is skipped.
        /// </summary>
        private readonly string FolderCyretec = "C:\\CYRETEC\\VDS\\";
        public static readonly string FolderApp = Path.GetDirectoryName(Application.ExecutablePath) + "\\";
        /// <summary>
        /// Local application-data Temp folder; an _old copy of the executable there is deleted
        /// before each check.
        /// </summary>
        public static readonly string FolderAppTemp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\";
        private readonly string ServerURL = Server("https://vds.example/");
        /// <summary>
        /// Relative folder joined to ServerURL to build every definition download URL.
        /// </summary>
        private readonly string ServerXmlURL = "xml/";
        private readonly string ServerJsonURL = Server("https://vds.example/") + "updater.php";

        /// <summary>
        /// Setting (environment variable) with the base address of another update server, e.g. a stand-in on
        /// this machine: used by the update check and the definition download (XmlFiles).
        /// </summary>
        public const string ServerSetting = "UPDATE_SERVER";

        /// <summary>The base address of the setting ServerSetting when it is set, else address.</summary>
        public static string Server(string address)
        {
            // An empty variable counts as unset. Trailing slashes are trimmed and exactly one is
            // added, so callers can append relative paths directly.
            string setting = Environment.GetEnvironmentVariable(ServerSetting);
            return string.IsNullOrEmpty(setting) ? address : setting.TrimEnd('/') + "/";
        }

        /// <summary>
        /// With _showSettings, only the product-line prompt is shown and its result saved; nothing
        /// is checked or downloaded. Otherwise the update check runs, and _startupState decides
        /// whether failures and "no update" are reported.
        /// </summary>
        public void AutoUpdateHandle(bool _startupState, bool _showSettings)
        {
            if (_showSettings)
            {
                // The stored config is used only when it is nonempty and its length equals the
                // saved UpdateConfigLength; any mismatch is treated as invalid and replaced by the
                // default list.
                if (Properties.Settings.Default.UpdateConfig.Length == Properties.Settings.Default.UpdateConfigLength && Properties.Settings.Default.UpdateConfig.Length != 0)
                {
                    ColFilterTypes = FromSettingsToCollection(Properties.Settings.Default.UpdateConfig);
                    UpdateSettingsPrompt UpdateSettingsPromptWin = new UpdateSettingsPrompt(ColFilterTypes);
                    UpdateSettingsPromptWin.ShowDialog();
                    // Settings change only on OK: the prompt edits SelectedProperty on the
                    // ColFilterTypes items, which are then serialized, and the length is stored
                    // alongside to keep the check above valid.
                    if (UpdateSettingsPromptWin.DialogResult == true)
                    {
                        Properties.Settings.Default.UpdateConfig = FromCollectionToSettings(ColFilterTypes);
                        Properties.Settings.Default.UpdateConfigLength = Properties.Settings.Default.UpdateConfig.Length;
                    }
                }
                else
                {
                    // Default filter: a fixed list of product-line names, each paired with flag 0,
                    // meaning not selected.
                    Properties.Settings.Default.UpdateConfig = "vffrem|0|frem|0|ru|0|foto1f|0|rmservo|0|nxfrem|0|BMS01|0|unifreme|0|sn01|0|charger|0|ru1|0|gni|0|rmsync|0|nxru|0";
                    ColFilterTypes = FromSettingsToCollection(Properties.Settings.Default.UpdateConfig);
                    UpdateSettingsPrompt UpdateSettingsPromptWin = new UpdateSettingsPrompt(ColFilterTypes);
                    UpdateSettingsPromptWin.ShowDialog();
                    if (UpdateSettingsPromptWin.DialogResult == true)
                    {
                        Properties.Settings.Default.UpdateConfig = FromCollectionToSettings(ColFilterTypes);
                        Properties.Settings.Default.UpdateConfigLength = Properties.Settings.Default.UpdateConfig.Length;
                    }
                }
            }
            else
            {
                if (File.Exists(FolderAppTemp + "ALVOTOR.exe_old")) File.Delete(FolderAppTemp + "ALVOTOR.exe_old");

                // Handlers are attached before Start because AutoUpdater raises
                // ParseUpdateInfoEvent to parse the reply and then CheckForUpdateEvent to report
                // the result; each handler detaches itself when it runs.
                AutoUpdater.ParseUpdateInfoEvent += AutoUpdaterOnParseUpdateInfoEvent;
                AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;

                StartupState = _startupState;

                bool ConnectionOK = false;

                // test update server connection
                try
                {
                    // HEAD probe of the updater endpoint; only a 200 reply lets AutoUpdater.Start
                    // run. Any exception, including an HTTP error status thrown by GetResponse,
                    // detaches both handlers and, outside startup, shows the error text.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerJsonURL);
                    request.Method = "HEAD";
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        ConnectionOK = response.StatusCode == HttpStatusCode.OK;
                }
                catch (Exception ex)
                {
                    ConnectionOK = false;
                    AutoUpdater.ParseUpdateInfoEvent -= AutoUpdaterOnParseUpdateInfoEvent;
                    AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
                    if (!ConnectionOK && !StartupState)
                    {
                        MessageBox.Show(ToolFuncs.GetText("NoAccesMessage") + "\n\nError Message: " + ex.Message, ToolFuncs.GetText("NoAccesTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

                if (ConnectionOK)
                {
                    AutoUpdater.Start(ServerJsonURL);
                }
            }
        }

        private void AutoUpdaterOnParseUpdateInfoEvent(ParseUpdateInfoEventArgs args)
        {
            AutoUpdater.ParseUpdateInfoEvent -= AutoUpdaterOnParseUpdateInfoEvent;

            // RemoteData is the JSON body returned by the endpoint, mapped onto the JSON class
            // below.
            JSON json_param = JsonConvert.DeserializeObject<JSON>(args.RemoteData);
            int CountOfFilesInJSON = json_param.Files.Count;
            int i = 0;

            // Check if dir exists, if not then create
            if (!Directory.Exists(FolderXml))
            {
                Directory.CreateDirectory(FolderXml);
            }

            // Loads the saved filter so the startup branches below can test SelectedProperty for
            // each product line.
            if (Properties.Settings.Default.UpdateConfig.Length == Properties.Settings.Default.UpdateConfigLength && Properties.Settings.Default.UpdateConfig.Length != 0)
            {
                ColFilterTypes = FromSettingsToCollection(Properties.Settings.Default.UpdateConfig);
            }

            // DO NOT PARSE TO XML FROM DEV folder
            if(FolderApp != FolderCyretec)
            {
                ColUpdateInfo.Clear();
                // Files is keyed by index strings, so entries are looked up as i.ToString() for i
                // from 0 to Count-1.
                while (i < CountOfFilesInJSON)
                {
                    long LocalFileSize;
                    long RemoteFileSize;
                    string idx = i.ToString();
                    string FileName = json_param.Files[idx].FileName;
                    // Only bare file names pass; a skipped entry is neither counted nor listed.
                    if (!IsPlainFileName(FileName))
                    {
                        i++;
                        continue;
                    }
                    RemoteFileSize = json_param.Files[idx].FileSizeBytes;
                    // Product line is the prefix before the first underscore, e.g. "abc_main.xml"
                    // gives "abc"; it is matched against filter names.
                    string ProductLine = FileName.Substring(0, FileName.IndexOf("_"));

                    // A definition not downloaded yet is compared with the one shipped in <exe>\xml\
                    string LocalFile = File.Exists(FolderXml + FileName) ? FolderXml + FileName : FolderApp + "xml\\" + FileName;
                    // Comparison is by size only: equal size counts as normal and is not listed, a
                    // different size becomes a Repair entry, and no file in either folder becomes
                    // a New entry with local size 0.
                    if(File.Exists(LocalFile))
                    {
                        LocalFileSize = new FileInfo(LocalFile).Length;
                        if (LocalFileSize == RemoteFileSize)
                        {
                            NormalXmlCount++;
                        }
                        else
                        {
                            UpdateXMLObj NewObj = new UpdateXMLObj() { FileName = FileName, ProductLine = ProductLine, Condition = "Repair", LocalFileSize = LocalFileSize, RemoteFileSize = RemoteFileSize, DownloadURL = ServerURL + ServerXmlURL + FileName, SelectedProperty = false, ShowProperty = true };
                            // At startup with a consistent stored filter, only files whose product
                            // line is selected are listed; otherwise every differing file is.
                            // Example: with filter "abc|1|xyz|0", "xyz_main.xml" is skipped at
                            // startup but listed in a manual check.
                            if (StartupState && Properties.Settings.Default.UpdateConfig.Length == Properties.Settings.Default.UpdateConfigLength)
                            {
                                foreach (ProductTypes _obj in ColFilterTypes)
                                {
                                    if (_obj.FilterName == ProductLine && _obj.SelectedProperty)
                                    {
                                        this.ColUpdateInfo.Add(NewObj);
                                        RepairXmlCount++;
                                    }
                                }
                            }
                            else
                            {
                                this.ColUpdateInfo.Add(NewObj);
                                RepairXmlCount++;
                            }
                        }
                    }
                    else
                    {
                        UpdateXMLObj NewObj = new UpdateXMLObj() { FileName = FileName, ProductLine = ProductLine, Condition = "New", LocalFileSize = 0, RemoteFileSize = RemoteFileSize, DownloadURL = ServerURL + ServerXmlURL + FileName, SelectedProperty = false, ShowProperty = true };
                        if (StartupState && Properties.Settings.Default.UpdateConfig.Length == Properties.Settings.Default.UpdateConfigLength)
                        {
                            foreach (ProductTypes _obj in ColFilterTypes)
                            {
                                if (_obj.FilterName == ProductLine && _obj.SelectedProperty)
                                {
                                    this.ColUpdateInfo.Add(NewObj);
                                    NewXmlCount++;
                                }
                            }
                        }
                        else
                        {
                            this.ColUpdateInfo.Add(NewObj);
                            NewXmlCount++;
                        }
                    }
                    i++;
                }
            }

            // The filter is rebuilt from the server's type keys, all unselected, skipping empty
            // keys; saved flags return only through SettingsChanged below.
            ColFilterTypes.Clear();
            foreach (KeyValuePair<string, long> entry in json_param.Types)
            {
                if(entry.Key != "")
                {
                    ProductTypes _obj = new ProductTypes() { FilterName = entry.Key, SelectedProperty = false };
                    ColFilterTypes.Add(_obj);
                }
            }

            // A length difference means the type list changed, and SettingsChanged keeps the saved
            // flags for names still present. Equal length leaves the stored string untouched.
            if (FromCollectionToSettings(ColFilterTypes).Length != Properties.Settings.Default.UpdateConfigLength)
            {
                Properties.Settings.Default.UpdateConfig = SettingsChanged(FromCollectionToSettings(ColFilterTypes), Properties.Settings.Default.UpdateConfig);
                Properties.Settings.Default.UpdateConfigLength = Properties.Settings.Default.UpdateConfig.Length;
            }

            // AutoUpdater compares CurrentVersion with the running assembly version to set
            // IsUpdateAvailable. ChangelogURL carries the package size in bytes as decimal text,
            // or "0", which the check handler parses back.
            args.UpdateInfo = new UpdateInfoEventArgs
            {
                CurrentVersion = json_param.VdsInfo.Version,
                ChangelogURL = json_param.VdsInfo.FileSizeBytes > 0 ? json_param.VdsInfo.FileSizeBytes.ToString() : "0",
                DownloadURL = ServerURL + json_param.VdsInfo.FileName,
            };
        }

        private static bool IsPlainFileName(string name)
        {
            // Rejects null or empty names, invalid file-name characters, any directory part
            // (Path.GetFileName would shorten the name) and "." or "..", so the name stays a
            // single file under FolderXml and the xml/ URL folder.
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name == Path.GetFileName(name)
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// Runs after the parse handler and uses the ColUpdateInfo, ColFilterTypes and counters it
        /// left.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;

            // With no saved filter at all, the user first chooses product lines from the server's
            // list.
            if (Properties.Settings.Default.UpdateConfig.Length == 0)
            {
                UpdateSettingsPrompt UpdateSettingsPromptWin = new UpdateSettingsPrompt(ColFilterTypes);
                UpdateSettingsPromptWin.ShowDialog();
                if (UpdateSettingsPromptWin.DialogResult == true)
                {
                    Properties.Settings.Default.UpdateConfig = FromCollectionToSettings(ColFilterTypes);
                    Properties.Settings.Default.UpdateConfigLength = Properties.Settings.Default.UpdateConfig.Length;
                }
            }

            // Clears every selection before the update window opens, so product-line checkboxes
            // start empty; the saved filter string is not affected.
            foreach (ProductTypes _obj in ColFilterTypes)
            {
                _obj.SelectedProperty = false;
            }

            // When args.Error is set, nothing is shown at all.
            if (args.Error == null)
            {
                // Equivalent to IsUpdateAvailable || NewXmlCount > 0 || RepairXmlCount > 0.
                // Example: no new version, 0 new and 2 repair files opens the window; when all
                // three are false, the no-update message appears outside startup.
                if (!(!args.IsUpdateAvailable && NewXmlCount <= 0) || RepairXmlCount > 0)
                {
                    if (args.IsUpdateAvailable)
                    {
                        long AutoUpdateLocalFileSize = 0;
                        long AutoUpdateRemoteFileSize = 0;
                        // Recovers the package size that the parse handler put into ChangelogURL
                        // by removing non-digits; if parsing fails the size stays 0. The local
                        // size of this entry is always 0.
                        string RemoteFileSizeStr = System.Text.RegularExpressions.Regex.Replace(args.ChangelogURL, "[^0-9]", "");
                        long.TryParse(RemoteFileSizeStr, out AutoUpdateRemoteFileSize);
                        UpdateXMLObj Object = new UpdateXMLObj() { FileName = "CYRETEC Drive Studio 4", ProductLine = "ALVOTOR", Condition = "ver." + args.CurrentVersion, LocalFileSize = AutoUpdateLocalFileSize, RemoteFileSize = AutoUpdateRemoteFileSize, DownloadURL = args.DownloadURL, SelectedProperty = false, ShowProperty = true };
                        this.ColUpdateInfo.Add(Object);
                    }
                    // The window sets SelectedProperty on the entries and reports the total size
                    // and count of the selection.
                    UpdateWindow UpdateWin = new UpdateWindow(ColUpdateInfo, ColFilterTypes);
                    UpdateWin.ShowDialog();
                    args.IsUpdateAvailable = false;
                    if (UpdateWin.DialogResult == true)
                    {
                        // Downloads proceed by default; only when the program package entry is
                        // selected does the warning's Yes/No answer decide.
                        DialogResult dialogResult = DialogResult.Yes;
                        foreach (UpdateXMLObj Object in ColUpdateInfo)
                        {
                            if (Object.FileName == "CYRETEC Drive Studio 4")
                            {
                                if (Object.SelectedProperty)
                                {
                                    dialogResult = DialogResult.No;
                                    dialogResult = MessageBox.Show(ToolFuncs.GetText("UpdateWarningMessage"), ToolFuncs.GetText("UpdateWarningTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                                }
                            }
                        }

                        if (dialogResult == DialogResult.Yes)
                        {
                            // The progress dialog downloads the selected entries into FolderXml;
                            // its DialogResult picks the finished or the cancelled message.
                            UpdateProgressBar UpdateProcessWin = new UpdateProgressBar(ColUpdateInfo, UpdateWin.AllDownloadSize, UpdateWin.AllDownloadCount, FolderXml);
                            UpdateProcessWin.ShowDialog();
                            UpdateProcessWin.cancelFlag = true;
                            if (UpdateProcessWin.DialogResult == true)
                            {
                                MessageBox.Show(ToolFuncs.GetText("UpdateFinishedMessage"), ToolFuncs.GetText("UpdateFinishedTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            else
                            {
                                MessageBox.Show(ToolFuncs.GetText("UpdateCanceledMessage"), ToolFuncs.GetText("UpdateCanceledTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                        }
                    }
                    
                }
                else
                {
                    if(StartupState == false)
                    {
                        MessageBox.Show(ToolFuncs.GetText("NoUpdateMessage"), ToolFuncs.GetText("NoUpdateTitle"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }

        }

        public ObservableCollection<ProductTypes> FromSettingsToCollection(string updateConfig)
        {
            returnCollection.Clear();
            string[] names = updateConfig.Split('|');

            // Reads pairs: an even index holds the name and the next one its flag, where only "1"
            // means selected. Example: "abc|1|xyz|0" gives abc selected and xyz not.
            for (int i = 0; i < names.Length; i = i + 2)
            {
                ProductTypes _obj = new ProductTypes() { FilterName = names[i], SelectedProperty = names[i + 1] == "1" ? true : false };
                returnCollection.Add(_obj);
            }

            return returnCollection;
        }

        /// <summary>
        /// Inverse of FromSettingsToCollection: writes name|flag pairs with 1 or 0 and drops the
        /// final separator; an empty collection gives "".
        /// </summary>
        public string FromCollectionToSettings(ObservableCollection<ProductTypes> collection)
        {
            string settings = "";
            foreach (ProductTypes _obj in collection)
            {
                settings = settings + _obj.FilterName + "|";
                settings = settings + Convert.ToInt32(_obj.SelectedProperty).ToString() + "|";
            }
            if (settings.Length > 0)
            {
                settings = settings.Remove(settings.Length - 1);
            }
            return settings;
        }

        /// <summary>
        /// Returns newConfig with flags copied from updateConfig for names in both; names only in
        /// newConfig keep their flags, and names only in updateConfig are dropped. Example: new
        /// "abc|0|xyz|0" with stored "abc|1|old|1" gives "abc|1|xyz|0".
        /// </summary>
        public string SettingsChanged(string newConfig, string updateConfig)
        {
            string outputConfig = "";
            string[] newConfigList = newConfig.Split('|');
            string[] updateConfigList = updateConfig.Split('|');

            for (int i = 0; i < updateConfigList.Length; i += 2)
            {
                for (int h = 0; h < newConfigList.Length; h += 2)
                {
                    if (updateConfigList[i] == newConfigList[h])
                    {
                        newConfigList[h + 1] = updateConfigList[i + 1];
                        // Stops at the first matching name, so only that occurrence receives the
                        // stored flag.
                        break;
                    }
                }
            }

            for (int i = 0; i < newConfigList.Length; i++)
            {
                outputConfig = outputConfig + newConfigList[i] + "|";
            }

            if (outputConfig.Length > 0)
            {
                outputConfig = outputConfig.Remove(outputConfig.Length - 1);
            }
            return outputConfig;
        }

        /// <summary>
        /// Formats a byte count in 1024-based units with one decimal. Example: 1536 gives place 1
        /// and "1.5 kB"; 500 gives "500 B". The sign is reapplied after working on the absolute
        /// value, and ToString uses the current culture's decimal separator.
        /// </summary>
        internal static string BytesToString(long byteCount)
        {
            string[] suf = { " B", " kB", " MB", " GB", " TB", " PB", " EB" };
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            // The unit index is the floor of the base-1024 logarithm; the largest long is below 8
            // EB, so the index stays within suf.
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double value = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * value).ToString() + suf[place];
        }

        /// <summary>
        /// Like BytesToString, but the byte count is multiplied by 8 first and shown in bit units.
        /// Example: 1536 bytes is 12288 bits, giving "12 kb".
        /// </summary>
        internal static string BitsToString(long byteCount)
        {
            string[] suf = { " b", " kb", " Mb", " Gb", " Tb", " Pb", " Eb" };
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount * 8);
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double value = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * value).ToString() + suf[place];
        }
    }

    /// <summary>
    /// Shape of the updater endpoint's JSON reply; the parse handler reads files, types and
    /// vdsInfo.
    /// </summary>
    public class JSON
    {
        [JsonProperty("errorArray")]
        public object[] ErrorArray { get; set; }

        /// <summary>
        /// Keyed by index strings "0" to "n-1", which the parse handler reads in order.
        /// </summary>
        [JsonProperty("files")]
        public Dictionary<string, FileObj> Files { get; set; }

        /// <summary>
        /// Keys are product-line names used to rebuild the filter; the values are not read here.
        /// </summary>
        [JsonProperty("types")]
        public Dictionary<string, long> Types { get; set; }

        /// <summary>
        /// Program package: its version, its file name relative to the server base and its size
        /// feed the update info.
        /// </summary>
        [JsonProperty("vdsInfo")]
        public VdsInfo VdsInfo { get; set; }
    }

    /// <summary>
    /// One definition file on the server; its name and size are compared with the local copy.
    /// </summary>
    public class FileObj
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("lastMod")]
        public DateTimeOffset LastMod { get; set; }

        [JsonProperty("fileSizeBytes")]
        public long FileSizeBytes { get; set; }
    }

    public class VdsInfo
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("lastMod")]
        public DateTimeOffset LastMod { get; set; }

        [JsonProperty("fileSizeBytes")]
        public long FileSizeBytes { get; set; }
            
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("versionIntArray")]
        public Dictionary<string, long> VersionIntArray { get; set; }
    }


}
