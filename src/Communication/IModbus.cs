using System.Threading.Tasks;

namespace ALVOTOR.Communication
{
	/// <summary>
	/// Transport-neutral Modbus link to one controller; every call takes the slave address and
	/// returns a ModbusResult instead of throwing.
	/// </summary>
	public interface IModbus
	{
		// Vraci true pokud je prave bezici Thread
		Task<bool> WorkTask { get; set; }
		// Kod chyby Modbus
		byte LastException { get; set; }
		// Typ connectionu
		CONNECT_TYPE connectionType { get; }
		// Maximalni pocet registru pro cteni i zapis - parametry
		ushort MaxReadParams { get; }
		/// <summary>
		/// Register counts per request; callers split longer blocks into chunks no larger than
		/// these limits.
		/// </summary>
		ushort MaxWriteParams { get; }
		// Maximalni pocet registru pro cteni - stavy
		ushort MaxReadInputs { get; }
		// Maximalni pocet registru pro cteni i zapis jednoho file
		ushort MaxReadOneFile { get; }
		/// <summary>
		/// Record limits for one file in function 20 and 21 transfers, kept separate from the
		/// register limits.
		/// </summary>
		ushort MaxWriteOneFile { get; }
		// Vraci jmeno connection - pouzito pouze na ukonceni sekvence
		string GetConnectionName();
		// Vraci jmeno connection dlouhe - pouzito pouze na ciselniky pro vyber
		string GetConnectionFull();
		// Vykonna utility jako OnConnect atd..
		bool Create();
		void Destroy();
		// Vycisti buffery a pripravy connectin k cinnosti po chybe
		bool Purge();
		/// <summary>
		/// Lets the link stay open between requests; the result tells whether the slave still
		/// answers.
		/// </summary>
		ModbusResult KeepConnection(byte adr);
		// Cte Input registry
		ModbusResult ReadInputs(ushort start, ushort count, out ushort[] data, byte adr);
		// Cte Hold registry
		ModbusResult ReadRegs(ushort start, ushort count, out ushort[] data, byte adr);
		// Cte files procedurou 20
		ModbusResult ReadFiles(ModbusFile[] files, byte adr);
		// Zapisuje file procedurou 21
		ModbusResult WriteFiles(ModbusFile[] files, byte adr);
		// Zapisuje do Holdov
		ModbusResult WriteRegs(ushort start, ushort[] data, byte adr);
	}
}
