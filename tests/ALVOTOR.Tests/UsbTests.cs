/*
 * Runs the FTDI adapter and Modbus RTU code against simulated devices on RS-485 buses that are
 * reached over loopback TCP, with the adapters listed through an environment setting. Buses builds
 * the simulators and publishes one adapter per bus. Search and Open repeat how the application
 * scans a port and opens a found device. The facts build on these two to check adapter listing,
 * shared ports with paired Create and Destroy calls, parameter, status and BMS traffic,
 * diagnostics, the boot-and-flash sequence and line errors. FaultyBus replaces a device bus with
 * hand-made replies, and each fact must call Plug before it looks up adapters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using DeviceSim;
using FTD2XX_NET;
using Xunit;
using static ALVOTOR.Tests.TestFiles;

namespace ALVOTOR.Tests
{
    /// <summary>
    /// FtdiPort and ModbusRTU over the FTDI stand-in and the device stand-in's RS-485 bus, called
    /// as SearchDevice, the device pages, DeviceTools (USB mode) and DiagFtdi call them.
    /// </summary>
    public class UsbTests
    {
        /// <summary>Devices on RS-485 buses, each bus behind an adapter named by serial number.</summary>
        sealed class Buses : IDisposable
        {
            /// <summary>
            /// Each entry pairs a simulator with the bus that serves it. The index plus one becomes
            /// the adapter's serial suffix in Plug, so List[1] is adapter prefix2.
            /// </summary>
            public readonly List<(Simulator sim, Rs485Bus bus)> List = new List<(Simulator, Rs485Bus)>();
            readonly string prefix;

            /// <summary>Serial numbers prefix1, prefix2...: each test has its own adapters.</summary>
            public Buses(string prefix) { this.prefix = prefix; }

            /// <summary>
            /// Builds a fresh simulator holding the given devices, each given as type, address and
            /// firmware version, and starts a bus for it at the given baud rate. Buses must be
            /// added before Plug, or their ports are missing from the setting.
            /// </summary>
            public Rs485Bus Add(uint baud, params (ushort type, byte address, int version)[] devices)
            {
                var sim = new Simulator(SimFixture.XmlFolder);
                foreach (var d in devices) sim.Add(d.type, d.address, d.version);
                var bus = new Rs485Bus(sim, 0, baud);
                List.Add((sim, bus));
                return bus;
            }

            /// <summary>The FTDI stand-in's setting: an adapter per bus in the order added, plus extras.</summary>
            public void Plug(params string[] extra)
            {
                Environment.SetEnvironmentVariable(FTDI.DevicesSetting, string.Join(";",
                    List.Select((b, i) => prefix + (i + 1) + "=127.0.0.1:" + b.bus.Port).Concat(extra)));
            }

            public void Dispose()
            {
                // The buses are closed first and the setting is cleared after, so the next
                // GetAvailables no longer lists these adapters.
                foreach (var b in List) b.bus.Dispose();
                Environment.SetEnvironmentVariable(FTDI.DevicesSetting, null);
            }
        }

        /// <summary>
        /// Records each reported value on the calling thread, so the last value can be checked
        /// right after the await. Progress&lt;T&gt; posts its callbacks through the synchronization
        /// context, so its reports could arrive late.
        /// </summary>
        class SyncProgress : IProgress<double>
        {
            public List<double> Values = new List<double>();
            public void Report(double value) { Values.Add(value); }
        }

        /// <summary>
        /// The scan order. Every rate is tried in turn unless the port is already open; then Search
        /// keeps only the rate the port is set to.
        /// </summary>
        static readonly uint[] Bauds = { 115200, 128000, 57600, 38400, 19200, 9600 };
        /// <summary>
        /// A lone device also answers on this address. Search asks it first and, when the reported
        /// address is in range, scans only that one.
        /// </summary>
        const byte AdrPublic = 251;

        /// <summary>SearchDevice.Window_Loaded for one port and range, with no device open in the
        /// main window: the devices found, their sources still created as the dialog leaves them.
        /// With "Add to list" the scan appends to the list shown (found).</summary>
        static async Task<List<DeviceDef>> Search(ComPort cp, byte fromAddress, byte toAddress, List<DeviceDef> found = null)
        {
            // When a list is passed in, the scan appends to it and skips the devices already in
            // it.
            found ??= new List<DeviceDef>();
            FtdiPort port = FtdiPort.GetPortBySN(cp.SN, 115200);
            // If the port is already open, another device holds this adapter, so its rate must not
            // change. The loop below then scans only that rate and sets no baud.
            bool open = port.IsOpen;
            // If Create fails, the list is returned as it was given, with nothing added.
            if (!port.Create()) return found;
            foreach (uint baud in Bauds)
            {
                if (open && port.GetBaudRate() != baud) continue;
                ParamValue parDevice = new ParamValue(19, 0);
                if (!open)
                {
                    port.SetBaudRate(baud, 70, 2);
                    // One read is sent to address 250 right after the rate change, and its result
                    // is not looked at. It goes out before any scanned address is asked.
                    await new ModbusParam(new ModbusRTU(port), 250, new DeviceDef(250)).GetParam(parDevice);
                }
                bool adrOne = false;
                {
                    var pub = new ModbusParamFile2(new ModbusRTU(port), AdrPublic, new DeviceDef(AdrPublic));
                    // A reply on the public address narrows the scan: from and to both become the
                    // reported address. The loop then talks to that device through 251 with
                    // ModbusParamFile2.
                    if (await pub.GetParam(parDevice))
                    {
                        ActiveAddress address = new ActiveAddress();
                        if (await pub.GetAddress(address) && address.Address >= fromAddress && address.Address <= toAddress)
                        {
                            fromAddress = toAddress = address.Address;
                            adrOne = true;
                        }
                    }
                }
                for (byte adr = fromAddress; adr <= toAddress; adr++)
                {
                    // A device already in the list on this port and address is skipped, so adding
                    // to the list keeps one row per device. The match compares port objects, and
                    // GetPortBySN hands back the same object for the same serial.
                    if (found.Any(d => ((d.Source as ModbusParam).mb as ModbusRTU).port == port && d.Address == adr)) continue;
                    DeviceDef x = new DeviceDef(adr);
                    ModbusRTU rtu = new ModbusRTU(port);
                    // Each candidate gets its own DeviceDef and ModbusRTU. A device is kept only
                    // if its type read passes FindDevice and its version read succeeds.
                    IParamWork mbParam = adrOne ? new ModbusParamFile2(rtu, AdrPublic, x) : new ModbusParamFile(rtu, adr, x);
                    bool ok = false;
                    if (await mbParam.GetParam(parDevice) && x.FindDevice((UInt16)parDevice.Value.Flt))
                    {
                        ParamValue parVersion = new ParamValue(x.VersionId, 0);
                        if (await mbParam.GetParam(parVersion))
                        {
                            // A version arrives either as an integer or as a float scaled by 1000
                            // and rounded. A reading of 1.1 gives (int)(1100.0 + 0.5) = 1100.
                            x.Version = (x.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
                            ok = true;
                            // A device whose version reaches VersionParam2 switches to
                            // ModbusParamFile2 on the same address. Building a source with the
                            // DeviceDef sets it as that def's Source, which the flash fact also
                            // relies on.
                            if (x.VersionParam2 != 0 && x.Version >= x.VersionParam2)
                                mbParam = new ModbusParamFile2(rtu, (mbParam as ModbusParam).Address, x);
                        }
                    }
                    if (ok)
                    {
                        found.Add(x);
                        // Each find takes its own Create on the adapter, paired later with its
                        // source's Destroy. Setting open then locks the remaining rates to the one
                        // the device was found at.
                        port.Create();
                        open = true;
                    }
                }
            }
            // Releases the scan's own Create. The adapter stays open while any found source still
            // holds one.
            port.Destroy();
            return found;
        }

        /// <summary>A device as the main window holds it after the search: its own ModbusRTU on the shared port.</summary>
        static async Task<(FtdiPort port, DeviceDef def, ModbusParam src)> Open(string sn, uint baud, byte adr)
        {
            // Lookup by serial returns the shared port object, so a second Open on the same
            // adapter gets the same port.
            FtdiPort port = FtdiPort.GetPortBySN(sn, baud);
            var def = new DeviceDef(adr);
            var src = new ModbusParamFile(new ModbusRTU(port), adr, def);
            Assert.True(src.Create());
            // The second argument is the reply timeout in milliseconds, as the silent-address
            // check in the error fact measures.
            port.SetBaudRate(baud, 256, 2);
            ParamValue parDevice = new ParamValue(19, 0);
            Assert.True(await src.GetParam(parDevice));
            Assert.True(def.FindDevice((UInt16)parDevice.Value.Flt));
            ParamValue parVersion = new ParamValue(def.VersionId, 0);
            Assert.True(await src.GetParam(parVersion));
            // The same version rule as in Search.
            def.Version = (def.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
            return (port, def, src);
        }

        /// <summary>
        /// Adapter FS1 runs at 57600 with devices at addresses 1 and 2. Adapter FS2 runs at 115200
        /// with one device at address 3, which the scan reaches through the public address.
        /// </summary>
        [Fact]
        public async Task SearchOverAllAdaptersFindsDevicesAtTheirBaudRateAndTheLoneOneOnThePublicAddress()
        {
            using var buses = new Buses("FS");
            buses.Add(57600, (0, 1, 1000), (9, 2, 1000));
            buses.Add(115200, (13, 3, 1100));
            buses.Plug();

            // search.xaml.cs: the port list with "All" first; FindDevices hands SearchDevice FtdiPort.Available.
            var list = new ObservableCollection<ComPort>();
            // Passing true puts an "All" row named ALL first. A second call updates the list in
            // place and keeps the existing ComPort objects.
            FtdiPort.GetAvailables(list, true);
            Assert.Equal(new[] { "All", "FS1", "FS2" }, list.Select(p => p.SN));
            Assert.Equal("ALL", list[0].Name);
            Assert.All(list.Skip(1), p => Assert.Matches("^COM[0-9]+$", p.Name));
            ComPort kept = list[1];
            FtdiPort.GetAvailables(list, true);
            Assert.Same(kept, list[1]);
            // Available holds only the adapters, without the All row, in the order of the setting.
            Assert.Equal(new[] { "FS1", "FS2" }, FtdiPort.Available.Select(p => p.SN));

            var found = new List<DeviceDef>();
            // Each adapter is scanned for addresses 1 to 3. Rows come back in scan order, FS1
            // before FS2.
            foreach (ComPort port in FtdiPort.Available)
                found.AddRange(await Search(port, 1, 3));

            string com1 = list[1].Name, com2 = list[2].Name;
            Assert.Equal(new[] { (1, (ushort)0, 1000, com1), (2, (ushort)9, 1000, com1), (3, (ushort)13, 1100, com2) },
                found.Select(d => ((int)d.Address, d.type, d.Version, d.Source.GetConnectionName)));
            // The board found through 251 keeps talking there, through file 61456.
            Assert.IsType<ModbusParamFile2>(found[2].Source);
            Assert.Equal(AdrPublic, (found[2].Source as ModbusParam).Address);
            Assert.Equal(com2 + " (FS2)", found[2].Source.GetConnectionFull);
            // Scanning leaves each adapter at the rate its devices were found at: FS2 at 115200
            // and FS1 at 57600.
            FtdiPort fpgaPort = FtdiPort.GetPortBySN("FS2", 115200);
            Assert.Equal(115200u, fpgaPort.GetBaudRate());
            Assert.Equal(57600u, FtdiPort.GetPortBySN("FS1", 115200).GetBaudRate());

            // The dialog destroys the sources of its finds: the adapters close.
            foreach (DeviceDef d in found) d.Source.Destroy();
            // Each source's Destroy releases the Create taken when the device was found, so once
            // all are destroyed the adapter is closed.
            Assert.False(fpgaPort.IsOpen);

            // An adapter unplugged drops out of the list in place.
            Environment.SetEnvironmentVariable(FTDI.DevicesSetting, "FS2=127.0.0.1:" + buses.List[1].bus.Port);
            // Only FS2 remains in the setting, so its row is kept and FS1's row is removed from
            // the same collection.
            FtdiPort.GetAvailables(list, true);
            Assert.Equal(new[] { "All", "FS2" }, list.Select(p => p.SN));
        }

        /// <summary>
        /// Devices sit at addresses 1 and 3 on one adapter, and address 2 is empty.
        /// </summary>
        [Fact]
        public async Task SecondSearchAddingToTheListKeepsOneRowPerDeviceAndBothOpen()
        {
            using var buses = new Buses("FA");
            buses.Add(57600, (0, 1, 1000), (9, 3, 1000));
            buses.Plug();
            FtdiPort.GetAvailables(new ObservableCollection<ComPort>(), false);
            ComPort cp = FtdiPort.Available.Single(p => p.SN == "FA1");

            // The dialog destroys its finds; the second scan knows them by their port and address.
            var found = await Search(cp, 1, 3);
            foreach (DeviceDef d in found) d.Source.Destroy();
            // The second scan starts with the adapter closed, so every rate is tried again. At
            // 57600 both known addresses are skipped and nothing else answers, which leaves two
            // rows.
            await Search(cp, 1, 3, found);
            Assert.Equal(new[] { 1, 3 }, found.Select(d => (int)d.Address));

            // Both tabs open on the one adapter, at the rate the devices were found at.
            foreach (DeviceDef d in found) Assert.True(d.Source.Create());
            var src = found.Select(d => d.Source as ModbusParam).ToList();
            // A write through the first source is checked directly in simulated device 1.
            Assert.True(await src[0].SetParam(new ParamValue(122, 1, 4000u)));
            Assert.Equal(4000u, buses.List[0].sim.Find(1).GetValue(122, 1));
            var type = new ParamValue(19, 0);
            Assert.True(await src[1].GetParam(type));
            // The type parameter comes back as the raw bits of the float 9, the type given to
            // address 3.
            Assert.Equal(SimDevice.FloatBits(9), type.Value.Uint);
            foreach (DeviceDef d in found) d.Source.Destroy();
        }

        /// <summary>
        /// One device at address 1. Parameter 759 is preset to 90.5 in the simulator so the block
        /// read below can find it at Values[759].
        /// </summary>
        [Fact]
        public async Task ParametersReadAndWriteOverRtu()
        {
            using var buses = new Buses("FP");
            buses.Add(115200, (0, 1, 1000));
            buses.Plug();
            SimDevice dev = buses.List[0].sim.Find(1);
            dev.SetValue(759, 3, SimDevice.FloatBits(90.5f));
            var (port, def, src) = await Open("FP1", 115200, 1);
            // LoadParams fills def.Params, and its CountId sizes the read.
            SimFixture.LoadParams(def);

            // Device.reload: whole sets in blocks of 62 parameters (124 registers in one RTU frame).
            ParamValues par = new ParamValues(0, 3, def.Params.CountId);
            Assert.True(await def.Source.ReadParams(par, null));
            Assert.Equal(90.5f, par.Values[759].Flt);

            // The written value is checked both in the device's answer and in the simulator's
            // stored value.
            Assert.True(await src.SetParam(new ParamValue(122, 1, 4000u)));
            var one = new ParamValue(122, 1);
            Assert.True(await src.GetParam(one));
            Assert.Equal(4000u, one.Value.Uint);
            Assert.Equal(4000u, dev.GetValue(122, 1));

            // Status, control word and an upload through the parameter cache (functions 20 and 21).
            Assert.True(await src.SetControlWord(0x47F, 0));
            StatusDev status = new StatusDev();
            Assert.True(await src.GetStatus(status));
            Assert.True(status.IsRun());
            var up = new ParamValues(120, 2, 3);
            for (int k = 0; k < 3; k++) up.Values[k].Uint = 1000u + (uint)k;
            // Writes three consecutive values, 1000, 1001 and 1002, in one call. Only the call's
            // success is checked.
            Assert.True(await def.Source.WriteParams(up, null));
            // Destroy releases the only Create on the adapter, so the adapter closes.
            src.Destroy();
            Assert.False(port.IsOpen);
        }

        /// <summary>
        /// Devices 1 and 2 share adapter FT1. Open returns the same port for both, but each device
        /// keeps its own ModbusRTU.
        /// </summary>
        [Fact]
        public async Task TwoDevicesOnOneAdapterTakeTurnsOnTheLine()
        {
            using var buses = new Buses("FT");
            buses.Add(115200, (0, 1, 1000), (9, 2, 1000));
            buses.Plug();
            var a = await Open("FT1", 115200, 1);
            var b = await Open("FT1", 115200, 2);
            Assert.Same(a.port, b.port);
            Assert.NotSame((a.src.mb as ModbusRTU), (b.src.mb as ModbusRTU));

            SimDevice bms = buses.List[0].sim.Find(2);
            SimFixture.LoadParams(b.def);
            // PAR_BAT_NUMBER is looked up in the loaded parameter definitions, and its value sizes
            // the BMS read.
            var packs = new ParamValue(b.def.Params.DefineToId("PAR_BAT_NUMBER"), 0);
            Assert.True(await b.src.GetParam(packs));
            // The count is twice the value plus one: a value of 3 gives 7 entries, which is
            // checked after the reads.
            BmsValues values = new BmsValues(0, (short)(packs.Value.Int * 2 + 1), 0x38);

            // Both pages poll at once, the BMS page reading its modules (function 4) in between:
            // each request waits for the port, none collides on the bus.
            var tasks = new List<Task<bool>>();
            var reads = new List<(ParamValue p, uint expect)>();
            // Ten rounds queue one request from each device back to back, with the BMS read added
            // in round five. All 21 tasks are started before any is awaited.
            for (int k = 0; k < 10; k++)
            {
                if (k == 5) tasks.Add(b.def.Source.ReadBms(values, null));
                var pa = new ParamValue(19, 0);
                var pb = new ParamValue(19, 0);
                tasks.Add(a.src.GetParam(pa));
                tasks.Add(b.src.GetParam(pb));
                // Each read is paired with the float bits of its own device's type, 0 for address
                // 1 and 9 for address 2. A reply handed to the wrong request would fail the check.
                reads.Add((pa, SimDevice.FloatBits(0)));
                reads.Add((pb, SimDevice.FloatBits(9)));
            }
            // The next request of either device queues behind the last one of both.
            Assert.Same(tasks.Last(), a.src.mb.WorkTask);
            Assert.All(await Task.WhenAll(tasks), Assert.True);
            Assert.All(reads, r => Assert.Equal(r.expect, r.p.Value.Uint));
            Assert.Equal(packs.Value.Int * 2 + 1, values.Count);
            // The read values are compared with the simulator's own cell and temperature arrays.
            Assert.Equal(bms.Cells[3, 2], values.GetFloat(3, 0x04));
            Assert.Equal(bms.Temps[2, 1], values.GetFloat(2, 0x0E));

            // One Destroy per Create: the adapter stays open for the other device.
            a.src.Destroy();
            // The adapter still holds b's Create, so it stays open. b keeps working until its own
            // Destroy closes the adapter.
            Assert.True(a.port.IsOpen);
            Assert.True(await b.src.GetParam(new ParamValue(19, 0)));
            b.src.Destroy();
            Assert.False(a.port.IsOpen);
        }

        /// <summary>
        /// With one device open on FD1, GetOpened lists that adapter with its details and a status
        /// string for each query.
        /// </summary>
        [Fact]
        public async Task DiagnosticsListTheOpenAdaptersAndActOnThem()
        {
            using var buses = new Buses("FD");
            buses.Add(115200, (0, 1, 1000));
            buses.Plug();
            var (port, def, src) = await Open("FD1", 115200, 1);

            var opened = new ObservableCollection<ComPortDetail>();
            FtdiPort.GetOpened(opened, false);
            ComPortDetail pd = Assert.Single(opened);
            Assert.Same(port, pd.port);
            // The serial, device kind and ID come as the adapter reports them, and the COM name
            // matches the port's own connection name.
            Assert.Equal((port.GetConnectionName(), "FD1", FTDI.FT_DEVICE.FT_DEVICE_232R, 0x04036001u), (pd.COMPort, pd.SN, pd.deviceType, pd.ID));
            Assert.All(new[] { pd.COMPortState, pd.SNState, pd.descState, pd.IDState, pd.driverVerState, pd.libVerState,
                pd.RxBytesState, pd.TxBytesState, pd.lineStatusState, pd.modemStatusState, pd.deviceTypeState },
                s => Assert.Equal("FT_OK", s));

            // Close under the open device: its requests fail until the port is created again.
            Assert.Equal(FTDI.FT_STATUS.FT_OK, pd.port.Close());
            // The source still counts as created, but its request fails on the closed port and is
            // counted once as a port error.
            Assert.False(await src.GetParam(new ParamValue(19, 0)));
            Assert.Equal(1u, src.results[ModbusResult.PortError]);
            FtdiPort.GetOpened(opened, false);
            // After a refresh the closed adapter is still listed, now with FT_DEVICE_NOT_OPENED
            // for its serial query.
            Assert.Equal("FT_DEVICE_NOT_OPENED", Assert.Single(opened).SNState);
            // A new Create reopens the adapter, and the request then succeeds.
            Assert.True(src.Create());
            Assert.True(await src.GetParam(new ParamValue(19, 0)));
            Assert.Equal(FTDI.FT_STATUS.FT_OK, pd.port.CyclePort());
            // CyclePort leaves the adapter closed.
            Assert.False(port.IsOpen);

            FtdiPort.GetOpened(opened, true);
            // With the adapter closed and true passed, the refreshed list is empty.
            Assert.Empty(opened);
            src.Destroy();
            // Both Destroy calls come after the adapter is already closed, and neither throws.
            src.Destroy();
        }

        /// <summary>A boot table as hex2000 writes it for the SCI boot: words low byte first, 16 bytes a line.</summary>
        static string Sci(uint entry, params (uint adr, ushort[] words)[] blocks)
        {
            // The table opens with word 0x08AA, eight zero words and the entry point, high word
            // first. Each block adds its length, its address (high word first) and its words, and
            // a zero word ends the table. Blocks of 3 and 1 words give 11 + 6 + 4 + 1 = 22 words.
            var w = new List<ushort> { 0x08AA, 0, 0, 0, 0, 0, 0, 0, 0, (ushort)(entry >> 16), (ushort)entry };
            foreach (var (adr, words) in blocks)
            {
                w.AddRange(new[] { (ushort)words.Length, (ushort)(adr >> 16), (ushort)adr });
                w.AddRange(words);
            }
            w.Add(0);
            // Every word becomes two bytes, low byte first, so 0x08AA becomes AA 08 and 22 words
            // become 44 bytes.
            var bytes = w.SelectMany(x => new[] { (byte)x, (byte)(x >> 8) }).ToList();
            var sb = new StringBuilder("\x02$A0000,\n");
            // Each line holds sixteen bytes as two-digit hex separated by spaces, so 44 bytes give
            // lines of 16, 16 and 12.
            for (int i = 0; i < bytes.Count; i += 16)
                sb.Append(string.Join(" ", bytes.Skip(i).Take(16).Select(b => b.ToString("X2")))).Append('\n');
            // The header line starts with character 0x02 and the trailer line with 0x03, with the
            // data lines between them.
            return sb.Append("\x03$S0000,\n").ToString();
        }

        /// <summary>
        /// Parses a table with entry point 0x8123 and blocks at 0x8000 and 0x9000. It checks both
        /// the raw bytes kept for sending and the decoded blocks.
        /// </summary>
        [Fact]
        public void BootImageGivesTheRawBytesTheBlocksAndTheEntryPoint()
        {
            string sci = Sci(0x00008123, (0x8000, new ushort[] { 0x1234, 0xABCD, 0x0001 }), (0x9000, new ushort[] { 0x5678 }));
            var hexS = new FileHexSci(Reader(sci), true, false);
            // An empty msg means the parse reported no error.
            Assert.Equal("", hexS.msg);
            Assert.Equal(new byte[] { 0xAA, 0x08 }, hexS.rawData.Take(2));
            // rawData keeps every byte of the table: 22 words as 44 bytes, starting AA 08.
            Assert.Equal((11 + 3 + 3 + 3 + 1 + 1) * 2, hexS.rawData.Count);
            Assert.Equal(0x00008123u, hexS.EntryPoint);
            // Each block keeps its address. With these constructor arguments, useWait is true for
            // both blocks.
            Assert.Equal(new[] { (0x8000u, true), (0x9000u, true) }, hexS.HexData.Select(m => (m.adr, m.useWait)));
            Assert.Equal(new ushort[] { 0x1234, 0xABCD, 0x0001 }, hexS.HexData[0].data);

            // A CPU with an 8-bit data width takes one byte per item, low byte first.
            var hex8 = new FileHexSci(Reader(sci), false, true);
            // Each word splits into two items, so 0x1234 gives 0x34 then 0x12, and three words
            // give six items.
            Assert.Equal(new ushort[] { 0x34, 0x12, 0xCD, 0xAB, 0x01, 0x00 }, hex8.HexData[0].data);
            Assert.True(hex8.HexData[0].bit8);
        }

        /// <summary>
        /// One device at address 4, whose first CPU is inspected. Flashing goes through the
        /// bootloader at address 1, and afterwards the firmware must answer on address 4 again.
        /// </summary>
        [Fact]
        public async Task FlashInUsbModeBootsTheCpuFromRomThenFlashesThroughTheBootloaderAtAddressOne()
        {
            using var buses = new Buses("FF");
            Rs485Bus bus = buses.Add(115200, (0, 4, 1000));
            buses.Plug();
            SimDevice dev = buses.List[0].sim.Find(4);
            SimCpu cpu = dev.Cpus[0];
            var ports = new ObservableCollection<ComPort>();
            FtdiPort.GetAvailables(ports, false);
            ComPort cp = ports[0];

            // OpenPort as DeviceTools does it.
            FtdiPort OpenPort()
            {
                // The adapter opens at 38400 with a 100 ms timeout.
                FtdiPort p = FtdiPort.GetPortBySN(cp.SN, 115200);
                Assert.True(p.Create() && p.SetBaudRate(38400, 100, 0));
                return p;
            }
            async Task<bool> Pins(FtdiPort p, params (byte mask, int wait)[] steps)
            {
                foreach (var (mask, wait) in steps)
                {
                    // Each step drives the pins with SetBitMode and then waits the given number of
                    // milliseconds. A failing call stops the sequence and returns false.
                    if (p.SetBitMode(mask, 0) != FTDI.FT_STATUS.FT_OK) return false;
                    if (wait > 0) await ToolFuncs.Wait(wait);
                }
                return true;
            }

            // button_Config_Click: CBUS2 and CBUS3 become I/O pins; until then the pins do nothing.
            FtdiPort port = OpenPort();
            Assert.True(await Pins(port, (0xCC, 50)));
            // Before the EEPROM is written, the pin change leaves the bus in Run.
            Assert.Equal(Rs485Bus.BusMode.Run, bus.Mode);
            Assert.True(await Pins(port, (0xC0, 0)));
            var e2p = new FTDI.FT232R_EEPROM_STRUCTURE();
            Assert.Equal(FTDI.FT_STATUS.FT_OK, port.ReadFT232REEPROM(e2p));
            // The EEPROM is read, changed in its CBUS fields and written back, so its other fields
            // keep the values the adapter had.
            e2p.Cbus0 = 3; e2p.Cbus1 = 2; e2p.Cbus2 = 0xA; e2p.Cbus3 = 0xA; e2p.Cbus4 = 1;
            Assert.Equal(FTDI.FT_STATUS.FT_OK, port.WriteFT232REEPROM(e2p));
            port.Destroy();

            // button_Flash_Click, USB, set 0.
            var cfg = new FileSectorCfg(Reader("[NAME]\nCPU1\n[SECTOR]\nA;0x080000;0x081FFF\nB;0x082000;0x083FFF\n"));
            ushort[] boot = Enumerable.Range(0, 40).Select(i => (ushort)(0x3000 + i)).ToArray();
            var hexS = new FileHexSci(Reader(Sci(0x00008000, (0x8000, boot))), false, cfg.bit8);
            ushort[] fw = Enumerable.Range(0, 0x30).Select(i => (ushort)(0x7000 + i * 3)).ToArray();
            // FileHex takes the sector list and the 8-bit flag from the config, and the image
            // comes from the TestFiles Hex helper.
            var hex = new FileHex(Reader(Hex((0x082000, fw))), cfg.sectors, false, cfg.bit8);
            // Joining the three messages checks all three parses at once: any error text makes the
            // result non-empty.
            Assert.Equal("", cfg.msg + hexS.msg + hex.msg);

            port = OpenPort();
            Assert.True(await Pins(port, (0xC4, 200), (0xCC, 1000), (0xC4, 200), (0xC0, 50)));   // SendFlashUSB
            // This pin sequence puts the bus in RomBoot, where the CPU takes the boot table.
            Assert.Equal(Rs485Bus.BusMode.RomBoot, bus.Mode);
            Assert.True(port.Purge());
            // The byte 'A' is put in front of the table before sending. The progress coefficient
            // counts it, so the last report equals the full length.
            hexS.rawData.Insert(0, (byte)'A');
            var report = new SyncProgress();
            var progress = new ProgressValue(report) { offset = 0, koeficient = hexS.rawData.Count };
            Assert.True(await port.WriteBytesEcho(hexS.rawData.ToArray(), progress));
            Assert.Equal(hexS.rawData.Count, report.Values.Last());
            // Once WriteBytesEcho succeeds, the boot words sit in CPU memory from 0x8000 and the
            // CPU holds the table's entry point.
            Assert.Equal(boot, Enumerable.Range(0, boot.Length).Select(k => cpu.Read(0x8000 + (uint)k)));
            Assert.Equal(0x00008000u, cpu.EntryPoint);

            // The bootloader is reached at 115200 with a 1000 ms timeout.
            port.SetBaudRate(115200, 1000, 2);
            DeviceDef def = new DeviceDef(1);
            // The object is not kept: building it with def makes it def.Source, and every later
            // command goes through def.Source.
            new ModbusParamFile2(new ModbusRTU(port), def.Address, def);
            Value_ result = new Value_();
            // Command 6 with two zero words must return result 0 before any erase.
            Assert.True(await def.Source.SendCommand(0, 6, new ushort[] { 0, 0 }, true, result));
            Assert.Equal(0u, result.Uint);
            FtdiPort ftdi = ((def.Source as ModbusParam).mb as ModbusRTU).port as FtdiPort;
            // Erasing gets a 3000 ms timeout, and it is set back to 1000 for the writes.
            ftdi.SetBaudRate(ftdi.GetBaudRate(), 3000, 2);
            for (int j = 0; j < cfg.sectors.Count; j++)
                if (cfg.sectors[j].useSector)
                    Assert.True(await def.Source.EraseMemory(0, (uint)(1 << j), result, progress) && result.Uint == 0);
            ftdi.SetBaudRate(ftdi.GetBaudRate(), 1000, 2);
            foreach (MemoryDataWord item in hex.HexData)
            {
                // Progress is scaled per block by that block's word count.
                progress.koeficient = item.data.Count;
                Assert.True(await def.Source.WriteMemory(0, item, progress));
                Assert.Equal(0u, item.result);
            }
            // Command 4 follows the writes and must return 0. The CPU then holds fw from 0x082000,
            // while sector A's first word is still 0.
            Assert.True(await def.Source.SendCommand(0, 4, new ushort[] { 0, 0 }, true, result));
            Assert.Equal(0u, result.Uint);
            Assert.Equal(fw, Enumerable.Range(0, fw.Length).Select(k => cpu.Read(0x082000 + (uint)k)));
            Assert.Equal(0x0000, cpu.Read(0x080000));     // sector A not used, not erased

            // SendResetUSB: the firmware runs again and answers on its own address.
            Assert.True(await Pins(port, (0xC8, 1000), (0xC0, 50)));
            // This pin sequence returns the bus to Run and takes the device out of flash mode.
            Assert.Equal(Rs485Bus.BusMode.Run, bus.Mode);
            Assert.False(dev.FlashMode);
            port.Destroy();
            // Opening address 4 shows the firmware answers again, since Open asserts each step.
            var (p4, def4, src4) = await Open(cp.SN, 115200, 4);
            src4.Destroy();
        }

        /// <summary>A bus endpoint that answers every written frame with what the test makes of it.</summary>
        sealed class FaultyBus : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which is read back into Port after
            /// Start.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Frames counts the data frames answered. It is written on the serving thread and read
            /// by the fact.
            /// </summary>
            public int Port, Frames;
            /// <summary>
            /// Answer receives the payload of each data frame and returns the raw bytes to send
            /// back, including any echo of the request.
            /// </summary>
            public Func<byte[], byte[]> Answer;

            public FaultyBus()
            {
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Own threads: the pool may be busy with requests that wait for their turn.
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // AcceptTcpClient throws once Dispose stops the listener, and the
                            // empty catch then ends the accept thread.
                            var c = listener.AcceptTcpClient();
                            new System.Threading.Thread(() => Serve(c)) { IsBackground = true }.Start();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            void Serve(TcpClient c)
            {
                try
                {
                    var s = c.GetStream();
                    var head = new byte[3];
                    while (s.ReadAtLeast(head, 3, false) == 3)
                    {
                        // Each frame starts with a kind byte and a 16-bit little-endian length. A
                        // head of 'D', 8, 0 means eight payload bytes follow. Reading stops when
                        // the peer closes the stream.
                        var p = new byte[head[1] | head[2] << 8];
                        s.ReadExactly(p);
                        // Only 'D' frames are answered. Other frames are read in full and dropped,
                        // so the stream stays aligned.
                        if (head[0] != 'D') continue;
                        Frames++;
                        var a = Answer(p);
                        s.Write(a, 0, a.Length);
                    }
                }
                catch { }
            }

            public void Dispose() { listener.Stop(); }
        }

        static byte[] WithCrc(params byte[] frame)
        {
            // The CRC is appended low byte first, so the 7-byte reply 1, 3, 4, 0, 0, 0x41, 0x98
            // becomes 9 bytes.
            ushort crc = ModbusRTU.CRC16(frame, frame.Length);
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>
        /// Adapter FE1 carries a simulated device, and adapter FTX leads to the faulty bus for the
        /// line faults.
        /// </summary>
        [Fact]
        public async Task ErrorsOfTheLineAreRetriedAndExceptionsAndSilenceReported()
        {
            using var buses = new Buses("FE");
            buses.Add(115200, (0, 1, 1000));
            using var faulty = new FaultyBus();
            buses.Plug("FTX=127.0.0.1:" + faulty.Port);
            var (port, def, src) = await Open("FE1", 115200, 1);
            var rtu = src.mb as ModbusRTU;

            // Past the device's 760 parameters: exception 2, not retried.
            Assert.False(await src.GetParam(new ParamValue(800, 0)));
            // An exception reply is not retried. LastException holds code 2, and results records
            // one Exception.
            Assert.Equal(2, rtu.LastException);
            Assert.Equal(1u, src.results[ModbusResult.Exception]);

            // Nobody on address 7: three tries of the port timeout each.
            var silent = new ModbusParam(new ModbusRTU(port), 7, new DeviceDef(7));
            // With a 70 ms timeout on the silent address, three tries must take at least 210 ms
            // and count as a single Timeout.
            port.SetBaudRate(115200, 70, 2);
            var watch = Stopwatch.StartNew();
            Assert.False(await silent.GetParam(new ParamValue(19, 0)));
            Assert.True(watch.ElapsedMilliseconds >= 3 * 70);
            Assert.Equal(1u, silent.results[ModbusResult.Timeout]);
            // The device at address 1 still answers on the same adapter after the timeouts.
            Assert.True(await src.GetParam(new ParamValue(19, 0)));
            src.Destroy();

            FtdiPort bad = FtdiPort.GetPortBySN("FTX", 115200);
            var mb = new ModbusRTU(bad);
            // A bare ModbusRTU on the faulty adapter. ReadRegs asks address 1 for 2 registers
            // starting at 0x26.
            Assert.True(mb.Create());
            ushort[] data;
            // A reply whose CRC is damaged, three times.
            faulty.Answer = f => f.Concat(WithCrc(1, 3, 4, 0, 0, 0x41, 0x98).Select((b, i) => i == 7 ? (byte)~b : b)).ToArray();
            // The reader expects its own frame back first, then the reply, and Answer builds
            // exactly that. Here byte 7 of the reply, its first CRC byte, is inverted, so all
            // three tries end in a CRC error.
            Assert.Equal(ModbusResult.CRCerror, mb.ReadRegs(0x26, 2, out data, 1));
            Assert.Equal(3, faulty.Frames);
            // The same reply intact is taken.
            faulty.Answer = f => f.Concat(WithCrc(1, 3, 4, 0, 0, 0x41, 0x98)).ToArray();
            // The intact reply yields registers 0 and 0x4198 from the data bytes 0, 0, 0x41 and
            // 0x98.
            Assert.Equal(ModbusResult.OK, mb.ReadRegs(0x26, 2, out data, 1));
            Assert.Equal(new ushort[] { 0, 0x4198 }, data);
            // The line does not give back what was sent: a port error, three times.
            faulty.Frames = 0;
            // The counter was reset because the earlier cases sent four frames. Flipping a bit in
            // the first echoed byte makes the echo differ from the sent frame, so each of the
            // three tries ends in a port error.
            faulty.Answer = f => new[] { (byte)(f[0] ^ 0x10) }.Concat(f.Skip(1)).Concat(WithCrc(1, 3, 4, 0, 0, 0x41, 0x98)).ToArray();
            Assert.Equal(ModbusResult.PortError, mb.ReadRegs(0x26, 2, out data, 1));
            Assert.Equal(3, faulty.Frames);
            // A reply cut short.
            faulty.Answer = f => f.Concat(WithCrc(1, 3, 2, 0, 0)).ToArray();
            // A byte count of 2 with two data bytes, when two registers need four, is rejected as
            // a wrong length.
            Assert.Equal(ModbusResult.WrongLength, mb.ReadRegs(0x26, 2, out data, 1));
            mb.Destroy();
        }
    }
}
