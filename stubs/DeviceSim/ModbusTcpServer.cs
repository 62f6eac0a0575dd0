// Device stand-in (stand-in for the Modbus TCP interface of the real devices or their gateway):
// serves Simulator.Handle over Modbus TCP (MBAP framing, unit id = bus address) on 127.0.0.1 only.
using System;
using System.Net.Sockets;

namespace DeviceSim
{
    public class ModbusTcpServer : LoopbackServer
    {
        readonly Simulator sim;

        /// <summary>Listens on 127.0.0.1:port (0 = a free port, see Port).</summary>
        public ModbusTcpServer(Simulator sim, int port) : base(port)
        {
            this.sim = sim;
            StartAccepting();
        }

        protected override void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var head = new byte[7];
            while (!Stopped && ReadExact(stream, head, 7))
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
    }
}
