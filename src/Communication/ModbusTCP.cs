using System;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace ALVOTOR.Communication
{
	/**
	* \class ModbusTCP
	* \brief  ModbusTCP protokol, lze pouzit pro PLC komunikaci s S7
	*/
	public class ModbusTCP : IModbus
	{

        public ModbusTCP(string IPaddress, ushort port)
        {
            this.IP=IPaddress;
            this.port=port;
            client= null;
        }

        /// <summary>
        /// task generic
        /// </summary>
        public Task<bool> WorkTask { get; set; }

        /// <summary>
        /// Typ komunikace
        /// </summary>
        public CONNECT_TYPE connectionType
        {
            get { return CONNECT_TYPE.TCP; }
        }

        /// <summary>
        /// Maximalni pocet reg vstupu, ktere se daji precist
        /// </summary>
        public ushort MaxReadInputs
        {
            // Caps that keep each request within one Modbus frame; callers split larger transfers
            // to fit.
            get { return 250; }
        }

        /// <summary>
        /// Maximalni pocet parametru, ktere se daji precist
        /// </summary>
		public ushort MaxReadParams
		{
			get { return 62; }
		}

        /// <summary>
        /// Maximalni pocet parametru, ktere se daji zapsat
        /// </summary>
		public ushort MaxWriteParams
		{
			get { return 61; }
		}

		/// <summary>
        /// Maximalni pocet Bytu na jeden modul, ktere se daji precist
        /// </summary>
        public ushort MaxReadOneFile
        {
            get { return 248; }
        }

        /// <summary>
        /// Maximalni pocet Bytu na jeden soubor, ktere se daji zapsat
        /// </summary>
        public ushort MaxWriteOneFile
        {
            get { return 244; }
        }

		/// <summary>
		/// Pocatecni index bufferu nasledujici data
		/// </summary>
		public ushort offsetbuffer
		{
			// Bytes 0-7 are the 7-byte MBAP header plus the function code; payload starts at 8.
			get { return 8; }
		}

        /// <summary>
        /// Opakovani pri chybe
        /// </summary>
        public ushort Repeat { get; set; } = 3;

        /// <summary>
        /// Transaction id, raised after every request and wrapping at 65535; a reply must echo it.
        /// </summary>
        ushort Ident = 0;

        /// <summary>
        /// Pocet odeslanych zprav
        /// </summary>
        public uint CountSend = 0;

        /// <summary>
        /// Pocet prijatych zprav
        /// </summary>
        public uint CountReceive = 0;

        /// <summary>
        /// Pocet spatnych CRC zprav
        /// </summary>
        public uint CountCRC = 0;

        /// <summary>
        /// Pocet Exceptions
        /// </summary>
        public uint CountException = 0;

        /// <summary>
        /// Kod posledni Exceptions v Modbus protokolu
        /// </summary>
        public byte LastException { get; set; } = 0;

        /// <summary>
        /// Pocet spatnych timeout
        /// </summary>
        public uint CountTimeOut = 0;

        /// <summary>
        /// Pocet spatnych socket errors
        /// </summary>
        public uint CountSocketError = 0;

        ModbusResult Result = ModbusResult.OK;

        /// <summary>
        /// Pocet komunikacnich chyb celkem
        /// </summary>
        public uint CountCommunicationError = 0;

		/// \brief Udrzuje spojeni otevrene. Vraci vsechny prijate chyby.
        public ModbusResult KeepConnection(byte adr)
		{
			return ModbusResult.OK;
		}

		byte[] readBuffer;
		byte[] writeBuffer;

		/// <summary>
		/// write and read are payload sizes after the function code. The length field counts unit
		/// id and function code as well, hence write + 2: a register read with 4 payload bytes
		/// sends length 6.
		/// </summary>
		void initBuffer(byte address, byte func, int write, int read)
		{
			writeBuffer = new byte[write+8];
			readBuffer = new byte[read+8];
			
			writeBuffer[0] = (byte)(Ident >> 8);
            writeBuffer[1] = (byte)(Ident & 0xff);
			writeBuffer[2] = 0;	//PLC
			writeBuffer[3] = 0;	//PLC
			writeBuffer[4] = (byte)((write+2) >> 8);
			writeBuffer[5] = (byte)((write+2) & 0xff);
			writeBuffer[6] = address;
			writeBuffer[7] = func;

            Ident++;
			
		}

        /// <summary>
        /// IP adresa
        /// </summary>
        public string IP;

        /// <summary>
        /// port ip adresy
        /// </summary>
        public ushort port;


        /** \brief Cteni vstupnich registru
         *  \param start - prvni adresa
         *  \param count - pocet adres
         *  \param dara - precitana data
		 *	\param adr - adresa modbus 
         */
        public ModbusResult ReadInputs(ushort start, ushort count, out ushort[] data, byte adr)
		{
			// The reply payload is one byte count plus two bytes per register; for 10 registers
			// that is 21 bytes after the function code.
			initBuffer(adr, 0x04,  4, 1+2*count);

			data = new ushort[count];
			
			writeBuffer[offsetbuffer+0] = (byte)(start >> 8); 
			writeBuffer[offsetbuffer+1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer+2] = (byte)(count >> 8);
			writeBuffer[offsetbuffer+3] = (byte)(count & 0xff);
			
			execute();
			
			GetReadRegs(data);
			
			return Result;

		}

		/// <summary>
		/// Registers arrive big-endian after the byte count; nothing is changed unless the last
		/// exchange was OK.
		/// </summary>
		void  GetReadRegs(ushort[] data)
		{
			if (ModbusResult.OK == Result)
			{
				for (int i = 0; i < data.Length; i++)
				{
					data[i]  = (ushort)(readBuffer[offsetbuffer+1+i*2] << 8);
					data[i] |= readBuffer[offsetbuffer+2+i*2];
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
			initBuffer(adr, 0x03,  4, 1+2*count);

			data = new ushort[count];
			
			writeBuffer[offsetbuffer+0] = (byte)(start >> 8); 
			writeBuffer[offsetbuffer+1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer+2] = (byte)(count >> 8);
			writeBuffer[offsetbuffer+3] = (byte)(count & 0xff);
			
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
            {
                count += i.Count;
            }

			// Each sub-request is 7 bytes; each file in the reply adds a length byte and a
			// reference-type byte besides its data.
			initBuffer(adr, 0x14, 1+7*files.Length, 1 + 2*files.Length + 2*count);
			
            // The byte count must fit one byte, so at most 36 files fit in one request.
            writeBuffer[offsetbuffer+0] = (byte)(7*files.Length);
		
			for (int i = 0; i < files.Length; i++)
			{
                // Reference type 6 is the only value the file functions accept.
                writeBuffer[offsetbuffer + 1 + i*7] = 6;
                writeBuffer[offsetbuffer + 2 + i*7] = (byte)(files[i].File >> 8);
				writeBuffer[offsetbuffer + 3 + i*7] = (byte)(files[i].File & 0xff);
                writeBuffer[offsetbuffer + 4 + i*7] = (byte)(files[i].Start >> 8);
				writeBuffer[offsetbuffer + 5 + i*7] = (byte)(files[i].Start & 0xff);
                writeBuffer[offsetbuffer + 6 + i*7] = (byte)(files[i].Count >> 8);
				writeBuffer[offsetbuffer + 7 + i*7] = (byte)(files[i].Count & 0xff);
			}
            
        	execute();

            if (ModbusResult.OK == Result)
			{
				int offs = offsetbuffer;
                
				// The reply byte count must be 2 bytes per word plus 2 per file; for one file of 4
				// words, 10. A mismatch stops before any data is stored.
				if (readBuffer[offs++] != (count*2+files.Length*2))
					return ModbusResult.MishmashData;

                for (int i = 0; i < files.Length; i++)
                {
                    if (readBuffer[offs++] != (files[i].Count*2+1))
                        return ModbusResult.MishmashData;

                    if (readBuffer[offs++] != 6)
                        return ModbusResult.MishmashData;

                    for (ushort y = 0; y < files[i].Count; y++)
                    {
                        ushort val;

                        val = (ushort)(readBuffer[offs++] << 8);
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
            {
                count += i.Count;
            }

			// The write-file reply echoes the whole request, so it has the same length as the
			// request.
			initBuffer(adr, 0x15, 1+7*files.Length + 2*count,  1+7*files.Length + 2*count);
		
			pos = offsetbuffer;
			
			writeBuffer[pos++] = (byte)(7*files.Length + 2*count);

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
				pos = offsetbuffer;
				// Each echoed header and word is compared with what was sent; any difference gives
				// MishmashData even though the frame itself was valid.
				if (readBuffer[pos++] != 7*files.Length + 2*count)
					return ModbusResult.MishmashData;

               for (ushort y = 0; y < files.Length; y++)
               {
					
					if (readBuffer[pos++] != 6)
						return ModbusResult.MishmashData;
					
					ushort val;
					
					val = (ushort)(readBuffer[pos++] << 8);
					val |= readBuffer[pos++];
					
					if (val != files[y].File)
						return ModbusResult.MishmashData;
					
					val = (ushort)(readBuffer[pos++] << 8);
					val |= readBuffer[pos++];
					if (val != files[y].Start)
						return ModbusResult.MishmashData;
					
					val = (ushort)(readBuffer[pos++] << 8);
					val |= readBuffer[pos++];
					if (val != files[y].Count)
						return ModbusResult.MishmashData;

					for (ushort i = 0; i < files[y].Count; i++)
					{
						val = (ushort)(readBuffer[pos++] << 8);
						val |= readBuffer[pos++];
						if (val != files[y].GetData(i))
							return ModbusResult.MishmashData;
					}
				}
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
			// The reply only repeats start address and quantity, so it is 4 payload bytes and is
			// not compared here.
			initBuffer(adr, 0x10, 5+2*data.Length,  4);
			
			writeBuffer[offsetbuffer+0] = (byte)(start >> 8);
			writeBuffer[offsetbuffer+1] = (byte)(start & 0xff);
			writeBuffer[offsetbuffer+2] = (byte)(data.Length >> 8);
			writeBuffer[offsetbuffer+3] = (byte)(data.Length & 0xff);
			writeBuffer[offsetbuffer+4] = (byte)(2 * data.Length);
			for (int i = 0; i < data.Length; i++)
			{
				writeBuffer[offsetbuffer+5+2*i] = (byte)(data[i] >> 8);
				writeBuffer[offsetbuffer+6+2*i] = (byte)(data[i] & 0xff);
			}
			
			execute();
			
			return Result;

		}

		/// <summary>
		/// Up to Repeat tries, but only a timeout or a failed connect tries again. A reply with a
		/// bad id, length, function or an exception code ends the loop at once, since sending again
		/// would not change it.
		/// </summary>
		void execute()
		{
			int read = 0;
			ushort loc = 0;
			
			while (loc < Repeat)
			{						
			
				CountSend++;
				
				if (Open())
				{
					try
					{
						// A reply that came after its request had timed out is dropped before sending.
						while (stream.DataAvailable)
							stream.Read(readBuffer, 0, readBuffer.Length);
						stream.Write(writeBuffer, 0, writeBuffer.Length);
						read = stream.Read(readBuffer, 0, readBuffer.Length);
						// A reply may come in several segments: read on up to the length in its header.
						int part = read;
						while (part > 0 && read < (read < 6 ? 6 : Math.Min(readBuffer.Length, 6 + (readBuffer[4] << 8 | readBuffer[5]))))
						{
							part = stream.Read(readBuffer, read, readBuffer.Length - read);
							read += part;
						}
					}
					catch
					{
						read = 0;
					}

					if (read >= 9)
					{
						CountReceive++;

						// overime si ident a verzi Modbus protokolu
						if (writeBuffer[0] != readBuffer[0] || writeBuffer[1] != readBuffer[1] || readBuffer[2] != 0 || readBuffer[3] != 0)
						{
							CountSocketError++;
							Result = ModbusResult.SocketError;
							break;	//neplatna odpoved
						}

						// overime si delku odpovedi
						var rlen = (ushort)(readBuffer[4] << 8 | readBuffer[5]);
						// The reply must fill the expected buffer exactly, and its header length
						// must equal the buffer size minus the 6 bytes before the length field.
						// An exception reply (function | 0x80, 9 bytes) is shorter and is taken below.
						if ((readBuffer[offsetbuffer-1] < 0x80) && ((read != (readBuffer.Length)) || (rlen != (readBuffer.Length-6))))
						{
                            Result = ModbusResult.WrongLength;
							break; 	// spatna delka zpravy
						}
						// overime si jednoznacnou identifikaci funkci mezi dotazem a odpovedi
						if (readBuffer[offsetbuffer-2] != writeBuffer[offsetbuffer-2])
						{
							Result = ModbusResult.MishmashData;
							break;	//neplatna odpoved
						}
						// overime si, zda nedoslo k chybove odpovedi
						if (readBuffer[offsetbuffer-1] >= 0x80)
						{
							CountException++;
							LastException = readBuffer[offsetbuffer];
							Result = ModbusResult.Exception;
							break;	// doslo k Exception Modbus protokolu
						}
						Result = ModbusResult.OK;
						break;
					}
					else
					{
						if (readBuffer.Length > 0)
						{
							CountTimeOut++;
							Result = ModbusResult.Timeout;
						}
					}
				}
				else
				{
					CountSocketError++;
					Result = ModbusResult.SocketError;
				}
				
				loc++;
			}
		}

        /// <summary>
        /// Instances shared per IP and port so several users reuse one socket; count tracks how
        /// many Create calls are still open.
        /// </summary>
        static List<ModbusTCP> Opened = new List<ModbusTCP>();
    	NetworkStream stream;
        TcpClient client;

        /// <summary>
        /// Dohleda podle zadane TCP adresy.
        /// </summary>
        /// <param name="IP">TCP adresa</param>
        /// <param name="port">port tcp adresy</param>
        /// <returns>Pokud tato existuje, vrati <see cref="ModbusTCP"/> se zadanou adresou.</returns>
        public static ModbusTCP GetTCPByIP(string IP, ushort port)
        {
            // A match found here is returned as is; a new instance joins Opened only when Create
            // is called on it.
            for (int i = 0; i < Opened.Count; i++)
            {
                if (Opened[i].IP == IP && Opened[i].port == port)
                    return Opened[i];
            }
            return new ModbusTCP(IP, port);
        }
		int count;

        public string GetConnectionName()
        {
            return IP + ":" + port.ToString();
        }

        public string GetConnectionFull()
        {
            return IP + ":" + port.ToString();
        }

        public bool Open()
        {
            if (client == null || client.Connected == false)
            {
                if (client != null)
                    client.Close();
                try
                {
                    client = new TcpClient();
                    // IPAddress.Parse throws on host names, and the catch turns that into a failed
                    // open, so IP must be a literal address.
                    client.Connect(IPAddress.Parse(IP), port);
                    stream = client.GetStream();
                    // A 100 ms read timeout; slower replies count as timeouts and are sent again.
                    stream.ReadTimeout = 100;
                }
                catch
                {
                    client.Close();
                    client = null;
                    return false;
                }
            }
			return true;
		}

		/// <summary>
		/// The first Create registers this instance in Opened; each Create must be paired with one
		/// Destroy.
		/// </summary>
		public bool Create()
		{
			if (count == 0)
				Opened.Add(this);
			count++;
			return Open();
		}

		public void Destroy()
		{
			count--;
			// The socket closes and the instance leaves Opened only when the last user has called
			// Destroy.
			if (count == 0)
			{
				if (client != null)
					client.Close();
				client = null;
				Opened.Remove(this);
			}
		}

    	public bool Purge()
		{
		    return true;
		}

	}
}
