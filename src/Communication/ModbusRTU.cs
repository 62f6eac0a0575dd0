using System;
using System.Threading.Tasks;

namespace ALVOTOR.Communication
{
	/**
	* \class ModbusRTU
	* \brief  Modbus RTU master na seriovem portu (RS-485 s echem)
	*/
	public class ModbusRTU : IModbus
	{
		/// <summary>
		/// Every device on an adapter gets its own ModbusRTU over the one shared port.
		/// </summary>
		public ModbusRTU(ISerialPort port)
		{
			this.port = port;
		}

		/// <summary>
		/// Port pod protokolem
		/// </summary>
		public ISerialPort port;

		/// <summary>
		/// The queue of requests is the port's, so devices sharing one adapter never talk over
		/// each other.
		/// </summary>
		public Task<bool> WorkTask
		{
			get { return port.WorkTask; }
			set { port.WorkTask = value; }
		}

		/// <summary>
		/// Typ komunikace
		/// </summary>
		public CONNECT_TYPE connectionType
		{
			get { return CONNECT_TYPE.COM; }
		}

		// RTU and TCP carry the same 253-byte PDU, so the limits are those of ModbusTCP.
		public ushort MaxReadInputs
		{
			get { return 250; }
		}

		public ushort MaxReadParams
		{
			get { return 62; }
		}

		public ushort MaxWriteParams
		{
			get { return 61; }
		}

		public ushort MaxReadOneFile
		{
			get { return 248; }
		}

		public ushort MaxWriteOneFile
		{
			get { return 244; }
		}

		/// <summary>
		/// Opakovani pri chybe
		/// </summary>
		public ushort Repeat { get; set; } = 3;

		/// <summary>
		/// Kod posledni Exceptions v Modbus protokolu
		/// </summary>
		public byte LastException { get; set; } = 0;

		ModbusResult Result = ModbusResult.OK;

		byte[] readBuffer;
		byte[] writeBuffer;

		/// <summary>
		/// Data of the request begins after address and function code.
		/// </summary>
		const int offsetbuffer = 2;

		public string GetConnectionName()
		{
			return port.GetConnectionName();
		}

		public string GetConnectionFull()
		{
			return port.GetConnectionFull();
		}

		public bool Create()
		{
			return port.Create();
		}

		public void Destroy()
		{
			port.Destroy();
		}

		public bool Purge()
		{
			return port.Purge();
		}

		/// \brief Udrzuje spojeni otevrene. Vraci vsechny prijate chyby.
		public ModbusResult KeepConnection(byte adr)
		{
			return ModbusResult.OK;
		}

		/// <summary>
		/// CRC-16 of Modbus RTU: start 0xFFFF, reflected polynomial 0xA001, sent low byte first.
		/// </summary>
		public static ushort CRC16(byte[] data, int length)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= data[i];
				for (int b = 0; b < 8; b++)
					crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
			}
			return crc;
		}

		/// <summary>
		/// write and read are the data sizes after the function code; address, function code and
		/// CRC come on top of both.
		/// </summary>
		void initBuffer(byte address, byte func, int write, int read)
		{
			writeBuffer = new byte[write + 4];
			readBuffer = new byte[read + 4];
			writeBuffer[0] = address;
			writeBuffer[1] = func;
		}

		/** \brief Cteni vstupnich registru
		 *  \param start - prvni adresa
		 *  \param count - pocet adres
		 *  \param dara - precitana data
		 *	\param adr - adresa modbus 
		 */
		public ModbusResult ReadInputs(ushort start, ushort count, out ushort[] data, byte adr)
		{
			initBuffer(adr, 0x04, 4, 1 + 2 * count);
			data = new ushort[count];
			writeBuffer[offsetbuffer + 0] = (byte)(start >> 8);
			writeBuffer[offsetbuffer + 1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer + 2] = (byte)(count >> 8);
			writeBuffer[offsetbuffer + 3] = (byte)(count & 0xff);
			execute();
			GetReadRegs(data);
			return Result;
		}

		void GetReadRegs(ushort[] data)
		{
			if (ModbusResult.OK == Result)
			{
				for (int i = 0; i < data.Length; i++)
				{
					data[i] = (ushort)(readBuffer[offsetbuffer + 1 + i * 2] << 8);
					data[i] |= readBuffer[offsetbuffer + 2 + i * 2];
				}
			}
		}

		/** \brief Cteni registru
		 *  \param start - prvni adresa
		 *  \param count - pocet adres
		 *  \param dara - precitana data
		 *	\param adr - adresa modbus 
		 */
		public ModbusResult ReadRegs(ushort start, ushort count, out ushort[] data, byte adr)
		{
			initBuffer(adr, 0x03, 4, 1 + 2 * count);
			data = new ushort[count];
			writeBuffer[offsetbuffer + 0] = (byte)(start >> 8);
			writeBuffer[offsetbuffer + 1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer + 2] = (byte)(count >> 8);
			writeBuffer[offsetbuffer + 3] = (byte)(count & 0xff);
			execute();
			GetReadRegs(data);
			return Result;
		}

		/** \brief Cteni souboru
		*  \param file - pole souboru na cteni
		*	\param adr - adresa modbus 
		*/
		public ModbusResult ReadFiles(ModbusFile[] files, byte adr)
		{
			int count = 0;
			foreach (ModbusFile i in files)
				count += i.Count;

			initBuffer(adr, 0x14, 1 + 7 * files.Length, 1 + 2 * files.Length + 2 * count);
			writeBuffer[offsetbuffer + 0] = (byte)(7 * files.Length);
			for (int i = 0; i < files.Length; i++)
			{
				writeBuffer[offsetbuffer + 1 + i * 7] = 6;
				writeBuffer[offsetbuffer + 2 + i * 7] = (byte)(files[i].File >> 8);
				writeBuffer[offsetbuffer + 3 + i * 7] = (byte)(files[i].File & 0xff);
				writeBuffer[offsetbuffer + 4 + i * 7] = (byte)(files[i].Start >> 8);
				writeBuffer[offsetbuffer + 5 + i * 7] = (byte)(files[i].Start & 0xff);
				writeBuffer[offsetbuffer + 6 + i * 7] = (byte)(files[i].Count >> 8);
				writeBuffer[offsetbuffer + 7 + i * 7] = (byte)(files[i].Count & 0xff);
			}

			execute();

			if (ModbusResult.OK == Result)
			{
				int offs = offsetbuffer;
				if (readBuffer[offs++] != (count * 2 + files.Length * 2))
					return ModbusResult.MishmashData;
				for (int i = 0; i < files.Length; i++)
				{
					if (readBuffer[offs++] != (files[i].Count * 2 + 1))
						return ModbusResult.MishmashData;
					if (readBuffer[offs++] != 6)
						return ModbusResult.MishmashData;
					for (ushort y = 0; y < files[i].Count; y++)
					{
						ushort val = (ushort)(readBuffer[offs++] << 8);
						val |= readBuffer[offs++];
						files[i].SetData(y, val);
					}
				}
			}
			return Result;
		}

		/** \brief Zapis souboru
		*  \param files - pole souboru na zapis
		*	\param adr - adresa modbus 
		*/
		public ModbusResult WriteFiles(ModbusFile[] files, byte adr)
		{
			int count = 0;
			int pos;
			foreach (ModbusFile i in files)
				count += i.Count;

			// The reply echoes the whole request.
			initBuffer(adr, 0x15, 1 + 7 * files.Length + 2 * count, 1 + 7 * files.Length + 2 * count);
			pos = offsetbuffer;
			writeBuffer[pos++] = (byte)(7 * files.Length + 2 * count);
			for (int i = 0; i < files.Length; i++)
			{
				writeBuffer[pos++] = 6;
				writeBuffer[pos++] = (byte)(files[i].File >> 8);
				writeBuffer[pos++] = (byte)(files[i].File & 0xff);
				writeBuffer[pos++] = (byte)(files[i].Start >> 8);
				writeBuffer[pos++] = (byte)(files[i].Start & 0xff);
				writeBuffer[pos++] = (byte)(files[i].Count >> 8);
				writeBuffer[pos++] = (byte)(files[i].Count & 0xff);
				for (ushort a = 0; a < files[i].Count; a++)
				{
					var data = files[i].GetData(a);
					writeBuffer[pos++] = (byte)(data >> 8);
					writeBuffer[pos++] = (byte)(data & 0xff);
				}
			}

			execute();

			if (ModbusResult.OK == Result)
			{
				// Everything between function code and CRC must come back as sent.
				for (pos = offsetbuffer; pos < writeBuffer.Length - 2; pos++)
					if (readBuffer[pos] != writeBuffer[pos])
						return ModbusResult.MishmashData;
			}
			return Result;
		}

		/** \brief Zapis registru
		 *  \param start - prvni adresa
		 *  \param data - zapisovana data
		 *	\param adr - adresa modbus 
		 */
		public ModbusResult WriteRegs(ushort start, ushort[] data, byte adr)
		{
			// The reply repeats start address and quantity.
			initBuffer(adr, 0x10, 5 + 2 * data.Length, 4);
			writeBuffer[offsetbuffer + 0] = (byte)(start >> 8);
			writeBuffer[offsetbuffer + 1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer + 2] = (byte)(data.Length >> 8);
			writeBuffer[offsetbuffer + 3] = (byte)(data.Length & 0xff);
			writeBuffer[offsetbuffer + 4] = (byte)(2 * data.Length);
			for (int i = 0; i < data.Length; i++)
			{
				writeBuffer[offsetbuffer + 5 + 2 * i] = (byte)(data[i] >> 8);
				writeBuffer[offsetbuffer + 6 + 2 * i] = (byte)(data[i] & 0xff);
			}
			execute();
			if (ModbusResult.OK == Result)
			{
				for (int i = offsetbuffer; i < offsetbuffer + 4; i++)
					if (readBuffer[i] != writeBuffer[i])
						return ModbusResult.MishmashData;
			}
			return Result;
		}

		/// <summary>
		/// Up to Repeat tries. A port error (write or echo), no reply, a bad CRC or a wrong length
		/// tries again, since the line may have been disturbed; an exception reply or a reply of
		/// another address or function ends at once.
		/// </summary>
		void execute()
		{
			ushort crc = CRC16(writeBuffer, writeBuffer.Length - 2);
			writeBuffer[writeBuffer.Length - 2] = (byte)(crc & 0xff);
			writeBuffer[writeBuffer.Length - 1] = (byte)(crc >> 8);

			for (ushort loc = 0; loc < Repeat; loc++)
			{
				uint read = 0;
				if (!port.WriteReadMB(writeBuffer, readBuffer, ref read))
				{
					Result = ModbusResult.PortError;
					continue;
				}
				if (read == 0)
				{
					Result = ModbusResult.Timeout;
					continue;
				}
				// prijaty CRC
				if (read < 4 || CRC16(readBuffer, (int)read - 2) != (readBuffer[read - 2] | readBuffer[read - 1] << 8))
				{
					Result = ModbusResult.CRCerror;
					continue;
				}
				// overime si adresu a funkci
				if (readBuffer[0] != writeBuffer[0] || (readBuffer[1] & 0x7F) != writeBuffer[1])
				{
					Result = ModbusResult.MishmashData;
					break;
				}
				// chybova odpoved xx83
				if ((readBuffer[1] & 0x80) != 0 && read == 5)
				{
					LastException = readBuffer[2];
					Result = ModbusResult.Exception;
					break;
				}
				// delka podle dekodovani: datalen + 5, zapis registru ma pevnou delku 8
				int decoded = (writeBuffer[1] == 0x10) ? 8 : readBuffer[2] + 5;
				if (read != decoded || read != readBuffer.Length)
				{
					Result = ModbusResult.WrongLength;
					continue;
				}
				Result = ModbusResult.OK;
				break;
			}
		}
	}
}
