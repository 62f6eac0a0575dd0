/*
 * Runs ModbusParam over a ModbusTCP link to a local simulator and checks device search, block
 * reads of every set, writes, control words and password, the history ring, BMS records, error
 * counting and reply framing. Open creates the link, runs Probe on the address and only then loads
 * the parameter definition, so tests built on it see a device whose type and version are already
 * set. Each test owns its SimFixture through using and destroys its link itself. SlowLink sits
 * between a link and the simulator to delay and split replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using DeviceSim;
using Xunit;

namespace ALVOTOR.Tests
{
    /// <summary>
    /// ModbusParam over ModbusTCP against the device stand-in, called as the pages call it.
    /// </summary>
    public class ModbusTcpTests
    {
        /// <summary>What SearchDeviceTCP does for one address: type from parameter 19, FindDevice,
        /// then the version parameter. false when the address does not answer.</summary>
        static async Task<bool> Probe(ModbusParam mbParam, DeviceDef def)
        {
            ParamValue parDevice = new ParamValue(19, 0);
            // The type arrives as a float and is cast to UInt16 for FindDevice; a failed read or
            // an unknown type returns false before the version is requested.
            if (!await mbParam.GetParam(parDevice) || !def.FindDevice((UInt16)parDevice.Value.Flt))
                return false;
            ParamValue parVersion = new ParamValue(def.VersionId, 0);
            if (!await mbParam.GetParam(parVersion))
                return false;
            // The +0.5 rounds instead of truncating: a float version of 1.1 gives 1100.5 and
            // becomes 1100, and 1.0 gives 1000. With VersionHex the integer is taken as it is.
            def.Version = (def.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
            return true;
        }

        /// <summary>A found device with its definition loaded, as the main window opens it.</summary>
        static async Task<(ModbusTCP mb, DeviceDef def, ModbusParam src)> Open(SimFixture sim, byte adr)
        {
            ModbusTCP mb = ModbusTCP.GetTCPByIP("127.0.0.1", (ushort)sim.Port);
            Assert.True(mb.Create());
            var def = new DeviceDef(adr);
            var src = new ModbusParam(mb, adr, def);
            Assert.True(await Probe(src, def));
            // Called only after Probe has set the type and version on def.
            SimFixture.LoadParams(def);
            return (mb, def, src);
        }

        [Fact]
        public async Task SearchFindsEachDeviceByTypeAndVersion()
        {
            // Each tuple is (type, address, version), as the assertion below shows: address 2
            // holds type 9 with version 1000.
            using var sim = new SimFixture((0, 1, 1000), (9, 2, 1000), (13, 3, 1100));
            ModbusTCP mb = ModbusTCP.GetTCPByIP("127.0.0.1", (ushort)sim.Port);
            Assert.True(mb.Create());
            var found = new List<DeviceDef>();
            // Address 4 has no device, so its Probe fails and it is left out of found.
            for (byte adr = 1; adr <= 4; adr++)
            {
                var def = new DeviceDef(adr);
                // Each address gets its own ModbusParam on the one shared link.
                if (await Probe(new ModbusParam(mb, adr, def), def))
                    found.Add(def);
            }
            mb.Destroy();

            // Float version (drive) and raw thousandths (BMS, FPGA board); address 4 is silent.
            Assert.Equal(new[] { (1, (ushort)0, 1000), (2, (ushort)9, 1000), (3, (ushort)13, 1100) },
                found.Select(d => ((int)d.Address, d.type, d.Version)));
            Assert.Equal("BMS01", found[1].File);
            // The FPGA board's version selects ModbusParamFile2.
            Assert.True(found[2].VersionParam2 != 0 && found[2].Version >= found[2].VersionParam2);
        }

        [Fact]
        public async Task ReloadReadsEverySetInBlocksIntoTheCollection()
        {
            using var sim = new SimFixture((0, 1, 1000));
            SimDevice dev = sim.Device(1);
            dev.SetValue(112, 2, 123);                          // PAR_MOT_INOM 12.3 A in set 2
            dev.SetValue(759, 3, SimDevice.FloatBits(90.5f));   // last id: inside the short last block
            var (mb, def, src) = await Open(sim, 1);

            // Device.reload: one ReadParams of CountId values per set (760 = 12 blocks of 62 + 16).
            Assert.Equal(760, def.Params.CountId);
            bool ret = true;
            // ret is part of the loop condition, so reading stops at the first failed set and
            // stays false for the assertion below.
            for (short sada = 0; ret && sada < def.maxSada; sada++)
            {
                ParamValues par = new ParamValues(0, sada, def.Params.CountId);
                ret = await def.Source.ReadParams(par, null);
                if (ret) def.Params.SetValues(par, ParamSource.Online);
            }
            mb.Destroy();

            Assert.True(ret);
            Assert.Equal(100u, def.Params.GetValue(112, 0));    // definition default 10.0 A
            Assert.Equal(123u, def.Params.GetValue(112, 2));
            Assert.Equal(90.5, def.Params.GetFltValue(759, 3));
            Assert.Equal(0f, new Value_(def.Params.GetValue(19, 1)).Flt);
            Assert.Equal(1.0f, new Value_(def.Params.GetValue(379, 0)).Flt);
            // The 2 are Probe's type and version replies; the 13 * 4 is one reply per block (12
            // full and 1 short) for each set read in the loop.
            Assert.Equal(2u + 13 * 4, src.results[ModbusResult.OK]);
        }

        [Fact]
        public async Task WrittenParametersReadBack()
        {
            using var sim = new SimFixture((0, 1, 1000));
            var (mb, def, src) = await Open(sim, 1);

            Assert.True(await src.SetParam(new ParamValue(122, 1, 4000u)));      // PAR_F_MAX set 1 = 40.00 Hz
            var one = new ParamValue(122, 1);
            Assert.True(await src.GetParam(one));
            Assert.Equal(4000u, one.Value.Uint);
            Assert.Equal(5000u, sim.Device(1).GetValue(122, 0));                // set 0 keeps its value

            // Several at once, as the EnDat page sends MRS, address and command.
            var list = new List<ParamValue> { new ParamValue(302, 0, 0xA1u), new ParamValue(303, 0, 0x0Du), new ParamValue(113, 3, 6000u) };
            Assert.True(await src.SetParams(list));
            // Fresh values carry only id and set, so the check cannot pass by seeing the written
            // values again.
            var back = list.Select(p => new ParamValue(p.Id, p.Sada)).ToList();
            Assert.True(await src.GetParams(back));
            mb.Destroy();
            Assert.Equal(new uint[] { 0xA1, 0x0D, 6000 }, back.Select(p => p.Value.Uint));
        }

        [Fact]
        public async Task ControlWordsStatusAndPassword()
        {
            using var sim = new SimFixture((0, 1, 1000));
            var (mb, def, src) = await Open(sim, 1);
            var status = new StatusDev();
            ushort CW = 0;

            Assert.True(await src.GetStatus(status));
            Assert.False(status.IsRun() || status.IsError());
            Assert.Equal(0, status.Access);

            CW |= 0x47f;                                        // Start
            Assert.True(await src.SetControlWord(CW, 0));
            Assert.True(await src.GetStatus(status));
            Assert.True(status.IsRun());
            var sw = new ParamValue(def.Params.DefineToId("ZOV_SW"), 0);
            Assert.True(await src.GetParam(sw));
            // Every bit of def.mask[0] must be set in the status word while running.
            Assert.Equal(def.mask[0], sw.Value.Uint & def.mask[0]);

            // 0x47f & 0xFFF7 = 0x477: start and stop differ only in bit 3.
            CW &= 0xFFF7; CW |= 0x477;                          // Stop
            Assert.True(await src.SetControlWord(CW, 0));
            Assert.True(await src.GetStatus(status));
            Assert.False(status.IsRun());

            sim.Device(1).RaiseFault(2);
            // 0x477 | 0x47f = 0x47f, the same start word as before.
            CW |= 0x47f;                                        // Start does not run a faulted drive
            Assert.True(await src.SetControlWord(CW, 0));
            Assert.True(await src.GetStatus(status));
            Assert.True(status.IsError());
            // 0x47f | 0x480 = 0x4ff sets bit 7, the reset pulse.
            CW |= 0x480;                                        // fault reset pulse
            Assert.True(await src.SetControlWord(CW, 0));
            CW |= 0x400;
            // 0x4ff & 0xff7f = 0x47f drops bit 7 but keeps the start bits, which is why the drive
            // runs once the fault is cleared.
            CW &= 0xff7f;
            Assert.True(await src.SetControlWord(CW, 0));
            Assert.True(await src.GetStatus(status));
            Assert.False(status.IsError());
            Assert.True(status.IsRun());

            // Password page: four characters packed first-in-low-byte, then the status is read.
            foreach (var (text, access) in new[] { ("2222", 2), ("ab", 0) })
            {
                // Padding with "0000" ensures four characters: "ab" becomes "AB00", packed as
                // 0x30304241; "2222" packs to 0x32323232.
                string temp = text.ToUpper() + "0000";
                uint passwd = ((uint)temp[0]) & 0xffu;
                passwd |= (((uint)temp[1]) & 0xffu) << 8;
                passwd |= (((uint)temp[2]) & 0xffu) << 16;
                passwd |= (((uint)temp[3]) & 0xffu) << 24;
                Assert.True(await src.SetPassword(passwd));
                Assert.True(await src.GetStatus(status));
                Assert.Equal(access, status.Access);
            }
            mb.Destroy();
        }

        [Fact]
        public async Task HistoryReadsTheRingAndAcrossItsEnd()
        {
            using var sim = new SimFixture((0, 1, 1000));
            SimDevice dev = sim.Device(1);
            var t0 = new DateTime(2025, 3, 14, 8, 5, 30);
            // 1022 entries, one second apart, with codes wrapping at 768 so the codes are not the
            // indexes.
            for (int i = 0; i < 1022; i++)
                dev.AddHistory((ushort)(i % 768), t0.AddSeconds(i));
            var (mb, def, src) = await Open(sim, 1);
            var parList = new List<ParamValue> { new ParamValue(def.Params.DefineToId("PAR_HISTORY_INDEX"), 0), new ParamValue(def.Params.DefineToId("PAR_HISTORY_FULL"), 0) };
            int hisIndex = -1;

            // History.read: the first read takes the whole ring, later ones what was added since.
            async Task<HistoryValues> Read(bool init)
            {
                Assert.True(await src.GetParams(parList));
                def.Params.SetValues(parList, ParamSource.Online);
                int newIndex = def.Params.GetIntValue(parList[0].Id, 0, ParamSource.Online);
                bool newFull = def.Params.GetIntValue(parList[1].Id, 0, ParamSource.Online) != 0;
                // A first read starts at 0 when the ring is not full, otherwise at the write
                // index, which is then the oldest entry.
                int oldIndex = init ? (newFull ? newIndex : 0) : hisIndex;
                // Later reads count forward modulo the ring size: after five more, the index goes
                // from 1022 to 3 and (3 - 1022 + 1024) % 1024 = 5.
                int count = init ? (newFull ? def.maxHistory : newIndex) : (newIndex - oldIndex + def.maxHistory) % def.maxHistory;
                HistoryValues val = new HistoryValues(oldIndex, count);
                Assert.True(await def.Source.ReadHistory(val, null));
                hisIndex = newIndex;
                return val;
            }

            var all = await Read(true);
            Assert.Equal(1022, all.Items.Length);
            Assert.Equal(Enumerable.Range(0, 1022).Select(i => (ushort)(i % 768)), all.Items.Select(h => h.code));
            Assert.Equal(0x01250314u, all.Items[5].date);
            // Item 5 was added at t0 plus five seconds, 08:05:35, which the time field holds digit
            // for digit.
            Assert.Equal(0x080535u, all.Items[5].time);
            Assert.Equal(def.Params.DefineToId("ZOV_FMN"), all.Items[5].Id[3]);

            // Five more: two at the ring end (1022, 1023), three from 0; the ring is now full.
            for (int i = 1022; i < 1027; i++)
                dev.AddHistory((ushort)(i % 768), t0.AddSeconds(i));
            var added = await Read(false);
            mb.Destroy();
            Assert.Equal(1, def.Params.GetIntValue(parList[1].Id, 0));
            Assert.Equal(Enumerable.Range(1022, 5).Select(i => (ushort)(i % 768)), added.Items.Select(h => h.code));
        }

        [Fact]
        public async Task BmsReadsAllModulesOfThePacks()
        {
            using var sim = new SimFixture((9, 1, 1000));
            SimDevice dev = sim.Device(1);
            // The read below finds this value at module 4, word 0x0A, matching cell c at word 2*c;
            // temperatures are checked at word 0x0C + 2*t.
            dev.Cells[4, 5] = 2.5f;
            var (mb, def, src) = await Open(sim, 1);
            var parRead = new[] { "PAR_BAT_NUMBER", "PAR_UCELL_UV", "PAR_UCELL_OV", "PAR_MIN_T", "PAR_MAX_T", "ZOV_BAL_UREAL",
                "ZOV_CELL_MIN_NO_CB", "ZOV_CELL_MAX_NO_CB", "ZOV_BAL_PAUSED" }.Select(n => new ParamValue(def.Params.DefineToId(n), 0)).ToList();
            // A negative id would mean a name that the loaded definition does not hold.
            Assert.DoesNotContain(parRead, p => p.Id < 0);

            // Bms.read: packs from the parameters, then packs*2+1 modules of 0x38 registers.
            Assert.True(await def.Source.GetParams(parRead));
            def.Params.SetValues(parRead, ParamSource.Online);
            Assert.Equal(2.8f, parRead[1].Value.Flt);
            // PAR_BAT_NUMBER gives the pack count; with 2 packs this asks for 5 modules, which the
            // Count check confirms.
            BmsValues values = new BmsValues(0, (short)(parRead[0].Value.Int * 2 + 1), 0x38);
            Assert.True(await def.Source.ReadBms(values, null));
            mb.Destroy();

            Assert.Equal(5, values.Count);
            // The low byte of word 0x37 is 3 for each of the five modules, including module 0.
            Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(3, values.GetByte1((uint)i, 0x37)));
            Assert.Equal(2.5f, values.GetFloat(4, 0x0A));
            Assert.Equal(dev.Cells[3, 2], values.GetFloat(3, 0x04));
            Assert.Equal(dev.Temps[2, 1], values.GetFloat(2, 0x0E));
        }

        [Fact]
        public async Task SilentDeviceTimesOutAndExceptionRepliesAreCounted()
        {
            using var sim = new SimFixture((0, 1, 1000));
            var (mb, def, src) = await Open(sim, 1);

            // Id 800 is past the device's 760 parameters: exception 2 (illegal data address).
            Assert.False(await src.GetParam(new ParamValue(800, 0)));
            // The exception code from the device's reply is kept on the link, and the exception
            // marks the source as not connected.
            Assert.Equal(2, mb.LastException);
            Assert.False(src.isConnection);

            // Nobody on address 7: three tries of 100 ms each, then Timeout.
            var silent = new ModbusParam(mb, 7, new DeviceDef(7));
            // The time-out counter belongs to the link, so only its increase is compared.
            uint timeouts = mb.CountTimeOut;
            var watch = Stopwatch.StartNew();
            Assert.False(await silent.GetParam(new ParamValue(19, 0)));
            // 290 rather than 300 leaves room for timer granularity across three 100 ms waits.
            Assert.True(watch.ElapsedMilliseconds >= 290);
            Assert.Equal(3u, mb.CountTimeOut - timeouts);

            // The link still serves the device that answers.
            Assert.True(await src.GetParam(new ParamValue(19, 0)));
            Assert.True(src.isConnection);
            mb.Destroy();
            // OK 3 are Probe's two replies plus the read above; the one exception is id 800. The
            // silent source shows one Timeout for its one failed call, although the link counted
            // three tries.
            Assert.Equal("127.0.0.1:" + sim.Port + " OK: 3  Exception: 1  ", src.GetStateConnection());
            Assert.Equal("127.0.0.1:" + sim.Port + " Timeout: 1  ", silent.GetStateConnection());
        }

        /// <summary>The stand-in's devices behind a link that answers the first request after the
        /// program's 100 ms time-out and sends the third reply in two segments.</summary>
        sealed class SlowLink : LoopbackServer
        {
            readonly Simulator sim;
            public SlowLink(Simulator sim) : base(0) { this.sim = sim; StartAccepting(); }

            protected override void Serve(TcpClient client)
            {
                var stream = client.GetStream();
                // A Modbus TCP header is 7 bytes: transaction id, protocol id, length, then the
                // unit id.
                var head = new byte[7];
                // n counts the requests on this connection; the loop ends when a full header can
                // no longer be read.
                for (int n = 0; ReadExact(stream, head, 7); n++)
                {
                    // The length field counts the unit id plus the PDU, hence the -1.
                    var pdu = new byte[(head[4] << 8 | head[5]) - 1];
                    ReadExact(stream, pdu, pdu.Length);
                    var resp = sim.Handle(head[6], pdu);
                    var frame = new byte[7 + resp.Length];
                    // Copying the header keeps the transaction id, so the client can match the
                    // reply to its request.
                    Array.Copy(head, frame, 7);
                    // Only the low byte of the length is rewritten, to the reply's PDU plus the
                    // unit id.
                    frame[5] = (byte)(resp.Length + 1);
                    Array.Copy(resp, 0, frame, 7, resp.Length);
                    // 150 ms is past the client's 100 ms time-out, so the first request is resent
                    // before its reply arrives.
                    if (n == 0) Thread.Sleep(150);
                    // The third reply is cut after 9 bytes, the header plus two PDU bytes, and the
                    // rest follows 30 ms later.
                    stream.Write(frame, 0, n == 2 ? 9 : frame.Length);
                    if (n == 2) { Thread.Sleep(30); stream.Write(frame, 9, frame.Length - 9); }
                }
            }
        }

        [Fact]
        public async Task LateAndSegmentedRepliesKeepTheLinkInStep()
        {
            using var sim = new SimFixture((9, 1, 1000));
            // The link connects to SlowLink's port, not the simulator's own.
            using var link = new SlowLink(sim.Sim);
            var mb = ModbusTCP.GetTCPByIP("127.0.0.1", (ushort)link.Port);
            Assert.True(mb.Create());
            var src = new ModbusParam(mb, 1, new DeviceDef(1));
            var type = new ParamValue(19, 0);
            // The resent request's reply follows the late one; each later request reads its own.
            Assert.True(await src.GetParam(type));
            // The pause lets both replies to the first request reach the client before the next
            // request, so a left-over reply is on hand to be mistaken for a later one.
            await Task.Delay(50);
            // Request n = 2 on the server is the first pass here (after the late one and the
            // resend), so this pass gets the segmented reply.
            for (int i = 0; i < 2; i++)
            {
                // Clearing the value means the check passes only on a reply that was actually
                // read.
                type.Value.Uint = 0;
                Assert.True(await src.GetParam(type));
                // 9 is the BMS type this fixture was started with.
                Assert.Equal(9, (int)type.Value.Flt);
            }
            mb.Destroy();
        }
    }
}
