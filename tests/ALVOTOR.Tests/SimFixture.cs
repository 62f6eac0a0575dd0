using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ALVOTOR.Params;
using DeviceSim;
using Xunit;

// The program's links wait 100 ms for a reply, as on a real bus: test classes run one at a time so
// that the two cores are not shared between stand-ins.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALVOTOR.Tests
{
    /// <summary>
    /// The device stand-in started in-process: a Simulator with the definition files the program
    /// ships (copied to the test output's xml folder) and a Modbus TCP server on a free loopback port.
    /// </summary>
    public sealed class SimFixture : IDisposable
    {
        public static string XmlFolder { get { return Path.Combine(AppContext.BaseDirectory, "xml"); } }

        public Simulator Sim { get; private set; }
        public ModbusTcpServer Tcp { get; private set; }
        public int Port { get { return Tcp.Port; } }

        /// <summary>Devices as (type, bus address, version in thousandths).</summary>
        public SimFixture(params (ushort type, byte address, int version)[] devices)
        {
            Sim = new Simulator(XmlFolder);
            foreach (var d in devices)
                Sim.Add(d.type, d.address, d.version);
            Tcp = new ModbusTcpServer(Sim, 0);
        }

        public SimDevice Device(byte address)
        {
            return Sim.Find(address);
        }

        /// <summary>What ParamsColection.CreateParam does once the file is found.</summary>
        public static void LoadParams(DeviceDef def)
        {
            string name = def.File + "_" + (def.Version / 1000) + "_" + (def.Version % 1000 / 10).ToString("00") + "x.xml";
            def.Params = new ParamsColection(Path.Combine(XmlFolder, name), def);
            def.SetStateId();
        }

        public void Dispose()
        {
            Tcp.Dispose();
        }
    }

    /// <summary>Texts the tests hand to the program's file readers.</summary>
    static class TestFiles
    {
        public static StreamReader Reader(string text) { return new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text))); }

        /// <summary>Intel HEX of 16-bit words (record address in words), 8 words per line.</summary>
        public static string Hex(params (uint adr, ushort[] words)[] blocks)
        {
            var sb = new StringBuilder();
            void Line(byte type, ushort adr, byte[] data)
            {
                var b = new List<byte> { (byte)data.Length, (byte)(adr >> 8), (byte)adr, type };
                b.AddRange(data);
                b.Add((byte)-b.Sum(x => x));
                sb.Append(':').Append(string.Concat(b.Select(x => x.ToString("X2")))).Append('\n');
            }
            foreach (var (adr, words) in blocks)
                for (int i = 0; i < words.Length; i += 8)
                {
                    uint a = adr + (uint)i;
                    Line(4, 0, new[] { (byte)(a >> 24), (byte)(a >> 16) });
                    Line(0, (ushort)a, words.Skip(i).Take(8).SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray());
                }
            Line(1, 0, new byte[0]);
            return sb.ToString();
        }
    }
}
