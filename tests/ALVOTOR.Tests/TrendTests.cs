/*
 * Tests trend recording files. TrendFileWriter writes settings, a start marker and values.
 * TrendFile names, numbers, moves and deletes the files of one recording. TrendLoadItem reads a
 * file back into connections, axes, trends and values and lists the lines it cannot use. Page
 * builds real DeviceList, AxisItem and TrendItem objects for the written settings, and each test
 * gets its own temporary folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.User;
using OxyPlot;
using OxyPlot.Axes;
using Xunit;

namespace ALVOTOR.Tests
{
    public class TrendTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "trendtests_" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

        /// <summary>
        /// Gives the device a TCP ParamWork source at the given endpoint, whose connection text the
        /// reader must return.
        /// </summary>
        static DeviceDef Device(byte address, ushort type, int version, string connect)
        {
            DeviceDef dev = new DeviceDef(address);
            Assert.True(dev.FindDevice(type));
            dev.Version = version;
            dev.Source = new ParamWork(address, dev, connect, CONNECT_TYPE.TCP);
            return dev;
        }

        // What the Trend page holds while recording: its devices, the plot model with the time
        // axis and the common axis, one AxisItem per trend and the TrendItems.
        class Page
        {
            public DeviceList devices = new DeviceList();
            public PlotModel model = new PlotModel();
            public ObservableCollection<AxisItem> axes = new ObservableCollection<AxisItem>();
            public ObservableCollection<TrendItem> trends = new ObservableCollection<TrendItem>();
            public TimeSpan span = TimeSpan.FromMinutes(10);

            public Page()
            {
                model.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom });
                model.Axes.Add(new LinearAxis { Key = "Ycommon", IsAxisVisible = false });
            }

            public void Add(DeviceDef dev, short id, AxisItem axis, OxyColor col)
            {
                devices.AddDevice(dev);
                model.Axes.Add(axis.Axis);
                axes.Add(axis);
                trends.Add(new TrendItem { oxyModel = model, dev = dev, Id = id, Show = true, oxyCol = col, Axis = axis });
            }

            // Start: settings and start marker; a new day: the writer opens the next file of the
            // recording and the settings are repeated there, so every file reads on its own.
            public void Settings(TrendFileWriter w) { w.WriteSettings(devices, trends, axes, span); w.WriteStart(); }
            /// <summary>
            /// numOfFiles counts the files of one recording: one after the first file, two after
            /// the day change.
            /// </summary>
            public void NewDay(TrendFileWriter w, TrendFile tf) { w.OpenNewFile(tf); tf.numOfFiles++; Settings(w); }
        }

        static string[] VtFiles(string folder) => Directory.GetFiles(folder, "*.vt").OrderBy(f => f, StringComparer.Ordinal).ToArray();

        [Fact]
        public void RecordingOverADayChangeReadsBackIntoTheSameDevicesAxesTrendsAndValues()
        {
            Page page = new Page();
            DeviceDef drive = Device(3, 0, 1005, "127.0.0.1:1502");
            DeviceDef bms = Device(7, 9, 1000, "127.0.0.1:1503");
            // The axis title contains a semicolon and reads back with a colon. The minimum of
            // -250.5 must come back unchanged.
            page.Add(drive, 120, new AxisItem("Speed; rpm", OxyColor.FromRgb(0x12, 0x34, 0x56), 1500, -250.5), OxyColors.Red);
            page.Add(bms, 33, new AxisItem("SOC", OxyColors.Blue, 100, 0), OxyColor.FromRgb(1, 2, 3));
            // The drive carries two trends, but the file read back holds one connection per
            // device.
            page.Add(drive, 121, new AxisItem("Udc", OxyColors.Green, 800, 0), OxyColors.Black);

            TrendFile tf = new TrendFile(dir, "trend");
            TrendFileWriter w = new TrendFileWriter(tf.GetPath(), false);
            tf.numOfFiles++;
            page.Settings(w);
            // t1 is 23:59:59.250, t2 is half a second later, and t3 is 00:00:00.250 on the next
            // day, so the third batch goes into a new file, as on a real day change.
            DateTime t1 = new DateTime(2024, 5, 1, 23, 59, 59, 250), t2 = t1.AddMilliseconds(500), t3 = t2.AddMilliseconds(500);
            // Trend numbers in the file start at 1, in the order the trends were added.
            w.WriteValue(1, t1, 1234.5);
            w.WriteValue(2, t1, -0.125);
            w.WriteValue(3, t1, 1e-7);
            // An empty value reads back as 0 with NG set.
            w.WriteValue(1, t2, "");          // failed read of the drive
            w.WriteValue(3, t2, "");
            w.WriteValue(2, t2, 99.75);
            Thread.Sleep(30);                  // file names carry the time to 1/100 s
            page.NewDay(w, tf);
            w.WriteValue(1, t3, 1500);
            w.WriteValue(2, t3, 98);
            w.WriteValue(3, t3, 640.25);
            w.CloseStream();

            string[] files = VtFiles(dir);
            Assert.Equal(2, files.Length);
            Assert.Equal(2, tf.numOfFiles);
            // Each file holds only its own values, in write order, but every file carries the full
            // settings.
            var expected = new[] {
                new[] { (1, t1, 1234.5, false), (2, t1, -0.125, false), (3, t1, 1e-7, false), (1, t2, 0.0, true), (3, t2, 0.0, true), (2, t2, 99.75, false) },
                new[] { (1, t3, 1500.0, false), (2, t3, 98.0, false), (3, t3, 640.25, false) } };
            for (int f = 0; f < 2; f++)
            {
                var errors = new SortedList<uint, string>();
                TrendLoadItem load = new TrendLoadItem();
                load.ReadFile(files[f], errors);
                Assert.Empty(errors);
                Assert.Equal(files[f], load.file);
                Assert.Equal(page.span, load.timeSpan);

                Assert.Equal(2, load.listConnect.Count);
                // Connections are keyed "1" and "2" in the order their devices were first added.
                foreach (var (key, dev) in new[] { ("1", drive), ("2", bms) })
                {
                    ReconnectData rd = load.conName[key];
                    Assert.Equal((dev.Name, dev.type, dev.Address, dev.Version), (rd.devOld.Name, rd.devOld.type, rd.devOld.Address, rd.devOld.Version));
                    Assert.Equal((CONNECT_TYPE.TCP, dev.Source.GetConnectionFull), (rd.connectType, rd.connect));
                }
                // The keyed lookup and the list hold the same ReconnectData objects.
                Assert.Same(load.conName["1"], load.listConnect[0]);

                Assert.Equal(new[] { 1, 2, 3 }, load.loadAxes.Select(a => a.AxisIndex));
                // The semicolon in the first axis title comes back as a colon.
                Assert.Equal(new[] { "Speed: rpm", "SOC", "Udc" }, load.loadAxes.Select(a => a.AxisName));
                Assert.Equal(page.axes.Select(a => a.oxyCol), load.loadAxes.Select(a => a.Colour));
                // Limits are compared with the plot axes' actual range and read back as Max and
                // Min.
                Assert.Equal(page.axes.Select(a => (a.Axis.ActualMaximum, a.Axis.ActualMinimum)), load.loadAxes.Select(a => (a.Max, a.Min)));
                Assert.Equal((1500, -250.5), (load.loadAxes[0].Max, load.loadAxes[0].Min));

                // Each trend records its connection as both text and number, its 1-based axis and
                // its parameter id.
                Assert.Equal(new[] { ("1", 1, 1, (short)120), ("2", 2, 2, (short)33), ("1", 1, 3, (short)121) },
                    load.loadTrends.Select(t => (t.s_ConIndex, t.i_ConIndex, t.AxisIndex, t.ParamID)));
                Assert.Equal(page.trends.Select(t => t.oxyCol), load.loadTrends.Select(t => t.Colour));

                // Minus one because trend numbers start at 1 in the file and at 0 once loaded.
                Assert.Equal(expected[f].Select(e => (e.Item1 - 1, e.Item2, e.Item3, e.Item4)),
                    load.loadValues.Select(v => (v.TrendIndex, v.Time, v.Value, v.NG)));
            }
        }

        [Fact]
        public void FileNamesNumberRecordingsAndDeleteKeepsOtherRecordings()
        {
            // The constructor creates the folder. The name is the prefix, the recording number, a
            // four-digit year and six two-digit time parts.
            TrendFile first = new TrendFile(dir, "trend");
            Assert.True(Directory.Exists(dir));
            Assert.Equal(dir, Path.GetDirectoryName(first.GetPath()));
            Assert.Matches(new Regex(@"^trend_1_\d{4}(_\d\d){6}\.vt$"), Path.GetFileName(first.GetPath()));
            new TrendFileWriter(first.GetPath(), false).CloseStream();
            Thread.Sleep(30);
            // After 30 ms GetNewPath gives a different name in the same recording, still number 1.
            Assert.Matches(new Regex(@"^trend_1_\d{4}(_\d\d){6}\.vt$"), Path.GetFileName(first.GetNewPath()));
            Assert.NotEqual(first.GetPath(), first.GetNewPath());

            // The next recording takes the number above the highest ".vt" one; other files do not count.
            File.WriteAllText(Path.Combine(dir, "trend_7_x.txt"), "");
            // trend_7_x.txt has the right prefix but not the .vt extension, so the highest number
            // is 1 and this recording takes 2.
            TrendFile second = new TrendFile(dir, "trend");
            Assert.Matches(new Regex(@"^trend_2_"), Path.GetFileName(second.GetPath()));
            new TrendFileWriter(second.GetPath(), false).CloseStream();

            // Closing an unsaved page deletes its own recording only.
            Assert.False(second.IsSaved());
            // Only the files of recording 2 are deleted. Recording 1 and the .txt file remain.
            Assert.True(second.DeleteTrends());
            Assert.Equal(new[] { first.GetPath() }, VtFiles(dir));
            Assert.True(File.Exists(Path.Combine(dir, "trend_7_x.txt")));
        }

        [Fact]
        public void SaveMovesEveryFileOfTheRecordingAndTheWriterGoesOnInTheNewest()
        {
            string tmp = Path.Combine(dir, "tmp"), outDir = Path.Combine(dir, "out"), outDir2 = Path.Combine(dir, "out2");
            Directory.CreateDirectory(outDir);
            Directory.CreateDirectory(outDir2);
            // Recording 1 stays in tmp, and the save must leave it there.
            TrendFile other = new TrendFile(tmp, "trend");       // another page's recording
            new TrendFileWriter(other.GetPath(), false).CloseStream();
            TrendFile tf = new TrendFile(tmp, "trend");
            TrendFileWriter w = new TrendFileWriter(tf.GetPath(), false);
            w.WriteStart();
            DateTime t = new DateTime(2024, 5, 1, 23, 59, 59, 0);
            w.WriteValue(1, t, 1);
            Thread.Sleep(30);
            // The first file ends with a stop line, and the writer continues in a second file that
            // also belongs to tf.
            w.OpenNewFile(tf);
            w.WriteStart();
            w.WriteValue(1, t.AddSeconds(1), 2);

            // Saving into a folder that does not exist fails.
            Assert.False(tf.SaveTrends(Path.Combine(dir, "missing"), null, w));
            // Both files move to outDir, and tf now points at the moved path. The writer stays
            // open on the newest file, so the value written after the save lands in the second
            // saved file.
            Assert.True(tf.SaveTrends(outDir, null, w));
            Assert.True(tf.IsSaved());
            Assert.False(w.IsClosed());
            Assert.Equal(new[] { other.GetPath() }, VtFiles(tmp));
            Assert.Equal(Path.Combine(outDir, Path.GetFileName(tf.GetPath())), tf.GetPath());
            w.WriteValue(1, t.AddSeconds(2), 3);
            w.CloseStream();

            string[] saved = VtFiles(outDir);
            Assert.Equal(2, saved.Length);
            Assert.Equal(tf.GetPath(), saved[0]);
            // Times are written with three-digit milliseconds, one CRLF-ended line per value, with
            // the stop line last.
            Assert.EndsWith("v;1;2024-05-01 23:59:59.000;1\r\ns;stop\r\n", File.ReadAllText(saved[0]));
            // t plus one second crosses midnight into 2024-05-02, and the value written after the
            // save follows in the same file.
            Assert.EndsWith("v;1;2024-05-02 00:00:00.000;2\r\nv;1;2024-05-02 00:00:01.000;3\r\ns;stop\r\n", File.ReadAllText(saved[1]));

            // A stopped writer is not opened again by a later save.
            Assert.True(tf.SaveTrends(outDir2, null, w));
            Assert.True(w.IsClosed());
            Assert.Equal(2, VtFiles(outDir2).Length);
        }

        [Fact]
        public void SaveThatCannotMoveAFileFailsAndTheWriterGoesOnWhereItWas()
        {
            string tmp = Path.Combine(dir, "tmp"), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
            TrendFile tf = new TrendFile(tmp, "trend");
            TrendFileWriter w = new TrendFileWriter(tf.GetPath(), false);
            w.WriteStart();
            // A file of the same name already in outDir blocks the move.
            File.WriteAllText(Path.Combine(outDir, Path.GetFileName(tf.GetPath())), "other");
            Assert.False(tf.SaveTrends(outDir, null, w));
            Assert.False(tf.IsSaved());
            // On failure tf keeps its tmp path and the writer keeps writing there.
            Assert.Equal(tmp, Path.GetDirectoryName(tf.GetPath()));
            Assert.False(w.IsClosed());
            w.WriteValue(1, new DateTime(2024, 5, 1, 12, 0, 0, 0), 7);
            w.CloseStream();
            Assert.EndsWith("v;1;2024-05-01 12:00:00.000;7\r\ns;stop\r\n", File.ReadAllText(tf.GetPath()));
        }

        [Fact]
        public void DayChangeIsSeenOnTheFirstCallOfTheNewDay()
        {
            // A new TrendFile reports the same day on its first call.
            TrendFile tf = new TrendFile(dir, "trend");
            Assert.True(tf.IsSameDay());
            // The two previous calls were made yesterday, shortly before midnight.
            foreach (string stamp in new[] { "TimeA", "TimeB" })
                typeof(TrendFile).GetField(stamp, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tf, DateTime.Now.AddDays(-1));
            // With both private time stamps set to yesterday, the first call reports a new day and
            // the call after it reports the same day again.
            Assert.False(tf.IsSameDay());
            Assert.True(tf.IsSameDay());
        }

        [Fact]
        public void ANewSelectionCollectionSetsTheMaskAndFollowsItsChanges()
        {
            // Mask bits follow the position in MaskItems: A is bit 0 and C is bit 2.
            TrendItem item = new TrendItem { MaskItems = new ObservableCollection<string> { "A", "B", "C" } };
            var changed = new List<string>();
            item.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            ObservableCollection<string> selection = new ObservableCollection<string> { "C" };
            // Assigning a new collection raises SelectedItems and sets the mask straight away: C
            // alone gives 4.
            item.SelectedItems = selection;
            Assert.Equal(4u, item.Mask);
            Assert.Contains("SelectedItems", changed);
            // Adding to the collection after it was assigned updates the mask: A and C give 5.
            selection.Add("A");
            Assert.Equal(5u, item.Mask);
        }

        [Fact]
        public void LinesThatCannotBeLoadedAreListedAndTheRestIsKept()
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "bad.vt");
            // The file mixes good lines with bad ones. The reader skips each bad line and records
            // it under its 1-based line number.
            File.WriteAllText(path, string.Join("\r\n",
                "s;fileversion;2",
                "s;trendsettings;start",
                "s;trendsettings;00:05:00",
                "c;1;UNIFREM;frem;0;TCP;127.0.0.1:1502;3;1.001",
                "c;2;X;x;999;TCP;127.0.0.1:1503;4;1.000",      // unknown device type
                "c;3;UNIFREM;frem;0;USB;x;3;1.000",            // unknown connection type
                "c;1;UNIFREM;frem;0;TCP;127.0.0.1:1504;5;1.000", // number already used
                "y;1;A;#FF0000;10;-10",
                "y;2;B;red;10;0",                              // bad colour
                "t;1;1;50;#00FF00",
                "t;1;0;51;#0000FF",
                "t;2;1;52;#0000FF",                            // device 2 was not loaded
                "t;1;2;53;#0000FF",                            // axis 2 was not loaded
                "s;trendsettings;end",
                "s;start",
                "v;1;2024-01-02 03:04:05.006;-1.5",
                "v;3;2024-01-02 03:04:05.006;1",               // no third trend
                "v;2;2024-01-02 03:04:05;1",                   // time without milliseconds
                "v;2;2024-01-02 03:04:05.007;1,5",             // not the save culture
                "x;1",
                "s;stop") + "\r\n");
            var errors = new SortedList<uint, string>();
            TrendLoadItem load = new TrendLoadItem();
            load.ReadFile(path, errors);
            // The trend with axis 0 is kept, as are the first connection, axis and trend. An
            // unknown line kind such as x is listed as well.
            Assert.Equal(new uint[] { 5, 6, 7, 9, 12, 13, 17, 18, 19, 20 }, errors.Keys);
            // The error text is the line exactly as written.
            Assert.Equal("x;1", errors[20]);
            Assert.Equal(TimeSpan.FromMinutes(5), load.timeSpan);
            // The later c;1 line does not replace the first, so version 1.001 stays.
            Assert.Equal(1001, Assert.Single(load.listConnect).devOld.Version);
            Assert.Single(load.loadAxes);
            Assert.Equal(new short[] { 50, 51 }, load.loadTrends.Select(t => t.ParamID));
            // Only the first value line loads. The others name a missing trend, lack milliseconds
            // or use a comma as the decimal mark.
            var v = Assert.Single(load.loadValues);
            Assert.Equal((0, new DateTime(2024, 1, 2, 3, 4, 5, 6), -1.5, false), (v.TrendIndex, v.Time, v.Value, v.NG));
        }
    }
}
