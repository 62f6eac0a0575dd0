// Device stand-in (stand-in for a Siemens S7 PLC that passes Modbus requests to the devices through
// a data block): serves the data block to the S7Client stand-in (stubs/Sharp7/S7Client.cs, whose
// header describes the protocol) on 127.0.0.1 and runs the PLC's half of the handshake.
// The block has three 276-byte slots. Per slot: 0..7 status (byte 0 bit 0 = slot held by a
// connection, byte 3 = echoed transaction counter, 4..5 write status, 6..7 read status, big-endian),
// 10 counter, 11 bus address, 12..13 command (little-endian: 1 holding, 2 read, 4 write,
// 8 no read after a failed write), 14..15 write register, 16..17 read register, 18 write and
// 19 read word count, 20.. payload (request words in, read words out). Status 0 = done,
// 0x80C8 = the device is silent, 0x8381..0x8384 = Modbus exception 1..4.
// The devices' register windows: {start, count} written to 0xF200 then 3 + count words read at
// 0xF000 give input registers; FC20 sub-requests written to 0xF000 then read at 0xF000 give
// file records; FC21 sub-requests written to 0xF100 write file records. A reply read at 0xF000
// starts with three words (function code, byte count, 0).
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DeviceSim
{
    public class PlcEndpoint : LoopbackServer
    {
        public const int SlotCount = 3;
        public const int SlotSize = 276;
        const int MaxWords = 128;
        const ushort StatusSilent = 0x80C8;
        const ushort StatusException = 0x8380;

        readonly Simulator sim;
        readonly byte[] block = new byte[SlotCount * SlotSize];
        // The connection that holds each slot (null = free).
        readonly TcpClient[] holders = new TcpClient[SlotCount];
        // Window request waiting for its read at 0xF000, per bus address.
        readonly Dictionary<byte, byte[]> windows = new Dictionary<byte, byte[]>();

        /// <summary>Serves data block db on 127.0.0.1:port (0 = a free port, see Port).</summary>
        public PlcEndpoint(Simulator sim, int port, int db) : base(port)
        {
            this.sim = sim;
            DB = db;
            StartAccepting();
        }

        public int DB { get; private set; }

        /// <summary>False = the PLC program is stopped: the block is served but no request is answered.</summary>
        public bool Running { get; set; } = true;

        protected override void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new byte[9];
                while (!Stopped && ReadExact(stream, head, 9))
                {
                    int db = head[1] << 8 | head[2];
                    int start = head[3] << 24 | head[4] << 16 | head[5] << 8 | head[6];
                    int amount = head[7] << 8 | head[8];
                    var data = new byte[head[0] == 2 ? amount : 0];
                    if (!ReadExact(stream, data, data.Length)) break;
                    bool ok = (head[0] == 1 || head[0] == 2) && db == DB && start >= 0 && start + amount <= block.Length;
                    byte[] answer;
                    lock (block)
                    {
                        if (!ok)
                            answer = new byte[] { 1 };
                        else if (head[0] == 1)
                        {
                            answer = new byte[1 + amount];
                            Array.Copy(block, start, answer, 1, amount);
                        }
                        else
                        {
                            Array.Copy(data, 0, block, start, amount);
                            answer = new byte[] { 0 };
                            Written(client, start, amount);
                        }
                    }
                    stream.Write(answer, 0, answer.Length);
                }
            }
            finally
            {
                lock (block)
                    for (int s = 0; s < SlotCount; s++)
                        if (holders[s] == client)
                        {
                            holders[s] = null;
                            block[s * SlotSize] &= 0xFE;
                        }
            }
        }

        /// <summary>
        /// After a write into the block: a write into a free slot's request area takes the slot for
        /// the connection until it closes; a new counter in byte 10 runs the request.
        /// </summary>
        void Written(TcpClient client, int start, int amount)
        {
            for (int s = 0; s < SlotCount; s++)
            {
                int b = s * SlotSize;
                if (start + amount <= b + 10 || start >= b + SlotSize) continue;
                if (holders[s] == null)
                {
                    holders[s] = client;
                    block[b] |= 1;
                }
                if (Running && start <= b + 10 && start + amount > b + 10 && block[b + 10] != block[b + 3])
                    Run(b);
            }
        }

        /// <summary>The PLC's half of one transaction in the slot at b; the counter echo comes last.</summary>
        void Run(int b)
        {
            byte unit = block[b + 11];
            int command = block[b + 12] | block[b + 13] << 8;
            ushort writeStart = (ushort)(block[b + 14] << 8 | block[b + 15]);
            ushort readStart = (ushort)(block[b + 16] << 8 | block[b + 17]);
            int writeCount = block[b + 18];
            int readCount = block[b + 19];
            bool holding = (command & 1) != 0, read = (command & 2) != 0, write = (command & 4) != 0, writeStop = (command & 8) != 0;

            ushort writeStatus = 0, readStatus = 0;
            if (write)
            {
                var words = new byte[2 * Math.Min(writeCount, MaxWords)];
                Array.Copy(block, b + 20, words, 0, words.Length);
                writeStatus = writeCount > MaxWords ? (ushort)(StatusException + 3) : WriteRegs(unit, writeStart, words);
            }
            if (read && (!write || !writeStop || writeStatus == 0))
            {
                if (readCount > MaxWords)
                    readStatus = StatusException + 3;
                else
                {
                    readStatus = ReadRegs(unit, holding, readStart, readCount, out byte[] words);
                    if (readStatus == 0)
                        Array.Copy(words, 0, block, b + 20, words.Length);
                }
            }
            block[b + 2] = 0;
            block[b + 4] = (byte)(writeStatus >> 8);
            block[b + 5] = (byte)writeStatus;
            block[b + 6] = (byte)(readStatus >> 8);
            block[b + 7] = (byte)readStatus;
            block[b + 3] = block[b + 10];
        }

        /// <summary>Writes registers (bytes = big-endian words) of the device at unit, or fills a window.</summary>
        ushort WriteRegs(byte unit, ushort start, byte[] bytes)
        {
            if (start == 0xF200 || start == 0xF000)
            {
                if (sim.Find(unit) == null) return StatusSilent;
                if (bytes.Length < 4) return StatusException + 3;
                byte[] pdu;
                if (start == 0xF200)
                    pdu = new byte[] { 0x04, bytes[0], bytes[1], bytes[2], bytes[3] };
                else
                {
                    // Whole 7-byte FC20 sub-requests; a padding byte is left out.
                    int length = bytes.Length / 7 * 7;
                    pdu = new byte[2 + length];
                    pdu[0] = 0x14;
                    pdu[1] = (byte)length;
                    Array.Copy(bytes, 0, pdu, 2, length);
                }
                windows[unit] = pdu;
                return 0;
            }
            if (start == 0xF100)
            {
                // FC21 sub-requests are 7 bytes plus their record words; a padding byte is left out.
                int length = 0;
                while (length + 7 <= bytes.Length)
                    length += 7 + 2 * (bytes[length + 5] << 8 | bytes[length + 6]);
                length = Math.Min(length, bytes.Length);
                var pdu = new byte[2 + length];
                pdu[0] = 0x15;
                pdu[1] = (byte)length;
                Array.Copy(bytes, 0, pdu, 2, length);
                return Status(sim.Handle(unit, pdu), out _);
            }
            var fc16 = new byte[6 + bytes.Length];
            fc16[0] = 0x10;
            fc16[1] = (byte)(start >> 8);
            fc16[2] = (byte)start;
            fc16[4] = (byte)(bytes.Length / 2);
            fc16[5] = (byte)bytes.Length;
            Array.Copy(bytes, 0, fc16, 6, bytes.Length);
            return Status(sim.Handle(unit, fc16), out _);
        }

        /// <summary>Reads count registers of the device at unit into words (big-endian), or a window's reply.</summary>
        ushort ReadRegs(byte unit, bool holding, ushort start, int count, out byte[] words)
        {
            words = new byte[2 * count];
            byte[] pdu;
            bool window = holding && start == 0xF000;
            if (window)
            {
                if (!windows.TryGetValue(unit, out pdu))
                    return sim.Find(unit) == null ? StatusSilent : (ushort)(StatusException + 2);
                windows.Remove(unit);
            }
            else
                pdu = new byte[] { (byte)(holding ? 0x03 : 0x04), (byte)(start >> 8), (byte)start, 0, (byte)count };
            ushort status = Status(sim.Handle(unit, pdu), out byte[] reply);
            if (status != 0) return status;
            // reply: function code, byte count, data
            int at = 0;
            if (window)
            {
                words[1] = reply[0];
                words[3] = reply[1];
                at = 6;
            }
            Array.Copy(reply, 2, words, at, Math.Min(reply.Length - 2, words.Length - at));
            return 0;
        }

        static ushort Status(byte[] reply, out byte[] answer)
        {
            answer = reply;
            if (reply == null) return StatusSilent;
            if ((reply[0] & 0x80) != 0)
                return (ushort)(StatusException + (reply.Length > 1 && reply[1] >= 1 && reply[1] <= 4 ? reply[1] : 4));
            return 0;
        }
    }
}
