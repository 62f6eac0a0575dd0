// Device stand-in (stand-in for the real drives, battery systems and FPGA boards): entry point.
// Usage: DeviceSim --xml src/xml --tcp 5020 [--bus 5021[:baud]] [--plc 1102[_db]] --device 0:1:1.00 [--device type:address:version ...]
// The version is given as 1.00 or in thousandths (1000). Runs until Ctrl+C or stdin closes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceSim
{
    public static class Program
    {
        /// <summary>"1.05" or "1050" to thousandths.</summary>
        public static int ParseVersion(string s)
        {
            if (s.Contains("."))
                return (int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture) * 1000);
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        static int Usage(string error)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: DeviceSim --xml <folder> [--tcp <port>]... [--bus <port>[:<baud>]]... [--plc <port>[_<db>]]... --device <type>:<address>:<version> ...");
            return 2;
        }

        public static int Main(string[] args)
        {
            string xml = "src/xml";
            var devices = new List<string>();
            var tcpPorts = new List<int>();
            var buses = new List<string>();
            var plcs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--xml": xml = value; i++; break;
                    case "--tcp": tcpPorts.Add(int.Parse(value)); i++; break;
                    case "--plc": plcs.Add(value); i++; break;
                    case "--device": devices.Add(value); i++; break;
                    case "--bus": buses.Add(value); i++; break;
                    default: return Usage("unknown option " + args[i]);
                }
            }
            if (devices.Count == 0) return Usage("no --device given");

            var sim = new Simulator(xml);
            foreach (var d in devices)
            {
                var p = d.Split(':');
                if (p.Length != 3) return Usage("bad device " + d);
                var dev = sim.Add(ushort.Parse(p[0]), byte.Parse(p[1]), ParseVersion(p[2]));
                Console.WriteLine("device type {0} at address {1}, version {2:F3}, {3} parameters ({4})",
                    dev.Type, dev.Address, dev.Version / 1000.0, dev.CountId, dev.XmlPath);
            }

            var servers = new List<IDisposable>();
            foreach (int port in tcpPorts)
            {
                var s = new ModbusTcpServer(sim, port);
                servers.Add(s);
                Console.WriteLine("Modbus TCP on 127.0.0.1:{0}", s.Port);
            }
            foreach (var b in buses) servers.Add(Rs485Bus.Start(sim, b));
            foreach (string plc in plcs)
            {
                var p = plc.Split('_');
                var s = new PlcEndpoint(sim, int.Parse(p[0]), p.Length > 1 ? int.Parse(p[1]) : 1);
                servers.Add(s);
                Console.WriteLine("S7 PLC on 127.0.0.1:{0}, data block {1} (S7_PLC_PORT={0}, PLC text 127.0.0.1_{1})", s.Port, s.DB);
            }

            var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; done.Set(); };
            Task.Run(() => { while (Console.In.ReadLine() != null) { } done.Set(); });
            done.Wait();
            foreach (var s in servers) s.Dispose();
            return 0;
        }
    }
}
