// Device stand-in (stand-in for the real drives, chargers, battery systems and FPGA boards):
// the per-type facts a simulated device needs, the same ones the program's DeviceDef.FindDevice
// keys on (definition file name, version parameter and its format, sets, history ring, state masks).
namespace DeviceSim
{
    public class DeviceType
    {
        public ushort Type;
        /// <summary>Base name of the definition file: File_major_minorx.xml.</summary>
        public string File;
        /// <summary>Parameter that holds the firmware version.</summary>
        public short VersionId = 1;
        /// <summary>true: the version parameter holds the version in thousandths as an integer;
        /// false: it holds the version as a float (1.05).</summary>
        public bool VersionHex = true;
        public short MaxSada = 4;
        public short MaxHistory = 0;
        /// <summary>0: 30-word history records (time before date), 1: 32-word records.</summary>
        public short TypeHistoryItem = 1;
        public short ShiftHistory = 256;
        /// <summary>Bits of ZOV_SW that show run and fault.</summary>
        public uint RunMask = 0x04, ErrorMask = 0x01;

        public int HistoryLen { get { return TypeHistoryItem == 0 ? 30 : 32; } }

        static DeviceType T(ushort type, string file, short versionId = 1, bool hex = true, short maxHistory = 0,
            short typeHistoryItem = 1, short maxSada = 4, short shift = 256, uint run = 0x04, uint err = 0x01)
        {
            return new DeviceType
            {
                Type = type, File = file, VersionId = versionId, VersionHex = hex, MaxHistory = maxHistory,
                TypeHistoryItem = typeHistoryItem, MaxSada = maxSada, ShiftHistory = shift, RunMask = run, ErrorMask = err
            };
        }

        static readonly DeviceType[] table = new DeviceType[]
        {
            T(0, "frem", 379, false, 1024, 0),
            T(1, "ru", 431, false, 1024, 0),
            T(2, "vffrem", 379, false, 1024, 0),
            T(3, "foto1f", maxHistory: 256),
            T(4, "sn01", maxHistory: 256),
            T(5, "rmsync", maxHistory: 256, run: 0x00, err: 0x01),
            T(6, "gni", maxHistory: 256),
            T(7, "unifreme", maxHistory: 256),
            T(8, "rmservo", run: 8, err: 1),
            T(9, "BMS01", maxHistory: 256, maxSada: 1, shift: 4096, run: 0x0400, err: 0x01),
            T(10, "charger"),
            T(11, "nxfrem", 379, true, 256),
            T(12, "nxru", 431, true, 256),
            T(13, "nxdcdc", 431, true, 256),
        };

        /// <summary>The row for a device type, or null for a type the program does not know.</summary>
        public static DeviceType Find(ushort type)
        {
            return type < table.Length ? table[type] : null;
        }

        /// <summary>File name as the program builds it from type and version (XmlFiles.GetXmlFile).</summary>
        public string XmlName(int version)
        {
            return File + "_" + (version / 1000).ToString() + "_" + (version % 1000 / 10).ToString("00") + "x.xml";
        }
    }
}
