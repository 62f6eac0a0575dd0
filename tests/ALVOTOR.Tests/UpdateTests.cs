using System;
using System.Collections.ObjectModel;
using System.Linq;
using ALVOTOR.AutoUpdate;
using Newtonsoft.Json;
using Xunit;

namespace ALVOTOR.Tests
{
    // AutoUpdateClass's parse and check handlers cannot run on Linux: its type initializer reads
    // System.Windows.Forms.Application.ExecutablePath, which is not there. So the new/changed/unchanged sorting against
    // FolderXml is not run here; what is run is the program's JSON types and its product-type
    // list code.
    public class UpdateTests
    {
        static string Answer(string version) =>
            "{\"errorArray\":[],"
            + "\"files\":{\"0\":{\"fileName\":\"frem_1_00x.xml\",\"lastMod\":\"2024-05-02T10:00:00+02:00\",\"fileSizeBytes\":1200},"
            + "\"1\":{\"fileName\":\"BMS01_1_00x.xml\",\"lastMod\":\"2024-05-03T10:00:00+02:00\",\"fileSizeBytes\":800}},"
            + "\"types\":{\"frem\":1,\"BMS01\":1,\"\":0},"
            + "\"vdsInfo\":{\"fileName\":\"ALVOTOR.exe\",\"lastMod\":\"2024-05-04T10:00:00+02:00\",\"fileSizeBytes\":5242880,"
            + "\"version\":\"" + version + "\",\"versionIntArray\":{\"0\":1}}}";

        [Fact]
        public void ServerTypesRebuildTheProductListAndKeepTheUserTicks()
        {
            var update = new AutoUpdateClass();
            // The server answer as the parse handler deserializes it (:100).
            var json = JsonConvert.DeserializeObject<JSON>(Answer("1.0.0.0"));
            Assert.Equal(("BMS01_1_00x.xml", 800L), (json.Files["1"].FileName, json.Files["1"].FileSizeBytes));
            Assert.Equal("1.0.0.0", json.VdsInfo.Version);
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
