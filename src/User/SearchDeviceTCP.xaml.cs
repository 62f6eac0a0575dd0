/*
 * Scans Modbus TCP endpoints for devices, appends each new one to FoundDevices, then closes
 * itself. Window_Loaded merges overlapping address ranges per IP and port and opens one ModbusTCP
 * link per endpoint. It then walks each range, querying only addresses that are neither open in
 * the main window nor already in FoundDevices. Unlike the serial scan, there are no baud rates, no
 * public-address probe and no destruction of new finds' sources before closing. Cancel and Skip
 * set flags that are read after each address.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Security.Policy;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для SearchDeviceTCP.xaml
    /// </summary>
    public partial class SearchDeviceTCP : Window
    {
        /// <summary>
        /// Shared with the caller when passed in. Entries already present count as found and are
        /// not added again.
        /// </summary>
        public ObservableCollection<FoundDevice> FoundDevices;
        /// <summary>
        /// Requests read once when the window loads; the merge works on copies of them.
        /// </summary>
        public List<SearchedDeviceTCP> SearchedDevices = new List<SearchedDeviceTCP>();
        /// <summary>
        /// When false, the walk of an endpoint stops at the first address after a new find that is
        /// not itself new.
        /// </summary>
        public bool searchEverything { get; set; } = true;

        /// <summary>
        /// Read after each address. Skip is cleared and ends the current endpoint; cancel ends the
        /// scan.
        /// </summary>
        bool cancel = false, skip = false;

        public SearchDeviceTCP(ObservableCollection<FoundDevice> FoundDevices)
        {
            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.FoundDevices = (FoundDevices == null) ? new ObservableCollection<FoundDevice>() : FoundDevices;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UInt32 count = 0;

            List<SearchedDeviceTCP> devices = new List<SearchedDeviceTCP>();
            // Merges requests with the same IP string and port number. A request overlapping the
            // first such kept entry extends it, e.g. 1..10 then 5..20 gives 1..20, while a
            // disjoint range is kept separately. Kept entries are not merged with one another
            // afterwards.
            foreach (SearchedDeviceTCP searchDev in SearchedDevices)
            {
                bool ok = false;
                foreach (SearchedDeviceTCP dev in devices)
                {
                    if (searchDev.IP == dev.IP && searchDev.port == dev.port)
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
                    devices.Add(new SearchedDeviceTCP(searchDev));
                }
            }

            progressBar_Type.Minimum = 0;
            // One step per endpoint.
            progressBar_Type.Maximum = devices.Count;

            SortedList<string, DeviceDef> openDevices = MainWindow.AppWindow.GetDevices();
            int devIndex = 0;

            foreach (SearchedDeviceTCP dev in devices)
            {
                // GetTCPByIP supplies the link for this IP and port. It is destroyed after the
                // walk, or at once if Create fails.
                ModbusTCP mb_tcp = ModbusTCP.GetTCPByIP(dev.IP, dev.port);

                if (!mb_tcp.Create())
                {
                    // Pre-increment, so a failed endpoint counts as done.
                    progressBar_Type.Value = ++devIndex;
                    mb_tcp.Destroy();
                    continue;
                }

                {
                    label_Type.Content = dev.IP + ":" + (dev.port).ToString();
                    // Post-increment, so the bar shows the endpoints finished before this one.
                    progressBar_Type.Value = devIndex++;

                    progressBar_Address.Minimum = dev.fromAddress;
                    progressBar_Address.Maximum = dev.toAddress;

                    // The value read from parameter 19 is passed to FindDevice. The same
                    // ParamValue is reused for every address.
                    ParamValue parDevice = new ParamValue(19, 0);

                    bool foundedFirst = false;
                    // The range is inclusive. The loop ends after toAddress at the foot of the body,
                    // since at 255 the byte would wrap to 0 and the condition would stay true.
                    for (byte adr = dev.fromAddress; adr <= dev.toAddress; adr++)
                    {
                        label_Address.Content = ToolFuncs.GetText("Device") + " " + adr;
                        progressBar_Address.Value = adr;

                        DeviceDef def = null;
                        bool ok = false;
                        bool founded = false;

                        // Matches an open device by link IP, port and unit address. def then
                        // points to it and no query is sent.
                        foreach (KeyValuePair<string, DeviceDef> openDev in openDevices)
                        {
                            if ((openDev.Value.Source is ModbusParam)
                                && ((openDev.Value.Source as ModbusParam).mb is ModbusTCP))
                            {
                                if ((((openDev.Value.Source as ModbusParam).mb as ModbusTCP).IP == dev.IP) 
                                    && (((openDev.Value.Source as ModbusParam).mb as ModbusTCP).port == dev.port)
                                    && (openDev.Value.Address == adr))
                                {
                                    def = openDev.Value;
                                    ok = true;
                                    break;
                                }
                            }
                        }

                        // An existing FoundDevices entry with the same endpoint and address is
                        // marked founded, so it is not added twice.
                        foreach (FoundDevice foundDev in FoundDevices)
                        {
                            if ((foundDev.device.Source is ModbusParam)
                                && ((foundDev.device.Source as ModbusParam).mb is ModbusTCP))
                            {
                                if ((((foundDev.device.Source as ModbusParam).mb as ModbusTCP).IP == dev.IP) 
                                    && (((foundDev.device.Source as ModbusParam).mb as ModbusTCP).port == dev.port) 
                                    && (foundDev.device.Address == adr))
                                {
                                    def = foundDev.device;
                                    founded = true;
                                    break;
                                }
                            }
                        }

                        // For an unknown address, reads the device code, matches it, then reads
                        // the version parameter the match selected.
                        if (!ok && !founded)
                        {
                            def = new DeviceDef(adr);
                            ModbusParamFile mbParam = new ModbusParamFile(mb_tcp, adr, def);

                            if (await mbParam.GetParam(parDevice))
                            {
                                if (def.FindDevice((UInt16)parDevice.Value.Flt))
                                {
                                    ParamValue parVersion = new ParamValue(def.VersionId, 0);
                                    if (await mbParam.GetParam(parVersion))
                                    {
                                        // Hex versions are taken as integers. Others are scaled to
                                        // thousandths and rounded: 2.5 gives 2500.5, which
                                        // truncates to 2500.
                                        def.Version = (def.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
                                        ok = true;
                                        // When VersionParam2 is nonzero and the version is at or
                                        // above it, a ModbusParamFile2 is built over the same link
                                        // and address.
                                        if (def.VersionParam2 != 0 && def.Version >= def.VersionParam2)
                                        {
                                            mbParam = new ModbusParamFile2(mb_tcp, mbParam.Address, def);
                                        }
                                    }
                                }
                            }
                        }

                        // An open device not yet listed also reaches here, since ok is set without
                        // founded. TCP finds carry no ComPort.
                        if (ok && !founded)
                        {
                            FoundDevices.Add(new FoundDevice()
                            {
                                device = def
                            });
                            foundedFirst = true;
                        }
                        else if (foundedFirst && !searchEverything)
                        {
                            break;
                        }

                        // Counts new finds as well as devices known before the scan.
                        if (ok | founded)
                        {
                            count++;
                            TextBlock_Count.Text = count.ToString();
                        }

                        // Both flags end this endpoint's walk; only cancel also stops the outer
                        // loop.
                        if (cancel || skip)
                        {
                            skip = false;
                            break;
                        }

                        def = null;
                        if (adr == dev.toAddress) break;
                    }
                    // Runs once per opened endpoint, including after skip or cancel.
                    mb_tcp.Destroy();

                    if (cancel)
                    {
                        break;
                    }
                }
            }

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
    /// A TCP scan request: IP string, TCP port and an inclusive byte address range. It is copied so
    /// that merging leaves the caller's requests unchanged.
    /// </summary>
    public class SearchedDeviceTCP
    {
        public SearchedDeviceTCP() { }
        public SearchedDeviceTCP(SearchedDeviceTCP dev)
        {
            IP = dev.IP;
            port = dev.port;
            fromAddress = dev.fromAddress;
            toAddress = dev.toAddress;
        }

        public string IP { get; set; }
        public UInt16 port { get; set; }
        public byte fromAddress { get; set; }
        public byte toAddress { get; set; }
    }
}
