// Device stand-in (stand-in for the Modbus TCP interface of the real devices or their gateway):
// serves Simulator.Handle over Modbus TCP (MBAP framing, unit id = bus address) on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceSim
{
    public class ModbusTcpServer : IDisposable
    {
        readonly Simulator sim;
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly Thread acceptThread;
        volatile bool stopped;

        /// <summary>Listens on 127.0.0.1:port (0 = a free port, see Port).</summary>
        public ModbusTcpServer(Simulator sim, int port)
        {
            this.sim = sim;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Own threads, not the thread pool: the program's 100 ms reply timeout must hold even
            // while the pool is busy with blocked callers.
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ModbusTcpServer" };
            acceptThread.Start();
        }

        public int Port { get; private set; }

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                client.NoDelay = true;
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "ModbusTcpClient" }.Start();
            }
        }

        static bool ReadExact(Stream s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return false;
                got += n;
            }
            return true;
        }

        void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new byte[7];
                while (!stopped && ReadExact(stream, head, 7))
                {
                    int len = head[4] << 8 | head[5];
                    // The length counts unit id and PDU; a PDU holds at most 253 bytes.
                    if (head[2] != 0 || head[3] != 0 || len < 2 || len > 254) break;
                    var pdu = new byte[len - 1];
                    if (!ReadExact(stream, pdu, pdu.Length)) break;
                    var resp = sim.Handle(head[6], pdu);
                    if (resp == null) continue;     // no device on this unit id: no answer
                    var frame = new byte[7 + resp.Length];
                    frame[0] = head[0];
                    frame[1] = head[1];
                    frame[4] = (byte)((resp.Length + 1) >> 8);
                    frame[5] = (byte)(resp.Length + 1);
                    frame[6] = head[6];
                    Array.Copy(resp, 0, frame, 7, resp.Length);
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch
            {
            }
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        public void Dispose()
        {
            if (stopped) return;
            stopped = true;
            listener.Stop();
            lock (clients)
                foreach (var c in clients)
                    c.Close();
            acceptThread.Join(1000);
        }
    }
}
