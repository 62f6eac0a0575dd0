/*
 * Reads Intel HEX text into address blocks, sorted by address, for programming flash. Each record
 * is checked in turn: the start colon, the length, the hex digits, the checksum and the count
 * byte. A line that fails a check adds a line-numbered message to msg and is skipped. Data
 * payloads are appended as bytes or as big-endian words to the block that ends where the record
 * starts. After reading, small gaps are padded and touching blocks merged. Blocks are then split
 * at 0x10000 boundaries and at sector ends, and each sector that receives data is marked in the
 * caller's list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ALVOTOR.Tools
{
    class FileHex
    {
        public List<MemoryDataWord> HexData;
        /// <summary>
        /// Line-numbered error texts joined with "; ". It stays empty when every non-blank line was
        /// accepted.
        /// </summary>
        public string msg;

        /// <summary>
        /// With bit8 each data byte is one element; otherwise two bytes form one word. useWait goes
        /// to each block created while reading, and the sector pass sets it for every block that
        /// lies in a sector.
        /// </summary>
        public FileHex(StreamReader file, List<SectorCfg> sector, bool useWait = false, bool bit8 = false)
        {
            string line;
            int row = 0;
            // Upper address bits from the last type 4 record. It stays zero until such a record is
            // seen.
            uint offset = 0;
            HexData = new List<MemoryDataWord>();
            msg = "";
            while ((line = file.ReadLine()) != null)
            {
                row++;
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':')
                {
                    msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("NoStartSymbol")}; ";
                    continue;
                }
                // A record is a colon plus 10 digits for count, address, type and checksum,
                // followed by the payload. In 16-bit mode the payload must be whole words, 4
                // digits each. Example: a 16-bit record with 4 data bytes has 11 + 8 = 19
                // characters.
                if (line.Length < 11 || ((line.Length - 11) % 4 != 0 && !bit8)
                    || (line.Length - 11) % 2 != 0)
                {
                    msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("LineLength")}; ";
                    continue;
                }
                // The accepted length is always odd, so half of it is exactly count, two address
                // bytes, type, payload and checksum. Parsing starts at index 1 to skip the colon.
                byte[] data = new byte[line.Length / 2];
                bool ok = true;
                for (int i = 0; ok && i < data.Length; i++)
                {
                    if (!byte.TryParse(line.Substring(1 + i * 2, 2),
                        NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture,
                        out data[i]))
                        ok = false;
                }
                if (!ok)
                {
                    msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("InvalidData")}; ";
                    continue;
                }
                // The low byte of the sum of all bytes, checksum included, must be zero.
                int crc = 0;
                foreach (byte b in data)
                    crc += b;
                if ((crc & 0xFF) != 0)
                {
                    msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("InvalidCRC")}; ";
                    continue;
                }
                if (data[0] * 2 + 11 != line.Length)
                {
                    msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("InvalidCountByte")}; ";
                    continue;
                }
                // Type 1 ends reading. Type 4 with two data bytes sets the upper address bits:
                // 0x00 0x02 gives offset 0x20000. Type 0 carries data, and any other type is
                // ignored.
                if (data[3] == 1) break;
                else if (data[3] == 4 && data[0] == 2)
                    offset = data[4] * (uint)0x1000000 + data[5] * (uint)0x10000;
                else if (data[3] == 0)
                {
                    uint adr = offset + data[1] * (uint)0x100 + data[2];
                    MemoryDataWord mdw = null;
                    foreach (MemoryDataWord mdw1 in HexData)
                    {
                        // A record joins the first block whose start plus its element count equals
                        // the record address, so records that follow on grow one block.
                        if (mdw1.adr + mdw1.data.Count == adr)
                        {
                            mdw = mdw1;
                            break;
                        }
                    }
                    if (mdw == null)
                    {
                        mdw = new MemoryDataWord(adr, useWait, bit8);
                        HexData.Add(mdw);
                    }
                    if (bit8)
                        for (int i = 4; i < data.Length - 1; i++)
                            mdw.data.Add(data[i]);
                    else
                        for (int i = 4; i < data.Length - 1; i += 2)
                            mdw.data.Add((ushort)(data[i] * 0x100 + data[i + 1]));
                }
            }
            // Gap filling and merging compare only neighbours, so the blocks must be in address
            // order first.
            HexData.Sort();
            //doplnenie nenazcitych dat
            for (int i = 0; i < HexData.Count - 1; i++)
            {
                long diference = HexData[i + 1].adr - (HexData[i].adr + HexData[i].data.Count);
                // The gap is negative when blocks overlap, and then nothing is added. A gap of up
                // to 14 elements in 8-bit mode, or up to 6 otherwise, is filled with 0xFFFF, so
                // the merge loop can join the two blocks.
                if (diference <= 14 && bit8 || diference <= 6 && !bit8)
                {
                    for (int j = 0; j < diference; j++)
                    {
                        HexData[i].data.Add(0xFFFF);
                    }
                }
            }
            for (int i = 0; i < HexData.Count; i++)
            {
                int j = i + 1;
                while (j < HexData.Count)
                {
                    // Each block that starts exactly where block i now ends is absorbed. RemoveAt
                    // leaves j on the next candidate.
                    if (HexData[i].adr + HexData[i].data.Count != HexData[j].adr) break;
                    HexData[i].data.AddRange(HexData[j].data);
                    HexData.RemoveAt(j);
                }
            }
            //Oddelenie skupin na prechode z jednej jednotky do druhej
            for (int i = 0; i < HexData.Count; i++)
            {
                // Next multiple of 0x10000. Example: adr 0x1FFF0 gives 0x20000 and cut 16, so a
                // 40-element block keeps 16 and a new block at 0x20000 takes 24. The new block is
                // checked on the next pass.
                uint enddata = (HexData[i].adr + 0x10000) & 0xFFFF0000;
                int cut = (int)(enddata - HexData[i].adr);
                if (cut < HexData[i].data.Count)
                {
                    HexData.Insert(i + 1, new MemoryDataWord(enddata, useWait, bit8));
                    HexData[i + 1].data.AddRange(HexData[i].data.GetRange(cut, HexData[i].data.Count - cut));
                    HexData[i].data.RemoveRange(cut, HexData[i].data.Count - cut);
                }
            }
            //oddelenie sektorov flash
            for (int i = 0; i < HexData.Count; i++)
            {
                for (int j = 0; j < sector.Count; j++)
                {
                    if (HexData[i].adr >= sector[j].startAdr && HexData[i].adr <= sector[j].endAdr)
                    {
                        // Elements up to endAdr inclusive. Example: sector 0x0000–0x0FFF with a
                        // block at 0x0F00 of 0x200 elements gives cut 0x100, so the rest starts at
                        // 0x1000. That new block is matched to its own sector on the next pass.
                        int cut = (int)(sector[j].endAdr - HexData[i].adr) + 1;
                        sector[j].useSector = true;
                        HexData[i].useWait = true;
                        if (HexData[i].data.Count > cut)
                        {
                            HexData.Insert(i + 1, new MemoryDataWord((uint)(HexData[i].adr + cut), true, bit8));
                            HexData[i + 1].data.AddRange(HexData[i].data.GetRange(cut, HexData[i].data.Count - cut));
                            HexData[i].data.RemoveRange(cut, HexData[i].data.Count - cut);
                        }
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// One contiguous run of elements starting at adr. Bytes and words are both stored as ushort.
    /// </summary>
    public class MemoryDataWord : IComparable<MemoryDataWord>
    {
        public uint adr;
        public bool useWait;
        public bool bit8;
        public List<ushort> data;
        public uint result;
        public MemoryDataWord(uint address, bool useWait = false, bool bit8 = false)
        {
            adr = address;
            this.useWait = useWait;
            this.bit8 = bit8;
            result = 0;
            data = new List<ushort>();
        }


        /// <summary>
        /// Orders blocks by start address for List.Sort.
        /// </summary>
        public int CompareTo(MemoryDataWord other)
        {
            if (adr == other.adr) return 0;
            else return adr.CompareTo(other.adr);
        }
    }

}
