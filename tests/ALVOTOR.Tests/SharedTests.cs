/*
 * Checks how connection texts and firmware files are parsed: TCP and PLC address texts, the IP and
 * COM parts that reconnection compares, and a 16-bit sector config with an Intel HEX image placed
 * into its sectors.
 */
using System.Linq;
using ALVOTOR.Tools;
using Xunit;
using static ALVOTOR.Tests.TestFiles;

namespace ALVOTOR.Tests
{
    public class ConnectionTextTests
    {
        [Fact]
        public void TcpAddressWithPortParsesAndDefaultsOnlyOnTheScanPath()
        {
            Assert.True(ToolFuncs.CheckIPTCP("127.0.0.1:1502", false, out string ip, out ushort port));
            Assert.Equal(("127.0.0.1", (ushort)1502), (ip, port));
            // WriteIPSettings (false) keeps only full texts; the scan (true) fills the Modbus port.
            Assert.False(ToolFuncs.CheckIPTCP("127.0.0.1", false, out _, out _));
            Assert.True(ToolFuncs.CheckIPTCP("127.0.0.1", true, out ip, out port));
            Assert.Equal(502, port);
            // Refused: an empty text, an IP with three parts or out of range, a port that is not a
            // number or is above 65535, and the PLC separator.
            foreach (string bad in new[] { "", "127.0.0:502", "127.0.0.256:502", "127.0.0.1:x", "127.0.0.1:70000", "127.0.0.1_5" })
                Assert.False(ToolFuncs.CheckIPTCP(bad, false, out _, out _), bad);
        }

        [Fact]
        public void PlcAddressParsesIpAndDataBlock()
        {
            // A PLC text is ip_datablock. A colon instead, or no block at all, is refused.
            Assert.True(ToolFuncs.CheckIPPLC("10.0.0.7_12", false, out string ip, out ushort db));
            Assert.Equal(("10.0.0.7", (ushort)12), (ip, db));
            Assert.False(ToolFuncs.CheckIPPLC("10.0.0.7:12", false, out _, out _));
            Assert.False(ToolFuncs.CheckIPPLC("10.0.0.7", false, out _, out _));
        }

        [Fact]
        public void ReconnectComparesIpAndComParts()
        {
            // GetIPPLC cuts at either separator, so a PLC text and a TCP text for one host give
            // the same IP.
            Assert.Equal("10.0.0.7", ToolFuncs.GetIPPLC("10.0.0.7_12"));
            Assert.Equal("10.0.0.7", ToolFuncs.GetIPPLC("10.0.0.7:502"));
            // GetCOM keeps the COM name and drops the text after it. A text with no COM name gives
            // an empty string.
            Assert.Equal("COM12", ToolFuncs.GetCOM("COM12 (FT1234)"));
            Assert.Equal("", ToolFuncs.GetCOM("no port"));
        }

    }

    public class FirmwareFileTests
    {
        [Fact]
        public void SectorConfigAndHexGiveBlocksInUsedSectors()
        {
            var cfg = new FileSectorCfg(Reader("[NAME]\nDev\n[DATAWIDE]\n16\n[SECTOR]\nA;0x0000;0x00FF\nB;0x0100;0x01FF\nC;0x0200;0x02FF\n"));
            Assert.Equal("", cfg.msg);
            Assert.Equal("Dev", cfg.name);
            Assert.False(cfg.bit8);
            Assert.Equal(new uint[] { 0, 0x100, 0x200 }, cfg.sectors.Select(s => s.startAdr));
            Assert.Equal(0x1FFu, cfg.sectors[1].endAdr);

            // Record addresses count words: 4 words at 0 (sector A), one word at 0x104 (sector B).
            var hex = new FileHex(Reader(":0800000011223344AABBCCDD40\n:020104001234B3\n:00000001FF\n"), cfg.sectors, true, cfg.bit8);
            // The first record puts 8 bytes at word 0, read as 4 big-endian words. The second puts
            // 2 bytes at word 0x104, which falls in sector B.
            Assert.Equal("", hex.msg);
            Assert.Equal(2, hex.HexData.Count);
            Assert.Equal(0u, hex.HexData[0].adr);
            Assert.Equal(new ushort[] { 0x1122, 0x3344, 0xAABB, 0xCCDD }, hex.HexData[0].data);
            Assert.Equal(0x104u, hex.HexData[1].adr);
            Assert.Equal(new ushort[] { 0x1234 }, hex.HexData[1].data);
            // Sector C gets no data, so it is marked unused.
            Assert.Equal(new[] { true, true, false }, cfg.sectors.Select(s => s.useSector));
        }
    }
}
