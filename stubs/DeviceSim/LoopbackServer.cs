// Device stand-in (part of the stand-ins for the devices' interfaces: ModbusTcpServer, Rs485Bus,
// PlcEndpoint): the listener on 127.0.0.1 they share, each connection served on its own thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceSim
{
    public abstract class LoopbackServer : IDisposable
    {
        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        Thread acceptThread;
        volatile bool stopped;

        /// <summary>Listens on 127.0.0.1:port (0 = a free port, see Port); connections wait in the
        /// backlog until the derived constructor calls StartAccepting.</summary>
        protected LoopbackServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; private set; }

        protected bool Stopped { get { return stopped; } }

        protected void StartAccepting()
        {
            // Own threads, not the thread pool: the program's 100 ms reply timeout must hold even
            // while the pool is busy with blocked callers.
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = GetType().Name };
            acceptThread.Start();
        }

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
                new Thread(() => Run(client)) { IsBackground = true, Name = GetType().Name + "Client" }.Start();
            }
        }

        void Run(TcpClient client)
        {
            try
            {
                Serve(client);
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

        /// <summary>Serves one connection until it ends or Stopped; the connection is closed after.</summary>
        protected abstract void Serve(TcpClient client);

        protected static bool ReadExact(Stream s, byte[] buf, int count)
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

        public void Dispose()
        {
            if (stopped) return;
            stopped = true;
            listener.Stop();
            lock (clients)
                foreach (var c in clients)
                    c.Close();
            if (acceptThread != null) acceptThread.Join(1000);
        }
    }
}
