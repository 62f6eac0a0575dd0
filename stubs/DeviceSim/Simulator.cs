// Device stand-in (stand-in for a bus of real drives, battery systems and FPGA boards): the set of
// simulated devices and the routing of one Modbus request to the device at a bus address.
using System.Collections.Generic;

namespace DeviceSim
{
    public class Simulator
    {
        /// <summary>Address every device listens to before a baud probe; nobody answers it.</summary>
        public const byte ProbeAddress = 250;
        /// <summary>Address a device answers on when it is alone on the bus.</summary>
        public const byte PublicAddress = 251;

        /// <summary>The one lock of the simulator and all its devices.</summary>
        public readonly object Sync = new object();
        public string XmlFolder { get; private set; }
        readonly List<SimDevice> devices = new List<SimDevice>();

        public Simulator(string xmlFolder)
        {
            XmlFolder = xmlFolder;
        }

        public IReadOnlyList<SimDevice> Devices
        {
            get { lock (Sync) return devices.ToArray(); }
        }

        /// <summary>Adds a device of a type (DeviceDef.FindDevice number) with its firmware version in
        /// thousandths (1050 = 1.05); its definition file must be in the xml folder.</summary>
        public SimDevice Add(ushort type, byte address, int version)
        {
            var dev = new SimDevice(Sync, XmlFolder, type, address, version);
            lock (Sync) devices.Add(dev);
            return dev;
        }

        /// <summary>The device that answers on a bus address (251 only for a lone device), or null.</summary>
        public SimDevice Find(byte unit)
        {
            lock (Sync)
            {
                if (unit == ProbeAddress) return null;
                if (unit == PublicAddress) return devices.Count == 1 ? devices[0] : null;
                foreach (var d in devices)
                    if (d.Address == unit) return d;
                return null;
            }
        }

        /// <summary>
        /// One request PDU (function code + data) for bus address unit. Returns the response PDU, an
        /// exception PDU (fc|0x80, code), or null when no device answers.
        /// </summary>
        public byte[] Handle(byte unit, byte[] pdu)
        {
            if (pdu == null || pdu.Length == 0) return null;
            lock (Sync)
            {
                var dev = Find(unit);
                return dev == null ? null : dev.Handle(pdu);
            }
        }
    }
}
