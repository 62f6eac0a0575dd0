/*
 * Shows a live table of selected device parameters, polled on the dispatcher timer, and saves or
 * loads that selection as a semicolon-separated text file. Open_File turns a file into connection
 * records and parameter requests and hands the connections to the reconnect table. Only when
 * ReconnectOk fires are the parameters added and polling started. Rows enter through AddParam,
 * which also registers their device in the shared devices list. Removed rows wait in delItems
 * until RemoveParams, called from the timer tick, drops devices no row still uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for Monitor.xaml
    /// </summary>
    public partial class Monitor : Item
    {
        #region [Variables]..............................................................
        /// <summary>
        /// Rows bound to the list view; each pairs a device with one parameter id, and a pair
        /// appears at most once.
        /// </summary>
        ObservableCollection<MonitorItem> items = new ObservableCollection<MonitorItem>();
        /// <summary>
        /// Default view over items, used for grouping by device name and for Refresh after a state
        /// icon changes.
        /// </summary>
        CollectionView view;
        /// <summary>
        /// Parameter lines read by Open_File, kept until ReconnectOk can map each one to its
        /// reconnected device.
        /// </summary>
        List<MonitorLoadItem> LoadListId = new List<MonitorLoadItem>();
        /// <summary>
        /// Rows already removed from items whose devices have not yet been checked and pruned by
        /// RemoveParams.
        /// </summary>
        List<MonitorItem> delItems = new List<MonitorItem>();
        /// <summary>
        /// Set to ask the next timer tick to recompute column widths.
        /// </summary>
        bool resize = false;
        /// <summary>
        /// Device and id last picked in SelectParam, passed back as that dialog's starting
        /// selection.
        /// </summary>
        DeviceDef lastSelDev = null;
        short lastId = 0;
        #endregion

        #region [Init]...................................................................
        /// <summary>
        /// A null file name gives a new empty monitor that shows tab 1 and runs at once. With a
        /// file, tab 0 with the reconnect table is shown and polling waits for ReconnectOk. The
        /// timer starts in both cases.
        /// </summary>
        public Monitor(string fileName)
        {
            InitializeComponent();
            ErrorClose = false;
            Image = ToolFuncs.GetIcon("IcoMonitor");
            listView_Params.ItemsSource = items;
            // Taken after ItemsSource is set, so it is the same view the list view displays.
            view = (CollectionView)CollectionViewSource.GetDefaultView(listView_Params.ItemsSource);
            if (fileName == null)
            {
                file = ToolFuncs.GetText("Monitor");
                TabControl_Monitor.SelectedIndex = 1;
                Run = true;
            }
            else
            {
                file = fileName;
                reconnectTable.ReconnectOk += ReconnectOk;
                TabControl_Monitor.SelectedIndex = 0;
                Run = false;
            }
            SetVisibility();
            dispatcherTimer.Start();
        }
        /// <summary>
        /// Rebuilds names and value texts from the values already cached on each device, without a
        /// new read, so the text follows the current language.
        /// </summary>
        public override void SetLanguage()
        {
            foreach (MonitorItem item in items)
            {
                item.Name = item.dev.Params.GetName(item.Id);

                // The device's cached SADA state value is passed as the index to GetStrValueFull,
                // as the timer tick does.
                short sada = (short)item.dev.Params.GetValue(item.dev.stateId[(int)STATE_ID.SADA], 0);
                item.ParamValue = item.dev.Params.GetStrValueFull(item.Id, sada, ParamSource.Online, ParamFormat.Current, false);
            }
            resize = true;
            SetVisibility();
            SetColumnSize();
            reconnectTable.SetLanguage();
        }
        /// <summary>
        /// Each line is a record whose first key letter picks its kind: s (setting, only zoom is
        /// applied), c (key;connection type;connection string;address;device type;version) or p
        /// (key;connection key;parameter id). Blank lines are skipped. Any other line, or one with
        /// too few fields, is listed as an error with its line number.
        /// </summary>
        public static void Open_File(string file)
        {
            SortedList<uint, string> errors = new SortedList<uint, string>();
            Dictionary<string, ReconnectData> connections = new Dictionary<string, ReconnectData>();
            ObservableCollection<ReconnectData> reconnectList = new ObservableCollection<ReconnectData>();
            Monitor monitor = new Monitor(file);

            using (StreamReader sr = new StreamReader(file))
            {
                string line;
                uint lineNr = 0;
                while ((line = sr.ReadLine()) != null)
                {
                    lineNr++;
                    bool error = true;
                    line = line.Trim();
                    if (line.Length == 0) continue;

                    string[] parts = line.Split(';');
                    string key = parts[0].Trim().ToLower();
                    // An empty key gives '\0', which matches no kind, so the line is reported as
                    // an error.
                    char type = key.Length > 0 ? key[0] : '\0';
                    if (type == 's' && parts.Length >= 3)
                    {
                        if (parts[1].Trim().ToLower() == "zoom")
                        {
                            // A zoom outside 6..80 or not a number is ignored without counting as
                            // an error.
                            if (ushort.TryParse(parts[2], out ushort zoom) && zoom >= 6 && zoom <= 80) monitor.listView_Params.FontSize = zoom;
                        }
                        error = false;
                    }
                    else if (type == 'c' && parts.Length >= 6)
                    {
                        CONNECT_TYPE connectType = CONNECT_TYPE.COM;
                        byte address = 0;
                        ushort devType = 0;
                        double ver = 0;
                        bool ok = true;
                        // Connection keys are compared trimmed but with their original case, so C1
                        // and c1 are different keys. A repeated key makes the later line an error.
                        if (ok && connections.ContainsKey(parts[0].Trim())) ok = false;
                        if (ok && !Connection.GetConnectType(parts[1], out connectType)) ok = false;
                        if (ok && !byte.TryParse(parts[3], out address)) ok = false;
                        if (ok && !ushort.TryParse(parts[4], out devType)) ok = false;
                        DeviceDef dev = new DeviceDef(address);
                        if (ok && !dev.FindDevice(devType)) ok = false;
                        if (ok && !ParamsColection.DecodeReal(parts[5], out ver)) ok = false;
                        if (ok)
                        {
                            // The version is stored in thousandths. For example, 1.234 in the file
                            // becomes 1234, and onSave writes it back as 1234 / 1000.0 with three
                            // decimals, rounded as in the search.
                            dev.Version = (int)(ver * 1000 + 0.5);
                            ReconnectData rd = new ReconnectData() { connectType = connectType, connect = parts[2].Trim(), devOld = dev };
                            reconnectList.Add(rd);
                            connections.Add(parts[0].Trim(), rd);
                        }
                        error = !ok;
                    }
                    else if (type == 'p' && parts.Length >= 3)
                    {
                        bool ok = true;
                        short id = 0;
                        // Connections are filled in file order, so a p line that names a key from
                        // a later or failed c line is an error.
                        if (ok && !connections.ContainsKey(parts[1].Trim())) ok = false;
                        if (ok && !short.TryParse(parts[2], out id)) ok = false;
                        if (ok)
                        {
                            monitor.LoadListId.Add(new MonitorLoadItem() { Id = id, connection = connections[parts[1].Trim()] });
                        }
                        error = !ok;
                    }
                    // Line numbers only grow, so each key added to errors is unique.
                    if (error) errors.Add(lineNr, line);
                }
            }

            // With at least one valid connection the user may continue (Yes). Otherwise only OK or
            // Cancel is offered, and neither equals Yes, so any error then abandons the open. The
            // timer is stopped so the discarded monitor stops ticking.
            if (errors.Count != 0)
            {
                string msg = ToolFuncs.GetText("InvalidData") + "\r\n";
                MessageBoxResult res;
                foreach (var err in errors) msg += $"{ToolFuncs.GetText("Line")} {err.Key}: {err.Value}\r\n";
                if (reconnectList.Count != 0)
                {
                    msg += ToolFuncs.GetText("ContinueQuestion");
                    res = Message.Show(msg, ToolFuncs.GetText("Open"), MessageBoxButton.YesNoCancel);
                }
                else res = Message.Show(msg, ToolFuncs.GetText("Open"), MessageBoxButton.OKCancel);
                if (res != MessageBoxResult.Yes) { monitor.dispatcherTimer.Stop(); return; }
            }
            monitor.reconnectTable.AddConnections(reconnectList);
            MainWindow.AppWindow.AddItem(monitor);
        }
        #endregion

        #region [Events Functions].......................................................
        /// <summary>
        /// The timer is disabled while the async reads run and re-enabled at the end, so ticks
        /// never overlap. For each device, one request reads the SW and SADA state values together
        /// with every monitored id, then each row's text and icon are updated.
        /// </summary>
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            bool refresh = false;

            dispatcherTimer.IsEnabled = false;

            List<DeviceDef> devs = new List<DeviceDef>();
            // Works on a copy because RemoveParams inside the loop can remove devices from the
            // shared list; the Contains check skips those.
            foreach (var dev in devices) devs.Add(dev);
            foreach (var dev in devs)
            {
                // Stops when polling is paused or the tab is not active. Devices after the break
                // are not read on this tick.
                if (!Run || !Active) break;
                if (!devices.Contains(dev)) continue;

                ParamList par = new ParamList(true);
                par.AddParam(new ParamValue(dev.stateId[(int)STATE_ID.SW], 0));
                par.AddParam(new ParamValue(dev.stateId[(int)STATE_ID.SADA], 0));
                // Item reads use the SADA value cached from the previous poll. The value read now
                // is used for display below.
                short sada = (short)dev.Params.GetValue(dev.stateId[(int)STATE_ID.SADA], 0);
                foreach (var item in items) if (item.dev == dev) par.AddParam(new ParamValue(item.Id, sada));

                if (await dev.Source.GetParams(par)) dev.Params.SetValues(par);
                RemoveParams();

                foreach (var item in items)
                {
                    if (item.dev != dev) continue;
                    sada = (short)item.dev.Params.GetValue(item.dev.stateId[(int)STATE_ID.SADA], 0);
                    string OldParamValue = item.ParamValue;
                    item.ParamValue = item.dev.Params.GetStrValueFull(item.Id, sada, ParamSource.Online, ParamFormat.Current, false);
                    // A row whose text changed is painted yellow for one tick; the next tick with
                    // an unchanged value sets it back to transparent.
                    item.BckgColor = OldParamValue != item.ParamValue ? (SolidColorBrush)new BrushConverter().ConvertFrom("#ffffff00") :
                                                                        (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");

                    ControlTemplate icon = item.dev.GetStateIcon();
                    // Icon changes are collected so the view is refreshed once after the loop
                    // rather than for each row.
                    if (item.Image != icon)
                    {
                        item.Image = icon;
                        refresh = true;
                    }
                }
            }
            // Also runs when the loop broke early or there were no devices, so pending removals
            // are still pruned.
            RemoveParams();

            if (refresh) view.Refresh();
            if (Active)
            {
                tbStatus.Text = listView_Params.SelectedItem == null ? "" : (listView_Params.SelectedItem as MonitorItem).dev.Source.GetStateConnection();
            }
            if (resize)
            {
                resize = false;
                SetColumnSize();
            }
            dispatcherTimer.IsEnabled = true;
        }
        #endregion

        #region [Interface Functions]....................................................
        /// <summary>
        /// Each button's opacity follows its enabled state. Save, Start/Stop, Remove and zoom need
        /// at least one row. Up and Down also need grouping to be off.
        /// </summary>
        private void SetVisibility()
        {
            Button_Save.IsEnabled = items.Count > 0;
            Button_Save.Opacity = Button_Save.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Duplicate.IsEnabled = listView_Params.SelectedIndex >= 0;
            Button_Duplicate.Opacity = Button_Duplicate.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Start.IsEnabled = !Run && items.Count > 0;
            Button_Start.Opacity = Button_Start.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Stop.IsEnabled = Run && items.Count > 0;
            Button_Stop.Opacity = Button_Stop.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Remove.IsEnabled = items.Count > 0;
            Button_Remove.Opacity = Button_Remove.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_ZoomIn.IsEnabled = items.Count > 0;
            Button_ZoomIn.Opacity = Button_ZoomIn.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_ZoomOut.IsEnabled = items.Count > 0;
            Button_ZoomOut.Opacity = Button_ZoomOut.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Up.IsEnabled = listView_Params.SelectedIndex > 0 && Button_Group.IsChecked == false;
            Button_Up.Opacity = Button_Up.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
            Button_Down.IsEnabled = listView_Params.SelectedIndex >= 0 && listView_Params.SelectedIndex < items.Count - 1 && Button_Group.IsChecked == false;
            Button_Down.Opacity = Button_Down.IsEnabled ? ToolFuncs.OPACITIENABLE : ToolFuncs.OPACITIDISABLE;
        }
        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }
        /// <summary>
        /// Writes the format Open_File reads: a ver setting, the zoom, one c line per device
        /// numbered from 1 in devices order, then one p line per row in display order that names
        /// its device by that number. Returns false if the dialog is cancelled; file is updated
        /// only after the write.
        /// </summary>
        public override bool onSave()
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.Filter = ToolFuncs.GetText("MonitorFiles") + " (*.vm)|*.vm";
            fd.InitialDirectory = Path.GetDirectoryName(file);
            fd.FileName = file;
            if (fd.ShowDialog() != true) return false;

            using (StreamWriter st = new StreamWriter(fd.FileName, false, new System.Text.UTF8Encoding(true)))
            {
                st.WriteLine("s;ver;1");
                // FontSize is written with no decimals, matching the ushort that Open_File parses
                // back.
                st.WriteLine($"s;zoom;{listView_Params.FontSize:0}");
                for (int i = 0; i < devices.Count; i++)
                {
                    double ver = devices[i].Version / 1000.0;
                    st.WriteLine($"c{i + 1};{devices[i].Source.connectionType.ToString()};{devices[i].Source.GetConnectionFull};{devices[i].Address};{devices[i].type};{ver.ToString("F3", ParamsColection.GetCulture(ParamFormat.Save))}");
                }
                for (int i = 0; i < items.Count; i++)
                {
                    int c = 0;
                    // Finds the position of the row's device in devices to form its c key, e.g.
                    // the second device gives c2.
                    for (; c < devices.Count; c++) if (devices[c] == items[i].dev) break;
                    st.WriteLine($"p{i + 1};c{c + 1};{items[i].Id}");
                }
                st.Flush();
                file = fd.FileName;
            }

            return true;
        }
        private void Button_Start_Click(object sender, RoutedEventArgs e)
        {
            Run = true;
            SetVisibility();
        }
        private void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            Run = false;
            SetVisibility();
        }
        /// <summary>
        /// Offers the selected row's parameter id for other devices picked in SelectDevice. Devices
        /// that already show that id only get their row selected.
        /// </summary>
        private void Button_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            int i = listView_Params.SelectedIndex;
            if (i >= 0 && i < items.Count)
            {
                MonitorItem item = listView_Params.SelectedItem as MonitorItem;
                SelectDevice sd = new SelectDevice(MainWindow.AppWindow.GetDevices());
                sd.Filter(item.dev, item.Id);
                sd.ShowDialog();
                if (sd.DialogResult != true) return;
                AddParams(sd.selectedDevices, item.Id);
            }
        }
        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            // AddParam is passed as a callback, so the dialog can add rows while open. Its changed
            // flag is merged even when it is cancelled.
            SelectParam sp = new SelectParam(MainWindow.AppWindow.GetDevices(), lastSelDev, lastId, AddParam);
            sp.ShowDialog();
            Changing |= sp.changed;
            if (sp.DialogResult != true) return;

            lastSelDev = sp.selectedDevices[0];
            lastId = sp.selectedId;
            AddParams(sp.selectedDevices, sp.selectedId);
        }
        /// <summary>
        /// Returns true if at least one new row was added; only then is the monitor marked changed
        /// and relaid out.
        /// </summary>
        private bool AddParams(List<DeviceDef> devs, short id)
        {
            bool add = false;
            foreach (var item in devs) add |= AddParam(item, id);
            if (add)
            {
                Changing = true;
                resize = true;
                SetVisibility();
                SetColumnSize();
            }
            return add;
        }
        /// <summary>
        /// Rejects a null device or an id the device does not know. An existing device and id pair
        /// is selected instead of duplicated. The first value text uses index 0, not the current
        /// SADA value, until the next tick replaces it.
        /// </summary>
        private bool AddParam(DeviceDef dev, short Id)
        {
            if (dev == null || !dev.Params.IsParam(Id)) return false;
            foreach (var item in items)
                if (item.dev == dev && item.Id == Id)
                {
                    listView_Params.SelectedItem = item;
                    return false;
                }

            // Registers the device in the shared list so the timer tick polls it.
            devices.AddDevice(dev);

            MonitorItem it = new MonitorItem();
            it.dev = dev;
            it.DeviceName = it.dev.GetFullName(true);
            it.Id = Id;
            it.Name = it.dev.Params.GetName(it.Id);
            it.ParamValue = it.dev.Params.GetStrValueFull(it.Id, 0, ParamSource.Online, ParamFormat.Current, false);
            it.BckgColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");

            items.Add(it);
            listView_Params.SelectedItem = it;
            return true;
        }
        /// <summary>
        /// The device stays in devices until RemoveParams runs. Selection stays at the same index,
        /// or moves to the new last row, e.g. removing row 4 of 4 selects row 3. Removing the last
        /// row clears Changing.
        /// </summary>
        private void Button_Remove_Click(object sender, RoutedEventArgs e)
        {
            int i = listView_Params.SelectedIndex;
            if (i >= 0 && i < items.Count)
            {
                var item = listView_Params.SelectedItem as MonitorItem;
                items.Remove(item);
                delItems.Add(item);
                if (i >= items.Count) i = items.Count - 1;
                if (i >= 0) listView_Params.SelectedIndex = i;
                Changing = items.Count > 0;

                SetVisibility();
            }
        }
        /// <summary>
        /// Drops a removed row's device only when no remaining row uses it. The Contains check
        /// keeps a device removed twice from being removed again.
        /// </summary>
        private void RemoveParams()
        {
            foreach (var it in delItems)
            {
                bool used = false;
                foreach (var item in items) if (item.dev == it.dev) used = true;
                if (!used && devices.Contains(it.dev)) devices.RemoveDevice(it.dev);
            }
            if (delItems.Count != 0) Changing = items.Count > 0;
            delItems.Clear();
        }
        private void Button_Open_Click(object sender, RoutedEventArgs e)
        {
            if (listView_Params.SelectedItem != null)
            {
                MonitorItem mi = listView_Params.SelectedItem as MonitorItem;
                MainWindow.AppWindow.OpenDevice(mi.dev);
            }
        }
        /// <summary>
        /// Groups rows by DeviceName and hides the icon and device headers, as each group already
        /// names its device.
        /// </summary>
        private void Button_Group_Checked(object sender, RoutedEventArgs e)
        {
            HeaderIcon.Visibility = Visibility.Hidden;
            HeaderDevice.Visibility = Visibility.Hidden;
            SetColumnSize();
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("DeviceName");
            view.GroupDescriptions.Add(groupDescription);
            SetVisibility();
        }
        private void Button_Group_Unchecked(object sender, RoutedEventArgs e)
        {
            HeaderIcon.Visibility = Visibility.Visible;
            HeaderDevice.Visibility = Visibility.Visible;
            SetColumnSize();
            view.GroupDescriptions.Clear();

            SetVisibility();
        }
        private void listView_Params_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetVisibility();
        }
        private void listView_Params_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GridViewColumnHeader header = ToolFuncs.TryFindParent<GridViewColumnHeader>(e.OriginalSource as DependencyObject);
            if (header != null)
            {
                // Double-clicking the icon header resets it to FontSize + 16, e.g. 28 at size 12.
                if (header.Column == (listView_Params.View as GridView).Columns[0])
                {
                    header.Column.Width = listView_Params.FontSize + 16;
                }
                else
                {
                    // Setting 0 before NaN makes the column fit its content again, since setting
                    // NaN when it is already NaN changes nothing.
                    header.Column.Width = 0;
                    header.Column.Width = Double.NaN;
                }
                e.Handled = true;
            }

            // A double-click on a row opens that row's device.
            GridViewRowPresenter row = ToolFuncs.TryFindParent<GridViewRowPresenter>(e.OriginalSource as DependencyObject);
            if (row != null)
            {
                Button_Open_Click(sender, null);
                e.Handled = true;
            }
        }
        /// <summary>
        /// With grouping on, the icon and device columns are collapsed to 0. Every other column is
        /// reset and fitted to its content.
        /// </summary>
        private void SetColumnSize()
        {
            GridView view = listView_Params.View as GridView;
            view.Columns[0].Width = Button_Group.IsChecked == false ? listView_Params.FontSize + 16 : 0;  //icon
            view.Columns[1].Width = 0;                                                                    //device
            view.Columns[1].Width = Button_Group.IsChecked == false ? Double.NaN : 0;
            for (int i = 2; i < view.Columns.Count; i++)
            {
                view.Columns[i].Width = 0;
                view.Columns[i].Width = Double.NaN;
            }
        }
        private void Button_ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The limits 6 and 80 match the zoom range Open_File accepts. Changing is set only
            // when the size actually changes.
            if (listView_Params.FontSize < 80)
            {
                listView_Params.FontSize++;
                Changing = true;
            }
            SetColumnSize();
        }
        private void Button_ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (listView_Params.FontSize > 6)
            {
                listView_Params.FontSize--;
                Changing = true;
            }
            SetColumnSize();
        }
        private void Button_Up_Click(object sender, RoutedEventArgs e)
        {
            int i = listView_Params.SelectedIndex;
            if (i > 0 && i < items.Count)
            {
                // The pre-decrement gives the new index, e.g. row 3 moves to 2 and row 2 is
                // selected.
                items.Move(i, --i);
                listView_Params.SelectedIndex = i;
                Changing = true;
                SetVisibility();
            }
        }
        private void Button_Down_Click(object sender, RoutedEventArgs e)
        {
            int i = listView_Params.SelectedIndex;
            if (i >= 0 && i < items.Count - 1)
            {
                items.Move(i, ++i);
                listView_Params.SelectedIndex = i;
                Changing = true;
                SetVisibility();
            }
        }
        /// <summary>
        /// Subscribed only when opening a file. Each loaded parameter is added to the device its
        /// connection was mapped to; entries whose connection got no device are skipped. Then the
        /// monitor tab is shown and polling starts.
        /// </summary>
        private void ReconnectOk(object sender, RoutedEventArgs e)
        {
            foreach (MonitorLoadItem it in LoadListId)
            {
                if (it.connection.devNew != null)
                {
                    if (it.connection.devNew.Params == null) ParamsColection.CreateParam(it.connection.devNew);
                    AddParam(it.connection.devNew, it.Id);
                }
            }
            TabControl_Monitor.SelectedIndex = 1;
            SetColumnSize();
            Run = true;
            SetVisibility();

            // Opening devices can change the active item, so the current one is saved and
            // restored.
            var current = MainWindow.AppWindow.GetActual();
            if (reconnectTable.CheckBox_OpenDevices.IsChecked == true)
            {
                foreach (var dev in devices)
                {
                    MainWindow.AppWindow.OpenDevice(dev);
                }
            }
            MainWindow.AppWindow.SetActual(current);

            // Overrides the Changing set by AddParams with the reconnect table's own flag.
            Changing = reconnectTable.changed;
            resize = true;
        }
        #endregion
    }
    /// <summary>
    /// One p line from a file: the parameter id and the connection record it names, whose device is
    /// known only after reconnecting.
    /// </summary>
    public class MonitorLoadItem
    {
        public short Id { get; set; }
        public ReconnectData connection { get; set; }
    }
    /// <summary>
    /// Takes a group's items and returns the state icon of the first item's device. A value that is
    /// not a sequence gives null. Conversion is one-way only.
    /// </summary>
    public class IconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is IEnumerable<object> mi)) return null;

            return (mi.First() as MonitorItem).dev.GetStateIcon();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
