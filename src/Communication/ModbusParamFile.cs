using System;
using System.Threading;
using System.Threading.Tasks;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using ALVOTOR.User;

namespace ALVOTOR.Communication
{
    /// <summary>
    /// ModbusParam with the device's file records: parameter upload through the cache, DLOG, FPGA
    /// buffers, text and numbered commands, and memory write/erase for flashing. Parameters,
    /// status, password and control word keep the register access of ModbusParam.
    ///
    /// File map (function 20 read / 21 write, reference type 6, one 16-bit word per record,
    /// 32-bit values high word first as in the holding registers; transfers are cut to
    /// mb.MaxReadOneFile / MaxWriteOneFile bytes of file data, e.g. 248 = one full reply):
    ///  FileParamCache + set   parameter cache of a set: records 2*id, 2*id+1 = value of id.
    ///                         WriteParams with cache fills it; a write of PAR_MOVE makes the
    ///                         device take the written values, counting PAR_PROCESS up to 100
    ///                         and PAR_PROCESS_COUNT up by one.
    ///  FileDlog               DLOG: record 0 control word (0 hold, 1 record one ring, 2 hold
    ///                         after the trigger, 3 arm the trigger), 1 status (bit 0 recording,
    ///                         bit 1 waiting for the trigger, bit 2 full), 2 pointer (oldest
    ///                         sample), 3.. DLOG_VAR type of each channel.
    ///  FileDlog + 1 + ch      samples of channel ch in ring order, dlog.itemSize records each.
    ///  FileFpga + type        FPGA buffer: 0 input, 1 output.
    ///  FileTerminal           text command: ASCII, two characters per record (first in the high
    ///                         byte), ending with 0.
    ///  FileCommand + cpu      records 0-1 jump to the entry point {hi, lo}, 2-3 erase the sectors
    ///                         of a mask {hi, lo}, 4-5 finish flash, 6-7 init flash: a write there
    ///                         starts the command. Record 8 is nonzero while it runs, 9-10 hold its
    ///                         result {hi, lo} (0 = OK).
    ///  FileMemory + cpu*0x1000 + (adr >> 16)   memory of a CPU, record = adr &amp; 0xFFFF (FileHex
    ///                         already cuts blocks at 64K). Flash blocks (useWait) are waited for
    ///                         through FileCommand records 8-10 after each write.
    /// </summary>
    public class ModbusParamFile : ModbusParam
    {
        public const ushort FileParamCache = 0x2000;
        public const ushort FileDlog = 0x3000;
        public const ushort FileFpga = 0x4000;
        public const ushort FileTerminal = 0x5000;
        public const ushort FileCommand = 0x6000;
        public const ushort FileMemory = 0x8000;

        public ModbusParamFile(IModbus mb, byte Address, DeviceDef dev)
            : base(mb, Address, dev)
        {
        }

        public override Task<bool> WriteParams(ParamValues par, ProgressIndikator prog, bool cache = true)
        {
            // Only PAR_MOVE applies the cache: a device without it takes the values straight.
            if (device.Params.DefineToId("PAR_MOVE") < 0) cache = false;
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                // With the cache the values go to the device's copy that PAR_MOVE applies;
                // without it they are written straight to the parameters.
                int chunk = cache ? Math.Min(mb.MaxWriteParams, mb.MaxWriteOneFile / 4) : mb.MaxWriteParams;
                for (int done = 0; done < par.Values.Length;)
                {
                    int n = Math.Min(chunk, par.Values.Length - done);
                    ushort[] data = new ushort[n * 2];
                    for (int i = 0; i < n; i++)
                    {
                        data[i * 2] = (ushort)(par.Values[done + i].Uint >> 16);
                        data[i * 2 + 1] = (ushort)par.Values[done + i].Uint;
                    }
                    ModbusResult res;
                    if (cache)
                    {
                        ModbusFile[] files = { new ModbusFile((ushort)(FileParamCache + par.Sada), (ushort)((par.Id + done) * 2), (ushort)data.Length) };
                        files[0].data = data;
                        res = mb.WriteFiles(files, Address);
                    }
                    else
                        res = mb.WriteRegs((ushort)((par.Id + done) * 2 + 0x2000 * par.Sada), data, Address);
                    if (!ModbusEvaluationResult(res)) return false;
                    done += n;
                    if (prog != null) prog.progress.Report(done / (double)par.Values.Length);
                }
                return true;
            });
            return mb.WorkTask;
        }

        public override Task<bool> ReadFpga(FpgaValues fpga, ushort type, ProgressIndikator prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                int chunk = mb.MaxReadOneFile / 2;
                for (int done = 0; done < fpga.Value.Length;)
                {
                    int n = Math.Min(chunk, fpga.Value.Length - done);
                    ModbusFile[] files = { new ModbusFile((ushort)(FileFpga + type), (ushort)(fpga.Index + done), (ushort)n) };
                    if (!ModbusEvaluationResult(mb.ReadFiles(files, Address))) return false;
                    fpga.AddData(done, files[0].data);
                    done += n;
                    if (prog != null) prog.progress.Report(done / (double)fpga.Value.Length);
                }
                return true;
            });
            return mb.WorkTask;
        }

        #region DLOG
        public override Task<bool> ReadDlog(ParamValues dlog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                int size = device.dlog.itemSize;
                int chunk = mb.MaxReadOneFile / 2 / size;
                for (int done = 0; done < dlog.Values.Length;)
                {
                    int n = Math.Min(chunk, dlog.Values.Length - done);
                    ModbusFile[] files = { new ModbusFile((ushort)(FileDlog + 1 + dlog.Sada), (ushort)((dlog.Id + done) * size), (ushort)(n * size)) };
                    if (!ModbusEvaluationResult(mb.ReadFiles(files, Address))) return false;
                    for (int i = 0; i < n; i++)
                    {
                        // 16-bit samples are signed; the page plots them through Int.
                        if (size == 1)
                            dlog.Values[done + i].Uint = (uint)(short)files[0].data[i];
                        else
                            dlog.Values[done + i].Uint = ((uint)files[0].data[i * 2] << 16) | files[0].data[i * 2 + 1];
                    }
                    done += n;
                }
                return true;
            });
            return mb.WorkTask;
        }
        public override Task<bool> GetDlogSW(DlogSW status, bool useValueType)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                int types = useValueType ? Math.Min(device.dlog.Count, status.Type.Length) : 0;
                ModbusFile[] files = { new ModbusFile(FileDlog, 1, (ushort)(2 + types)) };
                if (!ModbusEvaluationResult(mb.ReadFiles(files, Address))) return false;
                status.Status = files[0].data[0];
                status.Pointer = files[0].data[1];
                for (int i = 0; i < types; i++)
                    status.Type[i] = files[0].data[2 + i];
                return true;
            });
            return mb.WorkTask;
        }
        public override Task<bool> SetDlogCW(ushort cw)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                ModbusFile[] files = { new ModbusFile(FileDlog, 0, 1) };
                files[0].data[0] = cw;
                return ModbusEvaluationResult(mb.WriteFiles(files, Address));
            });
            return mb.WorkTask;
        }
        #endregion

        #region TERMINAL
        public override Task<bool> SendCommand(string command)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                // The text ends with 0; an even length gets a whole 0 word after it.
                ModbusFile[] files = { new ModbusFile(FileTerminal, 0, (ushort)(command.Length / 2 + 1)) };
                for (int i = 0; i < command.Length; i++)
                    files[0].data[i / 2] |= (ushort)((command[i] & 0xFF) << ((i & 1) == 0 ? 8 : 0));
                return ModbusEvaluationResult(mb.WriteFiles(files, Address));
            });
            return mb.WorkTask;
        }
        public override Task<bool> SendCommand(ushort cpu, UInt32 adr, UInt16[] data, bool useWait, Value_ result)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                ModbusFile[] files = { new ModbusFile((ushort)(FileCommand + cpu), (ushort)adr, (ushort)data.Length) };
                files[0].data = data;
                if (!ModbusEvaluationResult(mb.WriteFiles(files, Address))) return false;
                // Without waiting (a jump into a bootloader that does not answer yet) the result
                // stays as it was.
                if (!useWait) return true;
                uint code;
                if (!WaitCommand(cpu, null, out code)) return false;
                result.Uint = code;
                return true;
            });
            return mb.WorkTask;
        }

        /// <summary>
        /// Polls the busy record of the CPU's command file until the command has finished and
        /// gives its result. false when a read fails or the caller cancels.
        /// </summary>
        private bool WaitCommand(ushort cpu, ProgressValue prog, out uint code)
        {
            code = 0;
            while (true)
            {
                ModbusFile[] files = { new ModbusFile((ushort)(FileCommand + cpu), 8, 3) };
                if (!ModbusEvaluationResult(mb.ReadFiles(files, Address))) return false;
                if (files[0].data[0] == 0)
                {
                    code = ((uint)files[0].data[1] << 16) | files[0].data[2];
                    return true;
                }
                if (prog != null && prog.cancel) return false;
                Thread.Sleep(10);
            }
        }
        #endregion
        #region UPLOAD
        public override Task<bool> WriteMemory(ushort cpu, MemoryDataWord mem, ProgressValue prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                int chunk = mb.MaxWriteOneFile / 2;
                mem.result = 0;
                for (int done = 0; done < mem.data.Count;)
                {
                    uint adr = (uint)(mem.adr + done);
                    // A chunk never crosses a 64K page, since each page is its own file.
                    int n = Math.Min(Math.Min(chunk, mem.data.Count - done), 0x10000 - (int)(adr & 0xFFFF));
                    ModbusFile[] files = { new ModbusFile((ushort)(FileMemory + cpu * 0x1000 + (adr >> 16)), (ushort)(adr & 0xFFFF), (ushort)n) };
                    files[0].data = mem.data.GetRange(done, n).ToArray();
                    if (!ModbusEvaluationResult(mb.WriteFiles(files, Address))) return false;
                    done += n;
                    if (mem.useWait)
                    {
                        uint code;
                        if (!WaitCommand(cpu, prog, out code)) return false;
                        // The transfer itself went well; the caller stops on the device's code.
                        mem.result = code;
                        if (code != 0) return true;
                    }
                    if (prog != null)
                    {
                        prog.progress.Report(prog.GetValue(done / (double)mem.data.Count));
                        if (prog.cancel) return false;
                    }
                }
                return true;
            });
            return mb.WorkTask;
        }
        public override Task<bool> EraseMemory(ushort cpu, UInt32 sector, Value_ result, ProgressValue prog)
        {
            var save = mb.WorkTask;
            mb.WorkTask = Task.Run(() =>
            {
                if (save != null) save.Wait();
                // An erase takes longer than one reply may, so it is started and then polled.
                ModbusFile[] files = { new ModbusFile((ushort)(FileCommand + cpu), 2, 2) };
                files[0].data[0] = (ushort)(sector >> 16);
                files[0].data[1] = (ushort)sector;
                if (!ModbusEvaluationResult(mb.WriteFiles(files, Address))) return false;
                uint code;
                if (!WaitCommand(cpu, prog, out code)) return false;
                result.Uint = code;
                return true;
            });
            return mb.WorkTask;
        }
        #endregion
    }
}
