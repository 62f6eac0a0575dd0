// Stand-in for FTDI's D2XX .NET wrapper (class FTD2XX_NET.FTDI), which is not served on NuGet.
// It holds only the members that the program calls. The USB-serial adapters are simulated:
// the environment setting FTD2XX_DEVICES lists them as "SERIAL=host:port;SERIAL=host:port...",
// each naming the RS-485 bus endpoint of the device stand-in (DeviceSim --bus) that the adapter
// is wired to. The adapters get the names COM1, COM2... in that order.
//
// An open adapter holds one loopback TCP connection to its bus endpoint. Towards the bus every
// message is [kind][length lo][length hi][payload]:
//   'D' bytes written to the line,
//   'L' line settings: baud rate (4 bytes, low first), stop bits (0 = 1, 2 = 2), parity,
//   'C' CBUS pins: driven pins (bit n = CBUSn), their levels.
// Back from the bus come the raw bytes received on the line (the echo of the own bytes and the
// answers). EEPROM fields and bit mode are kept per adapter (serial number) for the process.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public const string DevicesSetting = "FTD2XX_DEVICES";

        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_BM = 0,
            FT_DEVICE_AM,
            FT_DEVICE_100AX,
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232,
            FT_DEVICE_232R
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 1;
            public const byte FT_PURGE_TX = 2;
        }

        public class FT_BIT_MODES
        {
            public const byte FT_BIT_MODE_RESET = 0;
            public const byte FT_BIT_MODE_CBUS_BITBANG = 0x20;
        }

        /// <summary>CBUS pin option written to the EEPROM for an I/O pin that bit-bang may drive.</summary>
        const byte CbusIoMode = 0x0A;

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint ID;
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
        }

        /// <summary>What an adapter keeps while the process runs: its EEPROM and its bit mode.</summary>
        class Adapter
        {
            // Factory options: TXLED, RXLED, TXDEN, PWRON, SLEEP.
            public byte[] Cbus = { 3, 2, 0, 1, 5 };
            public byte BitMode, BitMask;
            public FTDI Owner;
        }

        static readonly Dictionary<string, Adapter> adapters = new Dictionary<string, Adapter>();

        const uint DeviceID = 0x04036001;

        /// <summary>(serial, endpoint host, endpoint port) of each adapter the setting names.</summary>
        static List<Tuple<string, string, int>> ReadSetting()
        {
            var list = new List<Tuple<string, string, int>>();
            string text = Environment.GetEnvironmentVariable(DevicesSetting) ?? "";
            foreach (string entry in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] sn = entry.Split('=');
                if (sn.Length != 2) continue;
                int colon = sn[1].LastIndexOf(':');
                int port;
                if (colon <= 0 || !int.TryParse(sn[1].Substring(colon + 1), out port)) continue;
                list.Add(Tuple.Create(sn[0].Trim(), sn[1].Substring(0, colon).Trim(), port));
            }
            return list;
        }

        TcpClient client;
        NetworkStream stream;
        readonly List<byte> rx = new List<byte>();
        string serial, comPort;
        Adapter adapter;
        uint readTimeout = 1000;
        uint baud = 9600;
        byte stopBits = FT_STOP_BITS.FT_STOP_BITS_1, parity = FT_PARITY.FT_PARITY_NONE;

        public FTDI()
        {
        }

        public bool IsOpen
        {
            get { return client != null; }
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ReadSetting().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var list = ReadSetting();
            if (devicelist.Length < list.Count) return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < list.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE
                {
                    Type = FT_DEVICE.FT_DEVICE_232R,
                    ID = DeviceID,
                    SerialNumber = list[i].Item1,
                    Description = "FT232R USB UART"
                };
            return FT_STATUS.FT_OK;
        }

        /// <summary>Connects to the adapter's bus endpoint; an adapter opens once at a time.</summary>
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (IsOpen) return FT_STATUS.FT_OTHER_ERROR;
            var list = ReadSetting();
            int index = list.FindIndex(t => t.Item1 == serialnumber);
            if (index < 0) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            lock (adapters)
            {
                if (!adapters.TryGetValue(serialnumber, out adapter))
                    adapters[serialnumber] = adapter = new Adapter();
                if (adapter.Owner != null) return FT_STATUS.FT_DEVICE_NOT_OPENED;
                try
                {
                    client = new TcpClient();
                    client.NoDelay = true;
                    client.Connect(list[index].Item2, list[index].Item3);
                    stream = client.GetStream();
                }
                catch
                {
                    client?.Dispose();
                    client = null;
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                }
                adapter.Owner = this;
            }
            serial = serialnumber;
            comPort = "COM" + (index + 1);
            lock (rx) rx.Clear();
            var c = client;
            new Thread(() => Receive(c)) { IsBackground = true }.Start();
            SendLine();
            SendPins();
            return FT_STATUS.FT_OK;
        }

        void Receive(TcpClient c)
        {
            var buf = new byte[4096];
            try
            {
                var s = c.GetStream();
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    lock (rx)
                    {
                        for (int i = 0; i < n; i++) rx.Add(buf[i]);
                        Monitor.PulseAll(rx);
                    }
            }
            catch
            {
            }
        }

        FT_STATUS Send(char kind, byte[] payload, int count)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            var msg = new byte[3 + count];
            msg[0] = (byte)kind;
            msg[1] = (byte)count;
            msg[2] = (byte)(count >> 8);
            Array.Copy(payload, 0, msg, 3, count);
            try
            {
                stream.Write(msg, 0, msg.Length);
            }
            catch
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            return FT_STATUS.FT_OK;
        }

        FT_STATUS SendLine()
        {
            return Send('L', new byte[] { (byte)baud, (byte)(baud >> 8), (byte)(baud >> 16), (byte)(baud >> 24), stopBits, parity }, 6);
        }

        /// <summary>In CBUS bit-bang the high nibble of the mask sets the outputs among CBUS0..3 and
        /// the low nibble their levels; only pins the EEPROM puts in I/O mode follow.</summary>
        FT_STATUS SendPins()
        {
            byte driven = 0;
            if (adapter.BitMode == FT_BIT_MODES.FT_BIT_MODE_CBUS_BITBANG)
                for (int i = 0; i < 4; i++)
                    if (adapter.Cbus[i] == CbusIoMode && (adapter.BitMask & (0x10 << i)) != 0)
                        driven |= (byte)(1 << i);
            return Send('C', new byte[] { driven, (byte)(adapter.BitMask & driven) }, 2);
        }

        public FT_STATUS Close()
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            client.Close();
            client = null;
            stream = null;
            lock (adapters) adapter.Owner = null;
            lock (rx) Monitor.PulseAll(rx);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (BaudRate < 183 || BaudRate > 3000000) return FT_STATUS.FT_INVALID_BAUD_RATE;
            baud = BaudRate;
            return SendLine();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            stopBits = StopBits;
            parity = Parity;
            return SendLine();
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            readTimeout = ReadTimeout;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            var st = Send('D', dataBuffer, numBytesToWrite);
            if (st == FT_STATUS.FT_OK) numBytesWritten = (uint)numBytesToWrite;
            return st;
        }

        /// <summary>Waits until numBytesToRead bytes have come or the read timeout has passed.</summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            DateTime end = DateTime.UtcNow.AddMilliseconds(readTimeout);
            lock (rx)
            {
                while (rx.Count < numBytesToRead && IsOpen)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(rx, left);
                }
                int n = Math.Min(rx.Count, (int)numBytesToRead);
                rx.CopyTo(0, dataBuffer, 0, n);
                rx.RemoveRange(0, n);
                numBytesRead = (uint)n;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                lock (rx) rx.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte ucMask, byte ucBitMode)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            adapter.BitMode = ucBitMode;
            adapter.BitMask = ucMask;
            return SendPins();
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = IsOpen ? comPort : "";
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = IsOpen ? serial : "";
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetDescription(out string Description)
        {
            Description = IsOpen ? "FT232R USB UART" : "";
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetDeviceID(ref uint DeviceID)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            DeviceID = FTDI.DeviceID;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE DeviceType)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            DeviceType = FT_DEVICE.FT_DEVICE_232R;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDriverVersion(ref uint DriverVersion)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            DriverVersion = 0x00020000;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetLibraryVersion(ref uint LibraryVersion)
        {
            LibraryVersion = 0x00030000;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Bytes go out at once, so nothing waits to be sent.</summary>
        public FT_STATUS GetTxBytesWaiting(ref uint TxQueue)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            TxQueue = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (rx) RxQueue = (uint)rx.Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>No overrun, parity, framing error or break is ever seen on the loopback line.</summary>
        public FT_STATUS GetLineStatus(ref byte LineStatus)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            LineStatus = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>No modem lines are wired to the bus.</summary>
        public FT_STATUS GetModemStatus(ref byte ModemStatus)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            ModemStatus = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Resets the line to the settings of a fresh open and drops received bytes.</summary>
        public FT_STATUS ResetDevice()
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            baud = 9600;
            stopBits = FT_STOP_BITS.FT_STOP_BITS_1;
            parity = FT_PARITY.FT_PARITY_NONE;
            lock (rx) rx.Clear();
            return SendLine();
        }

        public FT_STATUS ResetPort()
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (rx) rx.Clear();
            return FT_STATUS.FT_OK;
        }

        /// <summary>The adapter drops off USB and comes back: the handle is gone, as after Close.</summary>
        public FT_STATUS CyclePort()
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (adapters)
            {
                adapter.BitMode = FT_BIT_MODES.FT_BIT_MODE_RESET;
                adapter.BitMask = 0;
            }
            SendPins();
            return Close();
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (adapters)
            {
                ee232r.Cbus0 = adapter.Cbus[0];
                ee232r.Cbus1 = adapter.Cbus[1];
                ee232r.Cbus2 = adapter.Cbus[2];
                ee232r.Cbus3 = adapter.Cbus[3];
                ee232r.Cbus4 = adapter.Cbus[4];
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (adapters)
                adapter.Cbus = new[] { ee232r.Cbus0, ee232r.Cbus1, ee232r.Cbus2, ee232r.Cbus3, ee232r.Cbus4 };
            return FT_STATUS.FT_OK;
        }
    }
}
