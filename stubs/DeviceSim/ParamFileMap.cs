// Device stand-in (stand-in for the file records of the real drives and of their flash bootloader):
// the device's half of the file map that ModbusParamFile describes. Parameter cache applied by
// PAR_MOVE, a DLOG that records its channels while running and stops after a trigger, FPGA
// buffers, text commands, and per CPU the numbered commands with busy flag and result and a
// memory whose flash sectors an erase sets to 0xFFFF.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DeviceSim
{
    public partial class SimDevice
    {
        public const ushort FileParamCache = 0x2000, FileDlog = 0x3000, FileFpga = 0x4000,
            FileTerminal = 0x5000, FileCommand = 0x6000, FileMemory = 0x8000;

        /// <summary>Set by the text command FLASH, cleared by RESET: only then do the command and
        /// memory files of the CPUs answer.</summary>
        public bool FlashMode;
        public readonly SimCpu[] Cpus = { new SimCpu(), new SimCpu() };

        uint[][] cache;
        bool[][] cached;
        SimDlog dlog;
        ushort[][] fpga;
        int fpgaReads;

        /// <summary>The DLOG of this type (DeviceDef.dlog: length, channels, sample type).</summary>
        public SimDlog Dlog
        {
            get
            {
                lock (Sync)
                {
                    if (dlog == null)
                    {
                        switch (Type)
                        {
                            case 0: case 1: case 2: dlog = new SimDlog(this, 1000, 5, SimDlog.FLOAT32); break;
                            case 3: dlog = new SimDlog(this, 200, 4, SimDlog.FLOAT32); break;
                            case 8: dlog = new SimDlog(this, 1000, 4, SimDlog.FLOAT32); break;
                            case 9: dlog = new SimDlog(this, 10, 4, SimDlog.FLOAT32); break;
                            case 11: case 12: case 13: dlog = new SimDlog(this, 1000, 6, SimDlog.VALUE); break;
                            default: dlog = new SimDlog(this, 0, 0, SimDlog.FLOAT32); break;
                        }
                    }
                    return dlog;
                }
            }
        }

        /// <summary>FPGA input (0) and output (1) buffers in words; the boards the FPGA page
        /// knows: type 12 224/0, type 13 64/32.</summary>
        public ushort[][] Fpga
        {
            get
            {
                lock (Sync)
                {
                    if (fpga == null)
                    {
                        int input = Type == 12 ? 224 : Type == 13 ? 64 : 0, output = Type == 13 ? 32 : 0;
                        fpga = new[] { new ushort[input], new ushort[output] };
                        for (int b = 0; b < 2; b++)
                            for (int i = 0; i < fpga[b].Length; i++)
                                fpga[b][i] = (ushort)(b << 12 | i);
                        // Word 7 of the input buffer is the board version (thousandths).
                        if (input > 7) fpga[0][7] = (ushort)Version;
                    }
                    return fpga;
                }
            }
        }

        /// <summary>PAR_MOVE: the staged values become the parameters (read-only ones excepted).</summary>
        void ApplyCache()
        {
            if (cache == null) return;
            for (int s = 0; s < cache.Length; s++)
                for (int id = 0; id < CountId; id++)
                    if (cached[s][id])
                    {
                        if (!readOnly.Contains((short)id))
                            Values[s][id] = cache[s][id];
                        cached[s][id] = false;
                    }
        }

        ushort[] ReadMapFile(ushort file, ushort record, ushort count)
        {
            if (Dlog.Length > 0 && file >= FileDlog && file <= FileDlog + Dlog.Count)
                return Dlog.Read(file - FileDlog - 1, record, count);
            if (file == FileFpga || file == FileFpga + 1)
            {
                var buf = Fpga[file - FileFpga];
                if (record + count > buf.Length) return null;
                // Word 6 counts the reads: the board is alive.
                if (buf.Length > 6 && file == FileFpga) buf[6] = (ushort)++fpgaReads;
                var r = new ushort[count];
                Array.Copy(buf, record, r, 0, count);
                return r;
            }
            if (FlashMode && file >= FileCommand && file < FileCommand + Cpus.Length && record >= 8 && record + count <= 11)
                return Cpus[file - FileCommand].ReadState(record, count);
            return null;
        }

        bool WriteMapFile(ushort file, ushort record, ushort[] data)
        {
            if (file >= FileParamCache && file < FileParamCache + Def.MaxSada)
            {
                if ((record + data.Length + 1) / 2 > CountId) return false;
                if (cache == null)
                {
                    cache = new uint[Def.MaxSada][];
                    cached = new bool[Def.MaxSada][];
                    for (int s = 0; s < Def.MaxSada; s++)
                    {
                        cache[s] = (uint[])Values[s].Clone();
                        cached[s] = new bool[CountId];
                    }
                }
                int set = file - FileParamCache;
                for (int i = 0; i < data.Length; i++)
                {
                    int id = (record + i) / 2;
                    uint v = cache[set][id];
                    cache[set][id] = ((record + i) & 1) == 0 ? (v & 0xFFFF) | (uint)data[i] << 16 : (v & 0xFFFF0000) | data[i];
                    cached[set][id] = true;
                }
                return true;
            }
            if (file == FileDlog)
                return record == 0 && data.Length == 1 && Dlog.Control(data[0]);
            if (file == FileTerminal)
                return Terminal(data);
            if (!FlashMode) return false;
            if (file >= FileCommand && file < FileCommand + Cpus.Length)
                return Cpus[file - FileCommand].Command(record, data);
            int cpu = (file - FileMemory) / 0x1000;
            if (file >= FileMemory && cpu < Cpus.Length && record + data.Length <= 0x10000)
                return Cpus[cpu].Write((uint)((file - FileMemory) % 0x1000) << 16 | record, data);
            return false;
        }

        /// <summary>FLASH: the firmware hands the link to its flash loader. RESET: restart (the
        /// drive stops, flash mode ends).</summary>
        bool Terminal(ushort[] data)
        {
            string text = "";
            foreach (ushort w in data)
            {
                if ((w >> 8) == 0) break;
                text += (char)(w >> 8);
                if ((w & 0xFF) == 0) break;
                text += (char)(w & 0xFF);
            }
            switch (text)
            {
                case "FLASH":
                    FlashMode = true;
                    return true;
                case "RESET":
                    FlashMode = false;
                    foreach (var c in Cpus) c.Reset();
                    SetControlWord(0, 0);
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Data logger: Count channels of Length samples in a ring, 10 samples per millisecond while
    /// running. Channel c records c+1 per sample (a ramp of its own slope) in its type. Run records
    /// one ring and stops; armed, it records until the device status changes (start, stop, fault),
    /// then half a ring more and stops.
    /// </summary>
    public class SimDlog
    {
        public const int INT16 = 0, INT32 = 1, FLOAT32 = 2, VALUE = 3;
        /// <summary>DLOG_VAR codes of the program.</summary>
        public const ushort VarFloat = 0, VarU32 = 1, VarI32 = 2, VarU16 = 3, VarI16 = 4;
        public const long SamplesPerSecond = 10000;

        readonly SimDevice dev;
        public readonly int Length, Count, ItemSize;
        public readonly ushort[] Types;
        readonly ushort[][] ring;
        int pos;
        long sample, last, post = -1;
        bool run, armed, full;
        ushort armedStatus;

        public SimDlog(SimDevice dev, int length, int count, int type)
        {
            this.dev = dev;
            Length = length;
            Count = count;
            ItemSize = type == INT16 ? 1 : 2;
            Types = new ushort[count];
            ring = new ushort[count][];
            for (int c = 0; c < count; c++)
            {
                Types[c] = type == VALUE ? (ushort)(c % 5) : type == INT16 ? VarI16 : type == INT32 ? VarI32 : VarFloat;
                ring[c] = new ushort[length * ItemSize];
            }
        }

        /// <summary>Bit 0 running, bit 1 waiting for the trigger, bit 2 the ring is full.</summary>
        public ushort Status { get { lock (dev.Sync) { Advance(); return (ushort)((run ? 1 : 0) | (armed ? 2 : 0) | (full ? 4 : 0)); } } }
        /// <summary>Index of the oldest sample.</summary>
        public int Pointer { get { lock (dev.Sync) { Advance(); return full ? pos : 0; } } }

        /// <summary>Sample n of channel c as the 32-bit slot holds it.</summary>
        public uint Value(int c, long n)
        {
            long v = n * (c + 1);
            switch (ItemSize == 1 ? VarI16 : Types[c])
            {
                case VarFloat: return BitConverter.SingleToUInt32Bits(v);
                case VarU16: case VarI16: return (ushort)v;
                default: return (uint)v;
            }
        }

        /// <summary>Sample i of channel c in ring order.</summary>
        public uint Get(int c, int i)
        {
            lock (dev.Sync)
            {
                Advance();
                return ItemSize == 1 ? ring[c][i] : (uint)ring[c][2 * i] << 16 | ring[c][2 * i + 1];
            }
        }

        void Advance()
        {
            long now = Stopwatch.GetTimestamp() * SamplesPerSecond / Stopwatch.Frequency;
            long n = now - last;
            last = now;
            if (run && Length > 0)
            {
                if (post >= 0 && n > post) n = post;
                if (post >= 0) post -= n;
                // More than a ring's worth: only the last Length samples stay.
                long skip = Math.Max(0, n - Length);
                sample += skip;
                if (skip > 0) { pos = (int)((pos + skip) % Length); full = true; }
                for (long k = skip; k < n; k++, sample++)
                {
                    for (int c = 0; c < Count; c++)
                    {
                        uint v = Value(c, sample);
                        if (ItemSize == 1) ring[c][pos] = (ushort)v;
                        else { ring[c][2 * pos] = (ushort)(v >> 16); ring[c][2 * pos + 1] = (ushort)v; }
                    }
                    if (++pos >= Length) { pos = 0; full = true; }
                }
                if (post == 0) { run = false; post = -1; }
            }
            if (armed && dev.Status != armedStatus)
            {
                armed = false;
                post = Length / 2;
            }
        }

        /// <summary>0 hold, 1 run (one ring), 2 hold after the trigger, 3 arm the trigger (and run).</summary>
        public bool Control(ushort cw)
        {
            if (cw > 3 || Length == 0) return false;
            Advance();
            run = cw == 1 || cw == 3;
            armed = cw == 3;
            armedStatus = dev.Status;
            post = cw == 1 ? Length : -1;
            return true;
        }

        /// <summary>Channel -1: control, status, pointer, types; otherwise samples of a channel.</summary>
        public ushort[] Read(int channel, ushort record, ushort count)
        {
            var r = new ushort[count];
            if (channel < 0)
            {
                if (record + count > 3 + Count) return null;
                ushort status = Status;
                for (int i = 0; i < count; i++)
                {
                    int rec = record + i;
                    r[i] = rec == 0 ? (ushort)((run ? 1 : 0) | (armed ? 2 : 0)) : rec == 1 ? status : rec == 2 ? (ushort)Pointer : Types[rec - 3];
                }
                return r;
            }
            if (record + count > ring[channel].Length) return null;
            Advance();
            Array.Copy(ring[channel], record, r, 0, count);
            return r;
        }
    }

    /// <summary>
    /// One CPU in flash mode: its bootloader's commands (records 0-1 jump, 2-3 erase mask, 4-5
    /// finish, 6-7 init; 8 busy, 9-10 result) and its memory. Flash sectors start programmed
    /// (0x0000); erase sets them to 0xFFFF and only erased words can be written. Other addresses are
    /// RAM.
    /// </summary>
    public class SimCpu
    {
        public const uint Ok = 0, ErrCommand = 1, ErrNotInit = 2, ErrNotErased = 3, ErrSector = 4;
        /// <summary>How long erasing one sector keeps the CPU busy.</summary>
        public static TimeSpan EraseTime = TimeSpan.FromMilliseconds(30);

        public readonly List<(uint start, uint end)> Sectors = new List<(uint, uint)>();
        readonly Dictionary<uint, ushort> ram = new Dictionary<uint, ushort>();
        readonly List<ushort[]> flash = new List<ushort[]>();
        public uint EntryPoint;
        public bool Started, FlashReady;
        public uint Result;
        DateTime busyUntil;

        /// <summary>Eight sectors of 0x2000 words from 0x080000.</summary>
        public SimCpu()
        {
            for (uint j = 0; j < 8; j++)
            {
                Sectors.Add((0x080000 + j * 0x2000, 0x080000 + j * 0x2000 + 0x1FFF));
                flash.Add(new ushort[0x2000]);
            }
        }

        public bool Busy { get { return DateTime.UtcNow < busyUntil; } }

        public void Reset()
        {
            Started = FlashReady = false;
            busyUntil = DateTime.MinValue;
        }

        int SectorOf(uint adr)
        {
            for (int j = 0; j < Sectors.Count; j++)
                if (adr >= Sectors[j].start && adr <= Sectors[j].end) return j;
            return -1;
        }

        public ushort Read(uint adr)
        {
            int j = SectorOf(adr);
            if (j >= 0) return flash[j][adr - Sectors[j].start];
            ushort v;
            return ram.TryGetValue(adr, out v) ? v : (ushort)0;
        }

        public ushort[] ReadState(ushort record, ushort count)
        {
            var s = new ushort[] { (ushort)(Busy ? 1 : 0), (ushort)(Busy ? 0 : Result >> 16), (ushort)(Busy ? 0 : Result) };
            var r = new ushort[count];
            Array.Copy(s, record - 8, r, 0, count);
            return r;
        }

        public bool Command(ushort record, ushort[] data)
        {
            if (Busy || data.Length != 2 || (record & 1) != 0 || record > 6) return false;
            uint arg = (uint)data[0] << 16 | data[1];
            Result = Ok;
            switch (record)
            {
                case 0:
                    EntryPoint = arg;
                    Started = true;
                    break;
                case 2:
                    if (!FlashReady) { Result = ErrNotInit; break; }
                    for (int j = 0; j < 32; j++)
                        if ((arg >> j & 1) != 0 && j >= Sectors.Count) Result = ErrSector;
                    if (Result != Ok) break;
                    for (int j = 0; j < Sectors.Count; j++)
                        if ((arg >> j & 1) != 0)
                        {
                            Array.Fill(flash[j], (ushort)0xFFFF);
                            busyUntil = (busyUntil > DateTime.UtcNow ? busyUntil : DateTime.UtcNow) + EraseTime;
                        }
                    break;
                case 4:
                    if (!FlashReady) Result = ErrNotInit;
                    FlashReady = false;
                    break;
                case 6:
                    FlashReady = true;
                    break;
            }
            return true;
        }

        /// <summary>Writes words from adr; a flash word needs init and an erased cell, else the
        /// write stops there with the error in Result.</summary>
        public bool Write(uint adr, ushort[] data)
        {
            if (Busy) return false;
            Result = Ok;
            for (int i = 0; i < data.Length; i++, adr++)
            {
                int j = SectorOf(adr);
                if (j < 0) { ram[adr] = data[i]; continue; }
                if (!FlashReady) { Result = ErrNotInit; break; }
                if (flash[j][adr - Sectors[j].start] != 0xFFFF) { Result = ErrNotErased; break; }
                flash[j][adr - Sectors[j].start] = data[i];
            }
            return true;
        }
    }
}
