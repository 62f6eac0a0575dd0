/*
 * Lets the user re-bind a set of known devices to new connections, and confirms each binding by
 * searching for the devices. AddConnections fills one grid row per ReconnectData from its old
 * device and connection, and the user then edits type, COM port, CSV path, IP and address. The
 * connect button runs the COM, PLC and TCP search dialogs and matches found devices to rows in
 * passes of falling strictness. Only when every row is matched and no row needed a correction does
 * it store the new devices and raise ReconnectOk. The converters at the end show only the editor
 * that fits a row's connection type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Documents;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Input and output of one reconnection: the caller fills connectType, connect and devOld, and
    /// a successful connect sets devNew, which is null for a row set to CONNECT_TYPE.NO.
    /// </summary>
    public class ReconnectData
    {
        public CONNECT_TYPE connectType;
        public string connect = "";
        public DeviceDef devOld = null;
        public DeviceDef devNew = null;
    }




    public partial class Reconnect : UserControl
    {

        /// <summary>
        /// One entry per CONNECT_TYPE value, filled in the constructor, offered as the choices for
        /// a row's connection type.
        /// </summary>
        public ObservableCollection<ConnectType> connectTypes { get; set; }


        /// <summary>
        /// Bubbling routed event raised only after every row has a confirmed device. Handlers can
        /// then read devNew from the ReconnectData items and the changed property.
        /// </summary>
        public static readonly RoutedEvent ReconnectOkEvent = EventManager.RegisterRoutedEvent(
                            "ReconnectOk",
                            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Reconnect));

        public event RoutedEventHandler ReconnectOk
        {
            add { AddHandler(ReconnectOkEvent, value); }
            remove { RemoveHandler(ReconnectOkEvent, value); }
        }

        public Reconnect()
        {
            InitializeComponent();
            AvailablePorts = new ObservableCollection<ComPort>();
            connectTypes = new ObservableCollection<ConnectType>();
            foreach (CONNECT_TYPE ct in Enum.GetValues(typeof(CONNECT_TYPE)))
                connectTypes.Add(new ConnectType() { type = ct, Name = Connection.GetConnectName(ct) });

            // The grid is bound to this list instance once, and AddConnections later clears and
            // refills the same instance instead of replacing it.
            listTable = new List<ReconnectTable>();
            DataGrid_connections.ItemsSource = listTable;
        }

        /// <summary>
        /// Re-reads the display names of the connection types for a changed interface language, and
        /// re-enumerates the COM ports into AvailablePorts.
        /// </summary>
        public void SetLanguage()
        {
            foreach (ConnectType ct in connectTypes)
            {
                ct.Name = Connection.GetConnectName(ct.type);
            }
            FtdiPort.GetAvailables(AvailablePorts, true);
        }

        /// <summary>
        /// One editable grid row: the old device and connection, the new settings chosen by the
        /// user, the matched device in dev, and ok as the row's match state. Every setter raises
        /// PropertyChanged only when the value actually changes.
        /// </summary>
        class ReconnectTable : System.ComponentModel.INotifyPropertyChanged
        {
            private bool ok_ = true;
            public ReconnectData reconnectItem;
            public DeviceDef dev;

            /// <summary>
            /// button_Connect_Click sets this false on every row, then back to true for each row it
            /// matches, so false after a search marks a row with no device found.
            /// </summary>
            public bool ok
            {
                get
                {
                    return ok_;
                }
                set
                {
                    if (ok_ != value)
                    {
                        ok_ = value;
                        NotifyPropertyChanged("ok");
                    }
                }
            }

            /// <summary>
            /// Old device name. The CSV check and every matching pass require the found device to
            /// carry exactly this name.
            /// </summary>
            public string device { get; set; }

            public string OldVersion { get; set; }
            /// <summary>
            /// Address before reconnection, compared with Address at the end to decide whether the
            /// result counts as changed.
            /// </summary>
            public byte OldAddress { get; set; }

            public string connect { get; set; }

            CONNECT_TYPE reconnectType_;
            /// <summary>
            /// Choosing another type sets ok back to true, clearing a failed-match state until the
            /// next search.
            /// </summary>
            public CONNECT_TYPE reconnectType
            {
                get
                {
                    return reconnectType_;
                }
                set
                {
                    if (reconnectType_ != value)
                    {
                        reconnectType_ = value;
                        NotifyPropertyChanged("reconnectType");
                        ok = true;
                    }
                }
            }

            private ComPort reconnectCom_;
            public ComPort reconnectCom
            {
                get
                {
                    return reconnectCom_;
                }
                set
                {
                    if (reconnectCom_ != value)
                    {
                        reconnectCom_ = value;
                        NotifyPropertyChanged("reconnectCom");
                    }
                }
            }

            private string reconnectPath_;
            public string reconnectPath
            {
                get
                {
                    return reconnectPath_;
                }
                set
                {
                    if (reconnectPath_ != value)
                    {
                        reconnectPath_ = value;
                        NotifyPropertyChanged("reconnectPath");
                    }
                }
            }
            private string reconnectIP_;
            public string reconnectIP
            {
                get
                {
                    return reconnectIP_;
                }
                set
                {
                    if (reconnectIP_ != value)
                    {
                        reconnectIP_ = value;
                        NotifyPropertyChanged("reconnectIP");
                    }
                }
            }


            private bool AllAddress_;
            /// <summary>
            /// When true, the searches scan addresses 1 to 99 instead of only Address, and the
            /// passes that require the same address skip this row.
            /// </summary>
            public bool AllAddress
            {
                get
                {
                    return AllAddress_;
                }
                set
                {
                    if (AllAddress_ != value)
                    {
                        AllAddress_ = value;
                        NotifyPropertyChanged("AllAddress");
                    }
                }
            }

            /// <summary>
            /// Address to search for. Matching passes that accept another address overwrite it with
            /// the found device's address.
            /// </summary>
            private byte Address_;
            public byte Address
            {
                get
                {
                    return Address_;
                }
                set
                {
                    if (Address_ != value)
                    {
                        Address_ = value;
                        NotifyPropertyChanged("Address");
                    }
                }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// Grid rows, in the same order as the ReconnectData collection given to AddConnections.
        /// </summary>
        private List<ReconnectTable> listTable;


        public ObservableCollection<ComPort> AvailablePorts { get; set; }

        /// <summary>
        /// Set by a completed connect when any row differs from its old connection or address.
        /// Nothing in this class sets it back to false.
        /// </summary>
        public bool changed { get; set; } = false;

        /// <summary>
        /// Refreshes the port list, then builds one row per item, seeded from the old device and
        /// connection, so an unedited row searches for the same device at the same place. devOld
        /// must be set on every item, since its name, version and address are read.
        /// </summary>
        public void AddConnections(ObservableCollection<ReconnectData> data)
        {
            FtdiPort.GetAvailables(AvailablePorts, true);
            listTable.Clear();
            foreach (var a in data)
            {
                // The default port is the first available one, or null when none exist. For a COM
                // row it is replaced by the port whose upper-cased name equals the name GetCOM
                // extracts from the old connection string.
                ComPort com = AvailablePorts.Count > 0 ? AvailablePorts[0] : null;
                if (a.connectType == CONNECT_TYPE.COM)
                {
                    string comName = ToolFuncs.GetCOM(a.connect);
                    foreach (var c in AvailablePorts)
                        if (c.Name.ToUpper() == comName)
                            com = c;
                }

                // Only the editor field for the item's own type gets the old connection text, and
                // the others start empty. AllAddress starts off, with Address set to the old
                // device's address.
                listTable.Add(new ReconnectTable()
                {
                    reconnectItem = a,
                    device = a.devOld.Name,
                    OldVersion = a.devOld.GetVersion,
                    OldAddress = a.devOld.Address,
                    connect = a.connect,
                    reconnectType = a.connectType,
                    reconnectPath = a.connectType == CONNECT_TYPE.CSV ? a.connect : "",
                    reconnectIP = a.connectType == CONNECT_TYPE.PLC || a.connectType == CONNECT_TYPE.TCP ? a.connect : "",
                    reconnectCom = com,
                    AllAddress = false,
                    Address = a.devOld.Address
                }
                );
            }

        }

        /// <summary>
        /// Stores the chosen CSV file in the row owning the clicked button, reached through the
        /// button's DataContext. Cancelling the dialog leaves the path unchanged.
        /// </summary>
        private void Button_File_Click(object sender, RoutedEventArgs e)
        {
            var accessFileDialog = new Microsoft.Win32.OpenFileDialog();
            accessFileDialog.Filter = ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv";
            if (accessFileDialog.ShowDialog() != true)
                return;
            ReconnectTable rt = (sender as Button).DataContext as ReconnectTable;
            rt.reconnectPath = accessFileDialog.FileName;
        }




        /// <summary>
        /// Every early return below leaves the rows' ok flags and any corrected settings in place
        /// for the user to review. Only the full path commits the results and raises the event.
        /// </summary>
        private void button_Connect_Click(object sender, RoutedEventArgs e)
        {
            // Collects the found devices of all three searches for display in the second grid.
            ObservableCollection<FoundDevice> foundDevices = new ObservableCollection<FoundDevice>();
            DataGrid_Devices.ItemsSource = foundDevices;

            // Only COM rows with a selected port become search requests, and AllAddress widens a
            // request to addresses 1..99.
            SearchDevice sd = new SearchDevice(null);
            sd.AvailablePorts = FtdiPort.Available;

            foreach (ReconnectTable rc in listTable)
            {
                if (rc.reconnectType == CONNECT_TYPE.COM && rc.reconnectCom != null)
                {
                    sd.SearchedDevices.Add(new SearchedDevice()
                    {
                        port = rc.reconnectCom,
                        fromAddress = rc.AllAddress ? (byte)1 : rc.Address,
                        toAddress = rc.AllAddress ? (byte)99 : rc.Address
                    });
                }
            }
            // An exception from the search dialog is caught and ignored, so matching still runs
            // with whatever FoundDevices holds.
            try
            {
                sd.ShowDialog();
            }
            catch { };

            SearchDevicePLC sdPlc = new SearchDevicePLC(null);
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.reconnectType == CONNECT_TYPE.PLC)
                {
                    // The row's IP text is split into an address and a DB number for the PLC
                    // search request.
                    ToolFuncs.CheckIPPLC(rc.reconnectIP, true, out string IP_, out ushort DB_);
                    sdPlc.SearchedDevices.Add(new SearchedDevicePLC()
                    {
                        IP = IP_,
                        DB = DB_,
                        fromAddress = rc.AllAddress ? (byte)1 : rc.Address,
                        toAddress = rc.AllAddress ? (byte)99 : rc.Address
                    });
                }
            }
            try
            {
                sdPlc.ShowDialog();
            }
            catch { };

            SearchDeviceTCP sdTcp = new SearchDeviceTCP(null);
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.reconnectType == CONNECT_TYPE.TCP)
                {
                    // For TCP the row's text is split into an address and a port.
                    ToolFuncs.CheckIPTCP(rc.reconnectIP, true, out string IP_, out ushort port_);
                    sdTcp.SearchedDevices.Add(new SearchedDeviceTCP()
                    {
                        IP = IP_,
                        port = port_,
                        fromAddress = rc.AllAddress ? (byte)1 : rc.Address,
                        toAddress = rc.AllAddress ? (byte)99 : rc.Address
                    });
                }
            }
            try
            {
                sdTcp.ShowDialog();
            }
            catch { };

            // Merged only for display. The matching below reads each search's own FoundDevices
            // list.
            foreach (FoundDevice fd in sd.FoundDevices)
                foundDevices.Add(fd);
            foreach (FoundDevice fd in sdPlc.FoundDevices)
                foundDevices.Add(fd);
            foreach (FoundDevice fd in sdTcp.FoundDevices)
                foundDevices.Add(fd);

            // Local flag for settings corrected during matching. It hides the changed property,
            // which is therefore reached through this.changed further down.
            bool changed = false;
            // Every row starts unmatched, and NO rows are then matched at once with no device.
            foreach (ReconnectTable rt in listTable)
                rt.ok = false;
            foreach (ReconnectTable rt in listTable)
            {
                if (rt.reconnectType == CONNECT_TYPE.NO)
                {
                    rt.dev = null;
                    rt.ok = true;
                }
            }

            // A CSV row matches when the file at its path loads a device with the same name as the
            // old one. Otherwise it stays unmatched.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.reconnectType == CONNECT_TYPE.CSV)
                {
                    ParamCSV devfile = new ParamCSV(rc.reconnectPath, false, false);
                    if (devfile.GetDevice != null)
                        if (devfile.GetDevice.Name == rc.device)
                        {
                            rc.dev = devfile.GetDevice;
                            rc.ok = true;
                        }
                }
            }
            // COM pass 1 requires the same name, port and address, and runs only when a concrete
            // port and address were given, leaving the settings as entered. A port whose SN is
            // "All" is excluded. A found device marked ok is taken and can't match a second row.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.COM || rc.reconnectCom == null || rc.reconnectCom.SN=="All" || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sd.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.reconnectCom.Name == fd.connectionName
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // COM pass 2 requires the same name on the same port at any address. The row's address
            // is corrected to the found one and changed is set, so the user sees the correction
            // before anything is committed.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.COM || rc.reconnectCom == null || rc.reconnectCom.SN == "All")
                    continue;
                foreach (FoundDevice fd in sd.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.reconnectCom.Name == fd.connectionName
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // COM pass 3 requires the same name and address on any port, and corrects the port.
            // Unlike the first two passes, it doesn't need a selected port.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.COM || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sd.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.reconnectCom = fd.port;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // COM pass 4 requires only the same name, taking both port and address from the found
            // device. Example: a row asking for address 5 on one port matches a device of that
            // name found at address 7 on another port, and both settings are rewritten.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.COM)
                    continue;
                foreach (FoundDevice fd in sd.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        rc.reconnectCom = fd.port;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }


            // PLC passes follow the same order against the PLC results: exact IP text and address,
            // then same IP as GetIPPLC reduces both strings, then same address at any IP, then
            // name only. The exact pass compares the row text with connectionName, while the
            // passes that replace the IP write connectionFull into reconnectIP.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.PLC || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sdPlc.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.reconnectIP == fd.connectionName
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // Address corrected, IP kept.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.PLC)
                    continue;
                foreach (FoundDevice fd in sdPlc.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && ToolFuncs.GetIPPLC(rc.reconnectIP) == ToolFuncs.GetIPPLC(fd.connectionName)
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // IP replaced, address kept.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.PLC || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sdPlc.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.reconnectIP = fd.connectionFull;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // IP and address both replaced.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.PLC)
                    continue;
                foreach (FoundDevice fd in sdPlc.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        rc.reconnectIP = fd.connectionFull;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }

            // TCP passes repeat the PLC order against the TCP results. The second pass also
            // compares the IP part through GetIPPLC.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.TCP || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sdTcp.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.reconnectIP == fd.connectionName
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.TCP)
                    continue;
                foreach (FoundDevice fd in sdTcp.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && ToolFuncs.GetIPPLC(rc.reconnectIP) == ToolFuncs.GetIPPLC(fd.connectionName)
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.TCP || rc.AllAddress)//не искать по SN, может измениться АДРЕС
                    continue;
                foreach (FoundDevice fd in sdTcp.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        && rc.Address == fd.device.Address
                        )
                    {
                        rc.reconnectIP = fd.connectionFull;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.ok || rc.reconnectType != CONNECT_TYPE.TCP)
                    continue;
                foreach (FoundDevice fd in sdTcp.FoundDevices)
                {
                    if ((!fd.ok) && rc.device == fd.device.Name
                        )
                    {
                        rc.AllAddress = false;
                        rc.Address = fd.device.Address;
                        rc.reconnectIP = fd.connectionFull;
                        changed = true;
                        rc.dev = fd.device;
                        fd.ok = true;
                        rc.ok = true;
                        break;
                    }
                }
            }
            // Any correction ends the click without committing, so the user can review the
            // rewritten rows and press connect again.
            if (changed)
                return;

            // A single unmatched row blocks the commit, and nothing is written to the
            // ReconnectData items.
            foreach (ReconnectTable rc in listTable)
            {
                if (!rc.ok)
                    return;
            }
            // Commits the result: each item gets its matched device, which is null for NO rows.
            foreach (ReconnectTable rc in listTable)
            {
                rc.reconnectItem.devNew = rc.dev;
            }

            // The changed property becomes true at the first row whose new connection or address
            // differs from the old one, and a NO row always counts as a change. PLC and TCP
            // strings are compared after parsing, so two texts that give the same IP and DB or
            // port count as equal.
            foreach (ReconnectTable rc in listTable)
            {
                if (rc.reconnectType == CONNECT_TYPE.NO)
                {
                    this.changed = true;
                    break;
                }
                if (rc.reconnectType == CONNECT_TYPE.CSV)
                    if (rc.connect != rc.reconnectPath)
                    {
                        this.changed = true;
                        break;
                    }
                if (rc.reconnectType == CONNECT_TYPE.COM)
                    if (ToolFuncs.GetCOM(rc.connect) != rc.reconnectCom.Name)
                    {
                        this.changed = true;
                        break;
                    }
                if (rc.reconnectType == CONNECT_TYPE.PLC)
                {
                    ToolFuncs.CheckIPPLC(rc.connect, false, out string IP2, out ushort DB2);
                    ToolFuncs.CheckIPPLC(rc.reconnectIP, false, out string IP1, out ushort DB1);
                    if (IP1 != IP2 || DB1 != DB2)
                    {
                        this.changed = true;
                        break;
                    }
                }
                if (rc.reconnectType == CONNECT_TYPE.TCP)
                {
                    ToolFuncs.CheckIPTCP(rc.connect, false, out string IP2, out ushort port2);
                    ToolFuncs.CheckIPTCP(rc.reconnectIP, false, out string IP1, out ushort port1);
                    if (IP1 != IP2 || port1 != port2)
                    {
                        this.changed = true;
                        break;
                    }
                }
                if (rc.OldAddress != rc.Address)
                {
                    this.changed = true;
                    break;
                }
            }

            // Raised only on this path, after devNew has been set on every item.
            RaiseEvent(new RoutedEventArgs(ReconnectOkEvent));

        }
    }

    /// <summary>
    /// Turns a row's CONNECT_TYPE into the visibility of its CSV path editor. As in the two
    /// converters below, ConvertBack returns Binding.DoNothing, so the binding is one-way.
    /// </summary>
    public class VisiblePath : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            CONNECT_TYPE ct = (CONNECT_TYPE)value;
            return ct == CONNECT_TYPE.CSV ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
    /// <summary>
    /// Shows the COM port selector only for COM rows.
    /// </summary>
    public class VisibleComPort : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            CONNECT_TYPE ct = (CONNECT_TYPE)value;
            return ct == CONNECT_TYPE.COM ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
    /// <summary>
    /// PLC and TCP share the IP editor, because both keep their target in reconnectIP.
    /// </summary>
    public class VisibleIP : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            CONNECT_TYPE ct = (CONNECT_TYPE)value;
            return (ct == CONNECT_TYPE.PLC || ct == CONNECT_TYPE.TCP) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

}
