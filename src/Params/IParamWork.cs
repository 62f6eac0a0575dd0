using System.Collections.Generic;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.User;

namespace ALVOTOR.Params
{
	/// <summary>
	/// Device-level operations for the service tool; each async call reports success as a bool and
	/// fills the passed-in value objects.
	/// </summary>
	public interface IParamWork
	{
		// Device prirazene
		DeviceDef device { get; set; }
		// Priznak, ze se ma pouzit upload
		bool useUpload { get; }
		// Priznak, ze se ma pouzit DLOG
		bool useDlog { get; }
		// Priznak, ze se ma pouzit BMS
		bool useBms { get; }
		// Priznak, ze se ma pouzit Endat pro encoder ziskavani dat z rezolveru
		bool useEndat { get; }
		// Priznak, ze se ma pouzit FPGA
		bool useFpga { get; }
		// Je utvoreno spojeni
		bool isConnection { get; }
		// Typ connectionu
		CONNECT_TYPE connectionType { get; }
		// Hned zacina volat
		Task<bool> KeepConnection();
		// address z Perst.1 - nezbytne!
		Task<bool> GetAddress(ActiveAddress address);
		// Status slave device pro zobrazeni stavu
		Task<bool> GetStatus(StatusDev status);
		// Posila pouze password pokud je (jen pro Mod/Eth)
		Task<bool> SetPassword(uint password);
		// Posila CW, pokud je Pause - posila referenci jinak CW
		Task<bool> SetControlWord(ushort control, ushort referencia);
		// Cteni
		Task<bool> GetParam(ParamValue par);
		/// <summary>
		/// Batch forms take a list so that one request can cover several parameters.
		/// </summary>
		Task<bool> GetParams(List<ParamValue> par);
		// Nastavovani
		Task<bool> SetParam(ParamValue par);
		/// <summary>
		/// The SetParams batch writes a whole list together, unlike the per-parameter SetParam
		/// above.
		/// </summary>
		Task<bool> SetParams(List<ParamValue> par);
		// Cte vsechny definovane paramatry vsech obrazovek (CPU1 i CPU2)
		Task<bool> ReadParams(ParamValues par, ProgressIndikator prog);
		// Zapisuje vsechny definovane paramatry vsech obrazovek (CPU1 i CPU2) - pokud se nepouziva cache zapisuji se stale parametry 
		Task<bool> WriteParams(ParamValues par, ProgressIndikator prog, bool cache = true);
		// Cte vsechny definovane paramatry Historie
		Task<bool> ReadHistory(HistoryValues his, ProgressIndikator prog);
		// Cte vsechny definovane paramatry BMS
		Task<bool> ReadBms(BmsValues bms, ProgressIndikator prog);
		// Cte vsechny definovane paramatry FPGA
		Task<bool> ReadFpga(FpgaValues fpga, ushort type, ProgressIndikator prog);
		// Cte vsechny definovane paramatry DLOG
		Task<bool> ReadDlog(ParamValues dlog);
		// Zjisti jestli DLOG je running ostatni data pouzita pro zobrazeni vsech parametru z DSP
		Task<bool> GetDlogSW(DlogSW status, bool useValueType);
		// Nastavuje control word dlog
		Task<bool> SetDlogCW(ushort cw);
		// Command mode
		Task<bool> SendCommand(string command);
		/// <summary>
		/// Sends raw words to a given CPU and address; with useWait it waits for the device to
		/// finish and puts the outcome in result.
		/// </summary>
		Task<bool> SendCommand(ushort cpu, uint adr, ushort[] data, bool useWait, Value_ result);
		// Write memory
		Task<bool> WriteMemory(ushort cpu, Tools.MemoryDataWord mem, ProgressValue prog);
		// Erase memory
		Task<bool> EraseMemory(ushort cpu, uint sector, Value_ result, ProgressValue prog);

		// Vraci nazev portu pouzity v connection (jen pro serial - pouzito pouze na ukonceni sekvence)
		string GetConnectionName { get; }
		// Vraci jmeno connection dlouhe - pouzito pouze na ciselniky pro vyber
		string GetConnectionFull { get; }
		// Vrari status otevreni port a je utvoreno pripravna
		string GetStateConnection();
		// Pouzite: OnConnect
		bool Create();
		/// <summary>
		/// Must follow Create to release the connection; Purge is for recovering after errors, not
		/// for closing.
		/// </summary>
		void Destroy();
		// Pouzito: CheckConnection
		bool Purge();
	}

	/// <summary>
	/// VALUE marks a logged item read as a parameter value rather than as a fixed-width number.
	/// </summary>
	public enum DLOG_TYPE { INT16, INT32, FLOAT32, VALUE }
	public enum MASK_INDEX { RUN, ERROR, WARNING }
	public enum ParamFormat { Current, Save, Other, Slovak, English, Polish }
	public enum ParamSource { Online, Default }
	public enum STATE_ID { SW, SADA, ERROR_DESC }
}
