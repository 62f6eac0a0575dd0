using System;

namespace ALVOTOR.Communication
{
    /// <summary>
    /// One file reference for ReadFiles and WriteFiles: file number, start offset and number of
    /// 16-bit values, with a buffer of Count values.
    /// </summary>
    public class ModbusFile
    {
        /// <summary>
        /// Считанные или записываемые данные
        /// </summary>
        public ushort[] data;

        public UInt16 File { get; private set; }

        /// <summary>
        /// Смещение в file
        /// </summary>
        public UInt16 Start { get; private set; }

        /// <summary>
        /// Количество считанных или записанных данных
        /// </summary>
        public UInt16 Count { get; private set; }

        /// <summary>
        /// Создаёт класс для доступа к файлам
        /// </summary>
        /// <param name="file">Номер файла для доступа</param>
        /// <param name="start">Смещение в файле</param>
        /// <param name="count">Количество считываемых или записываемых данных</param>
        public ModbusFile(UInt16 file, UInt16 start, UInt16 count)
        {
            File = file;
            Start = start;
            Count = count;
            data = new ushort[count];
        }

        /// <summary>
        /// Возвращает ushort
        /// </summary>
        /// <param name="index">индекс в диапазоне от 0 до Count-1</param>
        /// <returns> если index вне диапазона, то возвращает 0 </returns>
        public UInt16 GetData(UInt16 index)
        {
            // Out-of-range reads give 0 and out-of-range writes are ignored, so no exception comes
            // from a bad index.
            if (index < Count)
                return data[index];
            return 0;
        }

        /// <summary>
        /// Устанавливает ushort
        /// </summary>
        /// <param name="index">индекс в диапазоне от 0 до Count-1</param>
        /// <param name="data">записывоемые данные</param>
        public void SetData(UInt16 index, UInt16 data)
        {
            if (index < Count)
                this.data[index] = data;
        }
    }
}
