/*
 * Carries Modbus-style register and file requests to a PLC over the S7 protocol. It writes each
 * request into a per-client record inside a data block, then polls that record for the
 * controller's answer. Each public request method sizes and fills the buffers through initBuffer,
 * then calls execute. execute claims a record through Open, writes the request, bumps a
 * transaction counter, waits for the controller to echo it, checks the write and read status words
 * and finally copies the reply area back. Instances are shared per IP and block through a static
 * list with reference counting in Create and Destroy. Result, the buffers and the counters are
 * instance state, so one request must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Sharp7;
using System.Threading.Tasks;

namespace ALVOTOR.Communication
{
    /// <summary>
    /// Inherits the Sharp7 client, so Connected, ConnectTo, ReadArea, WriteArea and Disconnect
    /// below act on this same S7 connection; the Count* fields are running statistics updated by
    /// every request.
    /// </summary>
    class ModbusSnap7 : S7Client, IModbus
    {



        #region Параметры и свойства
        public CONNECT_TYPE connectionType => CONNECT_TYPE.PLC;
        public Task<bool> WorkTask { get; set; }
        // максимальное количество регистров в одном запросе
        public ushort MaxReadParams { get; } = 60;
        public ushort MaxWriteParams { get; } = 59;
        public ushort MaxReadInputs { get; } = 244;
        public ushort MaxReadOneFile { get; } = 243;
        public ushort MaxWriteOneFile { get; } = 239;

        /// <summary>
        /// Number of attempts execute makes for the whole transaction, and separately for fetching
        /// the reply area; with 0 no attempt is made and Result keeps the value from the previous
        /// call.
        /// </summary>
        public ushort Repeat { get; set; } = 3;

        // буфер для чтения
        private byte[] readBuffer;

        // буфер для записи
        private byte[] writeBuffer;

        // адрес для отправки заголовка
        private byte[] writeHeader = new byte[WRITE_HEADER_SIZE];

        // идентификатор транзакции
        private byte Ident = 0;

        // IP контроллера
        public String IP;

        // Блок данных, используемый для связи
        public int DB;

        // Номер записи, занятый программой
        private Int16 record;

        // Последняя команда
        private UInt16 command;
        /// <summary>
        /// Bit flags OR-ed into the 16-bit command word at bytes 0-1 of writeBuffer. execute reads
        /// WRITE, WRITE_STOP and READ back to decide which status words to check and whether to
        /// fetch the reply. For example, ReadInputs sends 1|2|4|8 = 15 while WriteRegs sends 1|4 =
        /// 5. INPUT and CONNECT are both 0, so KeepConnection sends a command with no flags.
        /// </summary>
        private const UInt16 COMMAND_INPUT = 0;
        private const UInt16 COMMAND_HOLDING = 1;
        private const UInt16 COMMAND_READ = 2;
        private const UInt16 COMMAND_WRITE = 4;
        private const UInt16 COMMAND_WRITE_STOP = 8;
        private const UInt16 COMMAND_CONNECT = 0;
        private const UInt16 COMMAND_DISCONNECT = 16;

        /// <summary>
        /// Data block layout: up to 3 records of 276 bytes, record i starting at 276*i. Inside a
        /// record, bytes 0-7 are the status polled by execute, bytes 10-11 the header (Ident,
        /// device address), byte 12 onward the command block (8 fixed bytes plus payload), and the
        /// reply is read from offset 20; e.g. record 1 is polled at 276 and its command goes to
        /// 288.
        /// </summary>
        private const UInt16 MAX_CONNECTION = 3;
        private const UInt16 CONNECTION_SIZE = 276;
        private const UInt16 WRITE_OFFSET = 12;
        private const UInt16 WRITE_SIZE = 8;
        /* для счёта новой команды
         * ибо Call надо засекать по его изменению*/
        private const ushort WRITE_HEADER_OFFSET = 10;
        private const ushort WRITE_HEADER_SIZE = 2;
        private const UInt16 READ_OFFSET = 0;
        private const UInt16 READ_SIZE = 8;
        private const UInt16 BUFFER_OFFSET = 20;

        /// <summary>
        /// Status words copied from bytes 4-5 and 6-7 of the record, high byte first, once the
        /// Ident is echoed; execute treats 0 as success and maps other values to Result and the
        /// error counters.
        /// </summary>
        public UInt16 LastWRState;
        public UInt16 LastRDState;

        // результат последней операции
        private ModbusResult Result;

        #endregion


        #region Реализация IModbus
        /// <summary>
        /// Поддержание соединения с ПЛК
        /// </summary>
        /// <returns></returns>
        public ModbusResult KeepConnection(byte adr)
        {
            // No payload and no reply area: with no flags set, execute finishes as soon as the new
            // Ident is echoed, and on the way Open reconnects and reclaims a record if they were
            // lost.
            initBuffer(adr, COMMAND_INPUT, 0, 0);
            execute();
            return Result;
        }

        /// <summary>
        /// общая для всех ПЛК последовательность сообщений:
        /// 0: |01| // адрес в hex
        /// 1: |15| // 21 Write Multiple Coils — запись дискретных выходов.
        /// 2: |F2| першая часть адреса
        /// 3: |00| вторая часть адреса
        /// 4: |00| Число входов (16-битовых значений) для чтения. Первый байт: старший.
        /// 5: |F4| Число входов для чтения. Второй байт: младший.
        /// 6: |00| // количество регистров, возвращаемых ПЛК
        /// 7: |7A| // контрольная сумма
        /// 8: |09| Старший байт адреса входа 1.
        /// 9: |B2| Младший байт адреса входа 1.
        /// 10: |01| Количество регистров для чтения
        /// 11: |2D| Количество регистров для чтения
        /// 12: |28 51| // CRC
        /// </summary>
        /// <param name="start"> Адрес первого входа, подлежащего считыванию. Первый байт: старший.</param>
        /// <param name="count">Количество регистров, возвращаемых ПЛК </param>
        /// <param name="data">[out] Считанные из ПЛК дискретные входы</param>
        /// <param name="adr">адрес</param>
        /// <returns> ModbusResult </returns>
        public ModbusResult ReadInputs(UInt16 start, UInt16 count, out UInt16[] data, byte adr)
        {
            // Sends 2 words of request parameters and expects 3 + count words back: 3 header
            // words, then the registers, which is why GetReadRegs starts at byte 6. WRITE_STOP
            // makes execute fetch the reply only when the write status is 0. Example: count 10
            // gives a 12-byte writeBuffer and a 26-byte readBuffer.
            this.initBuffer(adr, COMMAND_HOLDING | COMMAND_READ | COMMAND_WRITE | COMMAND_WRITE_STOP, 2, 3 + count);

            // Allocated before the request so the caller always gets a count-long array; it stays
            // all zeros unless Result ends up OK.
            data = new UInt16[count];
            // тип запроса
            writeBuffer[2] = 0xf2;
            //старшая часть адреса
            writeBuffer[3] = 0x00;
            // вторая часть адреса
            writeBuffer[4] = 0xf0;
            //число регистров
            writeBuffer[5] = 0x00;

            //старший  и младший байты начала чтения
            writeBuffer[8] = (byte)(start >> 8);
            writeBuffer[9] = (byte)(start & 0xff);

            //старший  и младший байты количество байтов
            writeBuffer[10] = (byte)(count >> 8);
            writeBuffer[11] = (byte)(count & 0xff);
            execute();
            // Skips the 6-byte reply header.
            this.GetReadRegs(data, 6);

            return this.Result;
        }

        /// <summary>
        /// Вытаскивает данные из readBuffer с offSet-смещением в data
        /// </summary>
        /// <param name="data"> данные</param>
        /// <param name="offset"> смещение</param>
        private void GetReadRegs(UInt16[] data, int offset)
        {
            // Leaves data untouched unless the last execute succeeded. Each register is rebuilt
            // high byte first, e.g. bytes 0x01 0x2C give 300. readBuffer must hold offset +
            // 2*data.Length bytes, which the read size each caller passes to initBuffer provides.
            if (Result == ModbusResult.OK)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (UInt16)(readBuffer[offset + i * 2] << 8);
                    data[i] |= readBuffer[offset + 1 + i * 2];
                }
            }
        }
        /// <summary>
        /// чтение регистров
        /// последовательность TX и RX сообщений 
        /// 0 //01 // адрес
        /// 1 // 03 // команда
        /// 2 // 00 // start HI
        /// 3 // 00 // start LO
        /// 4 // 00 // count HI
        /// 5 // 00 // count LO
        /// 6 // 00 // CRC Lo
        /// 7 // 00 // CRC Hi
        /// 
        /// RX:
        /// 0 // 01
        /// 1 // 04
        /// 2 // 00 // 1 индикатор
        /// 3 // 00 // sts
        /// 4 // 00 // 2 индикатор
        /// 5 // 00 // count 
        /// 6 // 00 // 1 регистр старший
        /// 7 // 00 // 1 регистр младший
        /// 8 // 00 // 2 регистр старший
        /// 9 // 00 // 2 регистр младший
        /// 10 // CRC Low
        /// 11 // CRC Hi
        /// </summary>
        /// <param name="start">начало чтения</param>
        /// <param name="count">количество регистров</param>
        /// <param name="data">выходной буфер</param>
        /// <param name="adr">адрес</param>
        /// <returns></returns>
        public ModbusResult ReadRegs(UInt16 start, UInt16 count, out UInt16[] data, byte adr)
        {
            //  на выходе данные и результат модбас
            this.initBuffer(adr, COMMAND_HOLDING | COMMAND_READ, 0, count);

            // Command 1|2 = 3 with no payload, so writeBuffer is only the 8 fixed bytes and
            // readBuffer holds 2*count bytes. Here the start address goes in bytes 4-5, high byte
            // first, e.g. start 300 gives 0x01 0x2C.
            data = new UInt16[count];
            writeBuffer[2] = 0;
            writeBuffer[3] = 0;
            writeBuffer[4] = (byte)(start >> 8);
            writeBuffer[5] = (byte)(start & 0xff);
            execute();
            // Registers start at byte 0 of the reply, with no header to skip.
            this.GetReadRegs(data, 0);
            return this.Result;
        }

        /// <summary>
        /// Чтение файлов.
        /// Для каждого файла передаются:
        /// тип ссылки (6), номер файла, начало в файле и количество данных.
        /// </summary>
        /// <param name="files"></param>
        /// <param name="adr"></param>
        /// <returns></returns>
        public ModbusResult ReadFiles(ModbusFile[] files, byte adr)
        {
            // Each file needs a 7-byte descriptor: reference type 6, then file, start and count,
            // each high byte first. x rounds 7*n bytes up to whole words when n is odd. Example: 3
            // files give (21 + 1) / 2 = 11 words, a 30-byte writeBuffer with descriptors at bytes
            // 8-28.
            int x = (files.Length & 0x1) == 0x1 ? 1 : 0;
            int c = 0;
            // c totals the registers of all files, so the reply size is 3 header words, plus one
            // length/type word per file, plus c data words.
            foreach (ModbusFile r in files)
                c += r.Count;
            initBuffer(adr, COMMAND_HOLDING | COMMAND_READ | COMMAND_WRITE | COMMAND_WRITE_STOP, (7 * files.Length + x) / 2, 3 + files.Length + c);


            // Bytes 2-5 hold fixed request markers for this command; bytes 6-7 keep the word
            // counts set by initBuffer.
            writeBuffer[2] = 0xf0; // r file
            writeBuffer[3] = 00;
            writeBuffer[4] = 0xf0;
            writeBuffer[5] = 00;

            for (int i = 0; i < files.Length; i++)
            {
                writeBuffer[8 + i * 7] = 0x06;
                writeBuffer[9 + i * 7] = (byte)(files[i].File >> 8);
                writeBuffer[10 + i * 7] = (byte)(files[i].File & 0xff);
                writeBuffer[11 + i * 7] = (byte)(files[i].Start >> 8);
                writeBuffer[12 + i * 7] = (byte)(files[i].Start & 0xff);
                writeBuffer[13 + i * 7] = (byte)(files[i].Count >> 8);
                writeBuffer[14 + i * 7] = (byte)(files[i].Count & 0xff);
            }

            execute();

            // The reply is parsed only on success. From byte 6, each file has a length byte
            // (2*Count + 1), a type byte 6, then Count registers high byte first. Example: files
            // of 4 and 5 registers give a 28-byte reply with file headers at bytes 6 and 16.
            if (Result == ModbusResult.OK)
            {
                int k = 6;
                for (int i = 0; i < files.Length; i++)
                {
                    // A mismatching length or type byte returns MishmashData at once; files parsed
                    // before it keep their new data, and the Result field stays OK.
                    if (readBuffer[k++] != files[i].Count * 2 + 1)
                        return ModbusResult.MishmashData;
                    if (readBuffer[k++] != 6)
                        return ModbusResult.MishmashData;
                    for (UInt16 j = 0; j < files[i].Count; j++)
                    {
                        UInt16 t = (UInt16)(readBuffer[k++] << 8);
                        t |= readBuffer[k++];
                        files[i].SetData(j, t);
                    }
                }
            }

            return Result;
        }
        public ModbusResult WriteFiles(ModbusFile[] files, byte adr)
        {
            // Each file takes a 7-byte descriptor followed by its registers, so the payload is 7*n
            // + 2*j bytes; that is odd exactly when n is odd, and x rounds it up to words.
            // Example: one file of 3 registers gives (7 + 6 + 1) / 2 = 7 words, a 22-byte
            // writeBuffer filled through byte 20.
            int x = (files.Length & 0x1) == 0x1 ? 1 : 0;
            int j = 0;
            foreach (ModbusFile r in files)
                j += r.Count;
            // Command 1|4 = 5 without READ, so execute finishes once the write status is 0 and
            // reads no reply; bytes 4-5 stay zero from the fresh allocation.
            initBuffer(adr, COMMAND_HOLDING | COMMAND_WRITE, (7 * files.Length + 2 * j + x) / 2, 0);
            writeBuffer[2] = 0xf1; // w file
            writeBuffer[3] = 00;


            // k advances through the payload without gaps because each descriptor is followed by a
            // variable number of registers; GetData is only called with indexes below Count.
            int k = 8;
            for (int i = 0; i < files.Length; i++)
            {
                writeBuffer[k++] = 0x06;
                writeBuffer[k++] = (byte)(files[i].File >> 8);
                writeBuffer[k++] = (byte)(files[i].File & 0xff);
                writeBuffer[k++] = (byte)(files[i].Start >> 8);
                writeBuffer[k++] = (byte)(files[i].Start & 0xff);
                writeBuffer[k++] = (byte)(files[i].Count >> 8);
                writeBuffer[k++] = (byte)(files[i].Count & 0xff);
                for (ushort t = 0; t < files[i].Count; t++)
                {
                    ushort Value = files[i].GetData(t);
                    writeBuffer[k++] = (byte)(Value >> 8);
                    writeBuffer[k++] = (byte)(Value & 0xff);
                }
            }
            execute();

            return Result;
        }

        /// <summary>
        /// (16) Пишем в регистры ПЛК последовательность байтов
        /// </summary>
        /// <param name="start"></param>
        /// <param name="data"></param>
        /// <param name="adr"></param>
        /// <returns></returns>
        public ModbusResult WriteRegs(UInt16 start, UInt16[] data, byte adr)
        {
            // One payload word per register and no reply. Unlike ReadRegs, the start address goes
            // in bytes 2-3 and bytes 4-5 are zero. Example: start 300 with 2 registers gives a
            // 12-byte writeBuffer with 0x01 0x2C at bytes 2-3 and the data at bytes 8-11.
            this.initBuffer(adr, COMMAND_HOLDING | COMMAND_WRITE, data.Length, 0);

            writeBuffer[2] = (byte)(start >> 8);
            writeBuffer[3] = (byte)(start & 0xff);
            writeBuffer[4] = 0;
            writeBuffer[5] = 0;
            for (int i = 0; i < data.Length; i++)
            {
                writeBuffer[8 + 2 * i] = (byte)(data[i] >> 8);
                writeBuffer[9 + 2 * i] = (byte)(data[i] & 0xff);
            }
            execute();
            return Result;
        }

        #endregion
        #region Исполнение

        /// <summary>
        /// Инициализация буфера
        /// </summary>
        /// <param name="address"> адрес</param>
        /// <param name="command"> команда</param>
        /// <param name="write"> количество регистров для записи</param>
        /// <param name="read"> количество регистров для чтения</param>
        private void initBuffer(byte address, UInt16 command, int write, int read)
        {
            // Stores the command for execute and allocates fresh buffers on every request:
            // writeBuffer holds 8 fixed bytes plus 2*write payload bytes, and readBuffer holds
            // 2*read bytes. The command word is stored low byte first, while addresses and
            // registers filled in later are high byte first. The device address goes to the
            // header, not the command block.
            this.command = command;
            writeBuffer = new byte[2 * write + WRITE_SIZE];
            readBuffer = new byte[2 * read];
            writeHeader[1] = address;
            writeBuffer[0] = (byte)(command & 0xff);
            writeBuffer[1] = (byte)(command >> 8);
            // Only the low byte of each word count is stored; callers then overwrite bytes 2-5
            // with their own request fields.
            writeBuffer[6] = (byte)write;
            writeBuffer[7] = (byte)read;
            
        }

        /// <summary>
        /// Выполнение команды через блок данных ПЛК
        /// </summary>
        private void execute()
        {
            // Holds the 8 status bytes between polls; bytes 4-7 are decoded only after byte 3
            // matches Ident.
            byte[] buf = new byte[READ_SIZE];
            int res;
            bool WorkComplete = false;
            bool isRead = false;
            WorkComplete = false;

            // Up to Repeat attempts of open, write command, write header and poll status.
            // WorkComplete becomes true only when the Ident is echoed and the relevant status
            // words are 0. Each failure sets Result and a counter and lets the loop try again,
            // except an instruction exception, which breaks out.
            ushort rep = Repeat;
            while (!WorkComplete && rep != 0)
            {
                CountSend++;
                if (reconnect)
                    Disconnect();
                // Open returns at once while the connection and record are still held; otherwise
                // it reconnects and claims a free record, which may change record for this
                // attempt.
                if (!Open())
                {
                    this.CountSocketError++;
                    this.Result = ModbusResult.SocketError;
                }
                else
                {/*
                *1) Пишем данные для передачи в контроллер
                * Увеличение адреса — это посылка команды
                *2) Пишем в слот 2 байта заголовка
                *для отработки приращения IDENT
                *индикатора новой транзакции
                _______________

                *3) Читам статусы. 8 регистров
                *0/1 access state and last control state
                *2/3 Ident
                *4/5 last write status. 
                *6/7 last read status
                _______________

                *4) ждём подтверждения успешного выполнения цикла
                *либо ошибков через таймер 2 секунды.
                _______________

                *5) Анализируем слово результат выполнения
                * и заканчиваем выполнение,
                * преобразуя его результат.
                _______________
                *6) заполняем буфер, в случае чтения.
                */
                    FlushBuffer();
                    //1

                    res = WriteArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * record + WRITE_OFFSET, writeBuffer.Length, S7Consts.S7WLByte, writeBuffer);
                    // If the command block cannot be written, the header is not touched and Ident
                    // is not incremented, so no new transaction is signalled on this attempt.
                    if (res != 0)
                    {
                        LastResult = res;
                        CountSocketError++;
                        Result = ModbusResult.SocketError;
                    }
                    else
                    {
                        
                        //2 
                        writeHeader[0] = ++Ident;
                        // Written after the command block so that the Ident change marking a new
                        // transaction appears only once the payload is in place; Ident is a byte
                        // and wraps from 255 to 0.
                        res = WriteArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * record + WRITE_HEADER_OFFSET, writeHeader.Length, S7Consts.S7WLByte, writeHeader);
                        if (res != 0)
                        {
                            LastResult = res;
                            CountSocketError++;
                            Result = ModbusResult.SocketError;
                        }
                        else
                        {
                            
                            //3 !!
                            Stopwatch stw = new Stopwatch();
                            stw.Start();
                            // Polls about every 2 ms for up to 2 s, calling Open on each pass. A
                            // read error does not end the wait; it records SocketError and polling
                            // continues. If the last poll failed, the attempt ends as SocketError
                            // rather than Timeout.
                            while (!WorkComplete && stw.ElapsedMilliseconds < 2000)
                            {
                                Thread.Sleep(2);
                                Open();
                                res = ReadArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * record + READ_OFFSET, READ_SIZE, S7Consts.S7WLByte, buf);
                                {
                                    if (res != 0)
                                    {
                                        LastResult = res;
                                        this.CountSocketError++;
                                        this.Result = ModbusResult.SocketError;
                                    }
                                    else
                                    {
                                        // Byte 3 of the status carries the controller's copy of
                                        // Ident; a match means this transaction has been handled.
                                        if (buf[3] == Ident)
                                            WorkComplete = true;
                                    }
                                }

                            }
                            //5
                            stw.Stop();
                            if (WorkComplete)
                            {
                                // Reset so that only the status checks below can mark the attempt
                                // complete; any nonzero status therefore leads to another attempt,
                                // unless it is an instruction exception.
                                WorkComplete = false;
                                LastWRState = (UInt16)(buf[5] + buf[4] * 256);
                                LastRDState = (UInt16)(buf[7] + buf[6] * 256);

                                // The write status is checked only for commands with WRITE. READ
                                // is honoured only when no write is involved, or with WRITE_STOP
                                // only when the write status is 0. So isRead is true for ReadRegs
                                // (3), false for WriteRegs (5), and true for ReadInputs (15) only
                                // after a zero write status.
                                bool iswrite = (command & COMMAND_WRITE) == COMMAND_WRITE;
                                bool isWriteStop = (command & COMMAND_WRITE_STOP) == COMMAND_WRITE_STOP;
                                bool isrd = (command & COMMAND_READ) == COMMAND_READ;
                                
                                bool writeDone = !isWriteStop || (LastWRState == 0);
                                isRead = isrd && (!iswrite | writeDone);
                                //проверка записи
                                if (iswrite && LastWRState != 0)
                                {
                                    // ошибка таймаута потери связи
                                    if (LastWRState == 0x80C8)
                                    {
                                        CountTimeOut++;
                                        Result = ModbusResult.Timeout;
                                    }
                                    //ошибка CRC
                                    else if (LastWRState == 0x8380 || LastWRState == 0x81E9)
                                    {
                                        CountCRC++;
                                        Result = ModbusResult.CRCerror;
                                    }
                                    // Ошибка инструкции
                                    else if (LastWRState >= 33665  && LastWRState <= 33668 ) 
                                    {
                                        CountException++;
                                        Result = ModbusResult.Exception;
                                        // Stops retrying at once: the loop exits with WorkComplete
                                        // false, so the call ends with Result Exception.
                                        break;
                                    }
                                    else
                                    {
                                        // Any other nonzero write status counts as a communication
                                        // error and the attempt is retried.
                                        Result = ModbusResult.PortError;
                                        CountCommunicationError++;
                                    }
                                    //проверка записи закончилась.
                                }

                                else if (isRead && LastRDState != 0)
                                {
                                    // ошибка таймаута потери связи
                                    if (LastRDState == 0x80C8)
                                    {
                                        // Same mapping as for the write status, applied to the
                                        // read status only when the write status is 0 or not
                                        // checked.
                                        CountTimeOut++;
                                        Result = ModbusResult.Timeout;
                                    }
                                    //ошибка CRC
                                    else if (LastRDState == 0x8380 || LastRDState == 0x81E9)
                                    {
                                        CountCRC++;
                                        Result = ModbusResult.CRCerror;
                                    }
                                    // Ошибка инструкции
                                    else if (LastRDState >= 33665 && LastRDState <= 33668 )
                                    {
                                        CountException++;
                                        Result = ModbusResult.Exception;
                                        break;
                                    }
                                    else
                                    {
                                        Result = ModbusResult.PortError;
                                        CountCommunicationError++;
                                    }
                                }
                                else
                                    WorkComplete = true;

                            }
                            else if (res == 0)
                            {
                                // The block stayed readable but the controller never echoed the
                                // Ident within 2 seconds.
                                CountTimeOut++;
                                Result = ModbusResult.Timeout;
                            }
                        }
                    }
                }
                // One attempt is used up whatever the outcome, including a failed Open.
                rep--;
            }
        
            
            //6 Если записка операции была успешной, делаем чтение.
            if (WorkComplete & isRead)
            {
                // Second phase, reached only when the transaction completed and a reply is
                // expected. It reads readBuffer.Length bytes from offset 20 of the record with up
                // to Repeat tries, reusing WorkComplete to track this read.
                WorkComplete = false;

                for (UInt16 rep1 = 0; !WorkComplete && rep1 < Repeat; rep1++)
                {
                    if (!Open())
                    {
                        CountSocketError++;
                        Result = ModbusResult.SocketError;
                    }
                    res = ReadArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * record + BUFFER_OFFSET, readBuffer.Length, S7Consts.S7WLByte, readBuffer);
                    if (res != 0)
                    {
                        LastResult = res;
                        CountSocketError++;
                        Result = ModbusResult.SocketError;
                    }
                    else
                        WorkComplete = true;
                }
            }

            // An unfinished phase leaves Result as set by the last failure and CountReceive
            // unchanged; only a fully completed call reports OK.
            if (!WorkComplete)
                return;
            CountReceive++;
            Result = ModbusResult.OK;
            return;
        }

        #endregion
       

  
        /// <summary>
        /// record -1 means no record is claimed, so the first Open scans for one; count is the
        /// reference count used by Create and Destroy.
        /// </summary>
        public ModbusSnap7(String IPaddress, UInt16 DB)
        {
            IP = IPaddress;
            count = 0;
            record = -1;
            this.DB = DB;
        }

        /// <summary>
        /// Instances registered by Create and handed out again by GetPLCByIP; an instance leaves
        /// the list when its reference count drops to 0.
        /// </summary>
        private static List<ModbusSnap7> Opened = new List<ModbusSnap7>();

        public byte LastException { get; set; } = 0;

        private bool reconnect = false;

        /// <summary>
        /// CountSend counts attempts in execute; CountReceive counts calls that ended OK.
        /// </summary>
        public UInt32 CountSend = 0, CountReceive = 0, CountCRC = 0, CountException = 0, CountTimeOut = 0, CountSocketError = 0, CountCommunicationError = 0;

        private int LastResult;
        public CONNECT_PLC_RESULT connectResult;

        /// <summary>
        /// Получить подключение по IP и блоку данных
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="DB"></param>
        /// <returns></returns>
        public static ModbusSnap7 GetPLCByIP(String IP, UInt16 DB)
        {
            // Returns the registered instance for the same IP and block. Otherwise it returns a
            // new instance that is not registered until its Create is called, so two calls before
            // any Create give two separate clients.
            for (int i = 0; i < Opened.Count; i++)
            {
                if (Opened[i].IP == IP && Opened[i].DB == DB)
                    return Opened[i];
            }
            return new ModbusSnap7(IP, DB);
        }

        public string GetConnectionName()
        {
            return IP+ "_" + DB.ToString();
        }

        public string GetConnectionFull()
        {
            return IP + "_" + DB.ToString();
        }

        /// <summary>
        /// Установить соединение и занять свободную запись в блоке данных
        /// </summary>
        public bool Open()
        {
            // Fast path: nothing is sent while the connection is up and a record is held.
            if (Connected && record >= 0)
                return true;

            record = -1;
            int res;
            if (!Connected)
            {
                // Passes rack 0 and slot 0 to the Sharp7 connect call; on failure the error code
                // is kept in LastResult and connectResult records the failure kind.
                res = ConnectTo(IP, 0, 0);
                if (res != 0)
                {
                    LastResult = res;
                    this.connectResult = CONNECT_PLC_RESULT.DEVICE_NO_IP;
                    return false;
                }
            }

            byte[] buffer = new byte[READ_SIZE];
            // Scans the 3 records in order and takes the first whose status byte 0 has bit 0
            // clear; a record with that bit set is treated as taken. Example: if record 0 is taken
            // and record 1 is free, record becomes 1 and the connect command goes to offset 288.
            for (short i = 0; i < MAX_CONNECTION; i++)
            {
                res = ReadArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * i, READ_SIZE, S7Consts.S7WLByte, buffer);
                if (res != 0)
                {
                    LastResult = res;
                    CountSocketError++;
                    Result = ModbusResult.SocketError;
                    connectResult = CONNECT_PLC_RESULT.DEVICE_NO_VALID;
                    return false;
                }
                if ((buffer[0] & 1) != 0)
                    continue;
                // Continues from the record's current Ident so that the next increment is a
                // change; the connect command carries the new Ident in byte 0 and command 0 in
                // byte 2.
                Ident = buffer[3];

                buffer = new byte[WRITE_SIZE];
                buffer[0] = ++Ident;
                buffer[2] = (byte)COMMAND_CONNECT;
                buffer[3] = 0;

                res = WriteArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * i + WRITE_OFFSET, buffer.Length, S7Consts.S7WLByte, buffer);
                if (res != 0)
                {
                    LastResult = res;
                    CountSocketError++;
                    Result = ModbusResult.SocketError;
                    connectResult = CONNECT_PLC_RESULT.DEVICE_NO_VALID;
                    return false;
                }
                else
                {
                    record = i;
                    return true;
                }
            }

            // All records are taken: no record is claimed and the call fails.
            connectResult = CONNECT_PLC_RESULT.FULL_CONNECT;

            return false;
        }

        int count;
        public bool Create()
        {
            // The first Create registers the instance for GetPLCByIP; every Create also calls
            // Open, so its result tells whether a record could be claimed.
            if (count == 0)
                Opened.Add(this);
            count++;
            return Open();
        }

        public void Destroy()
        {
            // Only the last Destroy releases the record. It writes the disconnect command (16)
            // with a new Ident to the command area, ignoring the write result, then drops the
            // connection and unregisters the instance.
            count--;
            if (count == 0)
            {

                if (Connected && record >= 0)
                {
                    byte[] buf = new byte[WRITE_SIZE];
                    buf[0] = ++Ident;
                    buf[2] = (byte)COMMAND_DISCONNECT;
                    buf[3] = 0;
                    WriteArea(S7Consts.S7AreaDB, DB, CONNECTION_SIZE * record + WRITE_OFFSET, buf.Length, S7Consts.S7WLByte, buf);
                }
                record = -1;
                Disconnect();
                Opened.Remove(this);
            }
        }

        public bool Purge()
        {
            // There is nothing to clear, so it always reports success.
            return true;
        }
    }
}
