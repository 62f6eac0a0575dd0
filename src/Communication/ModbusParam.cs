/*
 * Maps parameter, status, history and BMS operations onto Modbus register reads and writes for one
 * slave address on a shared IModbus link. Each operation captures the link's current WorkTask and
 * starts a pooled task that waits for it. It then stores that new task back as WorkTask, so calls
 * made through the same link run one after another in call order. Most exchanges pass their result
 * to ModbusEvaluationResult, which counts outcomes per ModbusResult and updates the connection
 * flag. A parameter is a 32-bit value held in two registers at Id*2 + 0x2000*Sada, high word
 * first.
 */
using System;
using System.Collections.Generic;
using ALVOTOR.Tools;
using ALVOTOR.Params;
using ALVOTOR.User;

namespace ALVOTOR.Communication
{
    public class ModbusParam : IParamWork
    {
        #region modbus
        /// <summary>
        /// The link object may be shared; its WorkTask property is the tail of the queue that every
        /// chained operation here waits on and then replaces.
        /// </summary>
        public IModbus mb { get; private set; }
        public byte Address { get; set; }
        public DeviceDef device { get; set; }
        /// <summary>
        /// Set only by ModbusEvaluationResult, so it stays false until the first exchange that
        /// returns OK.
        /// </summary>
        protected bool actualConnection = false;
        public bool isConnection { get { return actualConnection; } }
        public CONNECT_TYPE connectionType { get { return mb.connectionType; } }

        /// <summary>
        /// Holds one counter per ModbusResult value; the constructor creates every key, so
        /// incrementing or reading a defined value never misses.
        /// </summary>
        public Dictionary<ModbusResult, UInt32> results;
        public bool useUpload { get; } = true;
        public bool useDlog { get; } = true;
        public bool useEndat { get; } = true;
        public bool useBms { get; } = true;
        public bool useFpga { get; } = true;

        public ModbusParam(IModbus mb, byte Address, DeviceDef dev)
        {
            this.mb = mb;
            this.Address = Address;
            device = dev;
            // Registers this object as the device's source.
            dev.Source = this;
            this.results = new Dictionary<ModbusResult, uint>();
            // Zero-fills the counters for every enum value, which results[res]++ and
            // GetStateConnection both rely on.
            foreach (ModbusResult enu in Enum.GetValues(typeof(ModbusResult)))
                results.Add(enu, 0);
        }

        /// <summary>
        /// Any non-OK result marks the connection as down until a later exchange returns OK, and
        /// every call adds one to that result's counter.
        /// </summary>
        public bool ModbusEvaluationResult(ModbusResult res)
        {
            results[res]++;
            actualConnection = (res == ModbusResult.OK);
            return (res == ModbusResult.OK);
        }

        public virtual System.Threading.Tasks.Task<bool> KeepConnection()
        {
            // The previous tail is captured before WorkTask is overwritten; the returned task is
            // the new tail that the next call will wait on.
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                // Waiting inside the pooled task keeps bus exchanges in call order; if the earlier
                // task faulted, Wait throws and this task faults as well.
                if (save != null) save.Wait();
                var res = mb.KeepConnection(Address);
                if (!ModbusEvaluationResult(res)) return false;
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> GetAddress(ActiveAddress address)
        {
            var save = mb.WorkTask;
            // The address is written to the caller's object at once, before the queued task runs;
            // the task only waits for earlier work and reports true.
            address.Address = Address;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> GetStatus(StatusDev status)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ushort[] buffer;
                // Reads eight registers starting at 0xE100; word 6 becomes the status, and words 0
                // and 1 are handed to SetAccess.
                var res = mb.ReadRegs(0xE100, 8, out buffer, Address);
                if (!ModbusEvaluationResult(res)) return false;
                status.Status = buffer[6];
                status.SetAccess(buffer[0], buffer[1]);
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> SetPassword(UInt32 password)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                // A password of 0x12345678 is split into 0x1234 for register 0xE000 and 0x5678 for
                // 0xE001.
                UInt32 pass = Swap(password);
                UInt16[] data = new UInt16[2];
                data[0] = (UInt16)(pass >> 16);
                data[1] = (UInt16)(pass & 0xFFFF);
                var res = mb.WriteRegs(0xE000, data, Address);
                // This result bypasses ModbusEvaluationResult, so neither the counters nor the
                // connection flag change here.
                if (res != ModbusResult.OK) return false;
                return true;
            });
            return mb.WorkTask;
        }
        public virtual System.Threading.Tasks.Task<bool> SetControlWord(UInt16 control, UInt16 referencia)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                UInt16[] data = new UInt16[2];
                data[0] = control;
                data[1] = referencia;
                // Writes the control word to 0xE006 and the reference to 0xE007 in one request.
                var res = mb.WriteRegs(0xE006, data, Address);
                if (!ModbusEvaluationResult(res)) return false;
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> GetParam(ParamValue par)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ushort[] buffer;
                // Id 5 in Sada 1 gives 5*2 + 0x2000 = 0x200A, and two registers are read from
                // there.
                var res = mb.ReadRegs((UInt16)((par.Id * 2) + 0x2000 * par.Sada), 2, out buffer, Address);
                if (!ModbusEvaluationResult(res)) return false;
                // Joins the two registers high word first, so {0x0001, 0x0002} becomes 0x00010002.
                UInt32 result = (UInt32)buffer[0] << 16;
                result |= buffer[1];
                par.Value.Uint = Swap(result);
                return true;
            });
            return mb.WorkTask;
        }
        public virtual System.Threading.Tasks.Task<bool> GetParams(List<ParamValue> par)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ushort[] buffer;
                // Reads one parameter per request; the first failure stops the loop, so earlier
                // entries keep new values and later ones keep their old values.
                for (UInt16 i = 0; i < par.Count; i++)
                {
                    var res = mb.ReadRegs((UInt16)((par[i].Id * 2) + 0x2000 * par[i].Sada), 2, out buffer, Address);
                    if (!ModbusEvaluationResult(res)) return false;
                    UInt32 result = (UInt32)buffer[0] << 16;
                    result |= buffer[1];
                    par[i].Value.Uint = Swap(result);
                }
                return true;
            });
            return mb.WorkTask;
        }



        public virtual System.Threading.Tasks.Task<bool> SetParam(ParamValue par)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                UInt32 v = Swap(par.Value.Uint);
                UInt16[] data = new UInt16[2];
                data[0] = (UInt16)(v >> 16);
                data[1] = (UInt16)(v & 0xFFFF);
                var res = mb.WriteRegs((UInt16)((par.Id * 2) + 0x2000 * par.Sada), data, Address);
                if (!ModbusEvaluationResult(res)) return false;
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> SetParams(List<ParamValue> par)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ushort[] data = new UInt16[2];
                // Writes one parameter per request, reusing a single two-word buffer; the first
                // failed write stops the rest.
                for (UInt16 i = 0; i < par.Count; i++)
                {
                    UInt32 v = Swap(par[i].Value.Uint);
                    data[0] = (UInt16)(v >> 16);
                    data[1] = (UInt16)(v & 0xFFFF);
                    var res = mb.WriteRegs((UInt16)((par[i].Id * 2) + 0x2000 * par[i].Sada), data, Address);
                    if (!ModbusEvaluationResult(res)) return false;
                }
                return true;
            });
            return mb.WorkTask;
        }

        /// <summary>
        /// Returns its input unchanged, so the word order comes only from the high/low split done
        /// by callers.
        /// </summary>
        private UInt32 Swap(UInt32 value)
        {
            return value;
        }


        public virtual System.Threading.Tasks.Task<bool> ReadParams(ParamValues par, ProgressIndikator prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                // Each block holds 62 values, which is 124 registers per request.
                int maxPocetCtecichRegistru = 62;//rozdeli se to po kouskch
                UInt16[] buffer;
                // Uses ceiling division: 130 values give (130 + 61) / 62 = 3 blocks.
                UInt16 pocetPrectenychBloku = (UInt16)((par.Values.Length + maxPocetCtecichRegistru - 1) / maxPocetCtecichRegistru);
                for (UInt16 n = 0; n < pocetPrectenychBloku; n++)
                {
                    // Only a block that would run past the end is shortened. For 130 values, block
                    // 2 has 130 % 62 = 6 values; for exactly 124, block 1 still has 62 because the
                    // test is strict.
                    UInt16 pocetRegistruBloku = (ushort)(((n + 1) * maxPocetCtecichRegistru) > par.Values.Length ? par.Values.Length % maxPocetCtecichRegistru : maxPocetCtecichRegistru);
                    // Block n starts at value Id + n*62 with two registers per value, offset by
                    // 0x2000 per Sada, the same layout GetParam uses.
                    var res = mb.ReadRegs((UInt16)(((par.Id + n * maxPocetCtecichRegistru) * 2) + 0x2000 * par.Sada), (UInt16)(pocetRegistruBloku * 2), out buffer, Address);
                    if (!ModbusEvaluationResult(res)) return false;

                    for (UInt16 i = 0; i < pocetRegistruBloku; i++)
                    {
                        UInt32 result = (UInt32)buffer[i * 2] << 16;
                        result |= buffer[i * 2 + 1];
                        par.Values[n * maxPocetCtecichRegistru + i].Uint = Swap(result);
                    }
                    // Reports the fraction of values read so far; after block 0 of 130 values this
                    // is 62/130, about 0.48.
                    if (prog != null)
                        prog.progress.Report((n * maxPocetCtecichRegistru + pocetRegistruBloku) / (double)par.Values.Length);
                }
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> WriteParams(ParamValues par, ProgressIndikator prog, bool cache = true)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                return false;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> ReadHistory(HistoryValues his, ProgressIndikator prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ModbusResult res;
                ushort[] buffer;

                // Sizing: if MaxReadInputs were 120 and an entry were 6 registers long, each
                // request would cover 120 / 12 = 10 entries, which is 60 registers.
                int historyLen = HistoryValues.GetHistoryLen(device);
                int regCount = mb.MaxReadInputs / (historyLen * 2);
                int count = his.Items.Length;
                // Reading starts at his.Index in the device's circular history, not at entry zero.
                int HisIndex = his.Index;
                int pocet = 0;
                int start = 0;
                while (start < count)
                {
                    pocet = regCount;
                    // Keeps a request from crossing the end of the ring. With maxHistory 100,
                    // index 95 and 10 entries per request, only 5 entries are read, and the next
                    // request starts again at entry 0.
                    if (HisIndex + pocet > device.maxHistory)
                        pocet = device.maxHistory - HisIndex;
                    // The last request is trimmed to the entries still needed.
                    if (start + pocet >= count)
                        pocet = count - start;//posledni cteni
                    // The input register address is the entry index times the entry length in
                    // registers.
                    res = mb.ReadInputs((UInt16)(HisIndex * historyLen), (UInt16)(pocet * historyLen), out buffer, Address);
                    if (!ModbusEvaluationResult(res)) return false;

                    // Entries are stored by their position in the read (start), not by their ring
                    // index.
                    his.AddItems(start, buffer, device);
                    HisIndex += pocet;
                    if (HisIndex >= device.maxHistory) HisIndex = 0;
                    start += pocet;

                    if (prog != null)
                    {
                        prog.progress.Report(start / (double)count);
                        // Cancellation is checked only after a whole block. It returns false with
                        // the items already filled left in place.
                        if (prog.Canceled) return false;
                    }
                }
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> ReadBms(BmsValues bms, ProgressIndikator prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = System.Threading.Tasks.Task.Run(() =>
            {
                if (save != null) save.Wait();
                ushort[] buffer;
                // Uses the same sizing as the history read, with bms.Len registers per entry. This
                // read does not wrap.
                int regCount = mb.MaxReadInputs / (bms.Len * 2);
                int bmsIndex = bms.Index;
                int pocet = 0;
                int start = 0;
                while (start < bms.Count)
                {
                    pocet = regCount;
                    if (start + pocet >= bms.Count)
                        pocet = bms.Count - start;//posledni cteni
                    // BMS inputs begin at 0xC000, so with index 3 and Len 4 the read starts at
                    // 0xC00C.
                    ModbusResult res = mb.ReadInputs((UInt16)(0xC000 + bmsIndex * bms.Len), (UInt16)(pocet * bms.Len), out buffer, Address);
                    if (!ModbusEvaluationResult(res)) return false;

                    bms.AddData(start, buffer);
                    bmsIndex += pocet;
                    start += pocet;

                    if (prog != null)
                        prog.progress.Report(start / (double)bms.Count);
                }
                return true;
            });
            return mb.WorkTask;
        }

        public virtual System.Threading.Tasks.Task<bool> ReadFpga(FpgaValues fpga, ushort type, ProgressIndikator prog)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }

        #region DLOG
        public virtual System.Threading.Tasks.Task<bool> ReadDlog(ParamValues dlog)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        public virtual System.Threading.Tasks.Task<bool> GetDlogSW(DlogSW status, bool useValueType)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        public virtual System.Threading.Tasks.Task<bool> SetDlogCW(ushort cw)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        #endregion
        #region TERMINAL
        public virtual System.Threading.Tasks.Task<bool> SendCommand(string command)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        public virtual System.Threading.Tasks.Task<bool> SendCommand(ushort cpu, UInt32 adr, UInt16[] data, bool useWait, Value_ result)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        #endregion
        #region UPLOAD
        public virtual System.Threading.Tasks.Task<bool> WriteMemory(ushort cpu, MemoryDataWord mem, ProgressValue prog)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }
        public virtual System.Threading.Tasks.Task<bool> EraseMemory(ushort cpu, UInt32 sector, Value_ result, ProgressValue prog)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                return true;
            });
        }

        public string GetConnectionName { get { return mb.GetConnectionName(); } }
        public string GetConnectionFull { get { return mb.GetConnectionFull(); } }
        /// <summary>
        /// Returns the full connection name followed only by nonzero counters, for example the
        /// name, then "OK: 12  Timeout: 1  " for counters that have been hit.
        /// </summary>
        public string GetStateConnection()
        {
            string state = GetConnectionFull + " ";
            foreach (ModbusResult enu in Enum.GetValues(typeof(ModbusResult)))
                if (results[enu] != 0)
                    state += enu.ToString() + ": " + results[enu].ToString() + "  ";

            return state;
        }
        #endregion
        /// <summary>
        /// Create, Destroy and Purge pass straight to the IModbus object, so they act on the link
        /// itself, not on this slave address alone.
        /// </summary>
        public bool Create()
        {
            return mb.Create();
        }
        public void Destroy()
        {
            mb.Destroy();
        }
        public bool Purge()
        {
            return mb.Purge();
        }
        #endregion
    }
}
