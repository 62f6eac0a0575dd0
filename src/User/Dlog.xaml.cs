/*
 * Reads a device's data-log channels into timestamped pages and plots them with OxyPlot, with
 * paging, per-channel axes, settings files and CSV and PNG export. Each timer tick reads one
 * channel through def.Source. ReadData fills tempPage channel by channel and, after the last
 * channel, appends it to pages, which holds at most MAX_PAGES entries. ShowState clamps activePage
 * and refreshes labels and buttons, and ShowDlog redraws the series from that page, so code that
 * changes activePage calls ShowState and then ShowDlog when the shown page changed. The model's
 * axes are kept in a fixed order: Axes[0] is the shared X axis, Axes[1] the shared Y axis and
 * Axes[2 + i] the axis of channel i, and the zoom, pan and reset code depends on that order.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    public partial class Dlog : DeviceControl
    {
        #region DataStructs
        /// <summary>
        /// Per-channel value type taken from the device status. It is consulted only when
        /// def.dlog.type is DLOG_TYPE.VALUE, where it selects how a stored raw value becomes a
        /// number for the plot and the CSV; the cast in ReadData from sw.Type[i] depends on the
        /// numeric order of these members.
        /// </summary>
        public enum DLOG_VAR { FLOAT, U32, I32, U16, I16 }
        /// <summary>
        /// One channel's samples for a page, one Value_ per sample. Every entry is allocated up
        /// front so that ReadData can write into value[i].Uint directly.
        /// </summary>
        private class DlogData
        {
            public Params.Value_[] value;

            public DlogData(int length)
            {
                value = new Params.Value_[length];

                for (int i = 0; i < length; i++)
                    value[i] = new Params.Value_();

            }

        }
        /// <summary>
        /// One captured page: data[c] and type[c] belong to channel c. date is the moment the
        /// object was built, which ReadData does when it starts reading the first channel of the
        /// page.
        /// </summary>
        private class PageData
        {
            public DlogData[] data;
            public DateTime date;
            public DLOG_VAR[] type;

            public PageData(int nrDlog, int length)
            {
                type = new DLOG_VAR[nrDlog];

                data = new DlogData[nrDlog];

                for (int i = 0; i < nrDlog; i++)
                    data[i] = new DlogData(length);

                date = DateTime.Now;

            }

        }
        #endregion

        #region Variables
        /// <summary>
        /// Page history limit. When ReadData appends a page beyond this count, it removes the
        /// oldest page and shifts activePage down so that it keeps pointing at the same page.
        /// </summary>
        private static int MAX_PAGES = 32;
        public PlotModel MyModel { get; private set; }
        /// <summary>
        /// One AxisControl per channel, named "Dlog1", "Dlog2" and so on to match the series
        /// titles. That name is how ToggleButton_Axis_Checked and the settings loader find the
        /// control for a series.
        /// </summary>
        public ObservableCollection<AxisControl> colAxesControl = new ObservableCollection<AxisControl>();
        /// <summary>
        /// Captured pages, oldest first; the entry at activePage is the one shown.
        /// </summary>
        private List<PageData> pages;

        /// <summary>
        /// Index of the channel the next ReadData call reads. A value of 0 means the next read
        /// starts a new page; any other value means a page is half-read, which keeps the timer
        /// reading until the index wraps back to 0.
        /// </summary>
        private short activeDlog = 0;
        /// <summary>
        /// Index into pages of the page shown. It can briefly leave the valid range, for example -1
        /// or pages.Count, and testPage pulls it back.
        /// </summary>
        private short activePage = 0;

        /// <summary>
        /// One-shot read request set by the Update button. The tick clears it when the read of a
        /// new page begins.
        /// </summary>
        private bool update = false;

        /// <summary>
        /// Device status filled by GetDlogSW at the start of each page. ReadData uses its Type
        /// array and its Pointer.
        /// </summary>
        private Params.DlogSW sw = new Params.DlogSW();
        /// <summary>
        /// Result of the last device step. When it is false, the next tick restarts at channel 0
        /// and the state label shows the read-error text.
        /// </summary>
        private bool ok = true;
        /// <summary>
        /// Page under construction between ReadData calls. It joins pages only after its last
        /// channel has been read.
        /// </summary>
        private PageData tempPage;
        #endregion
        #region init
        public Dlog()
        {
            InitializeComponent();
        }

        public override void Init()
        {
            // The picker is used only for its item list: channel i takes the colour at
            // Picker.Items[i], so the list needs at least def.dlog.Count items.
            ColorPicker picker = new ColorPicker();

            MyModel = new PlotModel();
            // The X axis spans the sample indexes 0 to def.dlog.Length and cannot be zoomed or
            // panned past that range.
            MyModel.Axes.Add(new LinearAxis() { Position = AxisPosition.Bottom, Key = "Xcommon", Minimum = 0, AbsoluteMinimum = 0, Maximum = def.dlog.Length, AbsoluteMaximum = def.dlog.Length });

            // Override some default controller bindings
            var controller = PlotView1.ActualController;
            // A left drag draws a zoom rectangle instead of panning. A left or right double click
            // resets the axes at the cursor.
            controller.UnbindMouseDown(OxyMouseButton.Left);
            controller.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            controller.UnbindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2);
            controller.BindMouseDown(OxyMouseButton.Left, OxyModifierKeys.None, 2, PlotCommands.ResetAt);

            controller.UnbindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2);
            controller.BindMouseDown(OxyMouseButton.Right, OxyModifierKeys.None, 2, PlotCommands.ResetAt);
            // Shared Y axis, used when all series are on one axis. It starts with no line, ticks
            // or labels because the series start on their own per-channel axes.
            MyModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Key = "Ycommon", AxislineThickness = 2, TickStyle = TickStyle.None, AxislineStyle = LineStyle.None , LabelFormatter = d => "" });
            // A zoom or pan on the shared Y axis is passed on to every per-channel axis by
            // OnAxisChanged.
            MyModel.Axes[1].AxisChanged += OnAxisChanged;

            MyModel.IsLegendVisible = false;

            // Hovering shows the tracker for the point under the mouse, formatted by each series'
            // TrackerFormatString.
            controller.BindMouseEnter(PlotCommands.HoverTrack);

            controller.BindMouseEnter(new DelegatePlotCommand<OxyMouseEventArgs>((view, plotController, args) =>
                    plotController.AddHoverManipulator(view, new TrackerManipulator(view), args)));

            PlotView1.Controller = controller;

            pages = new List<PageData>();

            // Axis choices offered by every AxisControl: "Y0" to "Y" + (Count - 1), the same keys
            // that the per-channel axes use.
            ObservableCollection<string> AxesT = new ObservableCollection<string>();
            for (int j = 0; j < def.dlog.Count; j++)
                AxesT.Add("Y" + j);

            for (int i = 0; i < def.dlog.Count; i++)
            {
                Color color = (Color)picker.Picker.Items[i];
                OxyColor oxyColor = OxyColor.FromRgb(color.R, color.G, color.B);
                // Axis "Y" + i for channel i. PositionTier i gives it its own tier beside the
                // plot, and its text and line take the channel colour. Because the axes are added
                // in order, this axis sits at index 2 + i.
                MyModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Key = "Y" + i.ToString(), PositionTier = i, AxislineThickness = 2, AxislineStyle = LineStyle.Solid, TextColor = oxyColor, AxislineColor = oxyColor, TicklineColor = oxyColor });
                // By default, series i draws on axis "Y" + i. Tag holds the channel index, and the
                // Title "Dlog" + (i + 1) matches the AxisControl name.
                LineSeries ser = new LineSeries { Title = "Dlog" + (i + 1).ToString(), TrackerFormatString = "{0:0.#####}", YAxisKey = MyModel.Axes[2 + i].Key, Color = oxyColor, Tag = i };
                MyModel.Series.Add(ser);

                AxisControl axsControl = new AxisControl();
                axsControl.ComboBoxOptions = AxesT;
                axsControl.SelectedOption = "Y" + i.ToString();
                axsControl.Name = "Dlog" + (i + 1).ToString();
                colAxesControl.Add(axsControl);

            }

            // Hooks OnAxisChangedSeparate onto every per-channel axis.
            AddOnAxisChanged();

            // The legend items bind to the series objects themselves, so the check boxes and
            // colour pickers in the legend get a LineSeries as their DataContext.
            ItemsControlLegend.ItemsSource = MyModel.Series;

            AxisControlLegend.ItemsSource = colAxesControl;

            // The control becomes active (isUse) only when the device has channels and its source
            // has data logging on. Otherwise ChangeState leaves ready false and the tick returns
            // at once.
            if (def.dlog.Count != 0)
            {
                if (def.Source.useDlog)
                {
                    ToggleButton_Axis.IsChecked = true;

                    this.DataContext = this;

                    foreach (AxisControl iter in colAxesControl)
                    {
                        iter.DataContext = this;
                    }

                    ShowState();
                    ShowDlog();
                    SetVisibility();

                    isUse = true;

                }
            }
        }

        /// <summary>
        /// Re-reads the localised page and no-data texts.
        /// </summary>
        public override void SetLanguage()
        {
            ShowState();
        }
        #endregion

        #region read
        /// <summary>
        /// Each tick reads at most one channel, so a page with three channels takes three ticks.
        /// The timer stays off while the awaits run, so ticks cannot overlap. Communication counts
        /// the read in progress so that Button_ExportPNG_all_Click can wait for it to finish.
        /// </summary>
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!ready)
                return;

            dispatcherTimer.IsEnabled = false;

            Communication++;

            // After a failed step, the page under construction is dropped and the next read starts
            // again at channel 0.
            if (!ok)
                activeDlog = 0;

            // Reading continues while a page is half-read, after an Update click, or on every tick
            // in cyclic mode.
            if ((activeDlog != 0) || update || (ToggleButton_CyclicUpdate.IsChecked == true))
            {
                // Because update is cleared only when a new page starts, one click reads every
                // channel of exactly one page.
                if (activeDlog == 0)
                    update = false;
                if (ToggleButton_Triggered.IsChecked == true)
                    await readTrig();
                else
                    await read();
            }

            // The error text replaces whatever state the read left in the label.
            if (!ok)
                Label_State.Content = ALVOTOR.Tools.ToolFuncs.GetText("ReadError");

            Communication--;

            dispatcherTimer.IsEnabled = true;
        }
        /// <summary>
        /// Reading is allowed only while the device runs and the control is in use. The PNG export
        /// calls this to resume reading after its pause.
        /// </summary>
        public override void ChangeState()
        {
            ready = Run && isUse;
        }

        /// <summary>
        /// Free-running read. Before the first channel it sends SetDlogCW(0) and fetches the status
        /// into sw. After the last channel, once ReadData has wrapped activeDlog back to 0, it
        /// sends SetDlogCW(1). Each step runs only if the step before it succeeded.
        /// </summary>
        public async Task read()
        {

            if (activeDlog == 0)
            {
                ok = await def.Source.SetDlogCW(0);
                if (ok)
                    ok = await def.Source.GetDlogSW(sw, def.dlog.type == DLOG_TYPE.VALUE);
            }

            if (ok)
                ok = await ReadData();

            if (ok && activeDlog == 0)
                ok = await def.Source.SetDlogCW(1);

        }
        /// <summary>
        /// Triggered read. At the start of a page it polls the status; while sw reports running or
        /// triggered, it only shows the waiting text and returns, so the next tick polls again.
        /// Once neither holds, it sends SetDlogCW(2), reads the channels over the following ticks
        /// and sends SetDlogCW(3) after the last one.
        /// </summary>
        public async Task readTrig()
        {
            if (activeDlog == 0)
            {
                ok = await def.Source.GetDlogSW(sw, def.dlog.type == DLOG_TYPE.VALUE);

                if (sw.IsRun() || sw.IsTriger())
                {
                    Label_State.Content = (ALVOTOR.Tools.ToolFuncs.GetText("WaitTrigger"));
                    return;
                }
                if (ok)
                    ok = await def.Source.SetDlogCW(2);
            }
            if (ok)
                ok = await ReadData();

            if (ok && activeDlog == 0)
                ok = await def.Source.SetDlogCW(3);
        }

        /// <summary>
        /// Reads channel activeDlog into tempPage and then advances activeDlog. It returns false
        /// only when the device read fails.
        /// </summary>
        public async Task<bool> ReadData()
        {
            if (activeDlog == 0)
            {
                // The channel types come from the status read just before, so all channels of a
                // page share one status snapshot.
                tempPage = new PageData(def.dlog.Count, def.dlog.Length);

                for (int i = 0; i < def.dlog.Count; i++)
                    tempPage.type[i] = (DLOG_VAR)sw.Type[i];
            }
            // The label shows the channel number 1-based.
            Label_State.Content=ALVOTOR.Tools.ToolFuncs.GetText("ReadDlog") + " " + (activeDlog + 1);

            // Requests def.dlog.Length values for channel activeDlog.
            ParamValues pv = new ParamValues(0, activeDlog, (short)def.dlog.Length);

            if (!await def.Source.ReadDlog(pv))
                return false;

            // On float channels, values beyond ±7.9228164e+27 are clamped to that bound before
            // they are stored.
            if ((def.dlog.type == DLOG_TYPE.FLOAT32) || ((def.dlog.type == DLOG_TYPE.VALUE) && (tempPage.type[activeDlog] == DLOG_VAR.FLOAT)))
            {
                for (int i = 0; i < pv.Values.Length; i++)
                {
                       if (pv.Values[i].Flt >= 7.9228164e+27f)
                        pv.Values[i].Flt = 7.9228164e+27f;
                       else if (pv.Values[i].Flt <= -7.9228164e+27f)
                        pv.Values[i].Flt = -7.9228164e+27f;
                }
            }

            // The device buffer is circular: sw.Pointer marks where copying starts, and the copy
            // wraps round the end. With Length 4 and Pointer 2, the stored order is device entries
            // 2, 3, 0, 1. A Pointer at or past Length starts the copy at 0.
            int pointer;
            if (sw.Pointer < def.dlog.Length)
                pointer = sw.Pointer;
            else
                pointer = 0;

            for (int i = 0; i < def.dlog.Length; i++)
            {
                // Only the Uint member is copied. ShowDlog and WriteCSVData later read Flt, Int or
                // the low 16 bits of the same entries, according to the page type.
                tempPage.data[activeDlog].value[i].Uint = pv.Values[pointer].Uint;

                if (++pointer >= def.dlog.Length)
                    pointer = 0;
            }

            // After the last channel the page is complete: activeDlog returns to 0 and the page is
            // appended.
            if (++activeDlog >= def.dlog.Count)
            {
                var changeShow = false;
                activeDlog = 0;

                // The view follows new data only when the newest page, or no page, was shown. With
                // no pages yet, activePage goes from 0 to 1, and testPage in ShowState brings it
                // back to 0 once the first page has been added. A user browsing an older page
                // stays on it.
                if (activePage + 1 >= pages.Count)
                {
                    activePage++;
                    changeShow = true;
                }

                pages.Add(tempPage);

                // Example: with 32 pages and index 31 shown, activePage becomes 32 and the new
                // page makes 33 entries. Index 0 is dropped and activePage returns to 31, the
                // newest page. If index 4 had been shown instead, it becomes 3, which is the same
                // page as before.
                if (pages.Count > MAX_PAGES)
                {
                    pages.RemoveAt(0);
                    activePage--;
                }

                // ShowState runs on every completed page so that the page count and buttons update
                // even when the plot keeps showing an older page.
                ShowState();

                if (changeShow)
                    ShowDlog();
                Label_State.Content = "";
            }

            return true;

        }
        #endregion

        /// <summary>
        /// Clamps activePage into 0 to pages.Count - 1, ending at 0 when there are no pages. The
        /// upper bound is applied first and sets -1 on an empty list; the lower bound then corrects
        /// it.
        /// </summary>
        private void testPage()
        {
            if (activePage >= pages.Count)
                activePage = (short)(pages.Count - 1);

            if (activePage < 0)
                activePage = 0;
        }
        /// <summary>
        /// Updates the page label, the time text and the navigation buttons from the clamped
        /// activePage, dimming disabled buttons. It does not touch the plot.
        /// </summary>
        private void ShowState()
        {
            testPage();
            string temp;
            if (pages.Count == 0)
                temp = ALVOTOR.Tools.ToolFuncs.GetText("NoData");
            else
            {
                // Page numbers are shown 1-based: the third of ten pages shows as 3/10, followed
                // by the page date.
                temp = ALVOTOR.Tools.ToolFuncs.GetText("Page") + ": " + (activePage + 1).ToString() + "/" + pages.Count.ToString();
                temp += " " + pages[activePage].date.ToString("F");

                txt_Time.Text = pages[activePage].date.ToString("d") + " | " + pages[activePage].date.ToString("T") + " | " + ALVOTOR.Tools.ToolFuncs.GetText("Page") + ": " + (activePage + 1).ToString();
            }

            Label_Page.Content = temp;

            Button_PrevPage.IsEnabled = (activePage != 0);
            Button_PrevPage.Opacity = Button_PrevPage.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            Button_NextPage.IsEnabled = (activePage + 1 < pages.Count);
            Button_NextPage.Opacity = Button_NextPage.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            Button_FirstPage.IsEnabled = (activePage != 0);
            Button_FirstPage.Opacity = Button_FirstPage.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            Button_LastPage.IsEnabled = (activePage + 1 < pages.Count);
            Button_LastPage.Opacity = Button_LastPage.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;

            SetVisibility();
        }
        /// <summary>
        /// Zero alignment is offered only while per-channel axes are on. The export and delete
        /// actions need at least one page.
        /// </summary>
        private void SetVisibility()
        {
            ToggleButton_AxisZero.IsEnabled = (ToggleButton_Axis.IsChecked == true);
            ToggleButton_AxisZero.Opacity = ToggleButton_AxisZero.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            AxisControlLegend.Visibility = ToggleButton_Axis.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            ExportDataSingle.IsEnabled = (pages.Count() != 0);
            ExportDataSingle.Opacity = ExportDataSingle.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            ExportDataAll.IsEnabled = (pages.Count() != 0);
            ExportDataAll.Opacity = ExportDataAll.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            ExportImageSingle.IsEnabled = (pages.Count() != 0);
            ExportImageSingle.Opacity = ExportImageSingle.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            ExportImageAll.IsEnabled = (pages.Count() != 0);
            ExportImageAll.Opacity = ExportImageAll.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
            DelPages.IsEnabled = (pages.Count() != 0);
            DelPages.Opacity = DelPages.IsEnabled ? ALVOTOR.Tools.ToolFuncs.OPACITIENABLE : ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
        }

        #region SW_OXY
        /// <summary>
        /// Shows a per-channel axis only when a visible series draws on it; the shared X and Y axes
        /// are left as they are. Being static with the control passed in, it changes only that
        /// control's model.
        /// </summary>
        public static void AxesVisibility(Dlog dataContext)
        {
            var used = false;
            foreach (var axis in dataContext.MyModel.Axes)
            {
                used = false;
                for (int i = 0; i < dataContext.def.dlog.Count; i++)
                {
                    // Series i belongs to channel i, as created in Init.
                    var ser = dataContext.MyModel.Series[i] as LineSeries;
                    if ((axis.Key == ser.YAxisKey) && ser.IsVisible)
                    {
                        used = true;
                        break;
                    }

                }

                if (axis.Key == "Ycommon" || axis.Key == "Xcommon")
                {

                }
                else if (used)
                    axis.IsAxisVisible = true;
                else
                    axis.IsAxisVisible = false;
            }
        }
        /// <summary>
        /// Rebuilds every series from the shown page, using the sample index as X. The case chain
        /// picks the conversion: DLOG_TYPE.FLOAT32 or a FLOAT channel uses Flt, INT32 or I32 uses
        /// Int, U32 uses Uint, I16 and U16 take the low 16 bits, and any other case falls back to
        /// Int.
        /// </summary>
        private void ShowDlog()
        {
            for (int i = 0; i < def.dlog.Count; i++)
                (MyModel.Series[i] as LineSeries).Points.Clear();

            // With no pages, the emptied series are drawn and the axes are reset.
            if (pages.Count == 0)
            {
                MyModel.ResetAllAxes();
                MyModel.InvalidatePlot(true);
            }
            else
            {

                testPage();

                for (int i = 0; i < def.dlog.Count; i++)
                {

                    if ((def.dlog.type == DLOG_TYPE.FLOAT32) || ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[activePage].type[i] == DLOG_VAR.FLOAT)))
                    {
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, pages[activePage].data[i].value[j].Flt));  
                    }
                    else if ((def.dlog.type == DLOG_TYPE.INT32) || ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[activePage].type[i] == DLOG_VAR.I32)))
                    {
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, pages[activePage].data[i].value[j].Int));
                    }
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[activePage].type[i] == DLOG_VAR.U32))
                    {
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, pages[activePage].data[i].value[j].Uint));
                    }
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[activePage].type[i] == DLOG_VAR.I16))
                    {
                        // The low 16 bits are read as signed: a stored 0x0000FFFF shows as -1
                        // here, while the U16 branch below shows it as 65535.
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, (short)(pages[activePage].data[i].value[j].Uint & 0xFFFF)));
                    }
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[activePage].type[i] == DLOG_VAR.U16))
                    {
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, (ushort)(pages[activePage].data[i].value[j].Uint & 0xFFFF)));
                    }
                    else
                    {
                        for (int j = 0; j < pages[activePage].data[i].value.Length; j++)
                            (MyModel.Series[i] as LineSeries).Points.Add(new DataPoint(j, pages[activePage].data[i].value[j].Int));
                    }
                }

                // true makes OxyPlot re-read the series data, which is needed after the point
                // lists have changed.
                MyModel.InvalidatePlot(true);

            }
        }

        /// <summary>
        /// Subscribes OnAxisChangedSeparate on the per-channel axes (index 2 and up), skipping
        /// sender; with no sender, every one is subscribed. RemoveOnAxisChanged unsubscribes the
        /// same set, so the two are used as a pair.
        /// </summary>
        private void AddOnAxisChanged(object sender = null)
        {
            for (int i = 2; i < MyModel.Axes.Count; i++)
            {
                if (MyModel.Axes[i] != (sender as Axis))
                    MyModel.Axes[i].AxisChanged += OnAxisChangedSeparate;
            }
        }

        private void RemoveOnAxisChanged(object sender = null)
        {
            for (int i = 2; i < MyModel.Axes.Count; i++)
            {
                if (MyModel.Axes[i] != (sender as Axis))
                    MyModel.Axes[i].AxisChanged -= OnAxisChangedSeparate;
            }
        }
        /// <summary>
        /// Passes a zoom or pan of the shared Y axis on to each per-channel axis. The per-channel
        /// handlers are unhooked first so that the ZoomAt and Pan calls below do not trigger
        /// OnAxisChangedSeparate, and they are hooked again at the end.
        /// </summary>
        private void OnAxisChanged(object sender, AxisChangedEventArgs arg)
        {
            RemoveOnAxisChanged();

            if (arg.ChangeType == AxisChangeTypes.Zoom)
            {
                LinearAxis tempAxis = sender as LinearAxis;
                // Recovers the range before the change, the zoom factor amp = old range / new
                // range, and the fixed point of the zoom as a fraction of the new range. Example:
                // 0..10 zoomed to 2..7 gives amp 2, fixed point 4 and fraction (4 - 2) / 5 = 0.4.
                // Each axis is then zoomed by 2 around the point 40% up its own range.
                double oldMin = tempAxis.ActualMinimum - arg.DeltaMinimum;
                double oldMax = tempAxis.ActualMaximum - arg.DeltaMaximum;
                double amp = (oldMax - oldMin) / (tempAxis.ActualMaximum - tempAxis.ActualMinimum);
                double zoomPoint = (tempAxis.ActualMinimum * amp - oldMin) / (amp - 1);
                zoomPoint = (zoomPoint - tempAxis.ActualMinimum) / (tempAxis.ActualMaximum - tempAxis.ActualMinimum);

                for (int i = 2; i < MyModel.Axes.Count; i++)
                {
                    MyModel.Axes[i].ZoomAt(amp, (MyModel.Axes[i].ActualMaximum - MyModel.Axes[i].ActualMinimum) * zoomPoint + MyModel.Axes[i].ActualMinimum);
                }
            }
            if (arg.ChangeType == AxisChangeTypes.Pan)
            {
                LinearAxis tempAxis = sender as LinearAxis;
                // DeltaMinimum times Scale turns the data shift into a screen distance, so every
                // axis moves by the same number of pixels whatever its own scale.
                double panKoef = arg.DeltaMinimum * tempAxis.Scale;

                for (int i = 2; i < MyModel.Axes.Count; i++)
                {
                    MyModel.Axes[i].Pan(-panKoef);
                }

            }

            AddOnAxisChanged();
        }

        /// <summary>
        /// With zero alignment on, keeps the value 0 at the same height on all per-channel axes.
        /// Only the other axes are unhooked, so the sender keeps its handler while the others are
        /// moved without re-entering this method.
        /// </summary>
        private void OnAxisChangedSeparate(object sender, AxisChangedEventArgs arg)
        {
            if (ToggleButton_AxisZero.IsChecked == false)
                return;

            RemoveOnAxisChanged(sender);

            if (arg.ChangeType == AxisChangeTypes.Zoom)
            {
                LinearAxis tempAxisO = sender as LinearAxis;

                for (int i = 2; i < MyModel.Axes.Count; i++)
                {
                    // Pan moves an axis by a screen distance. After this shift, ActualMinimum ×
                    // Scale equals the sender's value on every axis, which puts 0 at the same
                    // screen height as on the sender.
                    if (MyModel.Axes[i] != (sender as Axis))
                        MyModel.Axes[i].Pan(MyModel.Axes[i].ActualMinimum * MyModel.Axes[i].Scale - tempAxisO.ActualMinimum * tempAxisO.Scale);
                }

            }
            if (arg.ChangeType == AxisChangeTypes.Pan)
            {
                LinearAxis tempAxis = sender as LinearAxis;
                // The same pixel-distance pan as in OnAxisChanged, applied to every per-channel
                // axis except the one that was moved.
                double panKoef = arg.DeltaMinimum * tempAxis.Scale;

                for (int i = 2; i < MyModel.Axes.Count; i++)
                {
                    if (MyModel.Axes[i] != (sender as Axis))
                        MyModel.Axes[i].Pan(-panKoef);
                }

            }

            AddOnAxisChanged(sender);
        }
        #endregion SW_OXY

        #region SW_EVENTS
        /// <summary>
        /// In cyclic mode the Update button is disabled because every tick reads anyway.
        /// </summary>
        private void ToggleButton_CyclicUpdate_Checked(object sender, RoutedEventArgs e)
        {
            Button_Update.IsEnabled = false;
            Button_Update.Opacity = ALVOTOR.Tools.ToolFuncs.OPACITIDISABLE;
        }

        private void ToggleButton_CyclicUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            Button_Update.IsEnabled = true;
            Button_Update.Opacity = ALVOTOR.Tools.ToolFuncs.OPACITIENABLE;
        }

        /// <summary>
        /// Requests one page; the next tick starts reading it.
        /// </summary>
        private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            update = true;
        }

        /// <summary>
        /// Switches to one axis per series. Each series whose title matches an AxisControl name
        /// takes the axis chosen there, and axes that no visible series uses are hidden. The shared
        /// Y axis moves to the right with no line, ticks or labels.
        /// </summary>
        private void ToggleButton_Axis_Checked(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < def.dlog.Count; i++)
            {
                foreach (AxisControl iter in colAxesControl)
                {
                    LineSeries ser = MyModel.Series[i] as LineSeries;
                    if (iter.Name == ser.Title)
                    {
                        ser.YAxisKey = iter.SelectedOption;
                    }
                }
            }

            AxesVisibility(this);

            MyModel.Axes[1].Position = AxisPosition.Right;
            MyModel.Axes[1].AxislineStyle = LineStyle.None;
            MyModel.Axes[1].TickStyle = TickStyle.None;

            MyModel.Axes[1].LabelFormatter = d => ""; /* label formatter */
            this.Button_ResetZoom_Click(sender, e);
            SetVisibility();

        }

        /// <summary>
        /// Switches back to one shared axis: every series draws on Axes[1], the per-channel axes
        /// are hidden, and the shared axis is shown on the left with ticks and labels.
        /// </summary>
        private void ToggleButton_Axis_Unchecked(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < def.dlog.Count; i++)
            {
                var ser = MyModel.Series[i] as LineSeries;
                ser.YAxisKey = MyModel.Axes[1].Key;
                MyModel.Axes[2 + i].IsAxisVisible = false;
            }

            MyModel.Axes[1].Position = AxisPosition.Left;
            MyModel.Axes[1].AxislineStyle = LineStyle.Solid;
            MyModel.Axes[1].TickStyle = TickStyle.Outside;

            MyModel.Axes[1].LabelFormatter = null;
            MyModel.Axes[1].IsAxisVisible = true;

            this.Button_ResetZoom_Click(sender, e);

            SetVisibility();
        }

        /// <summary>
        /// Aligns every per-channel axis to Axes[2] straight away by replaying a zoom of zero size
        /// through the same handler that keeps the axes aligned afterwards.
        /// </summary>
        private void ToggleButton_AxisZero_Checked(object sender, RoutedEventArgs e)
        {
            OnAxisChangedSeparate(MyModel.Axes[2], new AxisChangedEventArgs(AxisChangeTypes.Zoom, 0, 0));
            MyModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Resets all axes to their data ranges. With zero alignment on, it then extends each
        /// per-channel axis at one end. min and max are the smallest ActualMinimum / Scale and the
        /// largest ActualMaximum / Scale across the per-channel axes.
        /// </summary>
        private void Button_ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            MyModel.ResetAllAxes();

            if (ToggleButton_AxisZero.IsChecked == false)
            {
                MyModel.InvalidatePlot(true);
                return;
            }

            double min = MyModel.Axes[2].ActualMinimum / MyModel.Axes[2].Scale;
            double max = MyModel.Axes[2].ActualMaximum / MyModel.Axes[2].Scale;
            double temp;

            for (int i = 1; i < def.dlog.Count; i++)
            {
                temp = MyModel.Axes[2 + i].ActualMinimum / MyModel.Axes[2 + i].Scale;

                if (temp < min)
                    min = temp;

                temp = MyModel.Axes[2 + i].ActualMaximum / MyModel.Axes[2 + i].Scale;
                if (temp > max)
                    max = temp;

            }

            // Each axis is widened at one end only: at the top if that gives it the common ratio
            // min/max, otherwise at the bottom. Example with min/max = -0.5 and an axis of 0..10:
            // the top test gives 0, which is not above 10; the bottom test gives 10 × -0.5 = -5,
            // which is below 0, so Minimum becomes -5 and the axis spans -5..10.
            for (int i = 0; i < def.dlog.Count; i++)
            {
                temp = MyModel.Axes[2 + i].ActualMinimum / min * max;

                if (temp > MyModel.Axes[2 + i].ActualMaximum)
                {
                    MyModel.Axes[2 + i].Maximum = temp;
                    continue;
                }

                temp = MyModel.Axes[2 + i].ActualMaximum / max * min;

                if (temp < MyModel.Axes[2 + i].ActualMinimum)
                {
                    MyModel.Axes[2 + i].Minimum = temp;
                    continue;
                }

            }

            // false redraws with the new limits without re-reading the series data.
            MyModel.InvalidatePlot(false);
        }
        #endregion

        #region FileHandler
        /// <summary>
        /// Writes the view settings as semicolon-separated lines: "s;count", then "d;title;axis
        /// key;colour;flag" for each series (1 visible, 2 hidden), then "y;key;min;max" for each
        /// axis, with numbers in the save culture. The UTF-8 encoder writes a byte order mark.
        /// </summary>
        private void Button_Save_Settings_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = ALVOTOR.Tools.ToolFuncs.GetText("DlogFiles") + " (*.vd)|*.vd";
            saveFileDialog.Title = ALVOTOR.Tools.ToolFuncs.GetText("TrendSaveSettingsTitle");
            saveFileDialog.FileName = "Dlog.vd";
            if (saveFileDialog.ShowDialog() != true)
                return;

            try
            {
                FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true));

                sw.Write("s;{0}\r\n", def.dlog.Count);
                for (int i = 0; i < def.dlog.Count; i++)
                {
                    LineSeries ser = MyModel.Series[i] as LineSeries;
                    sw.Write("d;{0};{1};{2};{3}\r\n",
                  ser.Title, ser.YAxisKey, ser.Color, (ser.IsVisible ? 1 : 2));
                }
                foreach (Axis item in MyModel.Axes)
                {
                    sw.Write("y;{0};{1};{2}\r\n",
                    item.Key, item.ActualMinimum.ToString(ParamsColection.GetCulture(ParamFormat.Save)), item.ActualMaximum.ToString(ParamsColection.GetCulture(ParamFormat.Save)));
                }

                sw.Close();
                fs.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads a settings file line by line, switching on the first letter of the first field;
        /// lines with other letters are ignored. A count line that differs from def.dlog.Count
        /// stops reading and leaves the method before the axes are refreshed.
        /// </summary>
        private void Button_Open_Settings_Click(object sender, RoutedEventArgs e)
        {
           
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = ALVOTOR.Tools.ToolFuncs.GetText("DlogFiles") + " (*.vd)|*.vd";
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                string line;

                using (StreamReader sr = new StreamReader(dlg.FileName))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();

                        if (line.Length == 0)
                            continue;

                        string[] words = line.Split(';');

                        // Lower-casing lets "S", "D" and "Y" match as well.
                        string cmd = words[0].Trim().ToLower();

                        switch (cmd[0])
                        {
                            case 's':
                                int tempInt;
                                // TryParse leaves 0 when the field is not a number.
                                Int32.TryParse(words[1], out tempInt);
                                if (tempInt != def.dlog.Count)
                                    return;
                                break;
                            // Applies the saved axis key (field 2) to the AxisControl whose name
                            // equals the series title in field 1.
                            case 'd':
                                int tempInt0;
                                Int32.TryParse(words[4], NumberStyles.Integer, ParamsColection.GetCulture(ParamFormat.Save), out tempInt0);

                                for (int i = 0; i < def.dlog.Count; i++)
                                {
                                    LineSeries ser = MyModel.Series[i] as LineSeries;
                                    foreach (AxisControl iter in colAxesControl)
                                    {
                                        if (ser.Title == words[1] && iter.Name == words[1])
                                        {
                                            iter.SelectedOption = words[2];
                                        }
                                    }
                                }
                                break;
                            // Restores the saved visible range of the axis with the matching key;
                            // a bound that fails to parse becomes 0.
                            case 'y':
                                double tempL;
                                double.TryParse(words[2], NumberStyles.Float, ParamsColection.GetCulture(ParamFormat.Save), out tempL);

                                double tempH;
                                double.TryParse(words[3], NumberStyles.Float, ParamsColection.GetCulture(ParamFormat.Save), out tempH);

                                foreach (Axis item in MyModel.Axes)
                                {
                                    if (item.Key == words[1])
                                    {
                                        item.Zoom(tempH, tempL);
                                    }
                                }
                                break;

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Runs whether the load finished normally or with a reported error, and hides axes
            // that no visible series uses.
            AxesVisibility(this);
            MyModel.InvalidatePlot(false);

        }

        /// <summary>
        /// Exports the shown page as CSV. The suggested file name holds that page's number and the
        /// date of the newest page.
        /// </summary>
        private void Button_ExportCSV_one_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = ALVOTOR.Tools.ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv";

            var time = DateTime.Now;
            if (pages.Count != 0)
                time = pages.Last().date;

            // The suggested name has the form "dlog_PAGE_3_yyyy_MM_dd_HH_mm_ss" when page 3 is
            // shown.
            saveFileDialog.FileName = "dlog_PAGE_" + (activePage + 1).ToString() + time.ToString("_yyyy_MM_dd_HH_mm_ss");
            saveFileDialog.DefaultExt = "csv";

            if (saveFileDialog.ShowDialog() != true)
                return;


            try
            {
                // false overwrites an existing file; the UTF-8 encoder writes a byte order mark.
                using (StreamWriter sw = new StreamWriter(saveFileDialog.FileName, false, new UTF8Encoding(true)))
                {
                    sw.WriteLine("- DLOGS - PAGE {0} -", activePage + 1);
                    string header = "Date;Time;Number;";
                    for (int i = 0; i < def.dlog.Count; i++)
                        header += "Dlog" + (i + 1).ToString() + ";";

                    sw.WriteLine(header);

                    WriteCSVData(activePage, sw);


                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Exports every page into one CSV under a single header, with the pages one after another,
        /// oldest first.
        /// </summary>
        private void Button_ExportCSV_all_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = ALVOTOR.Tools.ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv";

            var time = DateTime.Now;
            if (pages.Count != 0)
                time = pages.Last().date;

            saveFileDialog.FileName = "dlog_" + time.ToString("yyyy_MM_dd_HH_mm_ss");
            saveFileDialog.DefaultExt = "csv";

            if (saveFileDialog.ShowDialog() != true)
                return;


            try
            {
                using (StreamWriter sw = new StreamWriter(saveFileDialog.FileName, false, new UTF8Encoding(true)))
                {
                    sw.WriteLine("- DLOGS -");
                    string header = "Date;Time;Number;";
                    for (int i = 0; i < def.dlog.Count; i++)
                        header += "Dlog" + (i + 1).ToString() + ";";

                    sw.WriteLine(header);

                    for (int j = 0; j < pages.Count; j++)
                    {
                        WriteCSVData((short)j, sw);
                    }
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one row per sample index of a page: the page date and time (the same on every
        /// row), the sample index, then each channel's value. Everything uses the save culture and
        /// ends with a trailing semicolon. The type dispatch matches ShowDlog, so the file and the
        /// plot show the same numbers.
        /// </summary>
        private void WriteCSVData(short page, StreamWriter sw)
        {
            for (int i = 0; i < def.dlog.Length; i++)
            {
                string line = "";

                line += pages[page].date.ToString("d", ParamsColection.GetCulture(ParamFormat.Save)) + ";";
                line += pages[page].date.ToString("t", ParamsColection.GetCulture(ParamFormat.Save)) + ";";
                line += i.ToString() + ";";

                for (int j = 0; j < def.dlog.Count; j++)
                {
                    if ((def.dlog.type == DLOG_TYPE.FLOAT32) || ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[page].type[j] == DLOG_VAR.FLOAT)))
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save), "{0};", pages[page].data[j].value[i].Flt);
                    else if ((def.dlog.type == DLOG_TYPE.INT32) || ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[page].type[j] == DLOG_VAR.I32)))
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save),"{0};", pages[page].data[j].value[i].Int);
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[page].type[j] == DLOG_VAR.U32))
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save),"{0};", pages[page].data[j].value[i].Uint);
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[page].type[j] == DLOG_VAR.I16))
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save),"{0};", (short)(pages[page].data[j].value[i].Uint & 0xFFFF));
                    else if ((def.dlog.type == DLOG_TYPE.VALUE) && (pages[page].type[j] == DLOG_VAR.U16))
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save),"{0};", (ushort)(pages[page].data[j].value[i].Uint & 0xFFFF));
                    else
                        line += string.Format(ParamsColection.GetCulture(ParamFormat.Save),"{0};", pages[page].data[j].value[i].Int);
                }
                sw.WriteLine(line);


            }
        }

        /// <summary>
        /// Saves the current view of DlogGrid as a PNG at the screen's device resolution. The
        /// suggested name holds the shown page's date.
        /// </summary>
        private void Button_ExportPNG_one_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = ALVOTOR.Tools.ToolFuncs.GetText("PNGFiles") + " (*.png)|*.png";

            var time = DateTime.Now;
            if (pages.Count != 0)
                time = pages[activePage].date;

            saveFileDialog.FileName = "dlog_" + time.ToString("yyyy_MM_dd_HH_mm_ss");
            saveFileDialog.DefaultExt = "png";

            if (saveFileDialog.ShowDialog() != true)
                return;

            try
            {
                Size size = new Size(DlogGrid.ActualWidth, DlogGrid.ActualHeight);
                if (size.IsEmpty)
                {
                    MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("Unknow"), ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                PresentationSource source = PresentationSource.FromVisual(this);
                if (source == null)
                {
                    MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("Unknow"), ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // TransformToDevice gives the display scale. At 150 % M11 is 1.5, so the DPI
                // becomes 144 and a grid 800 units wide becomes 1200 pixels.
                double dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                double dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;

                RenderTargetBitmap result = new RenderTargetBitmap((int)(size.Width * source.CompositionTarget.TransformToDevice.M11), (int)(size.Height * source.CompositionTarget.TransformToDevice.M22), dpiX, dpiY, PixelFormats.Pbgra32);

                DrawingVisual drawingvisual = new DrawingVisual();
                using (DrawingContext context = drawingvisual.RenderOpen())
                {

                    // Painting the grid through a VisualBrush onto a new DrawingVisual draws it at
                    // the origin of the bitmap, whatever its place in the window.
                    context.DrawRectangle(new VisualBrush(DlogGrid), null, new Rect(new Point(), size));
                    context.Close();
                }

                result.Render(drawingvisual);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(result));
                using (FileStream stream = File.Create(saveFileDialog.FileName))
                {
                    encoder.Save(stream);
                }



            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Saves one PNG per page by showing each page in turn and capturing DlogGrid, then
        /// restores the page that was shown before. DlogSaving is displayed while this runs.
        /// </summary>
        private async void Button_ExportPNG_all_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = ALVOTOR.Tools.ToolFuncs.GetText("PNGFiles") + " (*.png)|*.png";

            saveFileDialog.FileName = "dlog_image";
            saveFileDialog.DefaultExt = "png";

            if (saveFileDialog.ShowDialog() != true)
                return;

            // Remembered so that this page can be shown again after the loop.
            short shownPage = activePage;
            
            DlogSaving.Visibility = Visibility.Visible;
            // Reading pauses while the pages are shown one by one, and a read already under way
            // is let finish first, so no page is added or dropped during the export.
            ready = false;
            while (Communication > 0)
                await Task.Delay(50);
            for (int i = 0; i < pages.Count; i++)
            {
                activePage = (short)i;
                ShowState();
                ShowDlog();

                // The pause lets WPF lay out and render the newly drawn page before it is
                // captured.
                await Task.Delay(250);

                // An error on one page shows a message, and the loop goes on with the next page.
                try
                {
                    Size size = new Size(DlogGrid.ActualWidth, DlogGrid.ActualHeight);
                    if (size.IsEmpty)
                    {
                        MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("Unknow"), ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
                        // Returning here leaves the saving overlay visible and does not restore
                        // the original page; reading goes on again.
                        ChangeState();
                        return;
                    }

                    PresentationSource source = PresentationSource.FromVisual(this);
                    if (source == null)
                    {
                        MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("Unknow"), ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
                        ChangeState();
                        return;
                    }

                    double dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                    double dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;

                    RenderTargetBitmap result = new RenderTargetBitmap((int)(size.Width * source.CompositionTarget.TransformToDevice.M11), (int)(size.Height * source.CompositionTarget.TransformToDevice.M22), dpiX, dpiY, PixelFormats.Pbgra32);

                    DrawingVisual drawingvisual = new DrawingVisual();
                    using (DrawingContext context = drawingvisual.RenderOpen())
                    {

                        context.DrawRectangle(new VisualBrush(DlogGrid), null, new Rect(new Point(), size));
                        context.Close();
                    }

                    result.Render(drawingvisual);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(result));
                    // Each file takes the date of the page being captured.
                    var time = DateTime.Now;
                    if (pages.Count != 0)
                        time = pages[activePage].date;

                    // Each file name is the chosen name plus the page date and the 1-based page
                    // number, in the chosen folder: "dlog_image" + "_yyyy_MM_dd_HH_mm_ss" +
                    // "_Page_3" + ".png".
                    var path = (Path.GetDirectoryName(saveFileDialog.FileName) + "\\" + Path.GetFileNameWithoutExtension(saveFileDialog.FileName)) + time.ToString("_yyyy_MM_dd_HH_mm_ss") + "_Page_" + (i + 1) + Path.GetExtension(saveFileDialog.FileName);

                    using (FileStream stream = File.Create(path))
                    {
                        encoder.Save(stream);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, ALVOTOR.Tools.ToolFuncs.GetText("Save"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Brings back the page shown before the export, hides the overlay and lets reading
            // resume.
            activePage = shownPage;
            ShowState();
            ShowDlog();

            DlogSaving.Visibility = Visibility.Collapsed;
            ChangeState();
        }

        /// <summary>
        /// Only a Yes answer clears the pages; No and Cancel both keep them. After clearing,
        /// ShowState resets activePage to 0 and ShowDlog empties the plot.
        /// </summary>
        private void Button_DeletePages_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBoxResult.Yes != MessageBox.Show(ALVOTOR.Tools.ToolFuncs.GetText("DeletePagesConfirm"), ALVOTOR.Tools.ToolFuncs.GetText("Delete"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                return;

            pages.Clear();
            ShowState();
            ShowDlog();
        }
        #endregion

        #region PageButtons
        /// <summary>
        /// Each page button sets activePage, lets ShowState clamp it, and redraws only if the
        /// clamped index differs from the previous one.
        /// </summary>
        private void Button_FirstPage_Click(object sender, RoutedEventArgs e)
        {
            short prevPage = activePage;
            activePage = 0;
            ShowState();
            if (prevPage != activePage)
                ShowDlog();
        }

        private void Button_PrevPage_Click(object sender, RoutedEventArgs e)
        {
            short prevPage = activePage;
            activePage--;
            ShowState();
            if (prevPage != activePage)
                ShowDlog();
        }

        /// <summary>
        /// Pressing Next on the last page raises activePage past the end; ShowState clamps it back,
        /// the index is unchanged and the plot is not redrawn.
        /// </summary>
        private void Button_NextPage_Click(object sender, RoutedEventArgs e)
        {
            short prevPage = activePage;
            activePage++;
            ShowState();
            if (prevPage != activePage)
                ShowDlog();
        }

        private void Button_LastPage_Click(object sender, RoutedEventArgs e)
        {
            short prevPage = activePage;
            activePage = (short)(pages.Count() - 1);
            ShowState();
            if (prevPage != activePage)
                ShowDlog();
        }
        #endregion

        #region CheckBox
        /// <summary>
        /// The check box's DataContext is the series it controls. Axis visibility is recomputed
        /// only in per-channel axes mode, where the shared axis carries no scale.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;

            LineSeries ser = checkbox.DataContext as LineSeries;

            ser.IsVisible = true;

            if (ToggleButton_Axis.IsChecked == true)
                AxesVisibility(this);

            MyModel.InvalidatePlot(false);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;

            var ser = checkbox.DataContext as LineSeries;

            ser.IsVisible = false;

            if (ToggleButton_Axis.IsChecked == true)
                AxesVisibility(this);

            MyModel.InvalidatePlot(false);
        }
        #endregion

        #region ComboBox

        /// <summary>
        /// Recolours the series and the axis it was last drawn on. YAxis is the axis OxyPlot
        /// resolved for the series, which can be the shared Y axis.
        /// </summary>
        private void ColorPicker_ColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
        {
            ColorPicker picker = sender as ColorPicker;
            var ser = picker.DataContext as LineSeries;

            // ConvertBack turns the WPF Color into an OxyColor.
            ser.Color = (OxyColor)(new OxyColorConverter().ConvertBack(e.NewValue, typeof(OxyColor), null, null));
            var yAxis = ser.YAxis;
            yAxis.TextColor = ser.Color;
            yAxis.AxislineColor = ser.Color;
            yAxis.TicklineColor = ser.Color;

            MyModel.InvalidatePlot(false);
        }
        #endregion
    }
}
