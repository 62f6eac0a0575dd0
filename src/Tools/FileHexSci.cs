using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Reads the boot loader image (.sci): ASCII hex bytes separated by blanks, between the STX and
    /// ETX characters, with $A...,/$S..., records that carry no data. The bytes are the boot table
    /// the CPU's ROM boot loader takes over the serial line, 16-bit words low byte first: key
    /// 0x08AA, 8 reserved words, the entry point (high word, low word), then blocks of size,
    /// destination (high word, low word) and size data words, ended by a size of 0.
    /// rawData keeps the bytes for the ROM boot loader; HexData holds the blocks for WriteMemory.
    /// </summary>
    class FileHexSci
    {
        public List<byte> rawData;
        public List<MemoryDataWord> HexData;
        public uint EntryPoint;
        public string msg;

        const ushort KeyValue = 0x08AA;

        /// <summary>
        /// In 8-bit mode each data word gives two data items, low byte first, as FileHex keeps one
        /// byte per item.
        /// </summary>
        public FileHexSci(StreamReader file, bool useWait = false, bool bit8 = false)
        {
            string line;
            int row = 0;
            rawData = new List<byte>();
            HexData = new List<MemoryDataWord>();
            EntryPoint = 0;
            msg = "";
            while ((line = file.ReadLine()) != null)
            {
                row++;
                foreach (string item in line.Split(new[] { ' ', '\t', '\x02', '\x03' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item[0] == '$') continue;
                    byte b;
                    if (item.Length != 2 || !byte.TryParse(item, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b))
                    {
                        msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("InvalidData")}; ";
                        break;
                    }
                    rawData.Add(b);
                }
            }
            if (msg != "") return;

            int pos = 0;
            Func<ushort> word = () =>
            {
                ushort w = (ushort)(rawData[pos] | rawData[pos + 1] << 8);
                pos += 2;
                return w;
            };
            // Key, reserved words and entry point: 11 words.
            if (rawData.Count < 22 || word() != KeyValue)
            {
                msg += $"{ToolFuncs.GetText("InvalidData")}; ";
                return;
            }
            pos = 18;
            EntryPoint = (uint)word() << 16;
            EntryPoint |= word();
            while (true)
            {
                if (pos + 2 > rawData.Count)
                {
                    msg += $"{ToolFuncs.GetText("InvalidCountByte")}; ";
                    return;
                }
                int size = word();
                if (size == 0) break;
                if (pos + 4 + 2 * size > rawData.Count)
                {
                    msg += $"{ToolFuncs.GetText("InvalidCountByte")}; ";
                    return;
                }
                uint adr = (uint)word() << 16;
                adr |= word();
                MemoryDataWord mdw = new MemoryDataWord(adr, useWait, bit8);
                for (int i = 0; i < size; i++)
                {
                    ushort w = word();
                    if (bit8)
                    {
                        mdw.data.Add((ushort)(w & 0xFF));
                        mdw.data.Add((ushort)(w >> 8));
                    }
                    else
                        mdw.data.Add(w);
                }
                HexData.Add(mdw);
            }
        }
    }
}
