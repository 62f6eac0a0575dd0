/*
 * Takes a snapshot of one FTDI device: the constructor queries each property of the given FtdiPort
 * in turn and stores every value next to the name of the status code returned by the call that
 * produced it. The parameterless constructor leaves all members at their defaults.
 */
namespace ALVOTOR.Communication
{
    public class ComPortDetail
    {
        /// <summary>
        /// The port the values were read from, kept for later use by callers.
        /// </summary>
        public FtdiPort port;
        public string COMPort { get; set; }
        public string COMPortState { get; set; }

        public string SN { get; set; }
        public string SNState { get; set; }

        public string desc { get; set; }
        public string descState { get; set; }

        public uint ID { get; set; }
        public string IDState { get; set; }
        public uint driverVer { get; set; }
        public string driverVerState { get; set; }
        public uint libVer { get; set; }
        public string libVerState { get; set; }
        public uint RxBytes { get; set; }
        public string RxBytesState { get; set; }
        public uint TxBytes { get; set; }
        public string TxBytesState { get; set; }

        public byte lineStatus { get; set; }
        public string lineStatusState { get; set; }
        public byte modemStatus { get; set; }
        public string modemStatusState { get; set; }

        public FTD2XX_NET.FTDI.FT_DEVICE deviceType { get; set; }
        public string deviceTypeState { get; set; }

        /// <summary>
        /// Leaves strings null and numbers zero.
        /// </summary>
        public ComPortDetail()
        {
        }

        public ComPortDetail(FtdiPort port)
        {
            // The locals are initialized because ref arguments must be definitely assigned. The
            // same numData and byteData are reused across calls, so each field copies the value
            // right after its own call.
            FTD2XX_NET.FTDI.FT_STATUS ftdiStatus;
            string strData;
            uint numData = 0;
            byte byteData = 0;
            this.port = port;

            ftdiStatus = port.GetCOMPort(out strData);
            this.COMPort = strData;
            // Each State string is the FT_STATUS name, such as FT_OK, so a failed query can be
            // seen next to its value.
            this.COMPortState = ftdiStatus.ToString();
            ftdiStatus = port.GetSerialNumber(out strData);
            this.SN = strData;
            this.SNState = ftdiStatus.ToString();
            ftdiStatus = port.GetDescription(out strData);
            this.desc = strData;
            this.descState = ftdiStatus.ToString();
            ftdiStatus = port.GetDeviceID(ref numData);
            this.ID = numData;
            this.IDState = ftdiStatus.ToString();

            ftdiStatus = port.GetDriverVersion(ref numData);
            this.driverVer = numData;
            this.driverVerState = ftdiStatus.ToString();
            ftdiStatus = port.GetLibraryVersion(ref numData);
            this.libVer = numData;
            this.libVerState = ftdiStatus.ToString();
            ftdiStatus = port.GetTxBytesWaiting(ref numData);
            this.TxBytes = numData;
            this.TxBytesState = ftdiStatus.ToString();
            ftdiStatus = port.GetRxBytesAvailable(ref numData);
            this.RxBytes = numData;
            this.RxBytesState = ftdiStatus.ToString();

            ftdiStatus = port.GetLineStatus(ref byteData);
            this.lineStatus = byteData;
            this.lineStatusState = ftdiStatus.ToString();
            ftdiStatus = port.GetModemStatus(ref byteData);
            this.modemStatus = byteData;
            this.modemStatusState = ftdiStatus.ToString();

            // FT_DEVICE_232R is only the initial value the ref argument needs; the field stores
            // whatever ftDevice holds after the call.
            FTD2XX_NET.FTDI.FT_DEVICE ftDevice = FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R;
            ftdiStatus = port.GetDeviceType(ref ftDevice);
            this.deviceType = ftDevice;
            this.deviceTypeState = ftdiStatus.ToString();

        }
    }
}
