/*
 * Records plotted trends in semicolon-separated ".vt" text files and loads them back.
 * TrendFileWriter writes s status lines, then c device, y axis and t trend lines between the
 * trendsettings markers, then v value lines. TrendLoadItem.ReadFile parses such a file into its
 * collections, and SurrFiles finds the neighbouring files of the same recording. TrendFile names
 * each file "<name>_<recording number>_<time stamp>.vt", takes the next free recording number, and
 * sizes, moves or deletes files by that number. SaveTrends must pause the writer, because the open
 * file cannot be moved.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// One loaded recording file: its connections, axes, trends and values, plus the paths of the
    /// files before and after it in the same recording.
    /// </summary>
    public class TrendLoadItem
    {
        /// <summary>
        /// Keyed by the device number text of a c line. The same ReconnectData objects are also in
        /// listConnect, in file order.
        /// </summary>
        public Dictionary<String, ReconnectData> conName = new Dictionary<String, ReconnectData>();
        public ObservableCollection<ReconnectData> listConnect = new ObservableCollection<ReconnectData>();
        public ObservableCollection<LoadAxes> loadAxes = new ObservableCollection<LoadAxes>();
        public ObservableCollection<LoadTrends> loadTrends = new ObservableCollection<LoadTrends>();
        /// <summary>
        /// TrendIndex in each entry is a 0-based position in loadTrends.
        /// </summary>
        public List<LoadValues> loadValues = new List<LoadValues>();
        public TimeSpan timeSpan;
        public String prevFile;
        public String file;
        public String nextFile;

        /// <summary>
        /// Needs file to be set, as ReadFile does. If the folder is missing or the name has no
        /// second '_' field, prevFile and nextFile keep their earlier values.
        /// </summary>
        public void SurrFiles(String _folder)
        {
            int recordingNr, i;
            if (!Directory.Exists(_folder))
                return;
            String[] paths = System.IO.Path.GetFileNameWithoutExtension(file).Split('_');
            if (paths.Length < 2)
                return;

            // The recording number is the second '_' field, so "trend_3_…" gives 3. A field that
            // does not parse leaves 0.
            int.TryParse(paths[1], NumberStyles.Integer, ParamsColection.GetCulture(ParamFormat.Save), out recordingNr);

            // No extension filter is applied, so any file whose second field gives the same number
            // joins the list, in the order GetFiles returns.
            String[] files = Directory.GetFiles(_folder);
            List<String> surrFiles = new List<string>();
            foreach (String f in files)
            {
                paths = System.IO.Path.GetFileNameWithoutExtension(f).Split('_');
                if (paths.Length > 1)
                {
                    int nr;
                    // Unparsable fields give 0 here too, so such files match only when the
                    // recording number is also 0.
                    int.TryParse(paths[1], NumberStyles.Integer, ParamsColection.GetCulture(ParamFormat.Save), out nr);
                    if(nr == recordingNr)
                        surrFiles.Add(f);
                }
            }
            // IndexOf compares whole path strings, so file must be spelled as GetFiles returns it.
            // At either end of the list, the out-of-range index throws and the catch stores null.
            i = surrFiles.IndexOf(file);
            try { prevFile = surrFiles[i - 1]; } catch { prevFile = null; }
            try { nextFile = surrFiles[i + 1]; } catch { nextFile = null; }

        }

        /// <summary>
        /// Reads one file written by TrendFileWriter into this item. conName is keyed by the device
        /// number of the c line and t lines refer to it; y numbers are kept in AxisIndex (0 on a t
        /// line means no axis). A v line is "v;trend;time;value": trend is the 1-based place of its
        /// t line, the value is in the save culture, and an empty value marks a failed read. Lines
        /// that cannot be used go to errors under their line number.
        /// </summary>
        public void ReadFile(String path, SortedList<uint, String> errors)
        {
            // This is the same culture the writer uses for axis limits and values.
            CultureInfo save = ParamsColection.GetCulture(ParamFormat.Save);
            // file is set before reading, so SurrFiles works even if reading throws partway.
            file = path;
            using (StreamReader sr = new StreamReader(path))
            {
                String line;
                uint lineNr = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    lineNr++;
                    // Blank lines are skipped without an error, but they still count in lineNr.
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    String[] parts = line.Split(';');
                    bool ok = false;
                    if (parts[0] == "s")
                    {
                        // Status lines carry nothing to load except the time span of the settings.
                        ok = parts.Length >= 2;
                        // Only a trendsettings line whose third field is neither start nor end is
                        // parsed, and it is parsed as a TimeSpan.
                        if (ok && parts.Length >= 3 && parts[1] == "trendsettings" && parts[2] != "start" && parts[2] != "end")
                            ok = TimeSpan.TryParse(parts[2], CultureInfo.InvariantCulture, out timeSpan);
                    }
                    else if (parts[0] == "c" && parts.Length >= 9 && !conName.ContainsKey(parts[1]))
                    {
                        DeviceDef dev = null;
                        // The && chain builds dev only after the connection type and address
                        // parse. FindDevice must succeed before the version is read.
                        if (Connection.GetConnectType(parts[5], out CONNECT_TYPE connectType)
                            && byte.TryParse(parts[7], out byte address) && ushort.TryParse(parts[4], out ushort devType)
                            && (dev = new DeviceDef(address)).FindDevice(devType)
                            && ParamsColection.DecodeReal(parts[8], out double ver))
                        {
                            // This reverses the writer's /1000 with three decimals: "1.234"
                            // becomes 1234.
                            dev.Version = (int)Math.Round(ver * 1000);
                            ReconnectData rd = new ReconnectData() { connectType = connectType, connect = parts[6].Trim(), devOld = dev };
                            listConnect.Add(rd);
                            conName.Add(parts[1], rd);
                            ok = true;
                        }
                    }
                    else if (parts[0] == "y" && parts.Length >= 6)
                    {
                        // Axis numbers must be unique. Field order is number, name, colour, max,
                        // min, which matches WriteSettings.
                        if (int.TryParse(parts[1], out int axisNr) && FindAxis(axisNr) == null && ReadColour(parts[3], out OxyColor col)
                            && Double.TryParse(parts[4], NumberStyles.Float, save, out double max)
                            && Double.TryParse(parts[5], NumberStyles.Float, save, out double min))
                        {
                            loadAxes.Add(new LoadAxes() { AxisIndex = axisNr, AxisName = parts[2], Colour = col, Max = max, Min = min });
                            ok = true;
                        }
                    }
                    else if (parts[0] == "t" && parts.Length >= 5)
                    {
                        // The device must already be in conName and a non-zero axis must already
                        // be loaded. So c and y lines must come before t lines, as the writer
                        // orders them.
                        if (conName.ContainsKey(parts[1]) && int.TryParse(parts[1], out int conNr)
                            && int.TryParse(parts[2], out int axisNr) && (axisNr == 0 || FindAxis(axisNr) != null)
                            && short.TryParse(parts[3], out short id) && ReadColour(parts[4], out OxyColor col))
                        {
                            loadTrends.Add(new LoadTrends() { i_ConIndex = conNr, s_ConIndex = parts[1], AxisIndex = axisNr, ParamID = id, Colour = col });
                            ok = true;
                        }
                    }
                    else if (parts[0] == "v" && parts.Length >= 4)
                    {
                        double value = 0;
                        // Only trends read so far can be referenced. With 3 t lines, v;2;… gives
                        // TrendIndex 1, and v;4;… is an error.
                        if (int.TryParse(parts[1], out int trendNr) && trendNr >= 1 && trendNr <= loadTrends.Count
                            && DateTime.TryParseExact(parts[2], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
                            && (parts[3].Length == 0 || Double.TryParse(parts[3], NumberStyles.Float, save, out value)))
                        {
                            loadValues.Add(new LoadValues() { TrendIndex = trendNr - 1, Time = time, Value = value, NG = parts[3].Length == 0 });
                            ok = true;
                        }
                    }
                    // Any line that passed no branch is recorded with its 1-based number and
                    // trimmed text.
                    if (!ok) errors.Add(lineNr, line);
                }
            }
        }

        /// <summary>
        /// Linear search that returns the first axis with this number, or null.
        /// </summary>
        private LoadAxes FindAxis(int axisNr)
        {
            foreach (LoadAxes axis in loadAxes)
                if (axis.AxisIndex == axisNr)
                    return axis;
            return null;
        }

        /// <summary>
        /// Reads the "#RRGGBB" colours the writer puts on y and t lines.
        /// </summary>
        private static bool ReadColour(String s, out OxyColor col)
        {
            col = OxyColors.Undefined;
            if (s.Length != 7 || s[0] != '#' || !uint.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgb))
                return false;
            // "#FF8000" parses to 0xFF8000. The byte casts keep the low 8 bits of each shift,
            // giving R 255, G 128, B 0.
            col = OxyColor.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            return true;
        }

        /// <summary>
        /// Empties the connection, axis and trend collections; loadValues, timeSpan and the file
        /// paths are left as they are.
        /// </summary>
        public void Clear() { conName.Clear(); listConnect.Clear(); loadAxes.Clear(); loadTrends.Clear(); }
        #region class LoadVariables
        public class LoadAxes
        {
            /// <summary>
            /// The 1-based number from the y line.
            /// </summary>
            public int AxisIndex;
            public String AxisName;
            public OxyColor Colour;
            public double Max;
            public double Min;
        }
        public class LoadTrends
        {
            /// <summary>
            /// Both fields hold the same device number: the int form, and the text form that keys
            /// conName.
            /// </summary>
            public int i_ConIndex;
            public String s_ConIndex;
            /// <summary>
            /// 0 when the trend has no axis.
            /// </summary>
            public int AxisIndex;
            public Int16 ParamID;
            public OxyColor Colour;
        }
        public class LoadValues
        {
            public int TrendIndex;
            public DateTime Time;
            public double Value;
            /// <summary>
            /// True when the v line had an empty value; Value is then 0.
            /// </summary>
            public bool NG;
        }
        #endregion
    }

    public class  TrendDataCache
    {
        public double time;
        public double value;
        public int group;
    }

    /// <summary>
    /// Pairs a list of points with the OxyPlot LineSeries.
    /// </summary>
    public class TrendListCache
    {
        public List<TrendDataCache> data = new List<TrendDataCache>();
        public LineSeries serie = new LineSeries();
    }

    /// <summary>
    /// One recording: its files in Folder share the recording number FileIdentificator and differ
    /// only in time stamp.
    /// </summary>
    class TrendFile
    {
        /// <summary>
        /// Under the user's roaming application data folder.
        /// </summary>
        public static readonly String TempFolderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CYRETEC\\VDS\\trend_tmp";

        /// <summary>
        /// Set by a successful SaveTrends of this recording or by DataLoad.
        /// </summary>
        private bool Saved = false;
        private String Folder = TempFolderPath;
        private String Extension = ".vt";
        /// <summary>
        /// The recording number. It stays -1 only until the constructor sets it.
        /// </summary>
        private int FileIdentificator = -1;
        private String FileNameWithoutExtension = null;
        private String FileName = null;
        public  int numOfFiles = 0;
        private DateTime TimeA = DateTime.Now;
        private DateTime TimeB = DateTime.Now;
        
        /// <summary>
        /// Creates the folder if needed. The recording number is one above the highest second field
        /// among ".vt" files of any base name. Files "a_2_…" and "b_5_…" give 6; an empty folder
        /// gives 1.
        /// </summary>
        public TrendFile(String _folder, String _fileName)
        {
            if (!Directory.Exists(_folder))
            {
                System.IO.Directory.CreateDirectory(_folder);
            }
            Folder = _folder;
            if (FileIdentificator == -1)
            {
                String[] files = Directory.GetFiles(_folder);
                int highest = 0;
                foreach (String f in files)
                {
                    String[] paths = System.IO.Path.GetFileNameWithoutExtension(f).Split('_');
                    if (System.IO.Path.GetExtension(f) != Extension)
                    {
                        continue;
                    }
                    if (paths.Length < 2)
                    {
                        continue;
                    }
                    int nr;
                    // Unparsable fields are skipped here, so the new number is always at least 1.
                    if (int.TryParse(paths[1], out nr) && nr > highest)
                        highest = nr;
                }
                FileIdentificator = highest + 1;
            }
            FileNameWithoutExtension = _fileName + "_" + FileIdentificator.ToString();
            // The time stamp goes down to hundredths of a second and sorts the same as time.
            FileName = FileNameWithoutExtension + DateTime.Now.ToString("_yyyy_MM_dd_HH_mm_ss_ff") + Extension;
        }

        /// <summary>
        /// The first file's name, in the current Folder, which changes after a full SaveTrends.
        /// </summary>
        public String GetPath() { return System.IO.Path.Combine(Folder, FileName); }

        /// <summary>
        /// Same recording number with a fresh time stamp on each call, for the next file of this
        /// recording.
        /// </summary>
        public String GetNewPath() { return System.IO.Path.Combine(Folder, FileNameWithoutExtension + DateTime.Now.ToString("_yyyy_MM_dd_HH_mm_ss_ff") + Extension); }
        
        /// <summary>
        /// With _folderIn null, every file of this recording moves from Folder to _folderOut and
        /// Folder then points there; otherwise every ".vt" file in _folderIn moves, whatever its
        /// recording number. A file that cannot be moved stays where it was and false is returned;
        /// the recording then stays unsaved in Folder.
        /// </summary>
        public bool SaveTrends(String _folderOut, String _folderIn, TrendFileWriter fw)
        {
            bool ok = true;
            // The output folder is never created here.
            if (!Directory.Exists(_folderOut))
                return false;
            if (_folderIn == null)
            {
                if (!Directory.Exists(Folder))
                    return false;

                String[] files = Directory.GetFiles(Folder);
                // The open file cannot be moved while the writer holds it, so a running writer is
                // paused before the moves and resumed once after them, on the newest file, moved
                // or not: the writer always holds the newest one, and the time stamps in the names
                // sort by time. A stopped writer stays stopped.
                bool resume = !fw.IsClosed();
                String newest = null;
                if (resume)
                    fw.PauseStream();
                foreach (String f in files)
                {
                    String[] paths = System.IO.Path.GetFileNameWithoutExtension(f).Split('_');
                    if (System.IO.Path.GetExtension(f) != Extension)
                    {
                        continue;
                    }
                    if (paths.Length < 2)
                    {
                        continue;
                    }
                    int nr;
                    // Since FileIdentificator is at least 1, the 0 left by a failed parse never
                    // matches.
                    int.TryParse(paths[1], out nr);
                    if (nr == FileIdentificator)
                    {
                        // moved falls back to f when the move fails, so the newest file is still
                        // tracked at its old place.
                        String moved = System.IO.Path.Combine(_folderOut, System.IO.Path.GetFileName(f));
                        try
                        {
                            System.IO.File.Move(f, moved);
                        }
                        catch { moved = f; ok = false; }
                        // All names of one recording share the prefix up to the time stamp, so the
                        // ordinal comparison picks the latest stamp.
                        if (newest == null || String.CompareOrdinal(System.IO.Path.GetFileName(moved), System.IO.Path.GetFileName(newest)) > 0)
                            newest = moved;
                    }
                }
                // If no file of the recording is found, the writer is left closed.
                if (resume && newest != null)
                    fw.ResumeStream(newest);
                // Saved and Folder change only when every move succeeded; otherwise later sizes
                // and deletes still look in the old folder.
                if (ok)
                {
                    Saved = true;
                    Folder = _folderOut;
                }
            }
            else
            {
                // This branch moves files without touching Saved or Folder. A name already in
                // _folderOut makes Move throw, and ok becomes false.
                if (!Directory.Exists(_folderIn))
                    return false;

                String[] files = Directory.GetFiles(_folderIn);
                foreach (String f in files)
                {
                    if (System.IO.Path.GetExtension(f) != Extension)
                    {
                        continue;
                    }
                    try
                    {
                        System.IO.File.Move(f, _folderOut + "\\" + System.IO.Path.GetFileName(f));
                    }
                    catch { ok = false; }
                }
            }
            return ok;
        }

        /// <summary>
        /// Deletes this recording's ".vt" files in the current Folder, which after a full
        /// SaveTrends is the saved folder. A file that cannot be deleted is passed over. The result
        /// is false only when Folder is missing.
        /// </summary>
        public bool DeleteTrends()
        {
            if (!Directory.Exists(Folder))
                return false;

            String[] files = Directory.GetFiles(Folder);
            foreach (String f in files)
            {
                String[] paths = System.IO.Path.GetFileNameWithoutExtension(f).Split('_');
                if (System.IO.Path.GetExtension(f) != Extension)
                {
                    continue;
                }
                if (paths.Length < 2)
                {
                    continue;
                }
                int nr;
                int.TryParse(paths[1], out nr);
                if (nr == FileIdentificator)
                {
                    try
                    {
                        System.IO.File.Delete(f);
                    }
                    catch { }
                }
            }
            return true;
        }

        public bool IsSaved() { return Saved; }

        /// <summary>
        /// Only sets the saved flag.
        /// </summary>
        public void DataLoad() { Saved = true; }

        /// <summary>
        /// Each call shifts the stamps and compares the time of this call with that of the
        /// previous one (the construction for the first call).
        /// </summary>
        public bool IsSameDay() {
            TimeB = TimeA;
            TimeA = DateTime.Now;
            // Construction at 23:59 and a call at 00:01 give false. A second call later the same
            // day then gives true.
            return TimeA.Date == TimeB.Date;
        }

        /// <summary>
        /// Builds one " | "-separated status line from text keys. The used size is left out in
        /// history mode. numOfFiles is not changed anywhere in this class.
        /// </summary>
        public String GetFileStatus(bool _run, bool _history)
        {
            String retStr = ToolFuncs.GetText("NumFiles") + " " + numOfFiles.ToString() + " | ";
            if(!_history)
                retStr += ToolFuncs.GetText("UsedSize") + " " + BytesToString(GetDirectorySize(Folder)) + " | ";
            retStr += ToolFuncs.GetText("RunStatus") + " ";

            if (_history)
                retStr += ToolFuncs.GetText("GraphLoaded");
            else if (_run)
                retStr += ToolFuncs.GetText("GraphRunning");
            else
                retStr += ToolFuncs.GetText("GraphStopped");

            retStr += " | " + ToolFuncs.GetText("SaveStatus") + " ";

            if (_history)
                retStr += ToolFuncs.GetText("GraphLoaded");
            else if (IsSaved())
                retStr += ToolFuncs.GetText("GraphSaved");
            else
                retStr += ToolFuncs.GetText("GraphUnsaved");
            return retStr;
        }

        private static string BytesToString(long byteCount)
        {
            string[] suf = new string[] { " B", " kB", " MB", " GB", " TB", " PB", " EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suf[0];
            long bytes = Math.Abs(byteCount);
            // The power of 1024 picks the suffix: 1536 gives log ≈ 1.06, place 1, and "1.5 kB".
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double value = Math.Round(bytes / Math.Pow(1024, place), 1);
            return (Math.Sign(byteCount) * value).ToString() + suf[place];
        }

        /// <summary>
        /// Despite its name, it sums only the ".vt" files of this recording in the folder.
        /// </summary>
        private long GetDirectorySize(string folderPath)
        {
            long result = 0;
            String[] files = Directory.GetFiles(folderPath);
            foreach (String f in files)
            {
                int nr = -1;
                String[] paths = System.IO.Path.GetFileNameWithoutExtension(f).Split('_');
                if (System.IO.Path.GetExtension(f) != Extension)
                {
                    continue;
                }
                if (paths.Length < 2)
                {
                    continue;
                }
                int.TryParse(paths[1], out nr);
                if (nr == FileIdentificator)
                {
                    result += new System.IO.FileInfo(f).Length;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Owns a single StreamWriter. closed records whether it is currently open for writing.
    /// </summary>
    class TrendFileWriter
    {
        private StreamWriter sw = null;
        private bool     closed = true;

        public TrendFileWriter(String fileName, bool open)
        {
            // Append keeps an existing file and Create empties it. FileShare.Read lets other
            // readers open the file while it is written.
            FileStream fs = new FileStream(fileName, (open) ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            sw = new StreamWriter(fs, new UTF8Encoding(true));
            // The fileversion line is written on append too, so an appended file holds it again.
            // ReadFile accepts it like any s line.
            WriteInit();
            closed = false;
        }

        public void WriteInit()
        {
            sw.Write("s;fileversion;2\r\n");
        }

        /// <summary>
        /// Devices are numbered from 1 in devs order, and t lines refer to them by that place. A
        /// trend whose Axis is not in Axes gets IndexOf -1 + 1 = 0, which the reader treats as no
        /// axis.
        /// </summary>
        public void WriteSettings(List<DeviceDef> devs, ObservableCollection<TrendItem> trends, ObservableCollection<AxisItem> Axes, TimeSpan TimeSpan)
        {
            sw.Write("s;trendsettings;start\r\n");
            sw.Write("s;trendsettings;{0}\r\n", TimeSpan);
            int i = 1;
            foreach (DeviceDef dev in devs)
            {
                // Version 1234 is written as "1.234", using the decimal separator of the save
                // culture.
                double ver = dev.Version / 1000D;
                sw.Write(String.Format("c;{0};{1};{2};{3};{4};{5};{6};{7}\r\n",
                    i,
                    dev.Name,
                    dev.File,
                    dev.type,
                    dev.Source.connectionType,
                    dev.Source.GetConnectionFull,
                    dev.Address,
                    ver.ToString("F3", ParamsColection.GetCulture(ParamFormat.Save))
                    ));
                i++;
            }
            foreach (AxisItem axis in Axes)
            {
                String line = "y";
                // Semicolons in the name become ':' so the field count stays at 6. The colour is
                // written as "#RRGGBB".
                line += String.Format(";{0};{1};#{2:X2}{3:X2}{4:X2};{5};{6}\r\n", Axes.IndexOf(axis) + 1, axis.Name.Replace(';', ':'), axis.oxyCol.R, axis.oxyCol.G, axis.oxyCol.B, axis.Axis.ActualMaximum.ToString(ParamsColection.GetCulture(ParamFormat.Save)), axis.Axis.ActualMinimum.ToString(ParamsColection.GetCulture(ParamFormat.Save)));
                sw.Write(line);
            }
            foreach (TrendItem trend in trends)
            {
                String line = "t";
                line += String.Format(";{0};{1};{2};#{3:X2}{4:X2}{5:X2}\r\n", devs.IndexOf(trend.dev) + 1, Axes.IndexOf(trend.Axis) + 1, trend.Id, trend.oxyCol.R, trend.oxyCol.G, trend.oxyCol.B);
                sw.Write(line);
            }
            sw.Write("s;trendsettings;end\r\n");
        }

        public void WriteStart()
        {
            sw.Write("s;start\r\n");
        }

        public void WriteValue(int number, DateTime time, String data)
        {
            try
            {
                // The date and time use the "d" and "T" patterns of the save culture, plus
                // milliseconds. After CloseStream or PauseStream the write throws, and the catch
                // drops the value.
                sw.Write(String.Format("v;{0};{1} {2}.{3};{4}\r\n", number, time.ToString("d", ParamsColection.GetCulture(ParamFormat.Save)), time.ToString("T", ParamsColection.GetCulture(ParamFormat.Save)), time.ToString("fff"), data));
            }
            catch { }
        }

        /// <summary>
        /// The Trend page's v line: the 1-based trend number and the value in the save culture,
        /// as TrendLoadItem.ReadFile reads it. A failed read is written as an empty string instead.
        /// </summary>
        public void WriteValue(int number, DateTime time, double value)
        {
            WriteValue(number, time, value.ToString(ParamsColection.GetCulture(ParamFormat.Save)));
        }

        public void WriteStop()
        {
            sw.Write("s;stop\r\n");
        }

        /// <summary>
        /// The stop line is written before the close. Writes after this fail until the stream is
        /// reopened.
        /// </summary>
        public void CloseStream()
        {
            WriteStop();
            sw.Flush();
            sw.Close();
            closed = true;
        }

        /// <summary>
        /// No stop line is written, so after ResumeStream the file continues as one run.
        /// </summary>
        public void PauseStream()
        {
            sw.Flush();
            sw.Close();
            closed = true;
        }

        /// <summary>
        /// Appends to the given file without a fileversion line. SaveTrends uses it to follow a
        /// file that was moved.
        /// </summary>
        public void ResumeStream(String fileName) {
            FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read);
            sw = new StreamWriter(fs, new UTF8Encoding(true));
            closed = false;
        }

        /// <summary>
        /// Ends the current file with a stop line, then creates a new time-stamped file of the
        /// given recording. Only the fileversion line is written; WriteSettings is not called here.
        /// </summary>
        public void OpenNewFile(TrendFile newTrendFile)
        {
            CloseStream();
            String path = newTrendFile.GetNewPath();
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            sw = new StreamWriter(fs, new UTF8Encoding(true));
            closed = false;
            WriteInit();
        }

        public bool IsClosed() { return closed; }
    }
}
