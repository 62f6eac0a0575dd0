/*
 * Loads a device's parameter settings, and optionally its history records, from a delimited text
 * file into a DeviceDef. The ParamCSV constructor runs three steps in order. ReadFile splits lines
 * into raw text tables keyed by parameter Id and record number, DecodeParam identifies the device
 * and version and decodes each set's value, and DecodeHistory turns the record text into
 * HistoryItem objects. All three add per-line problems to one shared msg list, which is shown at
 * the end. ParamDef and ParamDim read definitions from XML nodes, and ParamHEX parses Intel HEX
 * style records with checksums into per-set parameter words and a history word buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ALVOTOR.Communication;
using ALVOTOR.Tools;

namespace ALVOTOR.Params
{
	/// <summary>
	/// The result is read through GetDevice. It is null when reading throws, when the header
	/// parameters are bad, when no parameter definitions exist for the device, or when the user
	/// declines after problems are listed.
	/// </summary>
	class ParamCSV
	{
		/// <summary>
		/// Records are keyed by record number; for the first history format the number is shifted
		/// by one. The list is sorted, so DecodeHistory emits items in ascending key order.
		/// </summary>
		private SortedList<uint, historyTextCsv> historyText = new SortedList<uint, historyTextCsv>();
		/// <summary>
		/// Holds one entry per parameter Id. Because it is sorted, the ElementAt walk in
		/// DecodeParam visits Ids in ascending order.
		/// </summary>
		private SortedList<short, paramTextCsv> paramText = new SortedList<short, paramTextCsv>();
		private List<HistoryItem> history = new List<HistoryItem>();
		protected DeviceDef defFile = null;
		/// <summary>
		/// When false, no message box is shown: errors only leave defFile null, and listed problems
		/// are ignored, so the device is kept.
		/// </summary>
		private bool messageShow;
		/// <summary>
		/// Holds the raw text of one parameter line. The value array holds the columns from the
		/// fourth onward, one per set.
		/// </summary>
		private class paramTextCsv
		{
			public uint line;
			public uint count;
			public string[] value;

			public paramTextCsv(uint line, uint count)
			{
				this.line = line;
				// At most 64 values are kept, and ReadFile copies only value.Length columns. For
				// example, a line of 70 columns gives 67 values, capped to 64.
				this.count = count > 64 ? 64 : count;
				value = new string[this.count];
			}
		}

		private class historyTextCsv
		{
			public uint line;
			public string date;
			public string time;
			public string code;
			public string[] value = new string[HistoryItem.MAX_DATA];
		}

		/// <summary>
		/// Problems keyed by source line number, so the final report lists them in file order.
		/// </summary>
		private SortedList<uint, string> msg = new SortedList<uint, string>();

		public ParamCSV(string file, bool useHistory, bool messageShow = true)
		{
			this.messageShow = messageShow;
			try
			{
				ReadFile(file, useHistory);
				DecodeParam();
				if (defFile == null)
					return;
				// Runs only after DecodeParam has produced a definition, because both this and the
				// history step use defFile.Params.
				defFile.Source = new ParamWork(0, defFile, file, CONNECT_TYPE.CSV);
				DecodeHistory();
				defFile.history = history;
				// Any problem collected during reading or decoding is listed with its line. Any
				// answer but Yes discards the whole result.
				if (msg.Count != 0 & messageShow)
				{
					string strMsg = ToolFuncs.GetText("InvalidData") + "\r\n";
					foreach (var c in msg)
						strMsg += string.Format("{0} {1}: {2}\r\n", ToolFuncs.GetText("Line"), c.Key, c.Value);
					strMsg += ToolFuncs.GetText("ContinueQuestion");
					MessageBoxResult answer = Message.Show(strMsg, ToolFuncs.GetText("Open"), MessageBoxButton.YesNoCancel);
					if (answer != MessageBoxResult.Yes)
						defFile = null;
				}
			}
			catch (Exception exp)
			{
				if (messageShow)
					MessageBox.Show(exp.Message, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
				defFile = null;
			}
		}

		public DeviceDef GetDevice
		{
			get { return defFile; }
		}

		/// <summary>
		/// чтение из файла
		/// </summary>
		/// <param name="file">имя файла</param>
		private void ReadFile(string file, bool useHistory)
		{
			// The delimiter is chosen from the first non-empty line that contains ';' or a tab,
			// with ';' taking priority. Until one is found, Split('\0') returns the whole line as
			// one item.
			char deli = '\0';
			using (StreamReader srD = new StreamReader(file))
			{
				// Lines before any history header are treated as parameter lines.
				bool param = true;
				bool historyFormat1 = false;
				string str;
				uint line = 0;
				while ((str = srD.ReadLine()) != null)
				{
					// Counted before blank lines are skipped, so messages refer to physical file
					// lines.
					line++;
					str = str.Trim();
					if (str.Length == 0)
						continue;
					if (deli == 0)
					{
						if (str.Contains(';'))
							deli = ';';
						else if (str.Contains('\t'))
							deli = '\t';
					}
					string[] items = str.Split(deli);
					if (items[0] == "Id")
					{//заголовок таблицы параметров
						param = true;
						continue;
					}
					// First history format: date in column 1, time in column 2, record number in
					// column 3.
					if (items[0].Contains("- HISTORY RECORD -") || items[0].Contains("- ZÁZNAMY HISTÓRIE -")) //1й формат историй
					{//заголовок таблицы истории порядковых номеров
						param = false;
						historyFormat1 = true;
						continue;
					}
					// Second history format: record number in column 1, date in column 2, time in
					// column 3.
					if (items[0].Contains("- HISTORY RECORDS -"))
					{//заголовок таблицы истории числом значений
						param = false;
						historyFormat1 = false;
						continue;
					}
					// Column header rows are recognised by their first cell containing one of
					// these words, and are skipped.
					if (items[0].Contains("Number") || items[0].Contains("Date") || items[0].Contains("Dátum"))
						continue;
					if (param)
					{
						short id = 0;
						// A line with exactly three columns passes and gets zero values, which
						// DecodeParam later decodes as empty text.
						if (items.Length < 3)
						{//строка всегда больше имени+id+первый параметр
							msg.Add(line, ToolFuncs.GetText("LowItem"));
							continue;
						}
						if (!Int16.TryParse(items[0], out id))
						{//нет id
							msg.Add(line, string.Format("{0} {1}", ToolFuncs.GetText("UnknowId"), items[0]));
							continue;
						}
						// The first line with an Id wins, and later duplicates are only reported.
						if (!paramText.ContainsKey(id))
							paramText.Add(id, new paramTextCsv(line, (uint)(items.Length - 3)));
						else
                        {
							msg.Add(line, string.Format("{0} {1}", ToolFuncs.GetText("SameId"), id));
							continue;
						}
						for (int i = 0; i < paramText[id].value.Length; i++)
						{
							paramText[id].value[i] = items[3 + i];
						}
					}
					else if (useHistory)
					{
						// Five columns are the minimum because the event code is always in the
						// fifth column (index 4).
						if (items.Length < 5)
						{//монимальная строка
							msg.Add(line, ToolFuncs.GetText("LowItem"));
							continue;
						}
						uint number = 0;
						if (historyFormat1 && !uint.TryParse(items[2], out number))
						{//нет порядкового номера
							msg.Add(line, string.Format("{0} {1}", ToolFuncs.GetText("UnknowNumber"), items[2]));
							continue;
						}
						if (!historyFormat1 && !uint.TryParse(items[0], out number))
						{//нет порядкового номера
							msg.Add(line, string.Format("{0} {1}", ToolFuncs.GetText("UnknowNumber"), items[0]));
							continue;
						}
						uint n = number;
						// A first-format record numbered 0 gets key 1. The duplicate message still
						// shows the number as written in the file.
						if (historyFormat1)
							n++;//костыль для 1го формата
						if (!historyText.ContainsKey(n))
							historyText.Add(n, new historyTextCsv());
						else
                        {
							msg.Add(line, string.Format("{0} {1}", ToolFuncs.GetText("SameNumber"), number));
							continue;
						}
						historyText[n].line = line;
						if (historyFormat1)
						{
							historyText[n].date = items[0];
							historyText[n].time = items[1];
							historyText[n].code = items[4];
						}
						else
						{
							historyText[n].date = items[1];
							historyText[n].time = items[2];
							historyText[n].code = items[4];
						}
						// Missing value columns are filled with "", and columns beyond 5 +
						// MAX_DATA are ignored. For example, an 8-column line fills values 0 to 2
						// and leaves values 3 to 5 empty.
						for (int i = 0; i < HistoryItem.MAX_DATA; i++)
						{
							if (5 + i >= items.Length)
								historyText[n].value[i] = "";
							else
								historyText[n].value[i] = items[5 + i];
						}
					}
				}
			}
		}


		/// <summary>
		/// Декодирование параметров
		/// </summary>
		protected virtual void DecodeParam()
		{
			// Turns the parameter text into values on a new DeviceDef. Parameter 19 holds the
			// device type, and the device definition gives the Id of the version parameter. If any
			// of these checks fails, an error is shown (when messages are on) and defFile is set to null.
			string exp = "";
			defFile = new DeviceDef(0);
			string badSets;
			// A single instance is reused for every parameter; its Id, Sada and Value are
			// overwritten on each step.
			ParamValue val = new ParamValue(19, 0);
			if (!paramText.ContainsKey(19))
				exp = ToolFuncs.GetText("NoDeviceType");
			else
			{
				ushort dev;
				// The device type is read from the first value column of parameter 19.
				if (!ushort.TryParse(paramText[19].value[0], out dev))
					exp = ToolFuncs.GetText("UnknowDevice");
				if (!defFile.FindDevice(dev))
					exp = ToolFuncs.GetText("UnsupportDevice");
				else if (!paramText.ContainsKey(defFile.VersionId))
					exp = ToolFuncs.GetText("NoVersion");
				else
				{
					double ver;
					if (!ParamsColection.DecodeReal(paramText[defFile.VersionId].value[0], out ver))
						exp = ToolFuncs.GetText("UnknowVersion");
					// The version is scaled by 1000 and rounded. For example, 3.12 gives 3120.5,
					// which becomes 3120.
					defFile.Version = (int)(ver * 1000 + 0.5);
				}
			}
			if (exp != "")
			{//плохой заголовок
				if (messageShow)
					MessageBox.Show(exp, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
				defFile = null;
			} 
			else if (ParamsColection.CreateParam(defFile) == null)
			{
				// CreateParam found no definitions for this device and version. The result is
				// dropped without a message from this method.
				defFile = null; //нет файла параметров
			}
			else
			{//декодирование
				// In pass 0 only SHORTCUT types are decoded, in pass 1 only function parameters,
				// and in pass 2 the rest. This way the first two groups are applied before the
				// others.
				for (int s = 0; s < 3; s++)	// сначала ищем шортки и функции, потом все остальное
				{
					for (int r = 0; r < paramText.Count; r++)
					{
						val.Id = paramText.ElementAt(r).Key;
						string t = defFile.Params.GetType(val.Id);
						if (t == "SHORTCUT") { if (s != 0) continue; }
						else if (defFile.Params.IsFunc(val.Id)) { if (s != 1) continue; }
						else { if (s != 2) continue;  }

						// Ids that the device definition does not know are reported at their line
						// and skipped.
						if (!defFile.Params.IsParam(val.Id))
						{
							msg.Add(paramText[val.Id].line, string.Format("{0} {1}", ToolFuncs.GetText("UnknowId"), val.Id));
							continue;
						}
						badSets = "";
						// Sets run from 0 to maxSada - 1. Parameters marked as one-set stop after
						// set 0.
						for (val.Sada = 0; val.Sada < defFile.maxSada; val.Sada++)
						{
							if (defFile.Params.IsOneSet(val.Id) && val.Sada > 0)
								break;
							string text;
							// If the line has fewer columns than sets, the first column is reused.
							// For example, with maxSada 4 and two values, sets 2 and 3 get
							// value[0].
							if (paramText[val.Id].value.Length == 0)
								text = "";
							else if (paramText[val.Id].value.Length > val.Sada)
								text = paramText[val.Id].value[val.Sada];
							else
								text = paramText[val.Id].value[0];
							// The text is tried in the save format, then the current format, then
							// any other format. A set that fails all three is listed in badSets and is
							// not written.
							if (!defFile.Params.DecodeStrValue(val.Id, val.Sada, text, ref val.Value.Uint, ParamSource.Online, ParamFormat.Save))
								if (!defFile.Params.DecodeStrValue(val.Id, val.Sada, text, ref val.Value.Uint, ParamSource.Online, ParamFormat.Current))
									if (!defFile.Params.DecodeStrValue(val.Id, val.Sada, text, ref val.Value.Uint, ParamSource.Online, ParamFormat.Other))
									{
										// Entries take the form "Sada2 text; ", with the set
										// number counted from 1.
										badSets += "Sada" + (val.Sada + 1).ToString() + " ";
										badSets += text;
										badSets += "; ";
										continue;
									}
							defFile.Params.SetValue(val, ParamSource.Online);
						}
						// All failed sets of a parameter produce a single message on its line.
						if (badSets != "")
							msg.Add(paramText[val.Id].line, string.Format("{0} {1}", ToolFuncs.GetText("InvalidValue"), badSets));
					}
				}
			}
		}
		/// <summary>
		/// Декодирование истории
		/// </summary>
		protected virtual void DecodeHistory()
		{
			// Maps the Id of each history code enum parameter to the base offset added to the enum
			// index.
			Dictionary<short, ushort> masks = new Dictionary<short, ushort>();
			// With no records, history stays an empty list, which the constructor still assigns.
			if (historyText.Count == 0)
				return;
			string errors;
			//поиск shift
			for (int a = 0; a < DeviceDef.shiftHistoryName.Length; a++)
				for (int b = 1; b < 30; b++)
				{
					string m = DeviceDef.shiftHistoryName[a];
					if (b != 1)
						m = m + b;
					short index = defFile.Params.DefineToId(m);
					if (index >= 0)
						masks.Add(index, (ushort)(a * defFile.shiftHistory + (b - 1) * 32));
					else
						break;
				}
			//декодирование
			foreach (var his in historyText)
			{
				HistoryItem item = new HistoryItem();
				// For first-format files the key is the file number plus one.
				item.number = his.Key;
				errors = "";
				// Date and time are each tried in the save format, then the current format, then
				// any other format.
				if (!ParamsColection.DecodeDate(his.Value.date, ref item.date, ParamFormat.Save))
					if (!ParamsColection.DecodeDate(his.Value.date, ref item.date, ParamFormat.Current))
						if (!ParamsColection.DecodeDate(his.Value.date, ref item.date, ParamFormat.Other))
							errors += string.Format("{0} {1}; ", ToolFuncs.GetText("InvalidDate"), his.Value.date);
				if (!ParamsColection.DecodeTime(his.Value.time, ref item.time, ParamFormat.Save))
					if (!ParamsColection.DecodeTime(his.Value.time, ref item.time, ParamFormat.Current))
						if (!ParamsColection.DecodeTime(his.Value.time, ref item.time, ParamFormat.Other))
							errors += string.Format("{0} {1}; ", ToolFuncs.GetText("InvalidTime"), his.Value.time);
				bool ok = false;
				// The code text is trimmed, passed through ReplaceNational and uppercased. Masks
				// are then tried in dictionary order, and the first enum match sets the code to
				// base + index; for example, base 32 and index 5 give 37.
				foreach (var m in masks)
				{
					uint en = 0;
					string cc = ToolFuncs.ReplaceNational(his.Value.code.Trim()).ToUpper();
					if (defFile.Params.DecodeEnum(m.Key, cc, ref en))
					{
						ok = true;
						item.code = (ushort)(m.Value + en);
						break;
					}
				}
				if (!ok)
					errors += string.Format("{0} {1}; ", ToolFuncs.GetText("InvalidItem"), his.Value.code);
				// A record with any error is dropped and reported at its line.
				if (errors != "")
				{
					msg.Add(his.Value.line, errors);
					continue;
				}
				// The values stay as text, and useString marks the record as carrying ValueStr
				// rather than Value.
				for (int a = 0; a < HistoryItem.MAX_DATA; a++)
					item.ValueStr[a] = his.Value.value[a];
				item.useString = true;
				history.Add(item);
			}
		}

	}

	/// <summary>
	/// Holds a parameter definition read from one XML node. Id stays -1 when the node has no usable
	/// index attribute.
	/// </summary>
	public class ParamDef
	{
		/// <summary>
		/// и индекс для данных, и признак существования, -1 - нет
		/// </summary>
		public short Id = -1;
		/// <summary>
		/// адрес сэта записи, &lt; 0 - нет такого
		/// </summary>
		public int Setx = 0;
		/// <summary>
		/// атрибуты
		/// </summary>
		public int AttribAll= 0;
		public ParamAttrib Attrib = new ParamAttrib();
		/// <summary>
		/// следующий индекс параметра, -1 - неопределено
		/// </summary>
		public short Next = -1;
		/// <summary>
		/// первый потомок, -1 - неопределено
		/// </summary>
		public short Child = -1;
		/// <summary>
		/// индекс версии, -1 - вершина
		/// </summary>
		public short Root = -1;
		/// <summary>
		/// количество цыфр после запятой
		/// </summary>
		public short Digit = 0;
		/// <summary>
		/// мерность массива, 0 - обычное значение
		/// </summary>
		public short Dimension = 0;
		/// <summary>
		/// тип данных: INT, UINT, FLOAT, ENUM, SHORTCUT...
		/// </summary>
		public string Type = null;
		/// <summary>
		/// указатель на параметр-индекс массива
		/// </summary>
		public string Define = null;
		/// <summary>
		/// указатель на функцию при изменении в массиве Def
		/// </summary>
		public string Func = null;
		/// <summary>
		/// значение по умолчанию
		/// </summary>
		public string ValueDef = null;
		/// <summary>
		/// минимальное значение
		/// </summary>
		public string Min = null;
		/// <summary>
		/// максимальное значение
		/// </summary>
		public string Max = null;
		/// <summary>
		/// номер версии
		/// </summary>
		public string Version = null;
		/// <summary>
		/// описание на разных языках
		/// </summary>
		public Dictionary<string, string> Name = new Dictionary<string, string>();
		/// <summary>
		/// комментарии на разных языках
		/// </summary>
		public Dictionary<string, string> Desc = new Dictionary<string, string>();
		/// <summary>
		/// доп. описания на разных языках
		/// </summary>
		public Dictionary<string, string> ValDesc = new Dictionary<string, string>();
		/// <summary>
		/// массив значений параметра на разных языках
		/// </summary>
		public List<Dictionary<string, ParamOption>> Options = new List<Dictionary<string, ParamOption>>();
		/// <summary>
		/// Kept index-aligned with Options. For each language it stores the choice text trimmed,
		/// passed through ReplaceNational and uppercased, the same normalisation DecodeHistory
		/// applies to history codes.
		/// </summary>
		public List<Dictionary<string, string>> OptionsNormalizeUpper = new List<Dictionary<string, string>>();
		/// <summary>
		/// значения параметра [number,sada]
		/// </summary>
		public uint[,] Value = null;

		/// <summary>
		/// Value is allocated before any check, so it exists even when the constructor returns
		/// early with Id -1.
		/// </summary>
		public ParamDef(System.Xml.XmlNode nodePar, DeviceDef def)
		{
			Value = new uint[2, def.maxSada];	// не будет изменяться размер
			// читаем параметр
			short id;
			int i;
			string lang;
			System.Xml.XmlNode att = nodePar.Attributes.GetNamedItem("index");
			if (att == null)
				return;
			if (!short.TryParse(att.InnerText, out id))
				return;
			Id = id;
			att = nodePar.Attributes.GetNamedItem("type");
			if (att != null)
				Type = att.InnerText;
			att = nodePar.Attributes.GetNamedItem("dimension");
			if (att != null)
			{
				if (short.TryParse(att.InnerText, out id))
					Dimension = id;
			}
			// Unknown child elements are ignored, and numbers that fail to parse leave the
			// defaults. Language keys are uppercased, and the first text for each language is
			// kept.
			foreach (System.Xml.XmlNode node in nodePar.ChildNodes)
				switch (node.Name)
				{
					case "setx_adr":
						if (int.TryParse(node.InnerText, out i))
							Setx = i;
						break;
					case "par_name":
						att = node.Attributes.GetNamedItem("lng");
						if (att != null)
						{
							lang = att.InnerText.ToUpper();
							if (!Name.ContainsKey(lang))
								Name.Add(lang, node.InnerText);
						}
						break;
					case "par_desc":
						att = node.Attributes.GetNamedItem("lng");
						if (att != null)
						{
							lang = att.InnerText.ToUpper();
							if (!Desc.ContainsKey(lang))
								Desc.Add(lang, node.InnerText);
						}
						break;
					case "value_desc":
						att = node.Attributes.GetNamedItem("lng");
						if (att != null)
						{
							lang = att.InnerText.ToUpper();
							if (!ValDesc.ContainsKey(lang))
								ValDesc.Add(lang, node.InnerText);
						}
						break;
					case "parindex":
						Define = node.InnerText;
						break;
					case "parchangefunc":
						Func = node.InnerText;
						break;
					case "FirstChild":
						if (short.TryParse(node.InnerText, out id))
							Child = id;
						break;
					case "Next":
						if (short.TryParse(node.InnerText, out id))
							Next = id;
						break;
					case "value":
						ValueDef = node.InnerText;
						break;
					case "Digits":
						if (short.TryParse(node.InnerText, out id))
							Digit = id;
						break;
					case "minimum":
						Min = node.InnerText;
						break;
					case "maximum":
						Max = node.InnerText;
						break;
					case "Atribreg":
						if (int.TryParse(node.InnerText, out i))
							AttribAll = i;
						break;
					case "version":
						Version = node.InnerText;
						break;
					case "options":
						// Every choice node adds an entry to both lists, even one with no language
						// children, so their indices stay aligned.
						foreach (System.Xml.XmlNode node2 in node)
						{//каждое значение параметра на языках
							Dictionary<string, ParamOption> opt = new Dictionary<string, ParamOption>();
							Options.Add(opt);
							Dictionary<string, string> normalized = new Dictionary<string, string>();
							OptionsNormalizeUpper.Add(normalized);
							foreach (System.Xml.XmlNode n3 in node2)
							{
								att = n3.Attributes.GetNamedItem("lng");
								if (att == null)
									continue;
								lang = att.InnerText.ToUpper();
								// A repeated language inside one choice is ignored.
								if (opt.ContainsKey(lang))
									continue;
								ParamOption op = new ParamOption();
								opt.Add(lang, op);
								// The entry is "" when the choice has no choicetext.
								normalized.Add(lang, "");
								att = n3.Attributes.GetNamedItem("choicetext");
								if (att != null)
								{
									op.Text = att.InnerText;
									normalized[lang] = ToolFuncs.ReplaceNational(att.InnerText.Trim()).ToUpper();
								}
								att = n3.Attributes.GetNamedItem("choicedesc");
								if (att != null)
								{
									op.Desc = att.InnerText;
								}
							}
						}
						break;
				}
		}
	}

	public class ParamOption
	{
		public string Text = null;
		public string Desc = null;
	}

	public class ParamAttrib
	{
		/// <summary>
		/// в такта могут быть только единицы
		/// </summary>
		public bool One = false;
		/// <summary>
		/// только заводской
		/// </summary>
		public bool Zov = false;
		/// <summary>
		/// константа
		/// </summary>
		public bool Const = false;
		/// <summary>
		/// показывать в команде права в списке
		/// </summary>
		public bool Show = false;
		/// <summary>
		/// вершина без копирования
		/// </summary>
		public bool RootNoCopy = false;
		/// <summary>
		/// только при остановке может изменяться
		/// </summary>
		public bool OnlyStop = false;
		/// <summary>
		/// доступ 0x8000 - R, 0x4000 - W
		/// </summary>
		public ushort Access = 0;
	}


	/// <summary>
	/// Holds a dimension name and its text per uppercased language, read from dim_str children. The
	/// first text for each language is kept.
	/// </summary>
	class ParamDim
	{
		public string Name;
		public Dictionary<string, string> Dim = new Dictionary<string, string>();
		public ParamDim(System.Xml.XmlNode nodePar)
		{
			string lang;
			System.Xml.XmlNode att = nodePar.Attributes.GetNamedItem("name");
			if (att != null)
				Name = att.InnerText;
			foreach (System.Xml.XmlNode node in nodePar.ChildNodes)
				if (node.Name == "dim_str")
				{
					att = node.Attributes.GetNamedItem("lng");
					if (att != null)
					{
						lang = att.InnerText.ToUpper();
						if (!Dim.ContainsKey(lang))
							Dim.Add(lang, node.InnerText);
					}
				}
		}
	}


	/// <summary>
	/// считывание параметров из файла версии 3.х
	/// </summary>
	class ParamHEX 
	{
		private string file;
		protected DeviceDef defFile = null;
		private ushort[] history = null;
		private Dictionary<short, string[]> paramText = new Dictionary<short, string[]>();
		private Dictionary<short, string[]> historyText = new Dictionary<short, string[]>();

		public ParamHEX(string file)
		{

		}

		/// <summary>
		/// Runs on a background task and treats the stored buffer as a ring of records of len words
		/// each. Records from his.Index up to maxHistory go first, then records 0 to his.Index - 1.
		/// For example, with maxHistory 100, Index 30 and 100 items, records 30 to 99 become items
		/// 0 to 69 and records 0 to 29 become items 70 to 99. If count exceeds the item count, only
		/// the first part is copied. The buffer is cleared afterwards.
		/// </summary>
		public System.Threading.Tasks.Task<bool> ReadHistory(HistoryValues his, DeviceDef dev, ALVOTOR.User.ProgressIndikator prog)
		{
			return System.Threading.Tasks.Task.Run(() =>
			{
				int len = HistoryValues.GetHistoryLen(dev);
				if (history == null)
				{
					history = new ushort[len * his.Items.Length];
					for (int i = 0; i < history.Length; i++)
						history[i] = 0xffff;
				}
				int count = dev.maxHistory - his.Index;
				int index = his.Index;
				if (count > his.Items.Length)
				{
					count = his.Items.Length;
					index = 0;
				}
				ushort[] data = new ushort[count * len];
				Array.Copy(history, his.Index * len, data, 0, data.Length);
				his.AddItems(0, data, dev);
				data = new ushort[index * len];
				Array.Copy(history, 0, data, 0, data.Length);
				his.AddItems(count, data, dev);
				history = null;
				return true;
			});
		}

		/// <summary>
		/// The return value is true when errors were found, after they have been shown; the caller
		/// then stops.
		/// </summary>
		private bool ReadFile(out Dictionary<short, uint>[] param, out SortedDictionary<int, ushort> his)
		{
			string exp = "";
			his = new SortedDictionary<int, ushort>();
			param = new Dictionary<short, uint>[4];
			for (int i = 0; i < param.Length; i++)
				param[i] = null;
			using (System.IO.StreamReader srD = new System.IO.StreamReader(file))
			{
				bool notEnd = true;
				string str;
				int line = 0;
				while ((str = srD.ReadLine()) != null)
				{
					line++;
					str = str.Trim();
					if (str.Length == 0)
						continue;
					if (str[0] != ':')
					{
						exp += string.Format("{0} {1}: {2}; ", ToolFuncs.GetText("Line"), line, ToolFuncs.GetText("NoStartSymbol"));
						continue;
					}
					// Eleven characters cover ':' plus count, address, type and checksum bytes,
					// and the data must be whole 16-bit words. For example, two words give 8 data
					// characters, for 19 in total.
					if ((str.Length < 11) || ((str.Length - 11) % 4 != 0))
					{//неполная строка
						exp += string.Format("{0} {1}: {2}; ", ToolFuncs.GetText("Line"), line, ToolFuncs.GetText("LineLength"));
						continue;
					}
					// The layout is: count, address high, address low, type, data bytes, checksum.
					// err stays true while every hex pair parses.
					byte[] data = new byte[str.Length / 2];
					bool err = true;
					for (int i = 0; (err) && (i < data.Length); i++)
					{
						if (!byte.TryParse(str.Substring(1 + i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.CurrentCulture, out data[i]))
							err = false;
					}
					if (!err)
					{//неверный байт
						exp += string.Format("{0} {1}: {2}; ", ToolFuncs.GetText("Line"), line, ToolFuncs.GetText("InvalidData"));
						continue;
					}
					// All bytes, checksum included, must sum to 0 modulo 256.
					byte sum = 0;
					foreach (byte d in data)
						sum += d;
					if ((sum & 0xff) != 0)
					{//неверная контрольная сумма
						exp += string.Format("{0} {1}: {2}; ", ToolFuncs.GetText("Line"), line, ToolFuncs.GetText("InvalidCRC"));
						continue;
					}
					// The count byte must agree with the line length, that is, count * 2 + 11
					// characters.
					if ((data[0] * 2 + 11 ) != str.Length )
					{//неверные данные
						exp += string.Format("{0} {1}: {2}; ", ToolFuncs.GetText("Line"), line, ToolFuncs.GetText("InvalidCountByte"));
						continue;
					}
					//данные
					if (data[3] == 4)
					{
						// A type 4 record selects where the following data records go: upper
						// address 0x0003 means parameters, and any other value means the history
						// buffer.
						notEnd = data[4] == 0 && data[5] == 3; //продолжаем, если не конец
					}
					else if (data[3] == 1) //конец файла
						break;
					else if (notEnd)
					{//чтение из блока памяти значений параметров					
						// The address counts 16-bit words, with 0x2000 words per set. For example,
						// 0x2010 gives set 1 at offset 0x10. Sets 4 and above are skipped.
						int sada = ((data[1] << 8) + data[2]) / 0x2000;
						int offset = ((data[1] << 8) + data[2]) % 0x2000;
						if (sada >= param.Length)
							continue; // неопределенный сада - пропускаем

						if (param[sada] == null)
							param[sada] = new Dictionary<short, uint>();
						// Each parameter spans two words: even word positions fill the high 16
						// bits and odd ones the low 16, keeping the other half. For example, at
						// offset 0x10, words 16 and 17 both go to parameter 8.
						for (int i = 4; i < data.Length - 1; i += 2)
						{
							short j = (short)(offset / 2 + (i - 4) / 4);
							if (!param[sada].ContainsKey(j))
								param[sada].Add(j, 0);
							if (((offset + (i - 4) / 2) % 2) == 0)
								param[sada][j] = (uint)(data[i] << 24) + (uint)(data[i + 1] << 16) + (param[sada][j] & 0xffff);
							else
								param[sada][j] = (uint)(data[i] << 8) + data[i + 1] + (param[sada][j] & 0xffff0000);
						}
					}
					else
					{
						// The address is the word index in the history buffer. The first value
						// seen at an index is kept.
						int j = data[1] << 8 | data[2]; //сдвиг
						for (int i = 4; i < data.Length - 1; i += 2)
						{
							int k = j + (i - 4) / 2;
							if (!his.ContainsKey(k))
								his.Add(k, (ushort)((data[i] << 8) + data[i + 1])); //буфер истории
						}
					}
				}
			}
			if (exp != "")
			{
				MessageBox.Show(exp, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
				return true;
			}
			return false;
		}

		protected void Decode()
		{
			string exp = "";
			defFile = null;
			Dictionary<short, uint>[] param;
			SortedDictionary<int, ushort> his;
			if (ReadFile(out param, out his))
				return;
			defFile = new DeviceDef(0);
			ParamValue val = new ParamValue(19, 0);
			if (param[0] == null)
				exp = ToolFuncs.GetText("NoDataSet1");
			else
			{
				if (!param[0].ContainsKey(19))
					exp = ToolFuncs.GetText("NoDeviceType");
				else
				{
					// The device type word is reinterpreted as a float and then cast to ushort.
					val.Value.Uint = param[0][19];
					if (!defFile.FindDevice((ushort)val.Value.Flt))
						exp = ToolFuncs.GetText("UnsupportDevice");
					else if (!param[0].ContainsKey(defFile.VersionId))
						exp = ToolFuncs.GetText("NoVersion");
					else
					{
						val.Value.Uint = param[0][defFile.VersionId];
						// When VersionHex is set, the raw integer is used; otherwise the float is
						// scaled by 1000 and rounded.
						defFile.Version = defFile.VersionHex ? val.Value.Int : (int)(val.Value.Flt * 1000 + 0.5);
					}
				}
			}
			if (exp != "")
			{//плохой заголовок
				MessageBox.Show(exp, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
				defFile = null;
			}
			else if (ParamsColection.CreateParam(defFile) == null)  
			{
				defFile = null; //нет файла параметров
			}
			else
			{//декодирование
				for (short i = 0; i < param.Length; i++)
				{
					if (param[i] == null)
						continue;
					for (int z = 0; z < param[i].Count; z++)
						defFile.Params.SetValue(param[i].ElementAt(z).Key, i, param[i].ElementAt(z).Value, ParamSource.Online);
				}
				//декодирование истории
				bool ok = true;
				// Each added key raises Count, so the loop runs on until every index up to the
				// largest key exists. For example, with keys 0 and 3, keys 1 and 2 are added as
				// 0xffff.
				for (int i = 0; i < his.Count; i++)
				{
					if (!his.ContainsKey(i))
					{
						his.Add(i, 0xffff);
						ok = false; //неверные данные
					}
				}
				if (!ok)
				{
					MessageBoxResult answer = MessageBox.Show(ToolFuncs.GetText("InvalidHistory") + ToolFuncs.GetText("ContinueQuestion"), ToolFuncs.GetText("Open"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
					if (answer != MessageBoxResult.Yes)
					{
						defFile = null;
						return;
					}
				}
				// сохраняем данные буфера истории
				history = his.Values.ToArray();
			}
		}
	}
}
