// Device stand-in (stand-in for the RS-485 bus of the real devices behind a USB-serial adapter,
// with the reset and boot pins of one CPU wired to the adapter's CBUS pins): the endpoint that the
// FTDI stand-in (stubs/FTD2XX_NET) connects to on 127.0.0.1. Each adapter connection sends
// [kind][length lo][length hi][payload] messages: 'D' bytes written to the line, 'L' line
// settings (baud rate, 4 bytes low first; stop bits; parity), 'C' CBUS pins (driven, levels).
// The bus sends back the bytes on the line: the echo of every byte written, then the answer.
//
// Devices: a write burst is one RTU frame (address, PDU, CRC-16 low byte first); a frame with a
// good CRC at the devices' baud rate goes to Simulator.Handle and the answer comes back framed.
// Pins: CBUS3 high holds the CPU in reset, CBUS2 high selects its boot mode. Leaving reset with
// CBUS2 high starts the ROM boot loader: after the autobaud 'A' it takes the boot table (key
// 0x08AA, 8 reserved words, entry point, blocks of size, destination, data, ended by size 0;
// 16-bit words low byte first). Once the table is complete the loaded boot loader runs and answers
// Modbus RTU at address 1 and 115200 Bd: the blocks are in the RAM of CPU 0 of BootTarget, which
// is in flash mode (the file map of ParamFileMap.cs). Leaving reset with CBUS2 low runs the
// firmware again. The other devices on the bus keep answering at their baud rate throughout.
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DeviceSim
{
    public class Rs485Bus : LoopbackServer
    {
        public enum BusMode { Run, Reset, RomBoot, Bootloader }

        public const byte BootloaderAddress = 1;
        public const uint BootloaderBaud = 115200;
        const ushort BootKey = 0x08AA;

        readonly Simulator sim;
        readonly object sync = new object();

        /// <summary>Baud rate the devices on the bus talk at.</summary>
        public uint Baud { get; private set; }
        public BusMode Mode { get; private set; }

        /// <summary>The device whose CPU the adapter's pins reset and boot (null: the first one).</summary>
        public SimDevice BootTarget;

        SimDevice Target
        {
            get { return BootTarget ?? (sim.Devices.Count > 0 ? sim.Devices[0] : null); }
        }

        bool resetPin, bootPin;
        readonly List<byte> rom = new List<byte>();
        int romNext;

        /// <summary>Listens on 127.0.0.1:port (0 = a free port, see Port).</summary>
        public Rs485Bus(Simulator sim, int port, uint baud = 115200) : base(port)
        {
            this.sim = sim;
            Baud = baud;
            Mode = BusMode.Run;
            StartAccepting();
        }

        /// <summary>"--bus PORT[:BAUD]" of Program.Main.</summary>
        public static Rs485Bus Start(Simulator sim, string option)
        {
            var p = option.Split(':');
            var bus = new Rs485Bus(sim, int.Parse(p[0]), p.Length > 1 ? uint.Parse(p[1]) : 115200);
            Console.WriteLine("RS-485 bus ({0} Bd) on 127.0.0.1:{1}; for the program: {2}=SIM{1}=127.0.0.1:{1}",
                bus.Baud, bus.Port, "FTD2XX_DEVICES");
            return bus;
        }

        protected override void Serve(TcpClient client)
        {
            uint lineBaud = 9600;
            bool drives = false;
            try
            {
                var stream = client.GetStream();
                var head = new byte[3];
                while (!Stopped && ReadExact(stream, head, 3))
                {
                    var payload = new byte[head[1] | head[2] << 8];
                    if (!ReadExact(stream, payload, payload.Length)) break;
                    switch ((char)head[0])
                    {
                        case 'L':
                            if (payload.Length >= 4)
                                lineBaud = (uint)(payload[0] | payload[1] << 8 | payload[2] << 16 | payload[3] << 24);
                            break;
                        case 'C':
                            if (payload.Length >= 2)
                            {
                                drives = payload[0] != 0;
                                Pins((payload[0] & payload[1] & 0x08) != 0, (payload[0] & payload[1] & 0x04) != 0);
                            }
                            break;
                        case 'D':
                            var answer = Line(payload, lineBaud);
                            stream.Write(answer, 0, answer.Length);
                            break;
                    }
                }
            }
            finally
            {
                // An adapter that goes away no longer drives the pins.
                if (drives) Pins(false, false);
            }
        }

        void Pins(bool reset, bool boot)
        {
            lock (sync)
            {
                if (reset)
                    Mode = BusMode.Reset;
                else if (resetPin)
                {
                    Mode = boot ? BusMode.RomBoot : BusMode.Run;
                    rom.Clear();
                    romNext = 0;
                    var dev = Target;
                    if (dev != null)
                        lock (dev.Sync)
                        {
                            dev.FlashMode = false;
                            foreach (var c in dev.Cpus) c.Reset();
                        }
                }
                resetPin = reset;
                bootPin = boot;
            }
        }

        /// <summary>What comes back on the line for a burst of bytes: their echo, then any answer.</summary>
        byte[] Line(byte[] data, uint lineBaud)
        {
            var back = new List<byte>(data);
            lock (sync)
            {
                var target = Target;
                if (Mode == BusMode.RomBoot)
                    foreach (byte b in data) Rom(b);
                else if (Mode == BusMode.Bootloader && lineBaud == BootloaderBaud && data.Length > 0 && data[0] == BootloaderAddress)
                    Frame(data, back, a => target.Handle(a.Item2));
                else if (lineBaud == Baud && (Mode == BusMode.Run || target == null || data.Length == 0 || data[0] != target.Address))
                    Frame(data, back, a => sim.Handle(a.Item1, a.Item2));
            }
            return back.ToArray();
        }

        /// <summary>A frame with a good CRC is handed on; an answer goes out framed after the echo.</summary>
        static void Frame(byte[] data, List<byte> back, Func<Tuple<byte, byte[]>, byte[]> handle)
        {
            if (data.Length < 4 || Crc16(data, data.Length - 2) != (data[data.Length - 2] | data[data.Length - 1] << 8))
                return;
            var pdu = new byte[data.Length - 3];
            Array.Copy(data, 1, pdu, 0, pdu.Length);
            var resp = handle(Tuple.Create(data[0], pdu));
            if (resp == null) return;
            var frame = new byte[resp.Length + 3];
            frame[0] = data[0];
            Array.Copy(resp, 0, frame, 1, resp.Length);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            back.AddRange(frame);
        }

        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        ushort RomWord(int pos)
        {
            return (ushort)(rom[pos] | rom[pos + 1] << 8);
        }

        /// <summary>One byte for the ROM boot loader: the autobaud 'A' first, then the boot table.</summary>
        void Rom(byte b)
        {
            if (rom.Count == 0 && b != 'A') return;
            rom.Add(b);
            // rom[0] is the 'A'; the table starts at 1.
            if (rom.Count == 3 && RomWord(1) != BootKey)
            {
                Mode = BusMode.Reset;   // not a boot table: the ROM stops
                return;
            }
            if (romNext == 0 && rom.Count >= 23) romNext = 23;
            while (romNext > 0 && rom.Count >= romNext + 2)
            {
                int size = RomWord(romNext);
                if (size == 0)
                {
                    Boot();
                    return;
                }
                romNext += 6 + 2 * size;
            }
        }

        /// <summary>The table is complete: its blocks go to the RAM of CPU 0 and the boot loader
        /// starts at the entry point.</summary>
        void Boot()
        {
            var dev = Target;
            Mode = dev == null ? BusMode.Reset : BusMode.Bootloader;
            if (dev == null) return;
            lock (dev.Sync)
            {
                var cpu = dev.Cpus[0];
                for (int pos = 23; RomWord(pos) != 0;)
                {
                    int size = RomWord(pos);
                    var data = new ushort[size];
                    for (int i = 0; i < size; i++)
                        data[i] = RomWord(pos + 6 + 2 * i);
                    cpu.Write((uint)RomWord(pos + 2) << 16 | RomWord(pos + 4), data);
                    pos += 6 + 2 * size;
                }
                cpu.EntryPoint = (uint)RomWord(19) << 16 | RomWord(21);
                cpu.Started = true;
                dev.FlashMode = true;
            }
        }
    }
}
