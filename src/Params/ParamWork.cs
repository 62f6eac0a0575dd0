/*
 * Gives a base IParamWork that reaches no device. Every operation returns a Task.Run task that
 * completes true. Parameter reads and writes go to device.Params with ParamSource.Online.
 * GetAddress reports 1 and GetStatus reports status 0 with SetAccess(3, 0). History, BMS, FPGA,
 * dlog, command and memory operations leave their arguments untouched. Virtual members are the
 * points a derived class overrides, while the feature flags are fixed: only isConnection is true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using ALVOTOR.User;
using ALVOTOR.Tools;
using ALVOTOR.Communication;

namespace ALVOTOR.Params
{


	public class ParamWork : IParamWork
	{
		/// <summary>
		/// Returned unchanged by both GetConnectionName and GetConnectionFull.
		/// </summary>
		private string Name;

        public byte Address {get;set;}
        public DeviceDef device {get;set;}
        public CONNECT_TYPE connectionType { get; private set; }

        /// <summary>
        /// Get-only and not virtual, so these values hold for every instance.
        /// </summary>
        public bool useUpload { get; } = false;
        public bool useDlog { get; } = false;
        public bool useEndat { get; } = false;
        public bool useBms { get; } = false;
        public bool useFpga { get; } = false;
        public bool isConnection { get; } = true;


        /// <summary>
        /// Address and device can be reassigned later; connectionType is set only here.
        /// </summary>
        public ParamWork(  byte Address, DeviceDef dev, string Name, CONNECT_TYPE Type)
        {
            this.Address = Address;
            this.device = dev;
            this.Name = Name;
            this.connectionType = Type;
        }

        /// <summary>
        /// No connection is checked; the task simply completes true on a thread-pool thread.
        /// </summary>
        public virtual Task<bool> KeepConnection()
		{
			return Task.Run(()=> 
			{ 
				return true; 
            });
        }

		public virtual Task<bool> GetAddress(ActiveAddress address)
		{
			return Task.Run(()=>
			{
				address.Address = 1;
                return true; 
			});
		}

		public virtual Task<bool> GetStatus(StatusDev status)
		{
			return Task.Run(()=>
			{
				status.Status = 0;
				status.SetAccess(3, 0);
                return true; 
			});
		}

		public virtual Task<bool> SetPassword(uint password)
		{
			return Task.Run(() =>
			{
				return true;
			});
		}

		public virtual Task<bool> SetControlWord(ushort control, ushort referencia)
		{
			return Task.Run(() =>
			{
				return true;
			});
		}

        public virtual Task<bool> GetParam(ParamValue par)
		{
			return Task.Run(()=>
			{
				// device is dereferenced only when the task runs, so it must be set by then or the
				// task faults.
				par.Value.Uint = device.Params.GetValue(par.Id, par.Sada, ParamSource.Online);
				return true;
			});
		}

		public virtual Task<bool> GetParams(List<ParamValue> par)
		{
			return Task.Run(()=>
			{
				// Values are filled in list order; the list must not change while the task runs.
				for (int i = 0; i < par.Count; i++)
				{
					par[i].Value.Uint = device.Params.GetValue(par[i].Id, par[i].Sada, ParamSource.Online);
				}
				return true;
			});
		}
				
		public virtual Task<bool> SetParam(ParamValue par)
		{
			return Task.Run(() =>
			{
				// The value is stored into device.Params as the online value, not sent anywhere.
				device.Params.SetValue(par, ParamSource.Online);
				return true;
			});
		}

		public virtual Task<bool> SetParams(List<ParamValue> par)
		{
			return Task.Run(() =>
			{
				for (int i = 0; i < par.Count; i++)
				{
					device.Params.SetValue(par[i], ParamSource.Online);
				}
				return true;
			});
		}

        public virtual Task<bool> ReadParams(ParamValues par, ProgressIndikator prog)
		{
			return Task.Run(()=>
			{
				// prog is not used; the whole set is handled by one GetValues call.
				device.Params.GetValues(par, ParamSource.Online);
				return true;
			});
		}

        public virtual Task<bool> WriteParams(ParamValues par, ProgressIndikator prog, bool cache)
		{
			return Task.Run(()=>
			{
				// prog and cache are ignored here.
				device.Params.SetValues(par, ParamSource.Online);
				return true;
			});
		}

		/// <summary>
		/// his is left as given; only the true result is produced.
		/// </summary>
		public virtual Task<bool> ReadHistory(HistoryValues his, ProgressIndikator prog)
		{
			return Task.Run(()=>
			{
				return true;
			});
		}

		public virtual Task<bool> ReadBms(BmsValues bms, ProgressIndikator prog)
		{
			return Task.Run(()=>
			{
				return true;
			});
		}

		public virtual Task<bool> ReadFpga(FpgaValues fpga, ushort type, ProgressIndikator prog)
		{
			return Task.Run(()=>
			{
				return true;
			});
		}

		public virtual Task<bool> ReadDlog(ParamValues dlog)
		{
			return Task.Run(()=>
            {
                return true;
            });
        }

        public virtual Task<bool> GetDlogSW(DlogSW status, bool useValueType)
        {
            return Task.Run(() =>
            {
                return true;
            });
        }

        public virtual Task<bool> SetDlogCW(ushort cw)
        {
            return Task.Run(() =>
            {
                return true;
            });
        }

        public virtual Task<bool> SendCommand(string command)
		{
			return Task.Run(()=>
            {
                return true;
            });
		}

		/// <summary>
		/// result is not written, and data and useWait are ignored.
		/// </summary>
		public virtual Task<bool> SendCommand(ushort cpu, uint adr, ushort[] data, bool useWait, Value_ result)
		{
			return Task.Run(()=>
            {
                return true;
            });
		}

		public virtual Task<bool> WriteMemory(ushort cpu, MemoryDataWord mem, ProgressValue prog)
		{
			return Task.Run(()=>
            {
                return true;
            });
		}

		public virtual Task<bool> EraseMemory(ushort cpu, uint sector, Value_ result, ProgressValue prog)
		{
			return Task.Run(()=>
            {
                return true;
            });
        }

        public string GetConnectionName
		{
				get{ return Name; }
		}

        public string GetConnectionFull
		{
				get { return Name; }
		}

        /// <summary>
        /// Always an empty string, as this class keeps no connection state.
        /// </summary>
        public string GetStateConnection()
        {
            return "";
        }

		/// <summary>
		/// Create, Destroy and Purge do nothing; Create and Purge report success.
		/// </summary>
		public bool Create()
		{
			return true;
		}

		public void Destroy()
		{
		}
    	public bool Purge()
		{
			return true;
		}
        
	}
}
