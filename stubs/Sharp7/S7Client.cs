// Stand-in for Sharp7's S7Client (the S7 PLC client, not served on NuGet): only the members ModbusSnap7 calls.
// It speaks a small request/response protocol over TCP with the device stand-in's PLC endpoint
// (stubs/DeviceSim/PlcEndpoint.cs), which holds the data block:
//   request:  op (1 = read, 2 = write), DB (2 bytes), start (4 bytes), amount (2 bytes), all big-endian,
//             followed by the amount bytes for a write
//   response: status (0 = done, else the DB or the range does not exist), followed by the amount bytes for a read
// The endpoint's port is the setting S7_PLC_PORT (environment variable), 102 (the S7 port) when not set.
using System;
using System.Net.Sockets;

namespace Sharp7
{
    public class S7Client
    {
        // Error codes (0 = OK): socket failures, not connected, area or word length other than
        // DB bytes, and a request the PLC refused.
        private const int errSocket = 1;
        private const int errNotConnected = 2;
        private const int errArea = 3;
        private const int errPlc = 4;
        private const int areaDB = 0x84;
        private const int wordLenByte = 0x02;
        private const int timeoutMs = 2000;

        private TcpClient plcClient;
        private NetworkStream plcStream;

        public bool Connected
        {
            get { return plcClient != null && plcClient.Connected; }
        }

        /// <summary>
        /// Connects to the PLC at address (rack and slot are not needed by the stand-in endpoint).
        /// </summary>
        public int ConnectTo(string address, int rack, int slot)
        {
            Disconnect();
            int port = 102;
            string setting = Environment.GetEnvironmentVariable("S7_PLC_PORT");
            if (!string.IsNullOrEmpty(setting) && !int.TryParse(setting, out port))
                return errSocket;
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(address, port).Wait(timeoutMs))
                {
                    client.Close();
                    return errSocket;
                }
            }
            catch (Exception)
            {
                client.Close();
                return errSocket;
            }
            client.NoDelay = true;
            client.ReceiveTimeout = timeoutMs;
            client.SendTimeout = timeoutMs;
            plcClient = client;
            plcStream = client.GetStream();
            return 0;
        }

        public int Disconnect()
        {
            if (plcClient != null)
            {
                plcClient.Close();
                plcClient = null;
                plcStream = null;
            }
            return 0;
        }

        /// <summary>
        /// Drops bytes left unread on the connection (a late answer), so the next answer belongs
        /// to the next request.
        /// </summary>
        public void FlushBuffer()
        {
            try
            {
                var rest = new byte[256];
                while (Connected && plcClient.Available > 0)
                    plcStream.Read(rest, 0, Math.Min(rest.Length, plcClient.Available));
            }
            catch (Exception)
            {
                Disconnect();
            }
        }

        public int ReadArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            return Transfer(1, area, dbNumber, start, amount, wordLen, buffer);
        }

        public int WriteArea(int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            return Transfer(2, area, dbNumber, start, amount, wordLen, buffer);
        }

        private int Transfer(byte op, int area, int dbNumber, int start, int amount, int wordLen, byte[] buffer)
        {
            if (!Connected)
                return errNotConnected;
            if (area != areaDB || wordLen != wordLenByte || amount < 0 || amount > 0xFFFF || buffer.Length < amount)
                return errArea;
            byte[] request = new byte[9 + (op == 2 ? amount : 0)];
            request[0] = op;
            request[1] = (byte)(dbNumber >> 8);
            request[2] = (byte)dbNumber;
            request[3] = (byte)(start >> 24);
            request[4] = (byte)(start >> 16);
            request[5] = (byte)(start >> 8);
            request[6] = (byte)start;
            request[7] = (byte)(amount >> 8);
            request[8] = (byte)amount;
            if (op == 2)
                Array.Copy(buffer, 0, request, 9, amount);
            try
            {
                plcStream.Write(request, 0, request.Length);
                byte[] status = new byte[1];
                ReadExact(status, 0, 1);
                if (status[0] != 0)
                    return errPlc;
                if (op == 1)
                    ReadExact(buffer, 0, amount);
                return 0;
            }
            catch (Exception)
            {
                // A broken or silent connection is closed, so Connected tells the caller to
                // connect again.
                Disconnect();
                return errSocket;
            }
        }

        private void ReadExact(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = plcStream.Read(buffer, offset, count);
                if (n <= 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                offset += n;
                count -= n;
            }
        }
    }
}
