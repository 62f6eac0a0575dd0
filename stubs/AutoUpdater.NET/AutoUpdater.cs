// Stand-in for the Autoupdater.NET library (namespace AutoUpdaterDotNET), which is not served on NuGet.
// It holds only what AutoUpdateClass uses: Start fetches the address it is given, hands the text to
// ParseUpdateInfoEvent, compares the version the handler set with the installed one and raises
// CheckForUpdateEvent (with Error set when the fetch or the parsing fails). No dialogs, no installer.
using System;
using System.Net.Http;
using System.Reflection;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static readonly HttpClient client = new HttpClient();

        public static event Action<ParseUpdateInfoEventArgs> ParseUpdateInfoEvent;
        public static event Action<UpdateInfoEventArgs> CheckForUpdateEvent;

        /// <summary>
        /// Returns at once; the answer is handled when it arrives, on the caller's synchronization
        /// context (the UI thread when called from a window).
        /// </summary>
        public static async void Start(string appCast)
        {
            UpdateInfoEventArgs info;
            try
            {
                string text = await client.GetStringAsync(appCast);
                ParseUpdateInfoEventArgs parse = new ParseUpdateInfoEventArgs(text);
                ParseUpdateInfoEvent?.Invoke(parse);
                info = parse.UpdateInfo ?? throw new InvalidOperationException("The answer of " + appCast + " gave no update info.");
                Version installed = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
                info.IsUpdateAvailable = Version.Parse(info.CurrentVersion) > installed;
            }
            catch (Exception ex)
            {
                info = new UpdateInfoEventArgs() { Error = ex };
            }
            CheckForUpdateEvent?.Invoke(info);
        }
    }

    public class ParseUpdateInfoEventArgs : EventArgs
    {
        public ParseUpdateInfoEventArgs(string remoteData)
        {
            RemoteData = remoteData;
        }

        public string RemoteData { get; }
        public UpdateInfoEventArgs UpdateInfo { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public string CurrentVersion { get; set; }
        public string ChangelogURL { get; set; }
        public string DownloadURL { get; set; }
        public Exception Error { get; set; }
        public bool IsUpdateAvailable { get; set; }
    }
}
