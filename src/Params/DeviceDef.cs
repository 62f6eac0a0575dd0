/*
 * Describes one device, loaded either over a connection or from a file. FindDevice fills the
 * per-type table from a numeric device code: display name, definition-file prefix, which parameter
 * holds the version, history sizes, status ids and bit masks, info and synchro lists, start
 * sources and data-log layout. After Params is assigned, SetStateId turns the status define names
 * into parameter ids. GetStateIcon then reads the live status word through Params and picks an
 * icon from the masks. Source supplies the connection state and name, and Version is stored in
 * thousandths for the displayed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.Params
{
    /// <summary>
    /// Fields that a case does not assign keep their initializer values, so on a fresh object
    /// VersionId stays 1 and maxSada stays 4 for most types. A second FindDevice call on the same
    /// object keeps whatever the first call set.
    /// </summary>
    public class DeviceDef
    {
        public string Name { get; set; }
        /// <summary>
        /// Printed by GetFullName; ParamLog creates file-loaded devices with address 0.
        /// </summary>
        public byte Address { get; set; }
        /// <summary>
        /// Equal to the type code for codes 0 to 10, while codes 11 to 13 reuse 0.
        /// </summary>
        public ushort Image;
        /// <summary>
        /// Prefix of the definition file name, which XmlFiles.GetXmlFile completes with the
        /// version.
        /// </summary>
        public string File;

        /// <summary>
        /// GetFullName, GetStateIcon and the DeviceList add, remove and clear methods all
        /// dereference it, so it must be set before any of them run.
        /// </summary>
        public IParamWork Source { get; set; }
        /// <summary>
        /// Three define names, read by index alongside mask; an empty string marks a slot the type
        /// leaves unused.
        /// </summary>
        public string[] stateIdDef;
        /// <summary>
        /// Ids matching stateIdDef entry by entry, -1 when no Params are loaded; null until
        /// SetStateId runs.
        /// </summary>
        public short[] stateId;
        public string[] InfoId;

        /// <summary>
        /// Id of the parameter holding the firmware version, which ParamLog looks up among the
        /// file's values.
        /// </summary>
        public short VersionId = 1;
        /// <summary>
        /// True takes the integer view of the version parameter as Version; false reads it as a
        /// floating value and scales it by 1000.
        /// </summary>
        public bool VersionHex = true;
        public StartDef[] startDef;
        public static string[] shiftHistoryName = new string[] { "ZOV_ERROR", "ZOV_WARNING", "ZOV_EVENT" };
        /// <summary>
        /// Bit masks tested against the status word in GetStateIcon through MASK_INDEX; a non-zero
        /// AND selects that icon.
        /// </summary>
        public uint[] mask;

        /// <summary>
        /// Stored in thousandths: 2100 is shown as 2.100 and yields a _2_10x definition file name.
        /// </summary>
        public int Version;
        public int VersionParam2 = 0;
        public short maxSada = 4;
        public short maxHistory = 0;
        public short typeHistoryItem = 1;
        public short shiftHistory = 256;
        /// <summary>
        /// Stays -1 unless the type is code 12 or 13, which set 0 and 1.
        /// </summary>
        public short fpgaIndex = -1;

        /// <summary>
        /// Null until definitions are loaded; SetStateId and GetStateIcon both treat null as no
        /// device data.
        /// </summary>
        public ParamsColection Params = null;
        /// <summary>
        /// Recorded even for an unknown code, before the switch decides.
        /// </summary>
        public UInt16 type;
        /// <summary>
        /// An empty array rather than null when a case does not set it.
        /// </summary>
        public string[] SynchroId = new string[0];
        public List<HistoryItem> history = new List<HistoryItem>();
        public bool upload = true;
        /// <summary>
        /// A zero-length layout for types whose case does not replace it.
        /// </summary>
        public DlogDef dlog = new DlogDef(0, 0, DLOG_TYPE.FLOAT32);

        /// <summary>
        /// Only the address is set; Name, File and the per-type tables stay unset until FindDevice
        /// runs.
        /// </summary>
        public DeviceDef(byte address)
        {
            Address = address;
        }

        /// <summary>
        /// Returns true only for codes 0 to 13; any other code clears Name and sets VersionId to
        /// -1, so callers see no match.
        /// </summary>
        public bool FindDevice(UInt16 device)
        {
            type = device;
            switch (device)
            {
                // Codes 0 to 2 read their version as a decimal value (VersionHex false) and keep
                // 1024 history entries with item type 0.
                case 0:
                    Name = "UNIFREM";
                    File = "frem";
                    VersionId = 379;
                    VersionHex = false;
                    maxHistory = 1024;
                    typeHistoryItem = 0;
                    Image = 0;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "ZOV_DATE", "ZOV_TIME", "ZOV_FZEL", "ZOV_FMN", "ZOV_UDC", "ZOV_PRUD", "ZOV_UMOT", "ZOV_MI", "ZOV_BIN", "ZOV_TCHL", "ZOV_OBMVYK" };
                    SynchroId = new string[] { "ZOV_FMN", "ZOV_UDC", "ZOV_PRUD", "ZOV_BIN", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 11) };
                    dlog = new DlogDef(1000, 5, DLOG_TYPE.FLOAT32);
                    break;

                case 1:
                    Name = "FOTO CONTROL-GSE (RU)";
                    File = "ru";
                    VersionId = 431;
                    VersionHex = false;
                    maxHistory = 1024;
                    typeHistoryItem = 0;
                    Image = 1;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "ZOV_DATE", "ZOV_TIME", "ZOV_PR", "ZOV_Q_GRID", "ZOV_UDC", "ZOV_US", "ZOV_FS", "ZOV_PRUD", "ZOV_PRUD_IGBT", "ZOV_MI", "ZOV_OBMVYK", "ZOV_BIN", "ZOV_TCHL" };
                    SynchroId = new string[] { "ZOV_PR", "ZOV_UDC", "ZOV_US", "ZOV_FS", "ZOV_Q_GRID" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 11) };
                    dlog = new DlogDef(1000, 5, DLOG_TYPE.FLOAT32);
                    break;

                case 2:
                    Name = "UNIFREM VF";
                    File = "vffrem";
                    VersionId = 379;
                    VersionHex = false;
                    maxHistory = 1024;
                    typeHistoryItem = 0;
                    Image = 2;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "ZOV_DATE", "ZOV_TIME", "ZOV_FZEL", "ZOV_FMN", "ZOV_UDC", "ZOV_PRUD", "ZOV_MI", "ZOV_BIN", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 11) };
                    dlog = new DlogDef(1000, 5, DLOG_TYPE.FLOAT32);
                    break;

                // Codes 3 to 10 set neither VersionId nor VersionHex, so on a fresh object the
                // version is read from parameter 1 as an integer.
                case 3:
                    Name = "FOTO CONTROL 1F";
                    File = "foto1f";
                    maxHistory = 256;
                    Image = 3;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_SADA", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_DATE", "PAR_TIME", "ZOV_VYROBA", "ZOV_UPV", "ZOV_3", "ZOV_UGRID", "ZOV_IAC", "ZOV_FGRID", "ZOV_UGRID2", "ZOV_VYROBA2", "ZOV_BOJLER", "ZOV_SW", "ZOV_BIO", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 4) };
                    dlog = new DlogDef(200, 4, DLOG_TYPE.FLOAT32);
                    break;

                // Codes 4, 5, 6, 7 and 10 keep the default zero-length data log.
                case 4:
                    Name = "FOTO CHARGER";
                    File = "sn01";
                    maxHistory = 256;
                    Image = 4;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_SADA", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_DATE", "PAR_TIME", "ZOV_VYROBA", "ZOV_UPV", "ZOV_IPV", "ZOV_UBAT", "ZOV_IBAT", "ZOV_BIO", "ZOV_TCHL", "ZOV_TAMB", "ZOV_TAMB2" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 4) };
                    break;

                case 5:
                    Name = "RM-SYNC";
                    File = "rmsync";
                    maxHistory = 256;
                    Image = 5;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_SADA", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x00, 0x01, 0x02 };
                    InfoId = new string[] { "PAR_DATE", "PAR_TIME", "ZOV_LAVG", "ZOV_UZDR", "ZOV_L1", "ZOV_L2", "ZOV_L3", "ZOV_F1", "ZOV_F2", "ZOV_F3" };
                    // An empty array, so no start source is listed for this type.
                    startDef = new StartDef[] { };
                    break;

                case 6:
                    Name = "GNI";
                    File = "gni";
                    maxHistory = 256;
                    Image = 6;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_SADA", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_DATE", "PAR_TIME", "ZOV_UIN", "ZOV_IIN", "ZOV_UOUT", "ZOV_IOUT", "ZOV_VYROBA", "PAR_FVZ", "PAR_PERIOD", "PAR_PERIOD_POMER", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 4) };
                    break;

                case 7:
                    Name = "UNIFREM E";
                    File = "unifreme";
                    maxHistory = 256;
                    Image = 7;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "PAR_DATE", "PAR_TIME", "ZOV_FMN", "ZOV_UDC", "ZOV_PRUD", "ZOV_BIN", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 3), new StartDef("PAR_FZEL_SOURCE", 6), new StartDef("PAR_REVERZ_SOURCE", 4) };
                    break;

                case 8:
                    Name = "RM-SERVO";
                    File = "rmservo";
                    maxHistory = 0;
                    Image = 8;
                    stateIdDef = new string[] { "ZOV_SW", "", "DISP_PARAM_MAIN_ROOT" };
                    mask = new uint[] { 8, 1, 2 };
                    InfoId = new string[] { "ZOV_POS1", "ZOV_POS2", "ZOV_FREQ", "ZOV_U24V" };
                    startDef = new StartDef[] { };
                    SynchroId = new string[] { "ZOV_POS1", "ZOV_POS2", "ZOV_FREQ", "ZOV_MASTER_POS", "ZOV_MASTER_FREQ_M" };
                    dlog = new DlogDef(1000, 4, DLOG_TYPE.FLOAT32);
                    break;


                case 9:
                    Name = "LOKO BMS";
                    File = "BMS01";
                    // One parameter set only, so ParamLog writes just the first set of each value
                    // for this type.
                    maxSada = 1;
                    maxHistory = 256;
                    shiftHistory = 4096;
                    Image = 9;
                    stateIdDef = new string[] { "ZOV_SW", "", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x0400, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_DATE", "PAR_TIME", "ZOV_CELL_MIN", "ZOV_CELL_MAX", "ZOV_CELL_DELTA", "ZOV_TEMP_MIN", "ZOV_TEMP_MAX", "ZOV_UBAT", 
                    "ZOV_SOC", "ZOV_SOH", "ZOV_IDC", "ZOV_MAX_I_CHARGE_CONT", "ZOV_MAX_I_DISCHARGE_CONT" };
                    SynchroId = new string[] { "ZOV_SOC", "ZOV_UBAT", "ZOV_IDC", "ZOV_CELL_DELTA", "ZOV_TEMP_MAX" };
                    startDef = new StartDef[] { };
                    dlog = new DlogDef(10, 4, DLOG_TYPE.FLOAT32);
                    break;

                // No maxHistory here, so a fresh object keeps 0.
                case 10:
                    Name = "Charger";
                    File = "charger";
                    Image = 10;
                    stateIdDef = new string[] { "ZOV_SW", "", "" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "ZOV_0", "ZOV_1", "ZOV_3", "ZOV_P", "PAR_17", "ZOV_T2" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 3), new StartDef("PAR_FZEL_SOURCE", 6), new StartDef("PAR_REVERZ_SOURCE", 4) };
                    break;

                // Codes 11 to 13 take the version as an integer and use a VALUE data log of length
                // 1000 and count 6.
                case 11:
                    Name = "NXC-FREM";
                    File = "nxfrem";
                    VersionId = 379;
                    VersionHex = true;
                    maxHistory = 256;
                    Image = 0;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "PAR_DATE", "PAR_TIME", "ZOV_FMN", "ZOV_UDC", "ZOV_PRUD", "ZOV_BIN", "ZOV_TCHL" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 11) };
                    dlog = new DlogDef(1000, 6, DLOG_TYPE.VALUE);
                    break;

                case 12:
                    Name = "NEXICONTROL";
                    File = "nxru";
                    VersionId = 431;
                    VersionHex = true;
                    // VersionParam2 and fpgaIndex are assigned only by codes 12 and 13.
                    VersionParam2 = 1180;
                    maxHistory = 256;
                    Image = 0;
                    fpgaIndex = 0;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "PAR_DATE", "PAR_TIME", "ZOV_PR", "ZOV_Q_GRID", "ZOV_UDC", "ZOV_US", "ZOV_FS", "ZOV_MI", "ZOV_OBMVYK", "ZOV_BIN", "ZOV_TCHL" };
                    SynchroId = new string[] { "ZOV_PR", "ZOV_UDC", "ZOV_US", "ZOV_FS", "ZOV_Q_GRID" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 4) };
                    dlog = new DlogDef(1000, 6, DLOG_TYPE.VALUE);
                    break;

                case 13:
                    Name = "NEXIBOOST";
                    File = "nxdcdc";
                    VersionId = 431;
                    VersionHex = true;
                    VersionParam2 = 1050;
                    maxHistory = 256;
                    Image = 0;
                    fpgaIndex = 1;
                    stateIdDef = new string[] { "ZOV_SW", "PAR_AKTUAL_SERIES", "PAR_ERROR_PAR" };
                    mask = new uint[] { 0x04, 0x01, 0x0100 };
                    InfoId = new string[] { "PAR_AKTUAL_SERIES", "PAR_DATE", "PAR_TIME", "ZOV_P", "ZOV_UDC_1", "ZOV_UDC_2", "ZOV_PRUD_DC1", "ZOV_PRUD_DC2", "ZOV_OBMVYK", "ZOV_BIN", "ZOV_TAMB" };
                    SynchroId = new string[] { "ZOV_PR", "ZOV_UDC", "ZOV_US", "ZOV_FS", "ZOV_Q_GRID" };
                    startDef = new StartDef[] { new StartDef("PAR_START_SOURCE", 4) };
                    dlog = new DlogDef(1000, 6, DLOG_TYPE.VALUE);
                    break;

                default:
                    Name = null;
                    VersionId = -1;
                    break;
            }
            // Success is judged by Name, which every listed case sets and the default clears.
            return Name != null;
        }

        /// <summary>
        /// A CSV source gives only its connection name. Otherwise address, name and version are
        /// joined with " - ", optionally after the connection name; address 3 and Version 2100 give
        /// "3 - &lt;Name&gt; - 2.100".
        /// </summary>
        public string GetFullName(bool useSource)
        {
            string s = "";

            if (Source.connectionType == CONNECT_TYPE.CSV)
                s = Source.GetConnectionName;
            else
            {
                if (useSource)
                    s = Source.GetConnectionName + " - ";
                s += Address.ToString();
                s += " - " + Name;
                s += " - " + GetVersion;
            }
            return s;
        }

        public string GetVersion
        {
            // Divides by 1000.0 so three decimals show: 2100 gives 2.100 and 431 gives 0.431, with
            // the current culture's decimal separator.
            get => string.Format("{0:F3}", Version / 1000.0);
        }

        /// <summary>
        /// Must run after Params is assigned and again whenever it is replaced, since GetStateIcon
        /// reads stateId directly.
        /// </summary>
        public void SetStateId()
        {
            stateId = new short[stateIdDef.Count()];
            for (int i = 0; i < stateId.Count(); i++)
                stateId[i] = (short)(Params == null ? -1 : Params.DefineToId(stateIdDef[i]));
        }

        /// <summary>
        /// Decides in a fixed order. No Params or no connection gives the disconnected icon, and a
        /// missing status id gives the connected icon. Otherwise the online value of the status id
        /// is tested against the masks.
        /// </summary>
        public ControlTemplate GetStateIcon()
        {
            if (Params == null)
                return ToolFuncs.GetIcon("IcoDisconnect");

            short id;

            // stateId is read before the connection test, so it must already be filled even for an
            // offline device.
            id = stateId[(int)STATE_ID.SW];
            if (!Source.isConnection)
                return ToolFuncs.GetIcon("IcoDisconnect");
            if (id < 0)
                return ToolFuncs.GetIcon("IcoConnect");

            uint value = Params.GetValue(id, 0, ParamSource.Online);
            // Error wins over run and warning: a value matching both the error and run masks shows
            // the error icon, and a value matching no mask shows stop.
            if ((value & mask[(int)MASK_INDEX.ERROR]) != 0)
                return ToolFuncs.GetIcon("IcoError");
            if ((value & mask[(int)MASK_INDEX.RUN]) != 0)
                return ToolFuncs.GetIcon("IcoRun");
            if ((value & mask[(int)MASK_INDEX.WARNING]) != 0)
                return ToolFuncs.GetIcon("IcoWarning");
            return ToolFuncs.GetIcon("IcoStop");
        }
    }
}
