/*
 * Reads a block of parameters and a per-device BMS value table from `def.Source`. It then shows
 * one list row per device and two OxyPlot column charts, one for cell voltages and one for
 * temperatures. `Init` resolves nine parameter names into `parRead` and configures the plots. It
 * returns early, before setting the two-second timer interval, if any name is unknown or the
 * source has no BMS. Each timer tick calls `read` only when the `update` flag is set or the cyclic
 * toggle is checked. `read` sizes the shared arrays `CellVoltage`, `CellVoltage_shown` and
 * `Temperature` from the first parameter, fills them per device, and draws each chart as two
 * aligned series: in-limit values and out-of-limit values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace ALVOTOR.User
{
    public partial class Bms : DeviceControl
    {
        /// <summary>
        /// Rebuilt from scratch on every successful read and assigned as the list view's
        /// `ItemsSource`, so the binding is replaced rather than updated.
        /// </summary>
        ObservableCollection<BmsShow> valueShow;
        /// <summary>
        /// Read positionally in `read()`: index 0 is the count, 1 and 2 the cell limits, 3 and 4
        /// the temperature limits, 5 to 8 the balancing values. The order of the names in `Init`
        /// therefore must not change.
        /// </summary>
        List<ParamValue> parRead;
        /// <summary>
        /// Holds six entries per device. Device `i` (from 1) owns indices `(i-1)*6` to `(i-1)*6+5`,
        /// and entries are NaN for devices that report as not initialised.
        /// </summary>
        public float[] CellVoltage = new float[0];
        /// <summary>
        /// Copy of `CellVoltage` that the cell chart actually draws; it may be left holding an
        /// older snapshot while balancing is active.
        /// </summary>
        public float[] CellVoltage_shown = new float[0];
        /// <summary>
        /// Three entries per device at `(i-1)*3`, NaN for devices not initialised.
        /// </summary>
        public float[] Temperature = new float[0];
        /// <summary>
        /// Starts true so the first tick performs one read even when cyclic update is off.
        /// </summary>
        private bool update = true;

        /// <summary>
        /// One list-view row per device. Every column is preformatted text, and `"-"` marks values
        /// that do not apply or were not read.
        /// </summary>
        public class BmsShow : INotifyPropertyChanged
        {
            public string address { get; set; }
            public Brush address_color { get; set; }
            public string commState { get; set; }
            public string v1 { get; set; }
            public string v2 { get; set; }
            public string v3 { get; set; }
            public string v4 { get; set; }
            public string v5 { get; set; }
            public string v6 { get; set; }
            public string t1 { get; set; }
            public string t2 { get; set; }
            public string t3 { get; set; }
            public string partId { get; set; }
            public string devStat { get; set; }
            public string loopStat { get; set; }
            public string fault { get; set; }
            public string cbSwStat { get; set; }
            public string cbDone { get; set; }
            public string sysFault1 { get; set; }
            public string sysFault2 { get; set; }
            public string sysFault3 { get; set; }
            public string uvFault { get; set; }
            public string ovFault { get; set; }
            public string utFault { get; set; }
            public string otFault { get; set; }
            public string toneFault { get; set; }
            public string uartFault { get; set; }
            public string uartRcFault { get; set; }
            public string uartRrFault { get; set; }
            public string uartTrFault { get; set; }
            public string comhFault { get; set; }
            public string comhRcFault { get; set; }
            public string comhRrFault { get; set; }
            public string comhTrFault { get; set; }
            public string comlFault { get; set; }
            public string comlRcFault { get; set; }
            public string comlRrFault { get; set; }
            public string comlTrFault { get; set; }
            public string otpFault { get; set; }
            public string railFault { get; set; }
            public string ovuvBistFault { get; set; }
            public string otutBistFault { get; set; }
            public string commStat { get; set; }
            public string daisyChainStat { get; set; }
            public string vbat { get; set; }
            public string vref2 { get; set; }
            public string vzero { get; set; }
            public string avdd { get; set; }
            public string tdie { get; set; }
            public string vref3 { get; set; }
            public string dvdd { get; set; }
            public string vtsref { get; set; }
            public string cvdd { get; set; }
            public string avao { get; set; }
            public string cbvcCompStat { get; set; }
            public string cbvcVclowStat { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Column item carrying `pack` and `adr` strings, which the tracker format strings
        /// reference by name as `{pack}` and `{adr}`.
        /// </summary>
        public class BmsColumnItem : ColumnItem
        {
            public string pack { get; set; }
            public string adr { get; set; }

            /// <summary>
            /// `read` also creates placeholder items with value 0 and empty strings, so both series
            /// keep one item per category.
            /// </summary>
            public BmsColumnItem(double value, string pack, string adr) : base(value)
            {
                this.pack = pack;
                this.adr = adr;
            }
        }

        public Bms()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must complete before reads are meaningful, because `read` indexes `parRead[0]` to
        /// `parRead[8]` directly.
        /// </summary>
        public override void Init()
        {
            parRead = new List<ParamValue>();
            string[] names = new string[]
            {
              "PAR_BAT_NUMBER",
              "PAR_UCELL_UV",
              "PAR_UCELL_OV",
              "PAR_MIN_T",
              "PAR_MAX_T",
              "ZOV_BAL_UREAL",
              "ZOV_CELL_MIN_NO_CB",
              "ZOV_CELL_MAX_NO_CB",
              "ZOV_BAL_PAUSED"
            };
            // `DefineToId` gives a negative id for an unknown name. Such names are skipped, so the
            // count check below detects them.
            foreach (string name in names) {
                short parId = def.Params.DefineToId(name);
                if (parId >= 0) parRead.Add(new ParamValue(parId, 0));
            }
            // Returns if any name failed to resolve or the source has no BMS, leaving the plots,
            // tracker text and timer interval untouched.
            if (parRead.Count != names.Length || !def.Source.useBms) return;

            // Empty arrays make the first `read` reallocate them and rebuild the axis labels,
            // because their length differs from the computed count unless that count is zero.
            CellVoltage = new float[0];
            CellVoltage_shown = new float[0];
            Temperature = new float[0];
            categoryAxis_Cell.Labels = new List<string>();
            categoryAxis_Temp.Labels = new List<string>();

            // A single left click starts a zoom rectangle, a double left click resets the view at
            // that point, and hovering shows the tracker.
            var cPlot = plot_Cell.ActualController;
            cPlot.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 1);
            cPlot.BindMouseDown(OxyMouseButton.Left, OxyPlot.PlotCommands.ZoomRectangle);
            cPlot.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2);
            cPlot.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, OxyPlot.PlotCommands.ResetAt);
            cPlot.BindMouseEnter(OxyPlot.PlotCommands.HoverTrack);
            // In the tracker text, `{1}` is the category label (the one-based cell number) and
            // `{2}` is the column value. The bad series uses the same text, so out-of-limit cells
            // show identical tooltips.
            columnSeries_Cell.TrackerFormatString =
                $"{ToolFuncs.GetText("Cell")}: {{1}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Pack")}: {{pack}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Address")}: {{adr}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Voltage")}: {{2:0.###}} V";
            columnSeries_Cell_Bad.TrackerFormatString =
                $"{ToolFuncs.GetText("Cell")}: {{1}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Pack")}: {{pack}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Address")}: {{adr}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Voltage")}: {{2:0.###}} V";

            var tPlot = plot_Temp.ActualController;
            tPlot.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 1);
            tPlot.BindMouseDown(OxyMouseButton.Left, OxyPlot.PlotCommands.ZoomRectangle);
            tPlot.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2);
            tPlot.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, OxyPlot.PlotCommands.ResetAt);
            tPlot.BindMouseEnter(OxyPlot.PlotCommands.HoverTrack);
            // The temperature trackers follow the same pattern, showing the item number, pack,
            // address and one decimal in °C.
            columnSeries_Temp.TrackerFormatString =
                $"{ToolFuncs.GetText("Item")}: {{1}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Pack")}: {{pack}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Address")}: {{adr}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Temperature")}: {{2:0.#}} °C";
            columnSeries_Temp_Bad.TrackerFormatString =
                $"{ToolFuncs.GetText("Item")}: {{1}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Pack")}: {{pack}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Address")}: {{adr}}{Environment.NewLine}" +
                $"{ToolFuncs.GetText("Temperature")}: {{2:0.#}} °C";

            // The tick interval is two seconds, which is also the longest wait after pressing the
            // update button.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 2, 0);
            isUse = true;
        }

        /// <summary>
        /// The timer is disabled for the whole await, so a slow read never overlaps with the next
        /// tick. `Communication` is raised before the read and lowered after it.
        /// </summary>
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!ready) return;
            dispatcherTimer.IsEnabled = false;
            Communication++;

            if (update || ToggleButton_CyclicUpdate.IsChecked == true)
            {
                // Cleared before the read, so a press during the read asks for one more.
                update = false;
                await read();
            }

            Communication--;
            dispatcherTimer.IsEnabled = true;
        }

        /// <summary>
        /// While cyclic update is on, every tick reads anyway, so the manual update button is
        /// disabled and dimmed.
        /// </summary>
        private void ToggleButton_CyclicUpdate_Checked(object sender, RoutedEventArgs e)
        {
            Button_Update.IsEnabled = false;
            Button_Update.Opacity = ToolFuncs.OPACITIDISABLE;
        }

        private void ToggleButton_CyclicUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            Button_Update.IsEnabled = true;
            Button_Update.Opacity = ToolFuncs.OPACITIENABLE;
        }

        /// <summary>
        /// Only sets the flag; the read itself runs on the next timer tick.
        /// </summary>
        private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            update = true;
        }

        /// <summary>
        /// Restores both charts to their automatic axis ranges after mouse zooming.
        /// </summary>
        private void Button_ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            plot_Cell.ResetAllAxes();
            plot_Temp.ResetAllAxes();
        }

        /// <summary>
        /// Reads parameters first and the device table only if that succeeded, then builds the rows
        /// and charts. The list, charts and first two LEDs are touched only when both reads
        /// succeed; otherwise they keep their previous content.
        /// </summary>
        async Task read()
        {
            Label_State.Content = ToolFuncs.GetText("Reading");
            bool ok = await def.Source.GetParams(parRead);
            // Stores the parameter values even when `GetParams` reported failure.
            def.Params.SetValues(parRead, ParamSource.Online);
            //read voltages
            int countCell = parRead[0].Value.Int * 2 * 6;
            int countTemp = parRead[0].Value.Int * 2 * 3;

            // The arrays are reallocated only when the count changes. Otherwise old values stay in
            // place and are overwritten device by device below.
            if (CellVoltage.Count() != countCell)
            {
                CellVoltage = new float[countCell];
                // Reallocating also clears the displayed copy to zeros until the next time it is
                // refreshed.
                CellVoltage_shown = new float[countCell];
                categoryAxis_Cell.Labels.Clear();
                // Category labels are "1" to `countCell`, one per column, which gives the `{1}`
                // shown in the tracker.
                for (int i = 0; i < countCell; i++) categoryAxis_Cell.Labels.Add((i + 1).ToString());
            }

            if (Temperature.Count() != countTemp)
            {
                Temperature = new float[countTemp];
                categoryAxis_Temp.Labels.Clear();
                for (int i = 0; i < countTemp; i++) categoryAxis_Temp.Labels.Add((i + 1).ToString());
            }

            // Requests `2N+1` devices, with device 0 ahead of the `2N` cell devices. The span
            // `0x38` is one past the highest offset read below, `0x37`.
            BmsValues values = new BmsValues(0, (short)(parRead[0].Value.Int * 2 + 1), 0x38);
            if (ok) ok = await def.Source.ReadBms(values, null);
            // `commAll` turns false if any device lacks the comm bit. `fail` turns true if any
            // device has a nonzero byte at `0x33`.
            bool commAll = true, fail = false;

            if (ok)
            {
                valueShow = new ObservableCollection<BmsShow>();

                for (uint i = 0; i < values.Count; i++)
                {
                    BmsShow item = new BmsShow();
                    item.address = string.Format("{0}", i);
                    // Bit 0 of the low byte at `0x37` is the comm flag, and bit 1 is the init flag
                    // used to decide which values are shown.
                    bool comm = (values.GetByte1(i, 0x37) & 1) != 0;
                    if (!comm) commAll = false;
                    item.commState = comm ? ToolFuncs.GetText("OK") : ToolFuncs.GetText("Fail");
                    bool init = (values.GetByte1(i, 0x37) & 0x02) != 0;

                    // Device 0 owns no cells or temperatures. Its diagnostic columns are still
                    // filled when init is set, apart from `vtsref`.
                    if (i == 0)
                    {
                        // BMS
                        item.v1 = item.v2 = item.v3 = item.v4 = item.v5 = item.v6 = "-";
                        item.t1 = item.t2 = item.t3 = "-";
                    }
                    else if (!init)
                    {
                        // Marks this device's six cells and three temperatures as NaN, so the
                        // chart code leaves them out of min and max.
                        int index = ((int)i - 1) * 6;
                        CellVoltage[index] = float.NaN;
                        CellVoltage[index + 1] = float.NaN;
                        CellVoltage[index + 2] = float.NaN;
                        CellVoltage[index + 3] = float.NaN;
                        CellVoltage[index + 4] = float.NaN;
                        CellVoltage[index + 5] = float.NaN;
                        item.v1 = item.v2 = item.v3 = item.v4 = item.v5 = item.v6 = "-";
                        index = ((int)i - 1) * 3;
                        Temperature[index] = float.NaN;
                        Temperature[index + 1] = float.NaN;
                        Temperature[index + 2] = float.NaN;
                        item.t1 = item.t2 = item.t3 = "-";
                    }
                    else
                    {
                        // Device `i` maps to cells `(i-1)*6` onward. For example, device 3 fills
                        // cells 12 to 17 from offsets `0x00`, `0x02`, up to `0x0A`, and floats sit
                        // at every second offset.
                        int index = ((int)i - 1) * 6;
                        CellVoltage[index] = values.GetFloat(i, 0x00);
                        CellVoltage[index + 1] = values.GetFloat(i, 0x02);
                        CellVoltage[index + 2] = values.GetFloat(i, 0x04);
                        CellVoltage[index + 3] = values.GetFloat(i, 0x06);
                        CellVoltage[index + 4] = values.GetFloat(i, 0x08);
                        CellVoltage[index + 5] = values.GetFloat(i, 0x0A);
                        item.v1 = $"{CellVoltage[index]:0.000}";
                        item.v2 = $"{CellVoltage[index + 1]:0.000}";
                        item.v3 = $"{CellVoltage[index + 2]:0.000}";
                        item.v4 = $"{CellVoltage[index + 3]:0.000}";
                        item.v5 = $"{CellVoltage[index + 4]:0.000}";
                        item.v6 = $"{CellVoltage[index + 5]:0.000}";

                        // Temperatures come from offsets `0x0C`, `0x0E` and `0x10` into slots
                        // `(i-1)*3` to `(i-1)*3+2`.
                        index = ((int)i - 1) * 3;
                        Temperature[index] = values.GetFloat(i, 0x0C);
                        Temperature[index + 1] = values.GetFloat(i, 0x0E);
                        Temperature[index + 2] = values.GetFloat(i, 0x10);
                        item.t1 = $"{Temperature[index]:0.0}";
                        item.t2 = $"{Temperature[index + 1]:0.0}";
                        item.t3 = $"{Temperature[index + 2]:0.0}";
                    }

                    // Each offset from `0x26` to `0x36` holds two bytes, read as `GetByte1` and
                    // `GetByte2` and shown as two-digit hex.
                    if (init)
                    {
                        item.tdie = string.Format("{0:0.0}", values.GetFloat(i, 0x12));
                        item.vbat = string.Format("{0:0.000}", values.GetFloat(i, 0x14));
                        item.vref2 = string.Format("{0:0.000}", values.GetFloat(i, 0x16));
                        item.vzero = string.Format("{0:0.000}", values.GetFloat(i, 0x18));
                        item.avdd = string.Format("{0:0.000}", values.GetFloat(i, 0x1A));
                        item.vref3 = string.Format("{0:0.000}", values.GetFloat(i, 0x1C));
                        item.dvdd = string.Format("{0:0.000}", values.GetFloat(i, 0x1E));
                        item.vtsref = i == 0 ? "-" : string.Format("{0:0.000}", values.GetFloat(i, 0x20));
                        item.cvdd = string.Format("{0:0.000}", values.GetFloat(i, 0x22));
                        item.avao = string.Format("{0:0.000}", values.GetFloat(i, 0x24));

                        item.sysFault1 = string.Format("0x{0:X2}", values.GetByte1(i, 0x26));
                        item.sysFault2 = string.Format("0x{0:X2}", values.GetByte2(i, 0x26));
                        item.sysFault3 = string.Format("0x{0:X2}", values.GetByte1(i, 0x27));
                        item.toneFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x27));

                        item.uvFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x28));
                        item.ovFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x28));
                        item.utFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x29));
                        item.otFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x29));

                        item.uartFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2A));
                        item.uartRcFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2A));
                        item.uartRrFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2B));
                        item.uartTrFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2B));

                        item.comhFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2C));
                        item.comhRcFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2C));
                        item.comhRrFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2D));
                        item.comhTrFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2D));

                        item.comlFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2E));
                        item.comlRcFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2E));
                        item.comlRrFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x2F));
                        item.comlTrFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x2F));

                        item.otpFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x30));
                        item.railFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x30));
                        item.ovuvBistFault = string.Format("0x{0:X2}", values.GetByte1(i, 0x31));
                        item.otutBistFault = string.Format("0x{0:X2}", values.GetByte2(i, 0x31));

                        item.devStat = string.Format("0x{0:X2}", values.GetByte1(i, 0x32));
                        item.loopStat = string.Format("0x{0:X2}", values.GetByte2(i, 0x32));
                        item.fault = string.Format("0x{0:X2}", values.GetByte1(i, 0x33));
                        item.partId = string.Format("0x{0:X2}", values.GetByte2(i, 0x33));

                        item.cbSwStat = string.Format("0x{0:X2}", values.GetByte1(i, 0x34));
                        item.cbDone = string.Format("0x{0:X2}", values.GetByte2(i, 0x34));
                        item.cbvcCompStat = string.Format("0x{0:X2}", values.GetByte1(i, 0x35));
                        item.cbvcVclowStat = string.Format("0x{0:X2}", values.GetByte2(i, 0x35));

                        item.commStat = string.Format("0x{0:X2}", values.GetByte1(i, 0x36));
                        item.daisyChainStat = string.Format("0x{0:X2}", values.GetByte2(i, 0x36));
                    }
                    else
                    {
                        item.tdie = item.vbat = item.vref2 = item.vzero = item.avdd = item.vref3 = item.dvdd = item.vtsref = item.cvdd = item.avao = "-";
                        item.sysFault1 = item.sysFault2 = item.sysFault3 = item.toneFault = "-";
                        item.uvFault = item.ovFault = item.utFault = item.otFault = "-";
                        item.uartFault = item.uartRcFault = item.uartRrFault = item.uartTrFault = "-";
                        item.comhFault = item.comhRcFault = item.comhRrFault = item.comhTrFault = "-";
                        item.comlFault = item.comlRcFault = item.comlRrFault = item.comlTrFault = "-";
                        item.otpFault = item.railFault = item.ovuvBistFault = item.otutBistFault = "-";
                        item.devStat = item.loopStat = item.fault = item.partId = "-";
                        item.cbDone = item.cbvcCompStat = item.cbvcVclowStat = item.cbSwStat = "-";
                        item.commStat = item.daisyChainStat = "-";
                    }

                    // Checked for every device whether or not it is initialised or communicating,
                    // so stale or unread data at this offset can still set `fail`.
                    if (values.GetByte1(i, 0x33) != 0) fail = true;

                    valueShow.Add(item);
                }
                // A new collection on each read replaces the whole list, so any selection is lost.
                listView_Bms.ItemsSource = valueShow;

                //show voltages
                bool first = true;
                // Min and max take the first non-NaN value. If every value is NaN they stay 0, and
                // the labels show 0.
                float min = 0, max = 0, minAxis = 0;
                float balancing_val = parRead[5].Value.Flt;
                float cellVminNoCb = parRead[6].Value.Flt;
                float cellVmaxNoCb = parRead[7].Value.Flt;
                bool CBisPaused = parRead[8].Value.Int > 0;
                // The reference counts as active below 4.3. At or above it, the line is hidden and
                // the text reports OFF.
                bool balancingActive = balancing_val < 4.3f;
                bool ignoreCBVoltages = ignoreCBVoltagesCheckBox.IsChecked.Value;
                // The displayed copy is refreshed unless the ignore box is checked while balancing
                // is active and not paused. For example, with the box checked, a reference of 3.9
                // and a paused value of 0, the chart keeps its previous snapshot.
                bool updateCBVoltages = !ignoreCBVoltages || !balancingActive || CBisPaused;
                if (updateCBVoltages) { CellVoltage_shown = (float[])CellVoltage.Clone(); }

                columnSeries_Cell.Items.Clear();
                columnSeries_Cell_Bad.Items.Clear();
                // Each cell adds one item to both series, one real and one zero placeholder, so
                // both series stay aligned with the category labels.
                for (int i = 0; i < CellVoltage_shown.Count(); i++)
                {
                    float val = CellVoltage_shown[i];
                    // The pack label groups cells by twelve and the address label by six, so the
                    // first address number equals the device number. For example, cell index 13
                    // gives pack [2, 2] and address [3, 2].
                    string pack = $"[{i / 12 + 1}, {i % 12 + 1}]";
                    string adr = $"[{i / 6 + 1}, {i % 6 + 1}]";

                    // A NaN cell is excluded from min and max, but its value of 0 is still tested
                    // against the limits below. With an undervoltage limit above zero, it
                    // therefore lands in the bad series.
                    if (float.IsNaN(val))
                        val = 0;
                    else if (first) { first = false; max = min = val; }
                    else
                    {
                        if (val < min) min = val;
                        if (val > max) max = val;
                    }

                    // The comparisons are strict, so a value exactly at either limit counts as in
                    // range.
                    if (val < parRead[1].Value.Flt || val > parRead[2].Value.Flt)
                    {
                        columnSeries_Cell.Items.Add(new BmsColumnItem(0, "", ""));
                        columnSeries_Cell_Bad.Items.Add(new BmsColumnItem(val, pack, adr));
                    }
                    else
                    {
                        columnSeries_Cell.Items.Add(new BmsColumnItem(val, pack, adr));
                        columnSeries_Cell_Bad.Items.Add(new BmsColumnItem(0, "", ""));
                    }
                }
                textBlock_VMIN.Text = $"{min:0.000} V";
                textBlock_VMAX.Text = $"{max:0.000} V";
                textBlock_VDELTA.Text = $"{max - min:0.000} V";

                string balancingFormattedText = $"{balancing_val:0.000} V";
                // The axis floor reaches below the balancing reference so its line stays visible,
                // then is rounded down to 0.05 V. For example, a minimum of 3.312 gives 3.30. The
                // ceiling is rounded up to 0.1 V, so a maximum of 3.412 gives 3.5.
                minAxis = min<=balancing_val ? min : balancing_val - 0.001f;
                linearAxis_CellVoltage.Minimum = Math.Floor(minAxis * 20) / 20;
                linearAxis_CellVoltage.Maximum = Math.Ceiling(max * 10) / 10;
                lineAnnotation_CellMin.Y = min;
                lineAnnotation_CellMin.Text = textBlock_VMIN.Text;
                lineAnnotation_CellMin.TextColor = Colors.Blue;
                lineAnnotation_CellMax.Y = max;
                lineAnnotation_CellMax.Text = textBlock_VMAX.Text;
                lineAnnotation_CellMax.TextColor = Colors.Blue;
                lineAnnotation_Balancing.Y = balancing_val;
                lineAnnotation_Balancing.TextColor = Colors.OrangeRed;
                // When balancing is off, a stroke thickness of zero hides the line while its
                // "Balancing OFF" text is still set.
                if (balancingActive)
                {
                    lineAnnotation_Balancing.Text = "Balancing reference: " + balancingFormattedText;
                    lineAnnotation_Balancing.StrokeThickness = 1.0;
                    textBlock_Balancing.Text = balancingFormattedText +", ON";
                }
                else
                {
                    lineAnnotation_Balancing.Text = "Balancing OFF";
                    textBlock_Balancing.Text = balancingFormattedText +", OFF";
                    lineAnnotation_Balancing.StrokeThickness = 0.0;
                }

                //show temperatures
                columnSeries_Temp.Items.Clear();
                // Temperatures follow the same two-series scheme with limits from `parRead[3]` and
                // `parRead[4]`. Pack labels group by six and addresses by three, and no separate
                // displayed copy is kept.
                columnSeries_Temp_Bad.Items.Clear();
                first = true;
                min = 0; max = 0;
                for (int i = 0; i < Temperature.Count(); i++)
                {
                    float val = Temperature[i];
                    string pack = $"[{i / 6 + 1}, {i % 6 + 1}]";
                    string adr = $"[{i / 3 + 1}, {i % 3 + 1}]";

                    if (float.IsNaN(val))
                        val = 0;
                    else if (first) { first = false; max = min = val; }
                    else
                    {
                        if (val < min) min = val;
                        if (val > max) max = val;
                    }

                    if (val < parRead[3].Value.Flt || val > parRead[4].Value.Flt)
                    {
                        columnSeries_Temp.Items.Add(new BmsColumnItem(0, "", ""));
                        columnSeries_Temp_Bad.Items.Add(new BmsColumnItem(val, pack, adr));
                    }
                    else
                    {
                        columnSeries_Temp.Items.Add(new BmsColumnItem(val, pack, adr));
                        columnSeries_Temp_Bad.Items.Add(new BmsColumnItem(0, "", ""));
                    }
                }
                textBlock_TMIN.Text = $"{min:0.0} °C";
                textBlock_TMAX.Text = $"{max:0.0} °C";
                textBlock_TDELTA.Text = $"{max - min:0.0} °C";
                // Axis bounds are rounded outward to 10 °C. For example, a minimum of 23.4 and a
                // maximum of 41.2 give an axis from 20 to 50.
                linearAxis_TempValue.Minimum = Math.Floor(min / 10) * 10;
                linearAxis_TempValue.Maximum = Math.Ceiling(max / 10) * 10;
                lineAnnotation_TempMin.Y = min;
                lineAnnotation_TempMin.Text = textBlock_TMIN.Text;
                lineAnnotation_TempMin.TextColor = Colors.Blue;
                lineAnnotation_TempMax.Y = max;
                lineAnnotation_TempMax.Text = textBlock_TMAX.Text;
                lineAnnotation_TempMax.TextColor = Colors.Blue;
                // Series items and axes were changed directly, so both plots are invalidated to
                // redraw.
                plot_Cell.InvalidatePlot();
                plot_Temp.InvalidatePlot();

                // The comm LED shows OK only if every device had the comm bit set. The fail LED
                // shows invalid if any device had a nonzero fault byte.
                LedComm.Template = commAll ? ToolFuncs.GetIcon("StatusOK") : ToolFuncs.GetIcon("StatusInvalid");
                LedFail.Template = fail ? ToolFuncs.GetIcon("StatusInvalid") : ToolFuncs.GetIcon("StatusOK");
            }
            // `ok` is false if either the parameter read or the device read failed, and the update
            // LED and state label report that.
            if (ok)
            {
                Label_State.Content = "";
                LedUpdate.Template = ToolFuncs.GetIcon("StatusOK");
            }
            else
            {
                Label_State.Content = ToolFuncs.GetText("ReadError");
                LedUpdate.Template = ToolFuncs.GetIcon("StatusInvalid");
            }
        }
    }
}
