/*
 * Tests that drive ModbusSnap7 against a PlcEndpoint in front of a Simulator's devices. Each test
 * builds the devices, starts the endpoint for its own data block and publishes the endpoint's port
 * in the S7_PLC_PORT environment variable. It then connects through GetPLCByIP and Create,
 * exchanges parameters, history, BMS data or control words, and ends with Destroy. The port
 * variable is process-wide, so StartPlc has to run before Create, and tests must not overlap; the
 * assembly attribute in SimFixture.cs turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using DeviceSim;
using Xunit;

namespace ALVOTOR.Tests
{
    /// <summary>
    /// Devices behind an S7 PLC: ModbusSnap7 over the S7Client stand-in against the device
    /// stand-in's PLC endpoint. Each test uses its own data block number, so ModbusSnap7's shared
    /// list of open PLCs never hands one test's connection to another.
    /// </summary>
    public class PlcTests
    {
        const string Ip = "127.0.0.1";
        static string Xml => SimFixture.XmlFolder;

        /// <summary>A PLC with data block db in front of the simulated devices; the S7 client reaches it
        /// through its port setting.</summary>
        static PlcEndpoint StartPlc(Simulator sim, int db)
        {
            // The endpoint is built first because its Port is only known once it exists.
            var plc = new PlcEndpoint(sim, 0, db);
            // Whichever endpoint set this last is the one the next Create reaches.
            Environment.SetEnvironmentVariable("S7_PLC_PORT", plc.Port.ToString());
            return plc;
        }

        static ModbusSnap7 Connect(ushort db)
        {
            var plc = ModbusSnap7.GetPLCByIP(Ip, db);
            // A failed connection stops the test here rather than at its first read.
            Assert.True(plc.Create());
            return plc;
        }

        [Fact]
        public async Task SearchFindsTheDevicesBehindThePlcAsSearchDevicePLCDoes()
        {
            var sim = new Simulator(Xml);
            sim.Add(0, 3, 1000);        // float version (1.000), ModbusParamFile
            sim.Add(13, 5, 1100);       // version 1100 >= VersionParam2 1050: ModbusParamFile2
            using var endpoint = StartPlc(sim, 11);
            var found = new List<DeviceDef>();

            // SearchDevicePLC.Window_Loaded for "127.0.0.1_11", addresses 2..6
            ModbusSnap7 plc = ModbusSnap7.GetPLCByIP(Ip, 11);
            Assert.True(plc.Create());
            ParamValue parDevice = new ParamValue(19, 0);
            // Addresses 2 to 6 inclusive. Only 3 and 5 hold devices, so the others add nothing to
            // found.
            for (byte adr = 2; !(adr > 6); adr++)
            {
                DeviceDef def = new DeviceDef(adr);
                ModbusParamFile mbParam = new ModbusParamFile(plc, adr, def);
                if (await mbParam.GetParam(parDevice))
                    if (def.FindDevice((ushort)parDevice.Value.Flt))
                    {
                        ParamValue parVersion = new ParamValue(def.VersionId, 0);
                        if (await mbParam.GetParam(parVersion))
                        {
                            // A float version is scaled and rounded: 1.000 gives 1000.5, cast to
                            // 1000. The + 0.5 keeps a float just under 1.1 from becoming 1099.
                            def.Version = def.VersionHex ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
                            if (def.VersionParam2 != 0 && def.Version >= def.VersionParam2)
                                mbParam = new ModbusParamFile2(plc, mbParam.Address, def);
                            found.Add(def);
                        }
                    }
            }
            plc.Destroy();

            Assert.Equal(new byte[] { 3, 5 }, found.Select(d => d.Address));
            Assert.Equal((0, 1000), (found[0].type, found[0].Version));
            Assert.IsNotType<ModbusParamFile2>(found[0].Source);
            Assert.Equal((13, 1100), (found[1].type, found[1].Version));
            Assert.IsType<ModbusParamFile2>(found[1].Source);
            Assert.Equal("127.0.0.1_11", found[1].Source.GetConnectionName);
            // Destroy released the slot and the registration: the next search connects anew.
            Assert.NotSame(plc, ModbusSnap7.GetPLCByIP(Ip, 11));
        }

        [Fact]
        public async Task ParametersAreReadAndWrittenThroughTheDataBlock()
        {
            var sim = new Simulator(Xml);
            var drive = sim.Add(0, 3, 1000);
            using var endpoint = StartPlc(sim, 12);
            var plc = Connect(12);
            var def = new DeviceDef(3);
            // Version 1000 makes LoadParams open the "_1_00x.xml" file: 1000 / 1000 = 1 and 1000 %
            // 1000 / 10 = 0, written as "00".
            def.FindDevice(0);
            def.Version = 1000;
            SimFixture.LoadParams(def);
            var source = new ModbusParamFile(plc, 3, def);
            // The ids come from the device's own define names, so the test follows the definition
            // file.
            short unom = drive.DefineToId("PAR_MOT_UNOM"), fmin = drive.DefineToId("PAR_F_MIN"), fmax = drive.DefineToId("PAR_F_MAX");

            // single parameters (Tree, Monitor), here in set 1
            Assert.True(await source.SetParam(new ParamValue(unom, 1, 0x12345678)));
            // The value is checked on the device side, so the write really went through the data
            // block.
            Assert.Equal(0x12345678u, drive.GetValue(unom, 1));
            var read = new ParamValue(unom, 1);
            Assert.True(await source.GetParam(read));
            Assert.Equal(0x12345678u, read.Value.Uint);

            // several at once (Synchro, EnDat)
            Assert.True(await source.SetParams(new List<ParamValue> { new ParamValue(fmin, 0, 66), new ParamValue(fmax, 2, 77) }));
            var list = new List<ParamValue> { new ParamValue(fmin, 0), new ParamValue(fmax, 2), new ParamValue(19, 0) };
            Assert.True(await source.GetParams(list));
            // Parameter 19 was never written, so it still holds FloatBits(0), the float form of
            // device type 0.
            Assert.Equal(new uint[] { 66, 77, SimDevice.FloatBits(0) }, list.Select(p => p.Value.Uint));

            // Reload: blocks of 62 parameters = 124 registers, 248 bytes of the slot's data area
            for (short id = 0; id < 130; id++)
                drive.SetValue(id, 3, 0x10000u * (uint)id + 7);
            // The block covers ids 0 to 129 of set 3, the values written just above. At 62 per
            // block that takes three reads: 62, 62 and 6.
            var block = new ParamValues(0, 3, 130);
            Assert.True(await source.ReadParams(block, null));
            Assert.Equal(Enumerable.Range(0, 130).Select(id => 0x10000u * (uint)id + 7), block.Values.Select(v => v.Uint));

            // Upload of that block into set 1: file records through the 0xF100 window (59
            // parameters per request), taken over by the device on PAR_MOVE
            block.Sada = 1;
            // At 59 per request the upload takes three requests: 59, 59 and 12. Set 1 still holds
            // the earlier value until PAR_MOVE is written.
            Assert.True(await source.WriteParams(block, null));
            Assert.Equal(0x12345678u, drive.GetValue(unom, 1));
            Assert.True(await source.SetParam(new ParamValue(drive.DefineToId("PAR_MOVE"), 0, 0x03000000)));
            // Once PAR_MOVE is written, set 1 holds the block's value for that id.
            Assert.Equal(0x10000u * (uint)unom + 7, drive.GetValue(unom, 1));

            // a register the device does not hold: the PLC reports the slave's exception, no retries
            Assert.False(await source.GetParam(new ParamValue(30000, 0)));
            // The results counter sees exactly one Exception, which shows the failed read was not
            // repeated.
            Assert.Equal(1u, source.results[ModbusResult.Exception]);
            plc.Destroy();
        }

        [Fact]
        public async Task HistoryAndBmsInputsComeThroughTheInputWindow()
        {
            var sim = new Simulator(Xml);
            var drive = sim.Add(0, 3, 1000);
            var bms = sim.Add(9, 7, 1000);
            // A fixed time lets the BCD date and time of every entry be compared exactly.
            var when = new DateTime(2024, 5, 17, 13, 45, 30);
            for (ushort code = 10; code < 15; code++)
                drive.AddHistory(code, when);
            short batNumber = bms.DefineToId("PAR_BAT_NUMBER");
            bms.SetValue(batNumber, 0, 2);
            using var endpoint = StartPlc(sim, 13);
            var plc = Connect(13);

            // History page: index and full flag, then the 5 entries from index 0, 4 per request
            // (MaxReadInputs 244 bytes / 30-word entries)
            var hisDef = new DeviceDef(3);
            hisDef.FindDevice(0);
            var drivePar = new ModbusParamFile(plc, 3, hisDef);
            var state = new List<ParamValue> { new ParamValue(drive.DefineToId("PAR_HISTORY_INDEX"), 0), new ParamValue(drive.DefineToId("PAR_HISTORY_FULL"), 0) };
            Assert.True(await drivePar.GetParams(state));
            // Five entries written from an empty history leave the index at 5 and the full flag at
            // 0.
            Assert.Equal((5, 0), (state[0].Value.Int, state[1].Value.Int));
            // Five entries at 4 per request take two reads: 4 and then 1.
            var his = new HistoryValues(0, state[0].Value.Int);
            Assert.True(await drivePar.ReadHistory(his, null));
            Assert.Equal(new ushort[] { 10, 11, 12, 13, 14 }, his.Items.Select(i => i.code));
            Assert.All(his.Items, i => Assert.Equal((SimDevice.BcdDate(when), SimDevice.BcdTime(when)), (i.date, i.time)));

            // BMS page: PAR_BAT_NUMBER 2 gives modules 0..4 of 0x38 registers from 0xC000, two
            // per request
            var parRead = new List<ParamValue> { new ParamValue(batNumber, 0) };
            var bmsDef = new DeviceDef(7);
            bmsDef.FindDevice(9);
            var bmsPar = new ModbusParamFile(plc, 7, bmsDef);
            Assert.True(await bmsPar.GetParams(parRead));
            // Each module spans 0x38 registers, so five modules are 0x118 registers read two
            // modules at a time.
            var values = new BmsValues(0, (short)(parRead[0].Value.Int * 2 + 1), 0x38);
            Assert.True(await bmsPar.ReadBms(values, null));
            Assert.Equal(5, values.Count);
            for (uint m = 0; m < 5; m++)
                Assert.Equal(3, values.GetByte1(m, 0x37));
            Assert.Equal(bms.Cells[4, 5], values.GetFloat(4, 10));
            Assert.Equal(bms.Temps[2, 1], values.GetFloat(2, 0x0E));

            // an input nobody holds: the device's exception comes back through the window
            Assert.Equal(ModbusResult.Exception, plc.ReadInputs(0x8000, 4, out _, 3));
            plc.Destroy();
        }

        [Fact]
        public async Task FileRecordsCarryStatusControlAndAddressOfAFile2Device()
        {
            var sim = new Simulator(Xml);
            var dcdc = sim.Add(13, 5, 1100);
            using var endpoint = StartPlc(sim, 14);
            var plc = Connect(14);
            var def = new DeviceDef(5);
            def.FindDevice(13);
            var source = new ModbusParamFile2(plc, 5, def);

            var address = new ActiveAddress();
            Assert.True(await source.GetAddress(address));
            // The device reports its own bus address, 5.
            Assert.Equal(5, address.Address);
            var status = new StatusDev();
            Assert.True(await source.GetStatus(status));
            Assert.False(status.IsRun());

            // Device page: Start, then Stop
            Assert.True(await source.SetControlWord(0x47F, 0));
            Assert.Equal(0x47F, dcdc.ControlWord);
            Assert.True(await source.GetStatus(status));
            Assert.True(status.IsRun());
            Assert.True(await source.SetControlWord(0x477, 0));
            Assert.True(await source.GetStatus(status));
            Assert.False(status.IsRun());
            plc.Destroy();
        }

        [Fact]
        public void ConnectFailsWithTheReasonTheSearchReports()
        {
            // no PLC listening
            var sim = new Simulator(Xml);
            // Binding port 0 lets the system choose a free port. Stopping the listener leaves that
            // port with nothing on it.
            var idle = new TcpListener(IPAddress.Loopback, 0);
            idle.Start();
            int closedPort = ((IPEndPoint)idle.LocalEndpoint).Port;
            idle.Stop();
            Environment.SetEnvironmentVariable("S7_PLC_PORT", closedPort.ToString());
            var plc = ModbusSnap7.GetPLCByIP(Ip, 15);
            Assert.False(plc.Create());
            plc.Destroy();
            // connectResult is still readable after Destroy and names the reason Create failed.
            Assert.Equal(CONNECT_PLC_RESULT.DEVICE_NO_IP, plc.connectResult);

            // all three slots held by other clients
            using var endpoint = StartPlc(sim, 15);
            // These are built directly rather than through GetPLCByIP, so each holds its own
            // connection instead of sharing the registered instance.
            var others = Enumerable.Range(0, 3).Select(i => new ModbusSnap7(Ip, 15)).ToList();
            Assert.All(others, o => Assert.True(o.Open()));
            plc = ModbusSnap7.GetPLCByIP(Ip, 15);
            // With every slot held, Create fails and FULL_CONNECT is reported.
            Assert.False(plc.Create());
            plc.Destroy();
            Assert.Equal(CONNECT_PLC_RESULT.FULL_CONNECT, plc.connectResult);

            // a slot comes free when its client disconnects
            others[1].Disconnect();
            bool free = false;
            // Polls up to 20 times at 100 ms, about 2 s in all, because the endpoint may free the
            // slot some time after the disconnect.
            for (int i = 0; i < 20 && !free; i++)
            {
                System.Threading.Thread.Sleep(100);
                plc = ModbusSnap7.GetPLCByIP(Ip, 15);
                free = plc.Create();
                plc.Destroy();
            }
            Assert.True(free);
            // The two remaining clients are released so they do not outlive the test.
            others.ForEach(o => o.Disconnect());
        }

        [Fact]
        public async Task APlcThatNeverAnswersGivesTimeoutNotTheLastResult()
        {
            var sim = new Simulator(Xml);
            var drive = sim.Add(0, 3, 1000);
            // A known value in id 5 of set 0 lets the test check that a failed read leaves the
            // earlier result in place.
            drive.SetValue(5, 0, 55);
            using var endpoint = StartPlc(sim, 16);
            var plc = Connect(16);
            var def = new DeviceDef(3);
            def.FindDevice(0);
            var source = new ModbusParamFile(plc, 3, def);
            var par = new ParamValue(5, 0);
            Assert.True(await source.GetParam(par));

            // PLC program stopped: the data block is still served, the counter is never echoed
            endpoint.Running = false;
            // The read fails even though the data block is still served, because the counter is
            // never echoed back.
            Assert.False(await source.GetParam(par));
            Assert.Equal(1u, source.results[ModbusResult.Timeout]);
            // The failed read did not overwrite the 55 from the successful read.
            Assert.Equal(55u, par.Value.Uint);
            plc.Destroy();
        }
    }
}
