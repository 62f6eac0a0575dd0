/*
 * Scans serial ports for Modbus RTU devices, appends each new one to FoundDevices, then closes
 * itself. Window_Loaded runs the whole scan. It first expands requests for all ports and merges
 * overlapping address ranges per port. Then, for each port, it tries each rate in bauds, probes
 * the public address and walks the address range, asking each unknown address for its device code
 * and version. Devices already open in the main window or already in FoundDevices are not queried
 * again. The Cancel and Skip buttons set flags that the loop reads after each address, so they act
 * between queries, not during one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;


namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для SearchDevice.xaml
    /// </summary>
    public partial class SearchDevice : Window
    {
        /// <summary>
        /// Ports that a request with port SN "All" expands to. It must be assigned before the
        /// window loads if any request uses "All", since the scan walks it directly.
        /// </summary>
        public ObservableCollection<ComPort> AvailablePorts { get; set; }
        /// <summary>
        /// Shared with the caller when one is passed to the constructor, so finds appear in the
        /// caller's collection as the scan runs. Entries present before the scan count as already
        /// found.
        /// </summary>
        public ObservableCollection<FoundDevice> FoundDevices;

        /// <summary>
        /// Scan requests, read once when the window loads. The scan works on copies, so these
        /// entries keep their ranges after merging.
        /// </summary>
        public List<SearchedDevice> SearchedDevices = new List<SearchedDevice>();
        /// <summary>
        /// When false, the address walk stops at the first address after a new find that is not
        /// itself a new find.
        /// </summary>
        public bool searchEverything { get; set; } = true;

        /// <summary>
        /// Rates tried for each port, in this order. The count also scales the per-port progress
        /// bar.
        /// </summary>
        UInt32[] bauds = new UInt32[]{ 115200, 128000, 57600, 38400, 19200, 9600 };
        /// <summary>
        /// Address probed before the range walk. A device answering there can report its active
        /// address.
        /// </summary>
        private const byte adrPublic = 251;

        /// <summary>
        /// Set by the buttons and read after each address. Skip is cleared when consumed and ends
        /// only the current baud rate; cancel ends the whole scan.
        /// </summary>
        bool cancel = false, skip = false;

        public SearchDevice(ObservableCollection<FoundDevice> FoundDevices)
        {
            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            // A null argument gives a private collection, so results are then visible only through
            // the FoundDevices field.
            this.FoundDevices = (FoundDevices == null)? new ObservableCollection<FoundDevice>() : FoundDevices;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UInt32 count = 0;
            // Entries from this index on are this scan's own finds; the clean-up loop before Close
            // starts here.
            int firstNew = FoundDevices.Count;

            List<SearchedDevice> devicesAll = new List<SearchedDevice>();
            // Expands each "All" request into one request per available port with the same range.
            // Other requests are copied as they are.
            foreach (SearchedDevice searchDev in SearchedDevices)
            {
                if(searchDev.port.SN == "All")
                {
                    foreach(ComPort port in AvailablePorts)
                    {
                        devicesAll.Add(new SearchedDevice()
                        {
                            port    = port,
                            fromAddress = searchDev.fromAddress,
                            toAddress = searchDev.toAddress
                        });
                    }
                }
                else
                    devicesAll.Add(new SearchedDevice(searchDev));
            }

            List<SearchedDevice> devices = new List<SearchedDevice>();
            // Merges ranges on the same port, compared with ==. Example: with 10..20 kept, request
            // 5..12 gives 5..20, 15..30 gives 10..30, 12..15 is absorbed, and 30..40 stays a
            // separate entry. A request joins only the first kept entry it touches, and kept
            // entries are not merged with one another afterwards.
            foreach (SearchedDevice searchDev in devicesAll)
            {
                bool ok = false;
                foreach (SearchedDevice dev in devices)
                {
                    if (searchDev.port == dev.port)
                    {
                        if (searchDev.fromAddress < dev.fromAddress && searchDev.toAddress >= dev.fromAddress)
                        {
                            dev.fromAddress = searchDev.fromAddress;
                            ok = true;
                        }

                        if (searchDev.toAddress > dev.toAddress && searchDev.fromAddress <= dev.toAddress)
                        {
                            dev.toAddress = searchDev.toAddress;
                            ok = true;
                        }
                        if (searchDev.fromAddress >= dev.fromAddress && searchDev.toAddress <= dev.toAddress)
                            ok = true;
                    }

                    if (ok)
                        break;
                }
                if (!ok)
                {
                    devices.Add(new SearchedDevice(searchDev));
                }
            }

            progressBar_Type.Minimum = 0;
            // One step per port and baud rate. A port that fails to open still advances the bar by
            // bauds.Length below.
            progressBar_Type.Maximum = devices.Count * bauds.Length;

            SortedList<string, DeviceDef> openDevices = MainWindow.AppWindow.GetDevices();
            int devIndex = 0;

            foreach (SearchedDevice dev in devices)
            {
                FtdiPort port = FtdiPort.GetPortBySN(dev.port.SN, 115200);
                
                // Records whether the port was already open before Create. An open port keeps its
                // current rate, so only that rate is scanned.
                bool open = port.IsOpen;

                // If Create fails, the port is skipped and the progress bar moves past all of its
                // rates.
                if(!port.Create())
                {
                    devIndex += bauds.Length;
                    progressBar_Type.Value = devIndex;
                    continue;
                }

                foreach (UInt32 baud in bauds)
                {
                    label_Type.Content = dev.port.Name + " - " + (baud).ToString() + " " + ToolFuncs.GetText("Baud");
                    // Post-increment, so the bar shows the steps completed before this rate.
                    progressBar_Type.Value = devIndex++;

                    progressBar_Address.Minimum = dev.fromAddress;
                    progressBar_Address.Maximum = dev.toAddress;
                    progressBar_Address.Value = dev.fromAddress;

                    // On a port that is already open, every rate other than its current one is
                    // skipped without touching the port.
                    if (open && port.GetBaudRate() != baud)
                    {
                        continue;
                    }

                    // The value read from parameter 19 is passed to FindDevice. The same
                    // ParamValue is reused for every query on this port.
                    ParamValue parDevice = new ParamValue(19, 0);
                    if (!open)
                    {
                        // Switches the port to this rate and sends a read of parameter 19 to
                        // address 250. The return value of that read is discarded and the scan
                        // continues either way.
                        port.SetBaudRate(baud, 70, 2);

                        DeviceDef def = new DeviceDef(250);
                        ModbusRTU rtu = new ModbusRTU(port);
                        ModbusParam mbParam = new ModbusParam(rtu, 250, def);
                        await mbParam.GetParam(parDevice);
                    }

                    bool adrOne = false;
                    // Defaults to the full requested range. The public-address probe below may
                    // narrow it to one address.
                    byte fromAddress = dev.fromAddress, toAddress = dev.toAddress;
                    label_Address.Content = ToolFuncs.GetText("Device") + " " + adrPublic;
                    {
                        DeviceDef def = new DeviceDef(adrPublic);
                        ModbusRTU rtu = new ModbusRTU(port);
                        ModbusParamFile2 mbParam = new ModbusParamFile2(rtu, adrPublic, def);
                        if (await mbParam.GetParam(parDevice))
                        {
                            ActiveAddress address = new ActiveAddress();
                            if (await mbParam.GetAddress(address))
                            {
                                // Only an address inside the requested range narrows the scan at
                                // this baud rate. When it does, the loop below visits that single
                                // address and talks to it through the public address.
                                if(address.Address >= dev.fromAddress && address.Address <= dev.toAddress)
                                {
                                    fromAddress = address.Address;
                                    toAddress = address.Address;
                                    adrOne = true;
                                }
                            }
                        }
                    }

                    // Set once this rate yields a new device. With searchEverything false, it lets
                    // the next address that is not a new find end the walk.
                    bool foundedFirst = false;
                    // The range is inclusive. The loop ends after toAddress at the foot of the body,
                    // since at 255 adr would wrap to 0 and the condition would stay true.
                    for (byte adr = fromAddress; adr <= toAddress; adr++)
                    {
                        label_Address.Content = ToolFuncs.GetText("Device") + " " + adr;
                        progressBar_Address.Value = adr;

                        DeviceDef def = null;
                        bool ok = false;
                        bool founded = false;

                        // A device already open in the main window on this port and address needs
                        // no query; def then points to that open device.
                        foreach (KeyValuePair<string, DeviceDef> openDev in openDevices)
                        {
                            if ((openDev.Value.Source is ModbusParam)
                                && ((openDev.Value.Source as ModbusParam).mb is ModbusRTU))
                            {
                                if ((((openDev.Value.Source as ModbusParam).mb as ModbusRTU).port == port)
                                    && (openDev.Value.Address == adr))
                                {
                                    def = openDev.Value;
                                    ok = true;
                                    break;
                                }
                            }
                        }

                        // An entry already in FoundDevices on this port and address is marked
                        // founded, so it is not added twice.
                        foreach (FoundDevice foundDev in FoundDevices)
                        {
                            if ((foundDev.device.Source is ModbusParam)
                                && ((foundDev.device.Source as ModbusParam).mb is ModbusRTU))
                            {
                                if ((((foundDev.device.Source as ModbusParam).mb as ModbusRTU).port == port)
                                    && (foundDev.device.Address == adr))
                                {
                                    def = foundDev.device;
                                    founded = true;
                                    break;
                                }
                            }
                        }

                        // For an unknown address, reads the device code, matches it with
                        // FindDevice, then reads the version parameter the match selected. In
                        // adrOne mode the request goes to the public address while def keeps the
                        // scanned address.
                        if (!ok && !founded)
                        {
                            def = new DeviceDef(adr);
                            ModbusRTU rtu = new ModbusRTU(port);
                            IParamWork mbParam;
                            if (adrOne)
                                mbParam = new ModbusParamFile2(rtu, adrPublic, def);
                            else
                                mbParam = new ModbusParamFile(rtu, adr, def);
                            
                            if (await mbParam.GetParam(parDevice))
                            {
                                if (def.FindDevice((UInt16)parDevice.Value.Flt))
                                {
                                    ParamValue parVersion = new ParamValue(def.VersionId, 0);
                                    if (await mbParam.GetParam(parVersion))
                                    {
                                        // Hex versions are taken as an integer. Other versions are
                                        // floats scaled to thousandths and rounded: 1.25 becomes
                                        // 1250.5 and truncates to 1250.
                                        def.Version = (def.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
                                        ok = true;
                                        // A VersionParam2 of 0 means no threshold. Otherwise a
                                        // version at or above it gets a ModbusParamFile2 on the
                                        // same link and address.
                                        if (def.VersionParam2 != 0 && def.Version >= def.VersionParam2)
                                        {
                                            mbParam = new ModbusParamFile2(rtu, (mbParam as ModbusParam).Address, def);
                                        }
                                    }
                                }
                            }
                        }

                        // An open device not yet in FoundDevices also lands here, since ok is set
                        // without founded. Because open is then set, later rates on this port are
                        // skipped unless they match the port's current rate.
                        if (ok && !founded)
                        {
                            FoundDevices.Add(new FoundDevice(){port = dev.port, device = def});
                            port.Create();
                            open = true;
                            foundedFirst = true;
                        }
                        else if(foundedFirst && !searchEverything)
                        {
                            break;
                        }

                        // Counts every device seen at this rate, including ones found before the
                        // scan.
                        if (ok | founded) {
                            count++;
                            TextBlock_Count.Text = count.ToString();
                        }

                        // Checked only after an address is finished, so a query in progress
                        // completes first.
                        if (cancel || skip)
                        {
                            skip = false;
                            break;
                        }

                        def = null;
                        if (adr == toAddress) break;
                    }

                    if(cancel)
                    {
                        break;
                    }
                }
                // Runs once for each port that Create opened: after all its rates, or early when
                // cancel breaks the rate loop.
                port.Destroy();

                if (cancel)
                {
                    break;
                }
            }

            // The connection of every device this scan added is destroyed before the window closes,
            // so the scan leaves no source of its own open. Entries from an earlier scan are kept.
            for (int i = firstNew; i < FoundDevices.Count; i++)
                FoundDevices[i].device.Source.Destroy();

            // Reached after a full scan or a cancel, so the window closes on its own either way.
            Close();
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
    /// One search result: the device definition and, for serial finds, the ComPort it was found on.
    /// connectionName and connectionFull read device.Source, so device must be set before they are
    /// read.
    /// </summary>
    public class FoundDevice
    {
        public ComPort port { get; set; }
        public string connectionName { get { return device.Source.GetConnectionName; } }
        public string connectionFull { get { return device.Source.GetConnectionFull; } }
        public DeviceDef device { get; set; }
        public bool ok { get; set; } = false;
    }

    /// <summary>
    /// A serial scan request: one port and an inclusive byte address range. The copy constructor
    /// lets the scan change ranges without touching the caller's requests.
    /// </summary>
    public class SearchedDevice
    {
        public SearchedDevice() { }
        public SearchedDevice(SearchedDevice dev)
        {
            port = dev.port;
            fromAddress = dev.fromAddress;
            toAddress = dev.toAddress;
        }

        public ComPort port { get; set; }
        public byte fromAddress { get; set; }
        public byte toAddress { get; set; }
    }
}
