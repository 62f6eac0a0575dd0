using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Records chosen parameters of open devices and plots them against time. A recording is kept
    /// as .vt files in the temporary folder (TrendFile) until it is saved; Open_File shows a .vt
    /// file again.
    /// </summary>
    public partial class Trend : Item
    {
        #region [Variables]..............................................................
        ObservableCollection<TrendItem> trends = new ObservableCollection<TrendItem>();
        ObservableCollection<AxisItem> axes = new ObservableCollection<AxisItem>();
        PlotModel model = new PlotModel();
        DateTimeAxis timeAxis = new DateTimeAxis { Position = AxisPosition.Bottom };
        // Width of the time window, which follows the newest sample while recording. It is
        // written with the settings and taken from a user's zoom.
        TimeSpan span = TimeSpan.FromMinutes(10);
        bool moving = false;
        TrendFile trendFile = null;
        TrendFileWriter writer = null;
        TrendLoadItem load = null;
        // The page shows a loaded file, not a recording of its own.
        bool history = false;
        bool runLoaded = false;
        DeviceDef lastSelDev = null;
        short lastId = 0;
        #endregion

        #region [Init]...................................................................
        public Trend()
        {
            InitializeComponent();
            ErrorClose = false;
            Image = ToolFuncs.GetIcon("IcoMonitor");
            file = ToolFuncs.GetText("Trend");
            // TrendItem expects the time axis first, and "Ycommon" for series without an axis.
            model.Axes.Add(timeAxis);
            model.Axes.Add(new LinearAxis { Key = "Ycommon", IsAxisVisible = false });
            timeAxis.AxisChanged += TimeAxis_AxisChanged;
            MoveTime(DateTime.Now);
            plotView.Model = model;
            listView_Trends.ItemsSource = trends;
            listView_Axes.ItemsSource = axes;
            TabControl_Trend.SelectedIndex = 1;
            SetVisibility();
            dispatcherTimer.Start();
        }

        public ObservableCollection<AxisItem> Axes { get { return axes; } }

        public override void SetLanguage()
        {
            foreach (TrendItem item in trends)
                item.Name = item.dev.Params.GetName(item.Id);
            reconnectTable.SetLanguage();
        }

        /// <summary>
        /// Opens a .vt file in a new page. Its devices are first mapped to connections in the
        /// Reconnect table; ReconnectOk then rebuilds the axes and trends and replays the values.
        /// With run, recording goes on at once with the loaded trends.
        /// </summary>
        public static void Open_File(string file, bool run)
        {
            SortedList<uint, string> errors = new SortedList<uint, string>();
            TrendLoadItem load = new TrendLoadItem();
            load.ReadFile(file, errors);

            if (errors.Count != 0)
            {
                string msg = ToolFuncs.GetText("InvalidData") + "\r\n";
                MessageBoxResult res;
                foreach (var err in errors) msg += $"{ToolFuncs.GetText("Line")} {err.Key}: {err.Value}\r\n";
                if (load.listConnect.Count != 0)
                {
                    msg += ToolFuncs.GetText("ContinueQuestion");
                    res = Message.Show(msg, ToolFuncs.GetText("Open"), MessageBoxButton.YesNoCancel);
                }
                else res = Message.Show(msg, ToolFuncs.GetText("Open"), MessageBoxButton.OKCancel);
                if (res != MessageBoxResult.Yes) return;
            }
            Trend trend = new Trend();
            trend.file = file;
            trend.load = load;
            trend.runLoaded = run;
            trend.reconnectTable.ReconnectOk += trend.ReconnectOk;
            trend.TabControl_Trend.SelectedIndex = 0;
            trend.reconnectTable.AddConnections(load.listConnect);
            MainWindow.AppWindow.AddItem(trend);
        }
        #endregion

        #region [Events Functions].......................................................
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.IsEnabled = false;

            // A new day goes on in a new file of the recording, again with the settings first, so
            // that each file reads on its own.
            if (Run && !trendFile.IsSameDay())
            {
                writer.OpenNewFile(trendFile);
                trendFile.numOfFiles++;
                writer.WriteSettings(devices, trends, axes, span);
                writer.WriteStart();
            }

            List<DeviceDef> devs = new List<DeviceDef>(devices);
            foreach (DeviceDef dev in devs)
            {
                if (!Run) break;
                ParamList par = new ParamList(true);
                par.AddParam(new ParamValue(dev.stateId[(int)STATE_ID.SW], 0));
                par.AddParam(new ParamValue(dev.stateId[(int)STATE_ID.SADA], 0));
                short sada = (short)dev.Params.GetValue(dev.stateId[(int)STATE_ID.SADA], 0);
                foreach (TrendItem item in trends) if (item.dev == dev) par.AddParam(new ParamValue(item.Id, sada));

                bool ok = await dev.Source.GetParams(par);
                if (ok) dev.Params.SetValues(par);
                DateTime now = DateTime.Now;
                // Stopped during the read: the writer is closed already.
                if (!Run) break;

                sada = (short)dev.Params.GetValue(dev.stateId[(int)STATE_ID.SADA], 0);
                for (int i = 0; i < trends.Count; i++)
                {
                    TrendItem item = trends[i];
                    if (item.dev != dev) continue;
                    item.Image = dev.GetStateIcon();
                    if (!ok)
                    {
                        // A failed read breaks the line; the file keeps it as an empty value.
                        item.LastNG = true;
                        writer.WriteValue(i + 1, now, "");
                        continue;
                    }
                    double value = dev.Params.GetFltValue(item.Id, sada);
                    double time = DateTimeAxis.ToDouble(now);
                    item.AddValueUnmasked(time, value);
                    item.AddValueCache(time, value);
                    item.ParamValue = dev.Params.GetStrValueFull(item.Id, sada, ParamSource.Online, ParamFormat.Current, false);
                    writer.WriteValue(i + 1, now, value);
                }
            }
            if (Run) MoveTime(DateTime.Now);
            tbStatus.Text = trendFile == null ? "" : trendFile.GetFileStatus(Run, history);
            dispatcherTimer.IsEnabled = true;
        }

        private void TimeAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (moving) return;
            // A zoom or pan by the user sets the width kept while following the newest samples.
            double width = timeAxis.ActualMaximum - timeAxis.ActualMinimum;
            if (width > 0) span = TimeSpan.FromDays(width);
            RedrawTrends();
        }

        private void ReconnectOk(object sender, RoutedEventArgs e)
        {
            Dictionary<int, AxisItem> loadAxes = new Dictionary<int, AxisItem>();
            foreach (TrendLoadItem.LoadAxes la in load.loadAxes)
                loadAxes.Add(la.AxisIndex, AddAxis(new AxisItem(la.AxisName, la.Colour, la.Max, la.Min)));

            // As in Monitor, trends of devices left without a connection are skipped, and so are
            // their values.
            List<TrendItem> loaded = new List<TrendItem>();
            foreach (TrendLoadItem.LoadTrends lt in load.loadTrends)
            {
                DeviceDef dev = load.conName[lt.s_ConIndex].devNew;
                TrendItem item = null;
                if (dev != null)
                {
                    if (dev.Params == null) ParamsColection.CreateParam(dev);
                    item = AddTrend(dev, lt.ParamID, lt.Colour);
                    if (item != null && lt.AxisIndex != 0) item.Axis = loadAxes[lt.AxisIndex];
                }
                loaded.Add(item);
            }
            foreach (TrendLoadItem.LoadValues v in load.loadValues)
            {
                TrendItem item = loaded[v.TrendIndex];
                if (item == null) continue;
                if (v.NG)
                {
                    item.LastNG = true;
                    continue;
                }
                double time = DateTimeAxis.ToDouble(v.Time);
                item.AddValueUnmasked(time, v.Value);
                item.AddValueCache(time, v.Value);
            }
            if (load.timeSpan > TimeSpan.Zero) span = load.timeSpan;

            // The time axis shows the whole file.
            double min = double.MaxValue, max = double.MinValue;
            foreach (TrendItem item in trends)
                if (item.GetMinMaxTimeCache(out double tMin, out double tMax))
                {
                    min = Math.Min(min, tMin);
                    max = Math.Max(max, tMax);
                }
            if (max >= min) ZoomTime(min < max ? min : max - span.TotalDays, max);
            else RedrawTrends();

            // A loaded file counts as saved; the files stay where they are.
            history = true;
            trendFile = new TrendFile(Path.GetDirectoryName(file), "trend");
            trendFile.DataLoad();
            trendFile.numOfFiles = 1;
            TabControl_Trend.SelectedIndex = 1;

            var current = MainWindow.AppWindow.GetActual();
            if (reconnectTable.CheckBox_OpenDevices.IsChecked == true)
            {
                foreach (var dev in devices)
                {
                    MainWindow.AppWindow.OpenDevice(dev);
                }
            }
            MainWindow.AppWindow.SetActual(current);
            SetVisibility();
            if (runLoaded) Button_Start_Click(null, null);
        }
        #endregion

        #region [Interface Functions]....................................................
        private void SetVisibility()
        {
            Enable(Button_Save, trendFile != null && !trendFile.IsSaved());
            Enable(Button_Start, !Run && trends.Count > 0);
            Enable(Button_Stop, Run);
            // The trends are fixed while recording, because the v lines number them.
            Enable(Button_Add, !Run);
            Enable(Button_Remove, !Run && listView_Trends.SelectedItem != null);
        }

        private static void Enable(Button button, bool enable)
        {
            button.IsEnabled = enable;
            button.Opacity = enable ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            Save();
            SetVisibility();
        }

        /// <summary>
        /// Moves the files of the recording from the temporary folder to a chosen folder; a
        /// running recording goes on there.
        /// </summary>
        public override bool onSave()
        {
            if (trendFile == null || trendFile.IsSaved()) return false;
            OpenFolderDialog fd = new OpenFolderDialog();
            if (fd.ShowDialog() != true) return false;
            if (!trendFile.SaveTrends(fd.FolderName, null, writer)) return false;
            file = trendFile.GetPath();
            return true;
        }

        /// <summary>
        /// A recording closed without saving leaves no temporary files.
        /// </summary>
        public override Task onClose()
        {
            if (writer != null && !writer.IsClosed()) writer.CloseStream();
            if (trendFile != null && !trendFile.IsSaved()) trendFile.DeleteTrends();
            return base.onClose();
        }

        private void Button_Start_Click(object sender, RoutedEventArgs e)
        {
            // The first start makes a new recording in the temporary folder. A start after a stop
            // opens the next file of the same recording, so each file holds one run with its own
            // settings.
            if (writer == null)
            {
                trendFile = new TrendFile(TrendFile.TempFolderPath, "trend");
                writer = new TrendFileWriter(trendFile.GetPath(), false);
                history = false;
            }
            else writer = new TrendFileWriter(trendFile.GetNewPath(), false);
            trendFile.numOfFiles++;
            // The day check compares its last two calls: both are taken now, for this file.
            trendFile.IsSameDay();
            trendFile.IsSameDay();
            writer.WriteSettings(devices, trends, axes, span);
            writer.WriteStart();
            foreach (TrendItem item in trends) item.LastNG = true;
            Run = true;
            Changing = !trendFile.IsSaved();
            SetVisibility();
        }

        private void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            Run = false;
            writer.CloseStream();
            SetVisibility();
        }

        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            SelectParam sp = new SelectParam(MainWindow.AppWindow.GetDevices(), lastSelDev, lastId, AddParam);
            sp.ShowDialog();
            if (sp.DialogResult != true) return;

            lastSelDev = sp.selectedDevices[0];
            lastId = sp.selectedId;
            foreach (DeviceDef dev in sp.selectedDevices) AddParam(dev, sp.selectedId);
        }

        private bool AddParam(DeviceDef dev, short Id)
        {
            OxyColor col = model.DefaultColors[trends.Count % model.DefaultColors.Count];
            TrendItem item = AddTrend(dev, Id, col);
            if (item == null) return false;
            // A new trend gets its own value axis in its colour; the axis column can share one.
            item.Axis = AddAxis(new AxisItem(item.Name, col, 0, 0));
            SetVisibility();
            return true;
        }

        private TrendItem AddTrend(DeviceDef dev, short Id, OxyColor col)
        {
            if (dev == null || dev.Params == null || !dev.Params.IsParam(Id)) return null;
            foreach (TrendItem old in trends)
                if (old.dev == dev && old.Id == Id)
                {
                    listView_Trends.SelectedItem = old;
                    return null;
                }

            // The device is registered first, so the recording reads it and writes its c line.
            devices.AddDevice(dev);
            TrendItem item = new TrendItem() { oxyModel = model, dev = dev, Id = Id, Name = dev.Params.GetName(Id), DeviceName = dev.GetFullName(true), oxyCol = col, Show = true };
            trends.Add(item);
            listView_Trends.SelectedItem = item;
            return item;
        }

        private AxisItem AddAxis(AxisItem axis)
        {
            // The value axes stand side by side on the left.
            axis.Axis.PositionTier = axes.Count;
            axis.PropertyChanged += (s, e) => model.InvalidatePlot(false);
            model.Axes.Add(axis.Axis);
            axes.Add(axis);
            return axis;
        }

        private void Button_Remove_Click(object sender, RoutedEventArgs e)
        {
            TrendItem item = listView_Trends.SelectedItem as TrendItem;
            if (item == null) return;
            item.ClearCache();
            trends.Remove(item);

            // The axis and the device go with their last trend.
            bool axisUsed = false, devUsed = false;
            foreach (TrendItem other in trends)
            {
                axisUsed |= other.Axis == item.Axis;
                devUsed |= other.dev == item.dev;
            }
            if (!axisUsed && item.Axis != null)
            {
                model.Axes.Remove(item.Axis.Axis);
                axes.Remove(item.Axis);
            }
            if (!devUsed) devices.RemoveDevice(item.dev);
            model.InvalidatePlot(false);
            SetVisibility();
        }

        private void listView_Trends_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetVisibility();
        }

        // Moves the time window to end at the given time, keeping its width.
        private void MoveTime(DateTime end)
        {
            ZoomTime(DateTimeAxis.ToDouble(end - span), DateTimeAxis.ToDouble(end));
        }

        private void ZoomTime(double min, double max)
        {
            moving = true;
            timeAxis.Zoom(min, max);
            moving = false;
            RedrawTrends();
        }

        // The plotted points depend on the time window (TrendItem.UpdateSeriesData).
        private void RedrawTrends()
        {
            foreach (TrendItem item in trends) item.UpdateSeriesData(true);
            model.InvalidatePlot(true);
        }
        #endregion
    }

    /// <summary>
    /// Shows a trend's OxyColor as a brush in the trend list.
    /// </summary>
    public class TrendColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            OxyColor c = (OxyColor)value;
            return new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
