/*
 * Builds the item that scans for devices and opens them. The connection type box selects the mode:
 * index 0 uses a serial FTDI port, index 1 a PLC address and any other index a TCP address. A
 * five-second timer keeps the port list current, and the IP box is backed by a '|'-separated
 * history in application settings, which WriteIPSettings stores and ReadIPSettings reloads. The
 * find buttons show a modal search window whose FoundDevices list is bound to the grid, and the
 * open buttons pass the chosen grid rows to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Windows.Controls.Primitives;
using ALVOTOR.Properties;
using static System.Windows.Media.Brushes;

namespace ALVOTOR.User
{
    public partial class Search : Item
    {
        /// <summary>
        /// The constructor binds this one instance as the port box's ItemsSource, and the tick
        /// handler passes it to FtdiPort.GetAvailables on each refresh.
        /// </summary>
        public ObservableCollection<ComPort> AvailablePorts { get; set; }

        public Search()
        {
            InitializeComponent();
            ErrorClose = false;

            AvailablePorts = new ObservableCollection<ComPort>();
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += new System.EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 5);
            // Run must be true before the first tick, because the handler does nothing while it is
            // false. The direct call tries to fill the port list at once instead of waiting for
            // the first five-second interval.
            Run = true;
            dispatcherTimer.Start();
            dispatcherTimer_Tick(null, null);

            Image = ToolFuncs.GetIcon("IcoConnect");
            // Index 0 is the serial port mode, which the tick handler and both find buttons test
            // for.
            comboBox_ConnectionType.SelectedIndex = 0;
            comboBox_Port.ItemsSource = AvailablePorts;
        }
        public override void SetLanguage()
        {
            file = ToolFuncs.GetText("Connect");
        }
        /// <summary>
        /// Refreshes the port list only when the port box is enabled, the item is active, Run is
        /// set and the serial mode is selected. The timer is switched off while the ports are
        /// listed, so no later tick can re-enter during a slow enumeration or the error dialog. Any
        /// exception shows a prompt and then ends the process.
        /// </summary>
        public override void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!comboBox_Port.IsEnabled) return;

            if (Active && Run && comboBox_ConnectionType.SelectedIndex == 0)
            {
                dispatcherTimer.IsEnabled = false;
                try
                {
                    FtdiPort.GetAvailables(AvailablePorts, true);
                }
                catch
                {
                    SearchFTDIExceptionPrompt prompt = new SearchFTDIExceptionPrompt();
                    prompt.ShowDialog();
                    Process.GetCurrentProcess().Kill();
                }

                // If nothing is selected, the first entry is chosen so that FindDevices has a port
                // to scan.
                if (comboBox_Port.SelectedIndex < 0 && AvailablePorts.Count >= 0)
                    comboBox_Port.SelectedIndex = 0;

                dispatcherTimer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Leaving the IP modes for the serial mode stores the typed address in the history.
        /// Entering a PLC or TCP mode reloads the history into the IP box.
        /// </summary>
        private void comboBox_ConnectionType_Selected(object sender, System.Windows.RoutedEventArgs e)
        {
            if (comboBox_ConnectionType.SelectedIndex == 0)
            {
                comboBox_Port.Visibility = System.Windows.Visibility.Visible;
                comboBox_IP.Visibility = System.Windows.Visibility.Collapsed;
                WriteIPSettings();
            }
            else
            {
                comboBox_Port.Visibility = System.Windows.Visibility.Collapsed;
                comboBox_IP.Visibility = System.Windows.Visibility.Visible;
                ReadIPSettings();
            }
        }
        /// <summary>
        /// Text that parses as neither a TCP nor a PLC address leaves the history unchanged.
        /// Otherwise the text goes to the front of the history, followed by at most five older
        /// entries that still parse, so at most six are kept. For example, history "A|B" with text
        /// "B" becomes "B|A".
        /// </summary>
        private void WriteIPSettings()
        {
            string tmpIP;
            ushort tmpSlot;
            ushort tmpPort;
            if (!ToolFuncs.CheckIPTCP(comboBox_IP.Text, false, out tmpIP, out tmpPort))
                if (!ToolFuncs.CheckIPPLC(comboBox_IP.Text, false, out tmpIP, out tmpSlot))
                    return;

            string[] ips = ALVOTOR.Properties.Settings.Default.IPHistory.Split('|');
            for (int i = 0; i < ips.Length; i++)
            {
                // Earlier copies of the typed address are set to null here and dropped by the
                // filter below, so the address appears only once, at the front.
                if (ips[i] == comboBox_IP.Text) ips[i] = null;
            }

            ips = ips.Where(x => !string.IsNullOrEmpty(x)).ToArray<string>();

            string history = comboBox_IP.Text;
            for (int i = 0; (i < ips.Length) && (i < 5); i++)
            {
                if (ToolFuncs.CheckIPTCP(ips[i], false, out tmpIP, out tmpPort) ||
                    ToolFuncs.CheckIPPLC(ips[i], false, out tmpIP, out tmpSlot))
                    history = history + "|" + ips[i];
            }
            ALVOTOR.Properties.Settings.Default.IPHistory = history;
        }

        /// <summary>
        /// Rebuilds the dropdown from the stored history. The first entry becomes the current text,
        /// and a fixed default address is used when the history is empty.
        /// </summary>
        private void ReadIPSettings()
        {
            comboBox_IP.Items.Clear();
            string[] ips = ALVOTOR.Properties.Settings.Default.IPHistory.Split('|');
            ips = ips.Where(x => !string.IsNullOrEmpty(x)).ToArray<string>();
            if (ips.Length > 0) comboBox_IP.Text = ips[0];
            else
            {
                comboBox_IP.Text = "192.168.1.10";
                comboBox_IP.Items.Add("192.168.1.10");
            }
            for (int i = 0; i < ips.Length; i++)
            {
                if (ips[i] != "") comboBox_IP.Items.Add(ips[i]);
            }
        }

        /// <summary>
        /// Only a double-click that started inside a DataGridRow opens a device, so clicks on the
        /// header or on empty space do nothing. The event is marked handled either way.
        /// </summary>
        private void DataGrid_Devices_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            //User doubleclicked a row
            DataGridRow dgr = ALVOTOR.Tools.ToolFuncs.TryFindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if ((dgr != null) && (DataGrid_Devices.SelectedItem != null))
            {
                FoundDevice device = DataGrid_Devices.SelectedItem as FoundDevice;
                if (device != null) MainWindow.AppWindow.OpenDevice(device.device);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Passes false for searchEverything. In the PLC scan, this stops the scan at the first
        /// address after a new device that yields no new device.
        /// </summary>
        private void button_FindFirst_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (comboBox_ConnectionType.SelectedIndex == 0) FindDevices(false);
            else if (comboBox_ConnectionType.SelectedIndex == 1) FindDevicesPLC(false);
            else FindDevicesTCP(false);
        }
        
        /// <summary>
        /// Passes true, so every address from 1 to 99 is scanned.
        /// </summary>
        private void button_FindAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (comboBox_ConnectionType.SelectedIndex == 0) FindDevices(true);
            else if (comboBox_ConnectionType.SelectedIndex == 1) FindDevicesPLC(true);
            else FindDevicesTCP(true);
        }

        private void FindDevicesTCP(bool all)
        {
            // The parsed address and port come from the call with its second argument true, while
            // WriteIPSettings uses false for its checks. A text that does not parse opens no scan.
            if (!ToolFuncs.CheckIPTCP(comboBox_IP.Text, true, out string tmpIP, out ushort tmpPort)) return;
            // Storing and then reloading the history puts the scanned address at the top of the
            // dropdown.
            WriteIPSettings();
            ReadIPSettings();            
            SearchDeviceTCP sd;
            // When Add is checked, the grid's current list is handed to the search, so new results
            // are appended. Otherwise a new list replaces the earlier results.
            if ((DataGrid_Devices.ItemsSource is ObservableCollection<FoundDevice>) && (menuItem_Add.IsChecked))
                sd = new SearchDeviceTCP(DataGrid_Devices.ItemsSource as ObservableCollection<FoundDevice>);
            else sd = new SearchDeviceTCP(null);

            sd.searchEverything = all;
            // The grid is bound before ShowDialog so that rows appear while the scan runs.
            DataGrid_Devices.ItemsSource = sd.FoundDevices;
            sd.SearchedDevices.Add(new SearchedDeviceTCP { IP = tmpIP, port = tmpPort, fromAddress = 1, toAddress = 99 });
            sd.ShowDialog();
            // Selecting every row after the dialog closes lets the open-selected and synchro
            // buttons act on all results.
            DataGrid_Devices.SelectAll();
        }

        private void FindDevicesPLC(bool all)
        {
            // Same flow as FindDevicesTCP, except that the second value parsed from the text is
            // the DB number.
            if (!ToolFuncs.CheckIPPLC(comboBox_IP.Text, true, out string tmpIP, out ushort tmpDB)) return;
            WriteIPSettings();
            ReadIPSettings();
            SearchDevicePLC sd;
            if ((DataGrid_Devices.ItemsSource is ObservableCollection<FoundDevice>) && (menuItem_Add.IsChecked))
                sd = new SearchDevicePLC(DataGrid_Devices.ItemsSource as ObservableCollection<FoundDevice>);
            else sd = new SearchDevicePLC(null);

            sd.searchEverything = all;
            DataGrid_Devices.ItemsSource = sd.FoundDevices;
            sd.SearchedDevices.Add(new SearchedDevicePLC { IP = tmpIP, DB = tmpDB, fromAddress = 1, toAddress = 99 });
            sd.ShowDialog();
            DataGrid_Devices.SelectAll();
        }

        private void FindDevices(bool all)
        {
            // Nothing is scanned when no ports are listed.
            if (comboBox_Port.Items.Count <= 0) return;
            SearchDevice sd;
            if ((DataGrid_Devices.ItemsSource is ObservableCollection<FoundDevice>) && (menuItem_Add.IsChecked))
                sd = new SearchDevice(DataGrid_Devices.ItemsSource as ObservableCollection<FoundDevice>);
            else sd = new SearchDevice(null);

            sd.searchEverything = all;
            // The search window gets the full FtdiPort.Available list as well as the single port
            // chosen below.
            sd.AvailablePorts = FtdiPort.Available;
            DataGrid_Devices.ItemsSource = sd.FoundDevices;
            // The as cast gives null if the selected item is not a ComPort.
            ComPort tmpPort = comboBox_Port.SelectedItem as ComPort;
            sd.SearchedDevices.Add(new SearchedDevice { port = tmpPort, fromAddress = 1, toAddress = 99 });
            sd.ShowDialog();
            DataGrid_Devices.SelectAll();
        }

        /// <summary>
        /// Opens the find button's context menu directly below the FindFirst button. Marking the
        /// event handled keeps the click from reaching other handlers.
        /// </summary>
        private void button_find_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ContextMenu cm = this.button_find.ContextMenu;
            cm.PlacementTarget = this.button_FindFirst;
            cm.Placement = PlacementMode.Bottom;
            cm.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Opens the advanced open menu directly below the Open button.
        /// </summary>
        private void button_openAdv_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ContextMenu cm = this.button_openAdv.ContextMenu;
            cm.PlacementTarget = this.button_Open;
            cm.Placement = PlacementMode.Bottom;
            cm.IsOpen = true;
            e.Handled = true;
        }

        private void button_Open_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataGrid_Devices.SelectedItem != null)
            {
                FoundDevice device = DataGrid_Devices.SelectedItem as FoundDevice;
                if (device != null) MainWindow.AppWindow.OpenDevice(device.device);
            }
        }

        /// <summary>
        /// Opens every selected row as its own device.
        /// </summary>
        private void button_OpenSelected_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (Object item in DataGrid_Devices.SelectedItems)
            {
                FoundDevice device = item as FoundDevice;
                if (device != null) MainWindow.AppWindow.OpenDevice(device.device);
            }
        }

        /// <summary>
        /// Puts all selected devices into one DeviceSynchro item. Nothing is added when no row is
        /// selected.
        /// </summary>
        private void button_OpenSynchro_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            List<DeviceDef> devices = new List<DeviceDef>();
            foreach (Object item in DataGrid_Devices.SelectedItems)
            {
                FoundDevice device = item as FoundDevice;
                if (device != null) devices.Add(device.device);
            }
            if (devices.Count > 0)
                MainWindow.AppWindow.AddItem(new DeviceSynchro(devices));
        }

        /// <summary>
        /// The tools item is added even with no selection. The selected device is added to it
        /// afterwards.
        /// </summary>
        private void button_OpenTools_Click(object sender, RoutedEventArgs e)
        {
            DeviceTools deviceTools = new DeviceTools();
            MainWindow.AppWindow.AddItem(deviceTools);
            if (DataGrid_Devices.SelectedItem != null)
            {
                FoundDevice device = DataGrid_Devices.SelectedItem as FoundDevice;
                if (device != null) deviceTools.AddDevice(device.device);
            }
        }

        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void SearchBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void SearchBox_DropDownOpened(object sender, EventArgs e)
        {
        }
    }
}
