// Device stand-in (stand-in for one real drive, charger, battery system or FPGA board on the bus):
// the state of one simulated device (parameter sets, status and control, password, history ring,
// BMS modules, file records) and its Modbus function handling. Parameter ids come from the same
// definition file the program loads for this type and version.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace DeviceSim
{
    public partial class SimDevice
    {
        /// <summary>Record layout of file 61456 (control word, address, access and status).</summary>
        public const ushort FileControl = 61456;
        public const ushort StatusStopped = 1, StatusRun = 7, StatusFault = 8;

        /// <summary>The simulator's lock; every access to the state takes it.</summary>
        public readonly object Sync;
        public DeviceType Def { get; private set; }
        public ushort Type { get { return Def.Type; } }
        public byte Address { get; set; }
        /// <summary>Firmware version in thousandths (1050 = 1.05), as DeviceDef.Version.</summary>
        public int Version { get; private set; }
        public string XmlPath { get; private set; }
        /// <summary>Number of parameter ids per set (highest id + 1).</summary>
        public int CountId { get; private set; }
        /// <summary>Parameter values, [set][id], 32 bits each.</summary>
        public uint[][] Values { get; private set; }

        public ushort ControlWord, Reference;
        public ushort Access;
        public bool Running, Fault;
        /// <summary>Password (packed as the program's Password page does) to access level.</summary>
        public Dictionary<uint, ushort> Passwords = new Dictionary<uint, ushort>();

        public int HistoryIndex { get; private set; }
        public bool HistoryFull { get; private set; }
        ushort[] history;

        /// <summary>BMS modules (0 = the BMS itself): 6 cell voltages and 3 temperatures each.</summary>
        public float[,] Cells = new float[0, 6];
        public float[,] Temps = new float[0, 3];

        readonly Dictionary<string, short> defines = new Dictionary<string, short>();
        readonly HashSet<short> readOnly = new HashSet<short>();
        readonly List<short> snapshotIds = new List<short>();

        public SimDevice(object sync, string xmlFolder, ushort type, byte address, int version)
        {
            Sync = sync ?? new object();
            Def = DeviceType.Find(type);
            if (Def == null)
                throw new ArgumentException("unknown device type " + type);
            Address = address;
            Version = version;
            XmlPath = Path.Combine(xmlFolder, Def.XmlName(version));
            var defaults = LoadXml(XmlPath);

            CountId = Math.Max(Math.Max(CountId, 20), Def.VersionId + 1);
            Values = new uint[Def.MaxSada][];
            for (int s = 0; s < Def.MaxSada; s++)
            {
                Values[s] = new uint[CountId];
                foreach (var kv in defaults)
                    Values[s][kv.Key] = kv.Value;
            }
            SetGlobal(19, FloatBits(type));
            SetGlobal(Def.VersionId, Def.VersionHex ? (uint)version : FloatBits(version / 1000f));

            history = new ushort[Def.MaxHistory * Def.HistoryLen];
            Passwords[PackPassword("1111")] = 1;
            Passwords[PackPassword("2222")] = 2;
            Passwords[PackPassword("3333")] = 3;
            UpdateState();
            UpdateHistoryParams();
            if (BmsModules > 0) SizeBms(BmsModules);
        }

        #region definition file
        /// <summary>
        /// Reads ids, defines, read-only flags and default values of the parameters. Like the
        /// program: the first node per id and per define wins, nodes without index or define are
        /// skipped, and a parameter is read-only (status value) when it or a folder above it has
        /// attribute bit 0, climbing no higher than a node with the "no root" bit.
        /// </summary>
        Dictionary<short, uint> LoadXml(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var dims = new List<string>();
            foreach (XmlNode d in doc.GetElementsByTagName("dimension"))
            {
                string text = "";
                foreach (XmlNode ds in d.ChildNodes)
                    if (ds.Attributes?["lng"]?.Value?.ToUpper() == "SKK") { text = ds.InnerText; break; }
                if (text.Length > 0 && "+-_".IndexOf(text[0]) >= 0) text = text.Substring(1);
                dims.Add(text);
            }
            int noRootBit = -1, bit = 0;
            foreach (XmlNode b in doc.GetElementsByTagName("bit"))
            {
                if (b.InnerText == "Nepreberat root nastavenie") noRootBit = bit;
                bit++;
            }

            var defaults = new Dictionary<short, uint>();
            var attribs = new Dictionary<short, int>();
            var links = new Dictionary<short, short[]>();
            int max = -1;
            foreach (XmlNode n in doc.GetElementsByTagName("parameter"))
            {
                short id;
                var idx = n.Attributes?["index"]?.Value;
                if (idx == null || !short.TryParse(idx, out id) || id < 0 || defaults.ContainsKey(id))
                    continue;
                string define = n["parindex"]?.InnerText?.Trim();
                if (string.IsNullOrEmpty(define) || defines.ContainsKey(define))
                    continue;
                defines[define] = id;
                string type = n.Attributes["type"]?.Value ?? "";
                int attrib, digits, dim;
                int.TryParse(n["Atribreg"]?.InnerText, out attrib);
                int.TryParse(n["Digits"]?.InnerText, out digits);
                int.TryParse(n.Attributes["dimension"]?.Value, out dim);
                attribs[id] = attrib;
                links[id] = new short[] { Link(n["FirstChild"]), Link(n["Next"]) };
                if (define.StartsWith("ZOV_") && type != "ROOT" && type != "BITENUM" && define != "ZOV_SW" && snapshotIds.Count < 6)
                    snapshotIds.Add(id);
                defaults[id] = DecodeDefault(type, dim < dims.Count ? dims[dim] : "", n["value"]?.InnerText?.Trim() ?? "", digits, n["options"]);
                if (id > max) max = id;
            }
            CountId = max + 1;

            // Folders: walk the tree from id 0 through FirstChild and Next.
            var parent = new Dictionary<short, short>();
            var todo = new Stack<short[]>();
            todo.Push(new short[] { 0, -1 });
            while (todo.Count > 0)
            {
                var t = todo.Pop();
                for (short node = t[0]; links.ContainsKey(node) && !parent.ContainsKey(node); node = links[node][1])
                {
                    parent[node] = t[1];
                    todo.Push(new short[] { links[node][0], node });
                }
            }
            foreach (short id in attribs.Keys)
            {
                for (short node = id; node >= 0 && attribs.ContainsKey(node); node = parent.ContainsKey(node) ? parent[node] : (short)-1)
                {
                    if ((attribs[node] & 1) != 0) { readOnly.Add(id); break; }
                    if (noRootBit >= 0 && (attribs[node] >> noRootBit & 1) != 0) break;
                }
            }
            return defaults;
        }

        static short Link(XmlNode n)
        {
            short v;
            return n != null && short.TryParse(n.InnerText, out v) ? v : (short)-1;
        }

        /// <summary>Raw value of a default text, in the encodings the program uses (fixed point,
        /// float, option index, BCD date and time, hex, IP address).</summary>
        static uint DecodeDefault(string type, string dim, string text, int digits, XmlNode options)
        {
            double d;
            uint u;
            DateTime t;
            var inv = CultureInfo.InvariantCulture;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return uint.TryParse(text.Substring(2), NumberStyles.HexNumber, inv, out u) ? u : 0;
            switch (type)
            {
                case "INTEGER":
                case "SETVALUE":
                case "SETVALUE_DMIN":
                case "SETVALUE_DMAX":
                case "SETVALUE_DMM":
                    if (dim == "D")
                        return DateTime.TryParseExact(text, "yyyy-MM-dd", inv, DateTimeStyles.None, out t) ? BcdDate(t) : 0;
                    if (dim == "T")
                        return DateTime.TryParseExact(text, "HH:mm:ss", inv, DateTimeStyles.None, out t) ? BcdTime(t) : 0;
                    if (dim == "x" || dim == "io3" || dim == "io6" || dim == "U")
                        return uint.TryParse(text, NumberStyles.Integer, inv, out u) ? u : 0;
                    if (!double.TryParse(text, NumberStyles.Float, inv, out d)) return 0;
                    if (type == "INTEGER")
                        return (uint)(int)Math.Round(d * Math.Pow(10, digits), MidpointRounding.AwayFromZero);
                    return FloatBits((float)d);
                case "CONSTANT":
                    return double.TryParse(text, NumberStyles.Float, inv, out d) ? FloatBits((float)d) : 0;
                case "ENUM":
                    if (options != null)
                    {
                        uint i = 0;
                        foreach (XmlNode opt in options.ChildNodes)
                        {
                            foreach (XmlNode entry in opt.ChildNodes)
                                if (string.Equals(entry.Attributes?["choicetext"]?.Value?.Trim(), text, StringComparison.OrdinalIgnoreCase))
                                    return i;
                            i++;
                        }
                    }
                    return uint.TryParse(text, NumberStyles.Integer, inv, out u) ? u : 0;
                case "SHORTCUT":
                    return uint.TryParse(text.Trim('[', ']', ' ').Split(' ', ']')[0], NumberStyles.Integer, inv, out u) ? u : 65535;
                case "IPADDRESS":
                    var parts = text.Split('.');
                    u = 0;
                    foreach (var part in parts)
                    {
                        byte b;
                        if (parts.Length != 4 || !byte.TryParse(part, out b)) return 0;
                        u = u << 8 | b;
                    }
                    return u;
                default:
                    return uint.TryParse(text, NumberStyles.Integer, inv, out u) ? u : 0;
            }
        }

        /// <summary>Id of a define from the definition file, -1 when the file has none.</summary>
        public short DefineToId(string define)
        {
            short id;
            return defines.TryGetValue(define, out id) ? id : (short)-1;
        }
        #endregion

        #region values
        public static uint FloatBits(float f)
        {
            return BitConverter.SingleToUInt32Bits(f);
        }

        public static float BitsFloat(uint u)
        {
            return BitConverter.UInt32BitsToSingle(u);
        }

        /// <summary>Four characters, first in the low byte, as the Password page packs them.</summary>
        public static uint PackPassword(string text)
        {
            string t = text.ToUpper() + "0000";
            return (t[0] & 0xffu) | (t[1] & 0xffu) << 8 | (t[2] & 0xffu) << 16 | (t[3] & 0xffu) << 24;
        }

        public uint GetValue(short id, short set = 0)
        {
            lock (Sync) return Values[set][id];
        }

        public void SetValue(short id, short set, uint value)
        {
            lock (Sync) Values[set][id] = value;
        }

        /// <summary>A device-wide value (state, counters), the same in every set.</summary>
        public void SetGlobal(short id, uint value)
        {
            if (id < 0 || id >= CountId) return;
            lock (Sync)
                foreach (var set in Values)
                    set[id] = value;
        }

        void AddGlobal(string define, uint value, bool set)
        {
            short id = DefineToId(define);
            if (id < 0) return;
            SetGlobal(id, set ? Values[0][id] | value : Values[0][id] & ~value);
        }

        public ushort Status
        {
            get { lock (Sync) return Fault ? StatusFault : Running ? StatusRun : StatusStopped; }
        }

        void UpdateState()
        {
            short sw = DefineToId("ZOV_SW");
            if (sw >= 0)
                SetGlobal(sw, (Values[0][sw] & ~(Def.RunMask | Def.ErrorMask)) | (Running ? Def.RunMask : 0) | (Fault ? Def.ErrorMask : 0));
        }
        #endregion

        #region control, faults, history
        /// <summary>
        /// Control word: bit 3 runs the device while no fault is active, a rising edge of bit 7
        /// resets the faults.
        /// </summary>
        public void SetControlWord(ushort cw, ushort reference)
        {
            lock (Sync)
            {
                if ((cw & 0x80) != 0 && (ControlWord & 0x80) == 0 && Fault)
                {
                    Fault = false;
                    foreach (var name in DeviceErrorWords())
                        AddGlobal(name, 0xFFFFFFFF, false);
                }
                ControlWord = cw;
                Reference = reference;
                Running = (cw & 0x08) != 0 && !Fault;
                UpdateState();
            }
        }

        IEnumerable<string> DeviceErrorWords()
        {
            yield return "ZOV_ERROR";
            for (int i = 2; i <= 8; i++) yield return "ZOV_ERROR" + i;
        }

        /// <summary>Fault number n (0-based; word n/32, bit n%32): stops the device, sets the fault
        /// bit and writes an error record into the history.</summary>
        public void RaiseFault(int n)
        {
            lock (Sync)
            {
                Fault = true;
                Running = false;
                AddGlobal(n < 32 ? "ZOV_ERROR" : "ZOV_ERROR" + (n / 32 + 1), 1u << (n % 32), true);
                UpdateState();
                AddHistory((ushort)n, DateTime.Now);
            }
        }

        static uint Bcd(int v)
        {
            uint r = 0;
            for (int shift = 0; v > 0; shift += 4, v /= 10)
                r |= (uint)(v % 10) << shift;
            return r;
        }

        /// <summary>BCD 0x0CYYMMDD, C = 1 for 20xx.</summary>
        public static uint BcdDate(DateTime t)
        {
            return (t.Year >= 2000 ? 0x01000000u : 0) | Bcd(t.Year % 100) << 16 | Bcd(t.Month) << 8 | Bcd(t.Day);
        }

        /// <summary>BCD 0xHHMMSS.</summary>
        public static uint BcdTime(DateTime t)
        {
            return Bcd(t.Hour) << 16 | Bcd(t.Minute) << 8 | Bcd(t.Second);
        }

        /// <summary>
        /// Writes one record (code = band*shiftHistory + word*32 + bit) at the ring index with a
        /// snapshot of up to six status values, then moves PAR_HISTORY_INDEX on and sets
        /// PAR_HISTORY_FULL once the ring has wrapped.
        /// </summary>
        public void AddHistory(ushort code, DateTime when)
        {
            lock (Sync)
            {
                if (Def.MaxHistory == 0) return;
                int len = Def.HistoryLen;
                var rec = new ushort[len];
                uint time = BcdTime(when), date = BcdDate(when);
                rec[0] = code;
                bool l0 = Def.TypeHistoryItem == 0;
                Put32(rec, l0 ? 2 : 4, time);
                Put32(rec, l0 ? 4 : 2, date);
                for (int j = 0; j < 6; j++)
                {
                    short id = j < snapshotIds.Count ? snapshotIds[j] : (short)-1;
                    uint v = id >= 0 ? Values[0][id] : 0;
                    if (l0)
                    {
                        rec[6 + j] = (ushort)id;
                        Put32(rec, 12 + 2 * j, v);
                    }
                    else
                    {
                        rec[8 + 2 * j] = (ushort)id;
                        rec[9 + 2 * j] = (ushort)id;
                        Put32(rec, 20 + 2 * j, v);
                    }
                }
                Array.Copy(rec, 0, history, HistoryIndex * len, len);
                if (++HistoryIndex >= Def.MaxHistory)
                {
                    HistoryIndex = 0;
                    HistoryFull = true;
                }
                UpdateHistoryParams();
            }
        }

        void UpdateHistoryParams()
        {
            SetGlobal(DefineToId("PAR_HISTORY_INDEX"), (uint)HistoryIndex);
            SetGlobal(DefineToId("PAR_HISTORY_FULL"), HistoryFull ? 1u : 0u);
        }

        /// <summary>32-bit value, low word first (history and BMS layout).</summary>
        static void Put32(ushort[] buf, int pos, uint v)
        {
            buf[pos] = (ushort)v;
            buf[pos + 1] = (ushort)(v >> 16);
        }
        #endregion

        #region BMS
        /// <summary>Modules 0..2*PAR_BAT_NUMBER; -1 when the definition has no PAR_BAT_NUMBER.</summary>
        public int BmsModules
        {
            get
            {
                short id = DefineToId("PAR_BAT_NUMBER");
                if (id < 0) return -1;
                return (int)Math.Min(Values[0][id], 145) * 2 + 1;
            }
        }

        /// <summary>Keeps the module values when the number of packs changes; new modules get
        /// cells around 3.3 V and temperatures around 25 °C.</summary>
        void SizeBms(int modules)
        {
            if (Cells.GetLength(0) == modules) return;
            var cells = new float[modules, 6];
            var temps = new float[modules, 3];
            for (int m = 1; m < modules; m++)
            {
                for (int c = 0; c < 6; c++)
                    cells[m, c] = m < Cells.GetLength(0) ? Cells[m, c] : 3.300f + 0.001f * ((m * 7 + c * 3) % 11);
                for (int t = 0; t < 3; t++)
                    temps[m, t] = m < Temps.GetLength(0) ? Temps[m, t] : 24.0f + 0.5f * ((m + t) % 5);
            }
            Cells = cells;
            Temps = temps;
        }

        /// <summary>One module, 0x38 registers: cells 0x00.., temperatures 0x0C.., diagnostics
        /// 0x12..0x24, fault bytes 0x26.. (all 0), status 0x37 (bit 0 communication, bit 1 init).</summary>
        ushort[] BmsModule(int m)
        {
            var r = new ushort[0x38];
            float sum = 0;
            for (int c = 0; c < 6; c++)
            {
                Put32(r, 2 * c, FloatBits(Cells[m, c]));
                sum += Cells[m, c];
            }
            for (int t = 0; t < 3; t++)
                Put32(r, 0x0C + 2 * t, FloatBits(Temps[m, t]));
            float[] diag = { 30.5f, sum, 2.5f, 0f, 5.0f, 3.0f, 1.8f, m == 0 ? 0f : 2.5f, 5.0f, 3.3f };
            for (int i = 0; i < diag.Length; i++)
                Put32(r, 0x12 + 2 * i, FloatBits(diag[i]));
            r[0x37] = 3;
            return r;
        }
        #endregion

        #region registers
        /// <summary>Holding registers: parameters at 0x2000*set + 2*id (high word first), command
        /// block 0xE000 (password 0xE000-1, control word and reference 0xE006-7), status block
        /// 0xE100 (access at word 0, status at word 6). null for an address nothing holds.</summary>
        public ushort[] ReadHolding(ushort start, ushort count)
        {
            lock (Sync)
            {
                var r = new ushort[count];
                for (int i = 0; i < count; i++)
                {
                    int a = start + i;
                    int set, id;
                    if (ParamAddress(a, out set, out id))
                        r[i] = (ushort)((a & 1) == 0 ? Values[set][id] >> 16 : Values[set][id]);
                    else if (a >= 0xE000 && a < 0xE008)
                        r[i] = a == 0xE006 ? ControlWord : a == 0xE007 ? Reference : (ushort)0;
                    else if (a >= 0xE100 && a < 0xE108)
                        r[i] = a == 0xE100 ? Access : a == 0xE106 ? Status : (ushort)0;
                    else
                        return null;
                }
                return r;
            }
        }

        bool ParamAddress(int a, out int set, out int id)
        {
            set = a / 0x2000;
            id = (a % 0x2000) / 2;
            return set < Def.MaxSada && id < CountId;
        }

        /// <summary>Writes parameters and the command block. Read-only parameters (status values)
        /// keep their value. false (nothing written) when an address is not writable.</summary>
        public bool WriteHolding(ushort start, ushort[] data)
        {
            lock (Sync)
            {
                int set, id;
                for (int i = 0; i < data.Length; i++)
                {
                    int a = start + i;
                    if (!ParamAddress(a, out set, out id) && a != 0xE000 && a != 0xE001 && a != 0xE006 && a != 0xE007)
                        return false;
                }
                bool password = false, control = false;
                ushort cw = ControlWord, reference = Reference;
                uint pass = 0;
                var written = new HashSet<short>();
                for (int i = 0; i < data.Length; i++)
                {
                    int a = start + i;
                    if (ParamAddress(a, out set, out id))
                    {
                        if (readOnly.Contains((short)id)) continue;
                        uint v = Values[set][id];
                        Values[set][id] = (a & 1) == 0 ? (v & 0xFFFF) | (uint)data[i] << 16 : (v & 0xFFFF0000) | data[i];
                        written.Add((short)id);
                    }
                    else if (a == 0xE000) { pass |= (uint)data[i] << 16; password = true; }
                    else if (a == 0xE001) { pass |= data[i]; password = true; }
                    else if (a == 0xE006) { cw = data[i]; control = true; }
                    else { reference = data[i]; control = true; }
                }
                if (password)
                {
                    ushort level;
                    Access = Passwords.TryGetValue(pass, out level) ? level : (ushort)0;
                }
                if (control)
                    SetControlWord(cw, reference);
                if (written.Contains(DefineToId("PAR_MOVE")))
                    Move();
                if (written.Contains(DefineToId("PAR_ENDAT_MRS")) || written.Contains(DefineToId("PAR_ENDAT_ADR")) || written.Contains(DefineToId("PAR_ENDAT_COMMAND")))
                    EndatRead();
                return true;
            }
        }

        /// <summary>PAR_MOVE: the device takes over the written set (restore); it reports the
        /// progress as done (PAR_PROCESS 100) and counts the run in PAR_PROCESS_COUNT.</summary>
        void Move()
        {
            ApplyCache();
            short process = DefineToId("PAR_PROCESS"), count = DefineToId("PAR_PROCESS_COUNT");
            SetGlobal(process, 100);
            if (count >= 0)
                SetGlobal(count, Values[0][count] + 1);
        }

        /// <summary>Words of the attached EnDat encoder by (MRS &lt;&lt; 8 | address); absent words read 0.</summary>
        public Dictionary<ushort, ushort> EndatMemory = new Dictionary<ushort, ushort>();

        /// <summary>EnDat: reads the encoder word at PAR_ENDAT_MRS / PAR_ENDAT_ADR into
        /// PAR_ENDAT_PARAM and reports the pair read in ZOV_ENDAT_PARAM_ADR.</summary>
        void EndatRead()
        {
            short mrs = DefineToId("PAR_ENDAT_MRS"), adr = DefineToId("PAR_ENDAT_ADR");
            if (mrs < 0 || adr < 0) return;
            ushort key = (ushort)((Values[0][mrs] & 0xFF) << 8 | (Values[0][adr] & 0xFF));
            ushort word;
            EndatMemory.TryGetValue(key, out word);
            SetGlobal(DefineToId("PAR_ENDAT_PARAM"), word);
            SetGlobal(DefineToId("ZOV_ENDAT_PARAM_ADR"), key);
        }

        /// <summary>Input registers: the history ring from 0 (record i at i*len), BMS modules from
        /// 0xC000 (0x38 registers each). null for an address nothing holds.</summary>
        public ushort[] ReadInput(ushort start, ushort count)
        {
            lock (Sync)
            {
                if (start + count <= history.Length)
                {
                    var r = new ushort[count];
                    Array.Copy(history, start, r, 0, count);
                    return r;
                }
                int modules = BmsModules;
                if (modules > 0 && start >= 0xC000 && start + count <= 0xC000 + modules * 0x38)
                {
                    SizeBms(modules);
                    var r = new ushort[count];
                    for (int i = 0; i < count; i++)
                    {
                        int off = start - 0xC000 + i;
                        r[i] = BmsModule(off / 0x38)[off % 0x38];
                    }
                    return r;
                }
                return null;
            }
        }
        #endregion

        #region files (FC20/FC21)
        /// <summary>
        /// File records (reference type 6). File 61456: record 4 control word, 5 reference,
        /// 32 active bus address, 34 access, 36 status (records 0..63, the rest read 0).
        /// null for an unknown file or record.
        /// </summary>
        public ushort[] ReadFile(ushort file, ushort record, ushort count)
        {
            lock (Sync)
            {
                if (file == FileControl && record + count <= 64)
                {
                    var r = new ushort[count];
                    for (int i = 0; i < count; i++)
                    {
                        switch (record + i)
                        {
                            case 4: r[i] = ControlWord; break;
                            case 5: r[i] = Reference; break;
                            case 32: r[i] = Address; break;
                            case 34: r[i] = Access; break;
                            case 36: r[i] = Status; break;
                        }
                    }
                    return r;
                }
                return ReadMapFile(file, record, count);
            }
        }

        /// <summary>Writes file records; false (nothing written) for an unknown file or a record
        /// that cannot be written. File 61456 takes records 4-5 (control word, reference).</summary>
        public bool WriteFile(ushort file, ushort record, ushort[] data)
        {
            lock (Sync)
            {
                if (file == FileControl && record >= 4 && record + data.Length <= 6 && data.Length > 0)
                {
                    ushort cw = ControlWord, reference = Reference;
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (record + i == 4) cw = data[i];
                        else reference = data[i];
                    }
                    SetControlWord(cw, reference);
                    return true;
                }
                return WriteMapFile(file, record, data);
            }
        }
        #endregion

        #region Modbus PDU
        public static byte[] ExceptionPdu(byte fc, byte code)
        {
            return new byte[] { (byte)(fc | 0x80), code };
        }

        static ushort U16(byte[] p, int pos)
        {
            return (ushort)(p[pos] << 8 | p[pos + 1]);
        }

        static void W16(List<byte> r, ushort v)
        {
            r.Add((byte)(v >> 8));
            r.Add((byte)v);
        }

        /// <summary>
        /// One request PDU (function code + data) for this device; returns the response PDU or an
        /// exception PDU: 1 unknown function, 2 unknown address/file/record, 3 bad length or count.
        /// </summary>
        public byte[] Handle(byte[] pdu)
        {
            byte fc = pdu[0];
            lock (Sync)
            {
                switch (fc)
                {
                    case 3:
                    case 4:
                        {
                            if (pdu.Length != 5) return ExceptionPdu(fc, 3);
                            ushort start = U16(pdu, 1), count = U16(pdu, 3);
                            if (count < 1 || count > 125) return ExceptionPdu(fc, 3);
                            var data = fc == 3 ? ReadHolding(start, count) : ReadInput(start, count);
                            if (data == null) return ExceptionPdu(fc, 2);
                            var r = new List<byte> { fc, (byte)(2 * count) };
                            foreach (var v in data) W16(r, v);
                            return r.ToArray();
                        }
                    case 16:
                        {
                            if (pdu.Length < 6) return ExceptionPdu(fc, 3);
                            ushort start = U16(pdu, 1), count = U16(pdu, 3);
                            if (count < 1 || count > 123 || pdu[5] != 2 * count || pdu.Length != 6 + 2 * count)
                                return ExceptionPdu(fc, 3);
                            var data = new ushort[count];
                            for (int i = 0; i < count; i++) data[i] = U16(pdu, 6 + 2 * i);
                            if (!WriteHolding(start, data)) return ExceptionPdu(fc, 2);
                            return new byte[] { fc, pdu[1], pdu[2], pdu[3], pdu[4] };
                        }
                    case 20:
                        {
                            int bc = pdu.Length > 1 ? pdu[1] : 0;
                            if (bc < 7 || bc > 0xF5 || bc % 7 != 0 || pdu.Length != 2 + bc) return ExceptionPdu(fc, 3);
                            var r = new List<byte> { fc, 0 };
                            for (int pos = 2; pos < pdu.Length; pos += 7)
                            {
                                if (pdu[pos] != 6) return ExceptionPdu(fc, 2);
                                ushort count = U16(pdu, pos + 5);
                                var data = ReadFile(U16(pdu, pos + 1), U16(pdu, pos + 3), count);
                                if (data == null) return ExceptionPdu(fc, 2);
                                r.Add((byte)(2 * count + 1));
                                r.Add(6);
                                foreach (var v in data) W16(r, v);
                            }
                            if (r.Count > 253) return ExceptionPdu(fc, 3);
                            r[1] = (byte)(r.Count - 2);
                            return r.ToArray();
                        }
                    case 21:
                        {
                            int bc = pdu.Length > 1 ? pdu[1] : 0;
                            if (bc < 9 || pdu.Length != 2 + bc) return ExceptionPdu(fc, 3);
                            for (int pos = 2; pos < pdu.Length;)
                            {
                                if (pos + 7 > pdu.Length) return ExceptionPdu(fc, 3);
                                if (pdu[pos] != 6) return ExceptionPdu(fc, 2);
                                ushort count = U16(pdu, pos + 5);
                                if (pos + 7 + 2 * count > pdu.Length) return ExceptionPdu(fc, 3);
                                var data = new ushort[count];
                                for (int i = 0; i < count; i++) data[i] = U16(pdu, pos + 7 + 2 * i);
                                if (!WriteFile(U16(pdu, pos + 1), U16(pdu, pos + 3), data)) return ExceptionPdu(fc, 2);
                                pos += 7 + 2 * count;
                            }
                            return (byte[])pdu.Clone();
                        }
                    default:
                        return ExceptionPdu(fc, 1);
                }
            }
        }
        #endregion
    }
}
