/*
 * Scans Snap7 PLC targets for devices at byte addresses and adds each new device to a FoundDevices
 * list that can be shared with the caller. The caller fills SearchedDevices and sets
 * searchEverything before ShowDialog. On load, ranges for the same IP and DB are merged, each
 * target is opened through ModbusSnap7, its addresses are probed one by one, and the window then
 * closes itself. The Cancel and Skip buttons set flags that are checked after each address.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Collections.ObjectModel;

namespace ALVOTOR.User
{
    public partial class SearchDevicePLC : Window
    {
        /// <summary>
        /// Defaults to true. When false, the scan of a target stops at the first address after a
        /// new device that does not yield another new device.
        /// </summary>
        public bool searchEverything { get; set; } = true;
        public List<SearchedDevicePLC> SearchedDevices = new List<SearchedDevicePLC>();
        /// <summary>
        /// Either the caller's collection or a new one. The caller binds this same instance to its
        /// grid.
        /// </summary>
        public ObservableCollection<FoundDevice> FoundDevices;

        public SearchDevicePLC(ObservableCollection<FoundDevice> FoundDevices)
        {
            InitializeComponent();
            // Makes the main window the owner, so this dialog stays above it.
            Owner = Application.Current.MainWindow;
            if (FoundDevices == null) this.FoundDevices = new ObservableCollection<FoundDevice>();
            else this.FoundDevices = FoundDevices;
        }

        /// <summary>
        /// Set by the buttons and read by Window_Loaded between its awaits. Both run on the UI
        /// thread.
        /// </summary>
        private bool cancel = false;
        private bool skip = false;

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            uint count = 0;
            List<SearchedDevicePLC> devices = new List<SearchedDevicePLC>();
            // Merges the requests for each IP and DB pair. A request that overlaps a kept range
            // widens it, a request inside a range is absorbed, and any other request is copied in
            // as a new entry. For example, 1-99 followed by 50-120 becomes 1-120, while 100-120
            // after 1-99 stays a separate entry. Copying leaves the caller's objects unchanged.
            foreach (SearchedDevicePLC searchDev in SearchedDevices)
            {
                bool ok = false;
                foreach (SearchedDevicePLC dev in devices)
                {
                    if ((searchDev.IP == dev.IP) && (searchDev.DB == dev.DB)) {
                        if ((searchDev.fromAddress < dev.fromAddress) && (searchDev.toAddress >= dev.fromAddress))
                        { dev.fromAddress = searchDev.fromAddress; ok = true; }
                        if ((searchDev.toAddress > dev.toAddress) && (searchDev.fromAddress <= dev.toAddress))
                        { dev.toAddress = searchDev.toAddress; ok = true; }
                        if ((searchDev.fromAddress >= dev.fromAddress) && (searchDev.toAddress <= dev.toAddress)) ok = true;
                    }
                    if (ok) { break; }
                }
                if (!ok) { devices.Add(new SearchedDevicePLC(searchDev)); }
            }

            progressBar_Type.Minimum = 0;
            // The outer progress bar counts targets, not addresses.
            progressBar_Type.Maximum = devices.Count;
            // The list of open devices is read once and reused for every address.
            SortedList<string, DeviceDef> openDevices = MainWindow.AppWindow.GetDevices();
            int devIndex = 0;
            foreach (SearchedDevicePLC dev in devices)
            {
                ModbusSnap7 plc = ModbusSnap7.GetPLCByIP(dev.IP, dev.DB);
                // On a failed connect, the target counts as done, the connection is released and a
                // message matching connectResult is shown. Other results show no message, and the
                // scan moves on to the next target.
                if (!plc.Create())
                {
                    progressBar_Type.Value = ++devIndex;
                    plc.Destroy();
                    switch (plc.connectResult)
                    {
                        case CONNECT_PLC_RESULT.DEVICE_NO_IP:
                            MessageBox.Show(ToolFuncs.GetText("DeviceNoResponse"), ToolFuncs.GetText("Connect"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            break;
                        case CONNECT_PLC_RESULT.DEVICE_NO_VALID:
                            MessageBox.Show(ToolFuncs.GetText("DeviceNoCooperate"), ToolFuncs.GetText("Connect"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            break;
                        case CONNECT_PLC_RESULT.FULL_CONNECT:
                            MessageBox.Show(ToolFuncs.GetText("DeviceFull"), ToolFuncs.GetText("Connect"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            break;
                    }
                    continue;
                }

                label_Type.Content = dev.IP + "__" + dev.DB;
                // The post-increment shows the number of targets handled before this one.
                progressBar_Type.Value = devIndex++;
                progressBar_Address.Minimum = dev.fromAddress;
                progressBar_Address.Maximum = dev.toAddress;

                // The value read here is what def.FindDevice must accept before the address counts
                // as a device.
                ParamValue parDevice = new ParamValue(19, 0);
                // Becomes true once this target has yielded a new device, which arms the early
                // stop below.
                bool foundedFirst = false;
                // The loop condition is written as not greater than toAddress; with byte addresses
                // and toAddress 255, adr++ would wrap to 0, so the loop ends after toAddress at
                // the foot of the body.
                for (byte adr = dev.fromAddress; !(adr > dev.toAddress); adr++)
                {
                    label_Address.Content = ToolFuncs.GetText("Device") + " " + adr;
                    progressBar_Address.Value = adr;
                    DeviceDef def = null;
                    bool ok = false;
                    bool founded = false;

                    // An open device with the same IP, DB and address counts as found and is added
                    // to the list again, unless the list already holds it (below).
                    foreach (KeyValuePair<string, DeviceDef> openDev in openDevices)
                    {
                        if (openDev.Value.Source is ModbusParam &&
                            (openDev.Value.Source as ModbusParam).mb is ModbusSnap7)
                        {
                            if (((openDev.Value.Source as ModbusParam).mb as ModbusSnap7).IP == dev.IP &&
                                ((openDev.Value.Source as ModbusParam).mb as ModbusSnap7).DB == dev.DB &&
                                (openDev.Value.Address == adr)) { def = openDev.Value; ok = true; break; }
                        }
                    }
                    foreach (FoundDevice foundDev in FoundDevices)
                    {
                        if (foundDev.device.Source is ModbusParam &&
                            (foundDev.device.Source as ModbusParam).mb is ModbusSnap7)
                        {
                            if (((foundDev.device.Source as ModbusParam).mb as ModbusSnap7).IP == dev.IP &&
                                ((foundDev.device.Source as ModbusParam).mb as ModbusSnap7).DB == dev.DB &&
                                (foundDev.device.Address == adr)) { def = foundDev.device; founded = true; break; }
                        }
                    }

                    // Only addresses not already open and not already listed are probed. The
                    // version is read from def.VersionId. A hex version is taken as an integer,
                    // and any other is a float scaled by 1000 and rounded, so 1.2346 gives
                    // (int)(1234.6 + 0.5) = 1235.
                    if (!ok && !founded)
                    {
                        def = new DeviceDef(adr);
                        ModbusParamFile mbParam = new ModbusParamFile(plc, adr, def);
                        if (await mbParam.GetParam(parDevice))
                            if (def.FindDevice((ushort)parDevice.Value.Flt))
                            {
                                ParamValue parVersion = new ParamValue(def.VersionId, 0);
                                if (await mbParam.GetParam(parVersion))
                                {
                                    def.Version = def.VersionHex ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
                                    ok = true;
                                    if (def.VersionParam2 != 0 && def.Version >= def.VersionParam2)
                                    {
                                        mbParam = new ModbusParamFile2(plc, mbParam.Address, def);
                                    }
                                }
                            }
                    }

                    // A device found by probing, or one that is open but not yet listed, is added.
                    // Once a new device has been added, the next address without one stops this
                    // target unless searchEverything is set.
                    if (ok && !founded)
                    {
                        FoundDevices.Add(new FoundDevice() { device = def });
                        foundedFirst = true;
                    }
                    else if (foundedFirst && !searchEverything)
                    {
                        break;
                    }
                    // The counter includes devices that were open or already listed, not only
                    // those added now.
                    if (ok | founded)
                    {
                        count++;
                        TextBlock_Count.Text = count.ToString();
                    }

                    // Skip is cleared here, so it ends only the current target. Cancel stays set
                    // so the outer loop stops as well.
                    if (cancel || skip) { skip = false; break; }

                    def = null;
                    if (adr == dev.toAddress) break;
                }
                // The connection is released for each target, including after Skip or Cancel.
                plc.Destroy();

                if (cancel)
                {
                    break;
                }
            }
            // Closing returns control from ShowDialog to the caller, which then selects all rows.
            this.Close();
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancel = true;
        }

        private void button_Skip_Click(object sender, RoutedEventArgs e)
        {
            skip = true;
        }
    }

    /// <summary>
    /// One scan request, an IP with a DB number and an inclusive range of byte addresses. The copy
    /// constructor lets the merge step widen ranges without changing the caller's objects.
    /// </summary>
    public class SearchedDevicePLC
    {
        public SearchedDevicePLC()
        {
        }

        public SearchedDevicePLC(SearchedDevicePLC dev)
        {
            IP = dev.IP;
            DB = dev.DB;
            fromAddress = dev.fromAddress;
            toAddress = dev.toAddress;
        }

        public string IP { get; set; }
        public UInt16 DB { get; set; }
        public byte fromAddress { get; set; }
        public byte toAddress { get; set; }
    }
}
