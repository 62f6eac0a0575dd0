using System.Threading.Tasks;

namespace ALVOTOR.Communication
{
	/// <summary>
	/// Raw byte port beneath the serial Modbus link; it checks the echo of sent bytes before
	/// reading the reply.
	/// </summary>
	public interface ISerialPort
	{
		// Vraci true pokud je prave bezici Thread
		Task<bool> WorkTask { get; set; }
		// Vykonna utility jako OnConnect atd..
		bool Create();
		void Destroy();
		bool Purge();
		// Vraci jmeno connection - pouzito pouze na ukonceni sekvence
		string GetConnectionName();
		// Vraci jmeno connection dlouhe - pouzito pouze na ciselniky pro vyber
		string GetConnectionFull();
		// Zapise write a pokud je read, tak ceka na echo (kontroluje jen prvni byte echo) a nasledne 256ms na read
		bool WriteReadMB(byte[] write, byte[] read, ref uint readCount);
		// Zapise data a kontroluje, jestli echo je to stejne jako source - nacte pouze jeden byte
		bool WriteByteEcho(byte data);
	}

	/// <summary>
	/// Exception means the slave answered with an exception frame, and its code is in
	/// IModbus.LastException.
	/// </summary>
	public enum ModbusResult
	{
		OK,
		PortError,		// Chyba na portu smula
		CRCerror,		// Chyba v prijatym CRC
		WrongLength,	// Delka prijateho packetu neodpovida delce po dekodovani (datalen + 5)
		Timeout,		// Timeout cas prekrocel
		Exception,      // xx83 vraci chybu v LastException
		/// <summary>
		/// Length and CRC were correct but the address or content does not match the request.
		/// </summary>
		MishmashData,   // Prisla data ale nekryje se adresa a jine neccekavane data
		SocketError     // Obdoba
	}

	/// <summary>
	/// Parameterless callback used inside the communication layer.
	/// </summary>
	internal delegate void funcProcess();
}
