namespace ALVOTOR.Params
{
	/// <summary>
	/// элемент истории
	/// </summary>
	public class HistoryItem
	{
		/// <summary>
		/// максимальное количество значений в записи
		/// </summary>
		public static short MAX_DATA = 6;
		/// <summary>
		/// код события
		/// </summary>
		public ushort code;
		/// <summary>
		/// дата, -1 - нет такой записи
		/// </summary>
		public uint date;
		/// <summary>
		/// время, -1 - нет такой записи
		/// </summary>
		public uint time;
		/// <summary>
		/// порядковый номер, -1 - нет такой записи
		/// </summary>
		public uint number;

		/// <summary>
		/// признак записи данных строкой
		/// </summary>
		public bool useString = false;
		/// <summary>
		/// идентификаторы параметров
		/// </summary>
		public short[] Id = new short[MAX_DATA];

		/// <summary>
		/// индекс мастера в таблице вершины-версии, если есть
		/// </summary>
		public short[] Master = new short[MAX_DATA];

		/// <summary>
		/// данные номиналов
		/// </summary>
		public uint[] Value = new uint[MAX_DATA];
		/// <summary>
		/// данные номиналов для записи
		/// </summary>
		public string[] ValueStr = new string[MAX_DATA];

		/// <summary>
		/// The arrays are sized by MAX_DATA when each item is created, so changing MAX_DATA later
		/// does not resize existing items.
		/// </summary>
		public HistoryItem() { }
	}

}
