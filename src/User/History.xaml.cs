/*
 * Reads the device's history ring buffer and lists its entries newest-first, each with a coloured
 * type, a code text and its data values. Init works only when the device defines a history size
 * and both history parameters. For uploaded sources it queues the write-index and full-flag
 * parameters for polling; otherwise it shows the entries already in def.history. Each timer tick
 * calls read, which compares the device's index with the last one read, fetches only the missing
 * slice, appends it to def.history and adds rows through ShowHis. The Update button forces a full
 * reread while block holds off the timer, and Save writes the same entries as semicolon-separated
 * lines.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for History.xaml
    /// </summary>
    public partial class History : DeviceControl
    {
        /// <summary>
        /// Device write index reached by the last successful read; the next incremental read starts
        /// here.
        /// </summary>
        int hisIndex = -1;
        bool hisFull = false;
        /// <summary>
        /// True until the first successful read, which forces read to fetch the whole buffer.
        /// </summary>
        bool init = true;
        /// <summary>
        /// Set once a PLC full read has been cut to 20 entries; later full reads are not cut again.
        /// </summary>
        bool reduced = false;
        /// <summary>
        /// Set while the Update button reloads, so timer ticks skip their own read.
        /// </summary>
        bool block = false;
        public History() : base()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            short Par_Index = def.Params.DefineToId("PAR_HISTORY_INDEX");
            short Par_Full = def.Params.DefineToId("PAR_HISTORY_FULL");

            // Without a history size or either parameter, isUse stays false and nothing is polled
            // or shown.
            if (def.maxHistory <= 0 || Par_Index < 0 || Par_Full < 0) return;                      //no history

            if (def.Source.useUpload)
            {
                // read relies on this order: parList[0] is the write index, parList[1] the full
                // flag.
                parList.Add(new ParamValue(Par_Index, 0));
                parList.Add(new ParamValue(Par_Full, 0));
            }
            else
            {
                ShowHis(def.history.Count);
            }

            // Null arguments let the size handler fit the data column once after loading.
            ListView_History_SizeChanged(null, null);
            isUse = true;
        }

        public override void SetLanguage()
        {
            listView_History.Items.Clear();
            // Rebuilds every row so type and code texts come out in the new language.
            ShowHis(def.history.Count);
        }

        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!ready || block) return;
            // The timer stays off while awaiting, so a slow read never overlaps the next tick.
            dispatcherTimer.IsEnabled = false;
            Communication++;
            await read(null);
            Communication--;
            dispatcherTimer.IsEnabled = true;
        }

        public override void ChangeState()
        {
            // Only uploaded sources poll; other sources keep the history shown by Init.
            ready = Run && isUse && def.Source.useUpload;
        }

        public async System.Threading.Tasks.Task read(ProgressIndikator prog, bool all = false)      //prog = null => Not Visible
        {
            // Empty when Init registered no parameters, so there is nothing to poll.
            if (parList.Count == 0) return;

            int count = 0;
            int newIndex = def.Params.GetIntValue(parList[0].Id, 0, ParamSource.Online);
            int oldIndex = hisIndex;
            bool newFull = def.Params.GetIntValue(parList[1].Id, 0, ParamSource.Online) != 0;

            if (init | all)
            {
                // A full buffer's oldest entry sits at the write index. With maxHistory 100 and
                // index 37: full reads 100 entries from 37, not full reads 37 entries from 0.
                oldIndex = newFull ? newIndex : 0;
                count = newFull ? def.maxHistory : newIndex;
                if (!reduced && def.Source.connectionType == ALVOTOR.Communication.CONNECT_TYPE.PLC)
                {
                    if (count > 20)
                    {
                        reduced = true;
                        count = 20;
                        // Keeps the newest 20 entries before the write index: index 37 gives (37 -
                        // 20 + 100) % 100 = 17.
                        oldIndex = (newIndex - 20 + def.maxHistory) % def.maxHistory;
                    }
                }
            }
            else if (!newFull && newIndex < oldIndex)
            {
                // An index that moved backwards while not full means the buffer restarted, so
                // reading resumes from 0.
                oldIndex = 0;
                count = newIndex;
            }
            else count = (newIndex - oldIndex + def.maxHistory) % def.maxHistory;

            if (count != 0)
            {
                HistoryValues val = new HistoryValues(oldIndex, count);

                // On failure no state changes, so the next tick asks for the same range again.
                if (await def.Source.ReadHistory(val, prog))
                {
                    if (init | all) def.history.Clear();

                    for (short i=0; i < count; i++) def.history.Add(val.Items[i]);

                    ShowHis(count, init | all);
                    hisFull = newFull;
                    hisIndex = newIndex;
                    init = false;
                }
            }
        }

        async private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            block = true;
            ProgressIndikator prog = new ProgressIndikator(true);
            prog.SetRange( new ProgressData(1, 0, ALVOTOR.Tools.ToolFuncs.GetText("ReadHistory")));
            // The read starts before ShowDialog, which blocks until reload closes the dialog. A
            // reload that has already finished has closed it.
            System.Threading.Tasks.Task task = reload(prog);
            if (!task.IsCompleted) prog.ShowDialog();
            await task;
            block = false;
        }

        async System.Threading.Tasks.Task reload(ProgressIndikator prog)
        {
            await read(prog, true);
            prog.Close();
        }

        void ShowHis(int last, bool clear = false)
        {
            if (clear) listView_History.Items.Clear();
            // Takes the last `last` entries and inserts each at the top, so the newest is first.
            // With 10 entries and last 3, rows 8, 9, 10 are added and row 10 ends on top.
            for (int i = def.history.Count - last; i<def.history.Count; i++)
            {
                GetStrCode(def.history[i], out string type, out string code, out string color);

                listView_History.Items.Insert(0, new HistoryRecord
                {
                    Number = string.Format("{0}", i + 1),
                    Date = def.Params.GetStrDate(def.history[i].date, "d") + " " + def.Params.GetStrTime(def.history[i].time),
                    Type = type,
                    Code = code,
                    Data = GetStrData(def.history[i], "   "),
                    Foreground = color
                });
            }
        }

        public void Save(StreamWriter sw)
        {
            sw.WriteLine(ALVOTOR.Tools.ToolFuncs.GetText("HistorySave"));
            sw.WriteLine(ALVOTOR.Tools.ToolFuncs.GetText("HistorySaveHeader"));
            // Writes newest to oldest, matching the list order; the number is the 1-based position
            // in def.history.
            for (short i = (short)(def.history.Count - 1); i >= 0; i--)
            {
                string line = string.Format("{0};",  i + 1);
                line += def.Params.GetStrDate(def.history[i].date, "d", ParamFormat.Save) + ";";
                line += def.Params.GetStrTime(def.history[i].time, ParamFormat.Save) + ";";
                GetStrCode(def.history[i], out string type, out string code, out string color);
                line += type + ";";
                line += code + ";";
                line += GetStrData(def.history[i], ";", ParamFormat.Save);
                sw.WriteLine(line);
            }
        }

        void GetStrCode(HistoryItem item, out string type, out string code, out string color)
        {
            // The code's offset within its band picks the 32-bit alarm parameter. With
            // shiftHistory 128 and code 170: warning band, offset 42, AlarmNr 1, so the name gets
            // suffix "2" and bit 10 (170 % 32) selects the text.
            int AlarmNr = item.code % def.shiftHistory / 32;
            string AlarmFlag = "";
            string AlarmTextFlag = "";
            code = "";

            // Codes fall into bands of shiftHistory width: error, warning, event; anything above
            // is shown as raw hex.
            if (item.code < def.shiftHistory)
            {
                type = ToolFuncs.GetText("Error");
                AlarmFlag = DeviceDef.shiftHistoryName[0];
                AlarmTextFlag = "E";
                color = Colors.Red.ToString();
            }
            else if (item.code < 2 * def.shiftHistory)
            {
                type = ToolFuncs.GetText("Warning");
                AlarmFlag = DeviceDef.shiftHistoryName[1];
                AlarmTextFlag = "W";
                color = Colors.Orange.ToString();
            }
            else if (item.code < 3 * def.shiftHistory)
            {
                type = ToolFuncs.GetText("EventText");
                AlarmFlag = DeviceDef.shiftHistoryName[2];
                AlarmTextFlag = "Ev";
                // The first three event codes are green, later ones blue.
                color = (item.code < 2 * def.shiftHistory + 3) ? Colors.Green.ToString() : Colors.Blue.ToString();
            }
            else
            {
                type = ToolFuncs.GetText("Unknow");
                code = string.Format("0x{0:X}", item.code);
                color = Colors.Purple.ToString();
                return;
            }

            if (AlarmFlag != "")
            {
                if (AlarmNr != 0) AlarmFlag += (AlarmNr + 1).ToString();
                short pid = def.Params.DefineToId(AlarmFlag);
                code = def.Params.GetStrValue(pid, 0, (uint) (1 << item.code % 32), ParamSource.Online);
                // When the parameter has no text for that bit, a fallback such as "W43" is built
                // from the 1-based offset.
                if (code == "") code = AlarmTextFlag + ((item.code % def.shiftHistory) + 1).ToString();
            }
        }

        string GetStrData(HistoryItem item, string separator, ParamFormat Format = ParamFormat.Current)
        {
            string data = "";
            short Id = def.Params.DefineToId("PAR_HIS_TEXT");

            if (item.useString)
            {
                for (int i = 0; i < item.ValueStr.Length; i++)
                {
                    if (i != 0) data += separator;
                    data += item.ValueStr[i];
                }
            }
            else
            {
                for (int i = 0; i < item.Id.Length; i++)
                {
                    // Ids that are not parameters are skipped, and separators go only between
                    // written entries.
                    if (!def.Params.IsParam(item.Id[i])) continue;
                    if (data != "") data += separator;
                    bool idShow = true;
                    // Ordinary entries get "name: "; PAR_HIS_TEXT entries skip the name and always
                    // show their value.
                    if (item.Id[i] != Id)
                    {
                        data += def.Params.GetName(item.Id[i]);
                        if (def.Params.IsShow(item.Id[i]) || idShow) data += ":";
                        data += " ";
                        // After a name, the value is appended only for parameters marked as shown.
                        idShow = false;
                    }
                    if (def.Params.IsShow(item.Id[i]) || idShow)
                    {
                        // The value is looked up through Master, not Id, using the stored raw
                        // value.
                        data += def.Params.GetStrValue(item.Master[i], 0, item.Value[i], ParamSource.Online, Format) + " ";
                        data += def.Params.GetStrDimension(item.Master[i], 0, ParamSource.Online);
                    }
                }
            }

            return data;
        }

        private void ListView_History_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Passing column 4 as source makes the header logic autosize the data column, then
            // stretch it.
            ListView_History_HeaderClick(sender, new RoutedEventArgs(null, GridViewHistory.Columns[4]));
        }

        private void ListView_History_HeaderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                GridViewColumn gvc = e.OriginalSource is GridViewColumn ? (GridViewColumn)e.OriginalSource : ((GridViewColumnHeader)e.OriginalSource).Column;
                // Setting the width to ActualWidth and back to NaN makes WPF re-measure the column
                // to its content; the catch ignores sources that are neither column nor header.
                gvc.Width = gvc.ActualWidth; gvc.Width = double.NaN;
            }
            catch { }

            listView_History.UpdateLayout();
            double taken = 0;
            taken += GridViewHistory.Columns[0].ActualWidth;
            taken += GridViewHistory.Columns[1].ActualWidth;
            taken += GridViewHistory.Columns[2].ActualWidth;
            taken += GridViewHistory.Columns[3].ActualWidth;
            // Widens the data column to fill the rest of the view less 10 pixels; it is never
            // shrunk here.
            if (GridViewHistory.Columns[4].ActualWidth < listView_History.ActualWidth - taken - 10) GridViewHistory.Columns[4].Width = listView_History.ActualWidth - taken - 10;
        }
    }

    /// <summary>
    /// One list row; Foreground holds the colour string from GetStrCode.
    /// </summary>
    internal class HistoryRecord
    {
        public string Number { get; set; }
        public string Date { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string Data { get; set; }
        public string Foreground { get; set; }
    }
}
