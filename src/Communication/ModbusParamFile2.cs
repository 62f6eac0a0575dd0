/*
 * Reads the active address and the status/access words and writes the control word and reference,
 * each as one Modbus file record via mb.ReadFiles or mb.WriteFiles. Every call chains onto the
 * shared mb.WorkTask: it captures the previous task, starts a new one that first waits on it, and
 * stores the new task back. Requests through the same IModbus therefore run one after another. The
 * returned task yields false when ModbusEvaluationResult rejects the transfer result.
 */
using System.Threading.Tasks;
using ALVOTOR.Tools;
using ALVOTOR.Params;


namespace ALVOTOR.Communication
{
    /**
	* \class ModbusParamFile2
	* \brief  Funkce MODBUS pro VDS3
	*/
    internal class ModbusParamFile2 : ModbusParamFile
    {
        public ModbusParamFile2(IModbus mb, byte Address, DeviceDef dev)
            : base(mb, Address, dev)
        {
        }
		
		public override Task<bool> GetAddress(ActiveAddress address)
		{
            // Read before mb.WorkTask is replaced, so the new task waits on the earlier request
            // and not on itself.
            Task<bool> old = mb.WorkTask;
            mb.WorkTask = Task.Run(() => 
			{ 
                if (old != null)
                    old.Wait();

                ModbusFile[] Files = { new ModbusFile(61456, 32, 1) };
				ModbusResult res = mb.ReadFiles(Files, Address);

				if (!ModbusEvaluationResult(res))
					return false;
					
				// The cast keeps only the low 8 bits of the first word read.
				address.Address = (byte)Files[0].GetData(0);


                return true; 
			});

			return mb.WorkTask;
		}

		public override Task<bool> GetStatus(StatusDev status)
		{
            Task<bool> old = mb.WorkTask;
            mb.WorkTask = Task.Run(() => 
			{ 
                if (old != null)
                    old.Wait();

                ModbusFile[] Files = { new ModbusFile(61456, 34, 4) };
				ModbusResult res = mb.ReadFiles(Files, Address);

				if (!ModbusEvaluationResult(res))
					return false;
					
				// Of the words read, word 2 becomes Status and word 0 becomes Access.
				status.Status = Files[0].GetData(2);
				status.Access = Files[0].GetData(0);

                return true; 
			});

			return mb.WorkTask;
		}

		public override Task<bool> SetControlWord(ushort control, ushort referencia)
		{
			Task<bool> old = mb.WorkTask;
            mb.WorkTask = Task.Run(() => 
			{ 
				if (old != null)
					old.Wait();

				// control goes into word 0 and referencia into word 1 of the record written.
				ModbusFile[] Files = { new ModbusFile(61456, 4, 2) };
				Files[0].SetData(0, control);
				Files[0].SetData(1, referencia);
				
				ModbusResult res = mb.WriteFiles(Files, Address);
				if (!ModbusEvaluationResult(res))
					return false;
					
                return true; 
			});
			
			return mb.WorkTask;
		}
    }
}
