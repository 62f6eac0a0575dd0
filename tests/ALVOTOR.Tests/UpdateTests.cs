using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ALVOTOR.AutoUpdate;
using AutoUpdaterDotNET;
using Newtonsoft.Json;
using Xunit;

namespace ALVOTOR.Tests
{
    // AutoUpdateClass's parse and check handlers cannot run on Linux: its type initializer reads
    // System.Windows.Forms.Application.ExecutablePath and the handlers read Properties.Settings
    // (System.Configuration), neither of which is there. So the new/changed/unchanged sorting against
    // FolderXml is not run here; what is run is the fetch, the program's JSON types and its
    // product-type list code.
    public class UpdateTests
    {
        static string Answer(string version) =>
            "{\"errorArray\":[],"
            + "\"files\":{\"0\":{\"fileName\":\"frem_1_00x.xml\",\"lastMod\":\"2024-05-02T10:00:00+02:00\",\"fileSizeBytes\":1200},"
            + "\"1\":{\"fileName\":\"BMS01_1_00x.xml\",\"lastMod\":\"2024-05-03T10:00:00+02:00\",\"fileSizeBytes\":800}},"
            + "\"types\":{\"frem\":1,\"BMS01\":1,\"\":0},"
            + "\"vdsInfo\":{\"fileName\":\"ALVOTOR.exe\",\"lastMod\":\"2024-05-04T10:00:00+02:00\",\"fileSizeBytes\":5242880,"
            + "\"version\":\"" + version + "\",\"versionIntArray\":{\"0\":1}}}";

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // One Start as AutoUpdateHandle makes it: the parse handler gets the text and sets
        // UpdateInfo the way AutoUpdateClass does (:100, :201-206), the check event gets the result.
        static async Task<(string remote, JSON json, UpdateInfoEventArgs info)> Check(string url)
        {
            string remote = null;
            JSON json = null;
            var done = new TaskCompletionSource<UpdateInfoEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<ParseUpdateInfoEventArgs> parse = args =>
            {
                remote = args.RemoteData;
                json = JsonConvert.DeserializeObject<JSON>(args.RemoteData);
                args.UpdateInfo = new UpdateInfoEventArgs
                {
                    CurrentVersion = json.VdsInfo.Version,
                    ChangelogURL = json.VdsInfo.FileSizeBytes > 0 ? json.VdsInfo.FileSizeBytes.ToString() : "0",
                    DownloadURL = url + json.VdsInfo.FileName,
                };
            };
            Action<UpdateInfoEventArgs> check = args => done.TrySetResult(args);
            AutoUpdater.ParseUpdateInfoEvent += parse;
            AutoUpdater.CheckForUpdateEvent += check;
            try
            {
                AutoUpdater.Start(url);
                Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
                return (remote, json, done.Task.Result);
            }
            finally
            {
                AutoUpdater.ParseUpdateInfoEvent -= parse;
                AutoUpdater.CheckForUpdateEvent -= check;
            }
        }

        [Fact]
        public async Task StartFetchesTheServerAnswerAndComparesTheProgramVersion()
        {
            Version installed = Assembly.GetEntryAssembly().GetName().Version;
            string newer = new Version(installed.Major + 1, 0, 0, 0).ToString();
            string url = $"http://127.0.0.1:{FreePort()}/";
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            string[] versions = { newer, installed.ToString() };
            Task serve = Task.Run(async () =>
            {
                foreach (string v in versions)
                {
                    HttpListenerContext ctx = await server.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(Answer(v));
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });

            var (remote, json, info) = await Check(url + "updater.php");
            Assert.Equal(Answer(newer), remote);
            Assert.Null(info.Error);
            Assert.True(info.IsUpdateAvailable);
            Assert.Equal(newer, info.CurrentVersion);
            // The check handler gets the program's size back from ChangelogURL (:246).
            Assert.Equal("5242880", System.Text.RegularExpressions.Regex.Replace(info.ChangelogURL, "[^0-9]", ""));
            // The handler walks files by the keys "0".."n-1" and takes the product line before '_'.
            Assert.Equal(2, json.Files.Count);
            Assert.Equal(("BMS01_1_00x.xml", 800L), (json.Files["1"].FileName, json.Files["1"].FileSizeBytes));
            Assert.Equal(new DateTimeOffset(2024, 5, 2, 10, 0, 0, TimeSpan.FromHours(2)), json.Files["0"].LastMod);
            Assert.Equal(new[] { "frem", "BMS01", "" }, json.Types.Keys);

            (_, _, info) = await Check(url + "updater.php");
            Assert.Null(info.Error);
            Assert.False(info.IsUpdateAvailable);
            await serve;

            // Nothing listens any more: the check event carries the error and no parsing happens.
            server.Stop();
            (remote, _, info) = await Check(url + "updater.php");
            Assert.NotNull(info.Error);
            Assert.Null(remote);
            Assert.False(info.IsUpdateAvailable);
        }

        [Fact]
        public void ServerTypesRebuildTheProductListAndKeepTheUserTicks()
        {
            var update = new AutoUpdateClass();
            var json = JsonConvert.DeserializeObject<JSON>(Answer("1.0.0.0"));
            string stored = "frem|0|BMS01|1|gone|1";

            // As the parse handler does (:185-199): one unticked entry per non-empty server type,
            // then the old ticks are carried over when the list changed.
            var types = new ObservableCollection<ProductTypes>();
            foreach (var entry in json.Types)
                if (entry.Key != "")
                    types.Add(new ProductTypes() { FilterName = entry.Key, SelectedProperty = false });
            string fresh = update.FromCollectionToSettings(types);
            Assert.Equal("frem|0|BMS01|0", fresh);
            Assert.NotEqual(stored.Length, fresh.Length);
            string merged = update.SettingsChanged(fresh, stored);
            Assert.Equal("frem|0|BMS01|1", merged);

            // At the next start the stored list decides which product lines are offered (:112, :147).
            var ticks = update.FromSettingsToCollection(merged);
            Assert.Equal(new[] { ("frem", false), ("BMS01", true) }, ticks.Select(t => (t.FilterName, t.SelectedProperty)));
        }
    }
}
