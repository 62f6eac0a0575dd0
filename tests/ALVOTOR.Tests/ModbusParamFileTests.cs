/*
 * Tests that drive the parameter-file client (ModbusParamFile, or ModbusParamFile2 for newer
 * firmware) over ModbusTCP against devices from SimFixture, each test repeating the calls a page
 * makes and then checking the device's own state. Every test builds its fixture, calls Open to
 * detect the device type and version and load the definition, works through def.Source and ends
 * with Destroy. The groups covered are the staged parameter upload applied by PAR_MOVE, upload to
 * a device without PAR_MOVE, data logger pages, FPGA buffers, and flashing firmware in device
 * mode. In the flash tests the FLASH command must come before any flash command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using DeviceSim;
using Xunit;
using static ALVOTOR.Tests.TestFiles;

namespace ALVOTOR.Tests
{
    /// <summary>
    /// ModbusParamFile (file records) over ModbusTCP against the device stand-in, in the order and
    /// with the arguments of the pages: Device upload, Dlog, Fpga and DeviceTools (device mode).
    /// </summary>
    public class ModbusParamFileTests
    {
        /// <summary>Reports straight away, so a cancel set in the report lands before the next chunk.</summary>
        class SyncProgress : IProgress<double>
        {
            /// <summary>
            /// Starts as a no-op; a test replaces it to react, for example by setting cancel,
            /// inside the report itself.
            /// </summary>
            public Action<double> OnReport = v => { };
            /// <summary>
            /// Every value reported, in order, so a test can count how many chunks reported before
            /// a stop.
            /// </summary>
            public List<double> Values = new List<double>();
            public void Report(double value) { Values.Add(value); OnReport(value); }
        }

        /// <summary>What SearchDeviceTCP does for a found address, then the definition loaded.</summary>
        static async Task<DeviceDef> Open(SimFixture sim, byte adr)
        {
            // The client for the fixture's port; Create must succeed before any request is sent.
            ModbusTCP mb = ModbusTCP.GetTCPByIP("127.0.0.1", (ushort)sim.Port);
            Assert.True(mb.Create());
            var def = new DeviceDef(adr);
            ModbusParamFile mbParam = new ModbusParamFile(mb, adr, def);
            // Parameter 19 of set 0 holds the device type as a float, and FindDevice picks the
            // definition from it.
            ParamValue parDevice = new ParamValue(19, 0);
            Assert.True(await mbParam.GetParam(parDevice));
            Assert.True(def.FindDevice((UInt16)parDevice.Value.Flt));
            ParamValue parVersion = new ParamValue(def.VersionId, 0);
            Assert.True(await mbParam.GetParam(parVersion));
            // A non-hex version is read as a float and scaled with rounding, e.g. 1.1f gives
            // 1100.0000238 + 0.5, which truncates to 1100.
            def.Version = (def.VersionHex) ? parVersion.Value.Int : (int)(parVersion.Value.Flt * 1000 + 0.5);
            // At or above VersionParam2 the newer file client is built on the same connection and
            // address. The 1100 devices later pass IsType<ModbusParamFile2> on def.Source.
            if (def.VersionParam2 != 0 && def.Version >= def.VersionParam2)
                mbParam = new ModbusParamFile2(mb, mbParam.Address, def);
            SimFixture.LoadParams(def);
            return def;
        }

        [Fact]
        public async Task UploadWritesTheCacheThatPARMOVEAppliesWithTheProcessCounter()
        {
            using var sim = new SimFixture((0, 1, 1000));
            SimDevice dev = sim.Device(1);
            DeviceDef def = await Open(sim, 1);
            Assert.IsType<ModbusParamFile>(def.Source);

            // The file to upload: the device's values with the motor current of each set changed
            // (PAR_MOT_INOM, 1 digit) and an attempt on the read-only version parameter.
            var defFile = new DeviceDef(1);
            defFile.FindDevice(0);
            defFile.Version = 1000;
            SimFixture.LoadParams(defFile);
            for (short sada = 0; sada < def.maxSada; sada++)
            {
                var file = new ParamValues(0, sada, defFile.Params.CountId);
                for (short id = 0; id < file.Values.Length; id++)
                    file.Values[id].Uint = dev.GetValue(id, sada);
                // Each set gets a different motor current (200 for set 0, 201 for set 1, and so
                // on), so a value landing in the wrong set shows up.
                file.Values[112].Uint = (uint)(200 + sada);
                file.Values[379].Flt = 9.5f;
                defFile.Params.SetValues(file, ParamSource.Online);
            }

            // Button_Upload_Click: stopped drive, level 2 after the password.
            StatusDev status = new StatusDev();
            // The upload needs access level 2 or higher, which this password grants; checked two
            // lines below.
            Assert.True(await def.Source.SetPassword(SimDevice.PackPassword("2222")));
            Assert.True(await def.Source.GetStatus(status));
            Assert.False(status.IsRun());
            Assert.True(status.Access >= 2);

            // upload(): one cached WriteParams per set (760 values = 13 file writes each).
            bool res = true;
            for (short sada = 0; res && sada < def.maxSada; sada++)
            {
                ParamValues par = new ParamValues(0, sada, defFile.Params.CountId);
                defFile.Params.GetValues(par, ParamSource.Online);
                // The true argument writes into the device's cache instead of the parameters, so
                // nothing changes until PAR_MOVE.
                res = await def.Source.WriteParams(par, null, true);
            }
            Assert.True(res, ((ModbusParam)def.Source).GetStateConnection());
            // Only staged so far.
            Assert.Equal(100u, dev.GetValue(112, 3));

            // PAR_MOVE is written with the value the upload page sends; the process counter is
            // read before it so the apply can be counted.
            ParamValue parMove = new ParamValue(def.Params.DefineToId("PAR_MOVE"), 0, 0x13000000);
            ParamValue parProcessCount = new ParamValue(def.Params.DefineToId("PAR_PROCESS_COUNT"), 0);
            // A copy of the counter parameter, read again after the move so the two values can be
            // compared.
            ParamValue parProcessCount2 = new ParamValue(parProcessCount);
            ParamValue parProcess = new ParamValue(def.Params.DefineToId("PAR_PROCESS"), 0, 0u);
            res = await def.Source.GetParam(parProcessCount);
            if (res) res = await def.Source.SetParam(parMove);
            // Polls PAR_PROCESS until it reports 100 or more (done); a negative value means the
            // device failed the apply and ends the loop with res false.
            while (res)
            {
                res = await def.Source.GetParam(parProcess);
                if (parProcess.Value.Int < 0) res = false;
                if (parProcess.Value.Int >= 100) break;
            }
            Assert.True(res);
            Assert.True(await def.Source.GetParam(parProcessCount2));
            // The counter rising by exactly one shows that the single PAR_MOVE applied the cache
            // once.
            Assert.Equal(parProcessCount.Value.Uint + 1, parProcessCount2.Value.Uint);

            // reload(): the device now holds the file's values; the version stays the device's.
            for (short sada = 0; sada < def.maxSada; sada++)
            {
                ParamValues par = new ParamValues(0, sada, def.Params.CountId);
                Assert.True(await def.Source.ReadParams(par, null));
                Assert.Equal((uint)(200 + sada), par.Values[112].Uint);
                Assert.Equal(1.0f, par.Values[379].Flt);
            }

            // Without the cache the values are the parameters at once.
            var direct = new ParamValues(112, 1, 2);
            direct.Values[0].Uint = 77;
            direct.Values[1].Uint = 3000;
            Assert.True(await def.Source.WriteParams(direct, null, false));
            Assert.Equal(new uint[] { 77, 3000 }, new[] { dev.GetValue(112, 1), dev.GetValue(113, 1) });
            def.Source.Destroy();
        }

        [Fact]
        public async Task UploadToADeviceWithoutPARMOVEWritesTheParameters()
        {
            // Two devices of the same type at addresses 8 and 9; the file is read from 8 and
            // uploaded to 9.
            using var sim = new SimFixture((9, 8, 1000), (9, 9, 1000));
            DeviceDef from = await Open(sim, 8), to = await Open(sim, 9);
            // A negative id means the definition has no PAR_MOVE, so the cached writes must take
            // effect without an apply step.
            Assert.True(to.Params.DefineToId("PAR_MOVE") < 0);
            short uv = to.Params.DefineToId("PAR_UCELL_UV"), ov = to.Params.DefineToId("PAR_UCELL_OV");

            // The file: battery system 8's parameters (reload) with two of them changed.
            var file = new ParamValues(0, 0, from.Params.CountId);
            Assert.True(await from.Source.ReadParams(file, null));
            file.Values[uv].Flt = 2.5f;
            file.Values[ov].Flt = 4.3f;
            from.Params.SetValues(file, ParamSource.Online);

            // upload(): one cached WriteParams per set, then no PAR_MOVE to send.
            for (short sada = 0; sada < to.maxSada; sada++)
            {
                // Both devices share one definition type, so from's parameter count fits to's
                // sets.
                ParamValues par = new ParamValues(0, sada, from.Params.CountId);
                from.Params.GetValues(par, ParamSource.Online);
                Assert.True(await to.Source.WriteParams(par, null, true));
            }
            // The floats are read straight from device 9 through Value_, right after the writes,
            // without any PAR_MOVE.
            Assert.Equal(new[] { 2.5f, 4.3f }, new[] { uv, ov }.Select(id => new Value_(sim.Device(9).GetValue(id, 0)).Flt));
            from.Source.Destroy();
            to.Source.Destroy();
        }

        /// <summary>Dlog.ReadData for every channel: the samples in order from the pointer.</summary>
        static async Task<uint[][]> ReadPage(DeviceDef def, DlogSW sw)
        {
            var page = new uint[def.dlog.Count][];
            for (short ch = 0; ch < def.dlog.Count; ch++)
            {
                // The channel number goes in the set position; one read returns the channel's
                // whole ring.
                ParamValues pv = new ParamValues(0, ch, (short)def.dlog.Length);
                Assert.True(await def.Source.ReadDlog(pv));
                // A pointer outside the ring is treated as 0. With Length 1000 and pointer 400,
                // page[ch][0] is sample 400, page[ch][599] is 999 and page[ch][600] wraps to
                // sample 0.
                int pointer = sw.Pointer < def.dlog.Length ? sw.Pointer : 0;
                page[ch] = new uint[def.dlog.Length];
                for (int i = 0; i < def.dlog.Length; i++)
                {
                    page[ch][i] = pv.Values[pointer].Uint;
                    if (++pointer >= def.dlog.Length) pointer = 0;
                }
            }
            return page;
        }

        /// <summary>Each channel is a ramp of slope ch+1 in its own type: consecutive in ring order.</summary>
        static void AssertRamps(uint[][] page, DlogSW sw)
        {
            for (int ch = 0; ch < page.Length; ch++)
                for (int i = 1; i < page[ch].Length; i++)
                {
                    Value_ a = new Value_(page[ch][i - 1]), b = new Value_(page[ch][i]);
                    // FLOAT compares float values; U16 and I16 (enum order at or above U16) cut
                    // the difference to 16 bits, so a U16 ramp of slope 4 from 65534 to 2 still
                    // steps by (ushort)(2 - 65534) = 4. The 32-bit types use wrapping uint
                    // subtraction.
                    double step = (Dlog_Var)sw.Type[ch] == Dlog_Var.FLOAT ? b.Flt - a.Flt
                        : (Dlog_Var)sw.Type[ch] >= Dlog_Var.U16 ? (ushort)(b.Uint - a.Uint) : b.Uint - a.Uint;
                    Assert.Equal(ch + 1, step);
                }
        }
        enum Dlog_Var { FLOAT, U32, I32, U16, I16 }

        [Fact]
        public async Task DlogPagesFreeRunningAndTriggered()
        {
            // Version 1100 is at or above the switch point, so this device uses ModbusParamFile2.
            using var sim = new SimFixture((13, 3, 1100));
            DeviceDef def = await Open(sim, 3);
            Assert.IsType<ModbusParamFile2>(def.Source);
            var sw = new DlogSW();

            // read(): hold, status with the value types, all channels, run again.
            Assert.True(await def.Source.SetDlogCW(0));
            // The value types are asked for only when the definition's logger is of the VALUE
            // kind; later calls always ask.
            Assert.True(await def.Source.GetDlogSW(sw, def.dlog.type == DLOG_TYPE.VALUE));
            Assert.False(sw.IsRun());
            await ReadPage(def, sw);
            Assert.True(await def.Source.SetDlogCW(1));
            await Task.Delay(150);                              // a ring is 1000 samples at 10 per ms
            Assert.True(await def.Source.SetDlogCW(0));
            Assert.True(await def.Source.GetDlogSW(sw, true));
            // The first six channels report types 0, 1, 2, 3, 4, 0, so AssertRamps covers every
            // type.
            Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 0 }, sw.Type.Take(6));
            Assert.True(sw.IsFull() && !sw.IsRun());
            uint[][] page = await ReadPage(def, sw);
            AssertRamps(page, sw);
            Assert.True(await def.Source.SetDlogCW(1));

            // readTrig(): waits while the run records its ring, then holds, reads and arms.
            do
            {
                await Task.Delay(20);
                Assert.True(await def.Source.GetDlogSW(sw, true));
            } while (sw.IsRun() || sw.IsTriger());
            // Control word 2 holds before reading and 3 arms; after arming the status shows both
            // run and trigger.
            Assert.True(await def.Source.SetDlogCW(2));
            await ReadPage(def, sw);
            Assert.True(await def.Source.SetDlogCW(3));
            await Task.Delay(20);
            Assert.True(await def.Source.GetDlogSW(sw, true));
            Assert.True(sw.IsRun() && sw.IsTriger());
            // The drive starting is the trigger; half a ring later the logger stops by itself.
            Assert.True(await def.Source.SetControlWord(0x477 | 0x08, 0));
            do
            {
                await Task.Delay(20);
                Assert.True(await def.Source.GetDlogSW(sw, true));
            } while (sw.IsRun() || sw.IsTriger());
            Assert.True(await def.Source.SetDlogCW(2));
            page = await ReadPage(def, sw);
            AssertRamps(page, sw);
            await Task.Delay(20);
            // After 20 ms on hold, channel 5's page is unchanged, so the stopped logger records no
            // more samples.
            Assert.Equal(page[5], (await ReadPage(def, sw))[5]);
            Assert.True(await def.Source.SetDlogCW(3));
            Assert.True(await def.Source.GetDlogSW(sw, true));
            Assert.True(sw.IsTriger());
            def.Source.Destroy();
        }

        [Fact]
        public async Task FpgaReadsInputAndOutputBuffers()
        {
            using var sim = new SimFixture((13, 3, 1100));
            SimDevice dev = sim.Device(3);
            DeviceDef def = await Open(sim, 3);
            // fpga.read(): input buffer (64 words for fpgaIndex 1), then the output buffer (32).
            FpgaValues values = new FpgaValues(0, 64);
            Assert.True(await def.Source.ReadFpga(values, 0, null));
            // Word 7 of the input buffer equals the third value of this device's tuple (1100).
            Assert.Equal(1100, values.Value[7]);
            Assert.Equal(dev.Fpga[0], values.Value);
            values = new FpgaValues(0, 32);
            Assert.True(await def.Source.ReadFpga(values, 1, null));
            Assert.Equal(dev.Fpga[1], values.Value);
            def.Source.Destroy();
        }

        /// <summary>
        /// n words seed, seed+7, seed+14, and so on (Words(3, 0x1000) is 0x1000, 0x1007, 0x100E).
        /// The casts wrap to 16 bits, and distinct words make a misplaced write detectable.
        /// </summary>
        static ushort[] Words(int n, int seed) { return Enumerable.Range(0, n).Select(i => (ushort)(seed + i * 7)).ToArray(); }

        /// <summary>button_Flash_Click in device mode for one set (CPU i): the step it stopped at, or "".</summary>
        static async Task<string> Flash(DeviceDef def, ushort i, FileSectorCfg cfg, MemoryDataWord[] boot, uint entry, FileHex hex, ProgressValue progress)
        {
            Value_ result = new Value_();
            foreach (MemoryDataWord item in boot)
            {
                if (!await def.Source.WriteMemory(i, item, progress)) return "boot";
                progress.offset += item.data.Count;
            }
            // The entry point is split into a high word and a low word: 0x00008000 gives {0x0000,
            // 0x8000}.
            ushort[] StartAdr = { (ushort)((entry >> 16) & 0xFFFF), (ushort)(entry & 0xFFFF) };
            // Any command counts as failed either when the call fails or when the device's result
            // is not 0.
            if (!await def.Source.SendCommand(i, 0, StartAdr, i != 0, result) || result.Uint != 0) return "run";
            if (!await def.Source.SendCommand(i, 6, new ushort[] { 0, 0 }, true, result) || result.Uint != 0) return "init";
            for (int j = 0; j < cfg.sectors.Count; j++)
                if (cfg.sectors[j].useSector)
                    if (!await def.Source.EraseMemory(i, (uint)(1 << j), result, progress) || result.Uint != 0) return "erase " + j;
            progress.offset = 0;
            foreach (MemoryDataWord item in hex.HexData)
            {
                // Each block sets koeficient to its own word count, and offset advances after it,
                // so progress is measured per block.
                progress.koeficient = item.data.Count;
                if (!await def.Source.WriteMemory(i, item, progress)) return "write";
                // When the block asked to wait, the device's result for it must be 0.
                if (item.useWait && item.result != 0) return "write result";
                progress.offset += item.data.Count;
            }
            if (!await def.Source.SendCommand(i, 4, new ushort[] { 0, 0 }, true, result) || result.Uint != 0) return "finish";
            return "";
        }

        /// <summary>The stand-in CPU's layout: sectors A..H of 0x2000 words from 0x080000.</summary>
        static readonly string Sectors = "[NAME]\nCPU1\n[SECTOR]\n" + string.Concat(Enumerable.Range(0, 8).Select(j =>
            $"{(char)('A' + j)};0x{0x080000 + j * 0x2000:X6};0x{0x081FFF + j * 0x2000:X6}\n"));

        [Fact]
        public async Task FirmwareFlashInDeviceModeLeavesTheImageInFlash()
        {
            using var sim = new SimFixture((0, 1, 1000));
            SimCpu cpu = sim.Device(1).Cpus[0];
            DeviceDef def = await Open(sim, 1);
            var progress = new ProgressValue(new SyncProgress());

            // Block A..B crosses a sector end, D is one more sector; C stays as it was.
            ushort[] ab = Words(0x100, 0x1000), d = Words(0x40, 0x5000);
            var cfg = new FileSectorCfg(Reader(Sectors));
            // ab runs 0x081F80 to 0x08207F, past A's end at 0x081FFF into B; d lies in D (0x086000
            // to 0x087FFF). That marks A, B and D as used, as the next assertion checks.
            var hex = new FileHex(Reader(Hex((0x081F80, ab), (0x086000, d))), cfg.sectors, false, cfg.bit8);
            Assert.Equal("", cfg.msg + hex.msg);
            Assert.Equal(new[] { true, true, false, true, false, false, false, false }, cfg.sectors.Select(s => s.useSector));
            var boot = new MemoryDataWord(0x008000);
            boot.data.AddRange(Words(300, 0x2000));

            // Commands answer only after FLASH.
            Assert.False(await def.Source.SendCommand(0, 6, new ushort[] { 0, 0 }, true, new Value_()));
            Assert.True(def.Source.Purge());
            Assert.True(await def.Source.SendCommand("FLASH"));
            Assert.Equal("", await Flash(def, 0, cfg, new[] { boot }, 0x00008000, hex, progress));
            await def.Source.SendCommand("RESET");

            Assert.Equal(boot.data, Enumerable.Range(0, 300).Select(k => cpu.Read(0x008000 + (uint)k)));
            Assert.Equal(0x00008000u, cpu.EntryPoint);
            Assert.Equal(ab, Enumerable.Range(0, 0x100).Select(k => cpu.Read(0x081F80 + (uint)k)));
            Assert.Equal(d, Enumerable.Range(0, 0x40).Select(k => cpu.Read(0x086000 + (uint)k)));
            // 0x081000 lies in sector A, which was erased as a whole but written only from
            // 0x081F80.
            Assert.Equal(0xFFFF, cpu.Read(0x081000));          // erased, not written
            // 0x084000 is in sector C; C was never erased, so its old value remains.
            Assert.Equal(0x0000, cpu.Read(0x084000));          // sector C untouched
            Assert.False(sim.Device(1).FlashMode);
            def.Source.Destroy();
        }

        [Fact]
        public async Task FlashStopsOnADeviceErrorOrACancel()
        {
            using var sim = new SimFixture((0, 1, 1000));
            SimCpu cpu = sim.Device(1).Cpus[0];
            DeviceDef def = await Open(sim, 1);
            var report = new SyncProgress();
            var progress = new ProgressValue(report);
            Assert.True(await def.Source.SendCommand("FLASH"));

            // A sector the device does not have: its erase result stops the flash before any write.
            ushort[] a = Words(0x40, 0x1000);
            var cfg = new FileSectorCfg(Reader(Sectors + "I;0x090000;0x091FFF\n"));
            var hex = new FileHex(Reader(Hex((0x080000, a), (0x090000, Words(8, 0)))), cfg.sectors, false, cfg.bit8);
            Assert.Equal("erase 8", await Flash(def, 0, cfg, new MemoryDataWord[0], 0x8000, hex, progress));
            Assert.Equal(SimCpu.ErrSector, cpu.Result);
            Assert.Equal(0xFFFF, cpu.Read(0x080000));

            // The user's Cancel during a block: the write stops after the chunk in hand.
            cfg = new FileSectorCfg(Reader(Sectors));
            hex = new FileHex(Reader(Hex((0x080000, Words(0x200, 0x3000)))), cfg.sectors, false, cfg.bit8);
            // The first report sets cancel, so WriteMemory stops after the first chunk and Values
            // holds exactly one entry.
            report.OnReport = v => progress.cancel = true;
            progress.offset = 0;
            Assert.False(await def.Source.WriteMemory(0, hex.HexData[0], progress));
            Assert.Single(report.Values);
            // The chunk length in words is half of the client's MaxWriteOneFile.
            int chunk = ModbusTCP.GetTCPByIP("127.0.0.1", (ushort)sim.Port).MaxWriteOneFile / 2;
            Assert.Equal(0x3000 + (chunk - 1) * 7, cpu.Read(0x080000 + (uint)chunk - 1));
            // The word after the first chunk still reads 0xFFFF from the erase of sector A above,
            // which shows the write stopped after one chunk.
            Assert.Equal(0xFFFF, cpu.Read(0x080000 + (uint)chunk));
            def.Source.Destroy();
        }
    }
}
