using System;

namespace ALVOTOR.Params
{
	/// <summary>
	/// значение, которое может быть разного типа
	/// </summary>
	public class Value_
	{
		public uint Uint;

		public Value_(uint val)
		{
			Uint = val;
		}

		public Value_()
		{
			Uint = 0;
		}

		/// <summary>
		/// Reinterprets the same 32 bits as an IEEE single, with no numeric conversion.
		/// </summary>
		public Single Flt
		{
			get
			{
				byte[] val = BitConverter.GetBytes(Uint);
				return BitConverter.ToSingle(val, 0);
			}
			set
			{
				byte[] val = BitConverter.GetBytes(value);
				Uint = BitConverter.ToUInt32(val, 0);
			}
		}

		public int Int
		{
			get
			{
				// An unchecked cast, so 0xFFFFFFFF reads as -1.
				return (int)Uint;
			}
			set
			{
				Uint = (uint)value;
			}

		}

	}

	/// <summary>
	/// значение для одного параметра
	/// </summary>
	public class ParamValue
	{
		/// <summary>
		/// индекс параметра
		/// </summary>
		public short Id;

		/// <summary>
		/// номер сада
		/// </summary>
		public short Sada;
		/// <summary>
		/// значение
		/// </summary>
		public Value_ Value;

		public ParamValue(short Id, short Sada, uint Value)
		{
			this.Id = Id;
			this.Sada = Sada;
			this.Value = new Value_(Value);
		}
		public ParamValue(short Id, short Sada) : this(Id, Sada, 0) { }

		public ParamValue(ParamValue par) : this(par.Id, par.Sada, par.Value.Uint) { }

	}

	/// <summary>
	/// список параметров, обновляющий только новое 
	/// </summary>
	public class ParamList : System.Collections.Generic.List<ParamValue>
	{
		private bool check;
		public ParamList(bool check = true) : base()
		{
			this.check = check;
		}
		public ParamList(ParamList old):base(old) { }

		/// <summary>
		/// добавляет аргумент, убирая старый такой же
		/// </summary>
		public void AddParam(ParamValue item)
		{
			// With check on, an entry with the same Id and Sada keeps the earlier one, and the new
			// item is dropped rather than replacing it. Negative Ids are then rejected. With check
			// off, every item is appended.
			if (check)
			{
				foreach (ParamValue a in this)
				{
					if (a.Id == item.Id && a.Sada == item.Sada)
					{
						return;
					}
				}
			}
			if (!check || item.Id >= 0) //если проверка, то только положительные
				Add(item);
		}
	}



	/// <summary>
	/// значения одного параметра
	/// </summary>
	public class ParamValues 
	{
		/// <summary>
		/// индекс параметра
		/// </summary>
		public short Id;

		/// <summary>
		/// номер сада
		/// </summary>
		public short Sada;
		/// <summary>
		/// значения
		/// </summary>
		public Value_[] Values;

		public ParamValues(short Id, short Sada, short count)
		{
			this.Id = Id;
			this.Sada = Sada;
			Values = new Value_[count];
			for (int i = 0; i < count; i++)
				Values[i] = new Value_();
		}
	}



	/// <summary>
	/// данные об активном модуле, для модемов
	/// </summary>
	public class ActiveAddress
	{
		/// <summary>
		/// активный адрес для команд
		/// </summary>
		public byte Address { set; get; } = 1;

		public ActiveAddress() { }

	}

	/// <summary>
	/// статус устройства в памяти
	/// </summary>
	public class StatusDev
	{
		/// <summary>
		/// текущий статус 
		/// </summary>
		public ushort Status { set; get; } = 0;
		/// <summary>
		/// текущее разрешение
		/// </summary>
		public ushort Access { set; get; } = 0;
		public bool IsRun()
		{
			// The low nibble of each byte holds a state. Only the low byte decides whether the
			// device is running.
			byte b1 = (byte)(Status & 0xf);
			return b1 == 7;
		}
		public bool IsError()
		{
			byte b1 = (byte)(Status & 0xf);
			byte b2 = (byte)((Status >> 8) & 0xf);
			// An error is state 8 in either byte, and only while neither byte is in state 7.
			if ((b1 != 7) && (b2 != 7) && ((b1 == 8) || (b2 == 8)))
				return true;
			return false;
		}
		/// <summary>
		/// установить разрешение
		/// </summary>
		/// <param name="hi">разрешение 1й вершины</param>
		/// <param name="lo">разрешение 4й вершины</param>
		public void SetAccess(ushort hi, ushort lo)
		{
			// Each word folds into one byte by OR of its halves, so Access always stays below
			// 0x100.
			Access = (ushort)((hi & 0xff) | ((hi >> 8) & 0xff));
			Access |= (ushort)((lo & 0xff) | ((lo >> 8) & 0xff));
		}
	}


	/// <summary>
	/// переключатели регистратора
	/// </summary>
	public class DlogSW
	{
		/// <summary>
		/// текущий статус 
		/// </summary>
		public ushort Status { set; get; } = 0;
		public bool IsRun() 
		{
			// Bit 0 is run, bit 1 is trigger, and bit 2 is full.
			return ((Status & 1) != 0);
		}
		public bool IsTriger()
		{
			return ((Status & 2) != 0);
		}
		public bool IsFull()
		{
			return ((Status & 4) != 0);
		}
		public ushort Pointer { set; get; } = 0; 
		public ushort[] Type = new ushort[8];
	}
}
