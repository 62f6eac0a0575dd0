/*
 * Parses a sector configuration text into a device name, a list of flash sectors and a data-width
 * flag. The text uses [NAME], [SECTOR] and [DATAWIDE] section headers, and lines before any header
 * count as sector lines. Each bad line adds a line-numbered message to msg and is skipped. FileHex
 * later marks the sectors in this list that receive data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using ALVOTOR.Params;

namespace ALVOTOR.Tools
{
    class FileSectorCfg
    {
        private enum SECTION_TYPE { NAME, SECTORS, DATAWIDE};
        public List<SectorCfg> sectors;
        public string name;
        public string msg;
        /// <summary>
        /// Set true only when the last valid [DATAWIDE] number is 8; any other number sets it
        /// false.
        /// </summary>
        public bool bit8;

        public FileSectorCfg(StreamReader file)
        {
            string line;

            int row = 0;
            // Chosen from the first non-header line that contains ';' or a tab, then kept for the
            // rest of the file. While it is still '\0', a sector line is not split and fails the
            // item-count check.
            char delimiter = '\0';
            SECTION_TYPE section = SECTION_TYPE.SECTORS;
            sectors = new List<SectorCfg>();
            msg = "";
            name = "";
            bit8 = false;
            while((line = file.ReadLine()) != null)
            {
                row++;
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Headers are matched case-insensitively anywhere in the line.
                if (line.ToUpper().Contains("[NAME]"))
                {
                    section = SECTION_TYPE.NAME;

                }else
                if (line.ToUpper().Contains("[SECTOR]"))
                {
                    section = SECTION_TYPE.SECTORS;

                }else
                if (line.ToUpper().Contains("[DATAWIDE]"))
                {
                    section = SECTION_TYPE.DATAWIDE;

                }else
                {
                    if(delimiter == '\0')
                    {
                        if (line.Contains(';')) delimiter = ';';
                        else if (line.Contains('\t')) delimiter = '\t';
                    }
                    if(section == SECTION_TYPE.NAME)
                    {
                        // Each line in the name section replaces the previous one, so the last one
                        // wins.
                        name = line;
                    }else
                    if(section == SECTION_TYPE.SECTORS)
                    {
                        string[] items = line.Split(delimiter);
                        // Items are name, start address and end address; any further items are
                        // ignored.
                        if(items.Length < 3)
                        {
                            msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("LowItem")}; ";
                            continue;
                        }
                        // Replacing X with 0 turns a "0x" prefix into leading zeros that HexNumber
                        // parsing accepts. Example: "0x8000" becomes "008000".
                        if(!uint.TryParse(items[1].ToUpper().Replace('X', '0'),
                            NumberStyles.HexNumber, ParamsColection.GetCulture(ParamFormat.Save), out uint adr1))
                        {
                            msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("UnknowNumber")}; ";
                            continue;
                        }
                        if (!uint.TryParse(items[2].ToUpper().Replace('X', '0'),
                            NumberStyles.HexNumber, ParamsColection.GetCulture(ParamFormat.Save), out uint adr2))
                        {
                            msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("UnknowNumber")}; ";
                            continue;
                        }
                        // endAdr is inclusive; FileHex splits blocks at endAdr + 1.
                        sectors.Add(new SectorCfg(items[0].Trim(), adr1, adr2));
                    }else
                    if (section == SECTION_TYPE.DATAWIDE)
                    {
                        if (!uint.TryParse(line, NumberStyles.Number,
                            ParamsColection.GetCulture(ParamFormat.Save), out uint width))
                        {
                            msg += $"{ToolFuncs.GetText("Line")} {row}: {ToolFuncs.GetText("UnknowNumber")}; ";
                            continue;
                        }
                        if (width == 8) bit8 = true;
                        else bit8 = false;
                        
                    }
                }
            }
        }
        /// <summary>
        /// Creates an empty configuration: name is left null and bit8 false.
        /// </summary>
        public FileSectorCfg()
        {
            sectors = new List<SectorCfg>();
            msg = "";
        }

    }
    /// <summary>
    /// A named, inclusive range of flash addresses. useSector starts false and is set once hex data
    /// falls inside the range.
    /// </summary>
    class SectorCfg
    {
        public string Name;
        public uint startAdr;
        public uint endAdr;
        public bool useSector;
        public SectorCfg(string Name, uint startAdr, uint endAdr)
        {
            this.Name = Name;
            this.startAdr = startAdr;
            this.endAdr = endAdr;
            this.useSector = false;
        }
    }
}
