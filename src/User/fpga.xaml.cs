/*
 * Reads device buffers through def.Source.ReadFpga and shows them in a WPF control as a fixed grid
 * of text blocks, a per-chip status table and byte-wise hex dumps. On a timer tick it reads buffer
 * 0 and, for fpgaIndex 1, also buffer 1. def.fpgaIndex picks the layout by indexing every
 * per-variant table (fpgaBufferWords, defName, defNameTable, defOffset), so it must be 0 or 1,
 * which Init checks before the control is used. The monitor list is built once in the constructor
 * and decides how SetVisibility colours status-table cells; Button_Monitoring_Click hands its
 * entries to a popup. The update flag and the cyclic toggle decide whether a tick reads at all.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
	public partial class Fpga : DeviceControl
	{
		/// <summary>
		/// Marks a monitor entry as a hex byte or a scaled number; InitFpgaMonitor gives the first
		/// 11 columns HEX and the last 5 FLOAT, matching which SetVisibility overload read() uses
		/// for each column.
		/// </summary>
		public enum FPGA_DATA_TYPE
		{
			FLOAT,
			HEX
		}

		/// <summary>
		/// One row of the per-chip status table: for each of the 16 columns named in columnName, a
		/// display string plus the brush chosen by SetVisibility. read() builds fresh rows on every
		/// pass and rebinds the list instead of updating rows in place.
		/// </summary>
		public class FpgaShow : INotifyPropertyChanged
		{
			public string address { get; set; }

			public string RDYSTAT { get; set; }

			public Brush colRDYSTAT { get; set; }

			public string SECUVEVT { get; set; }

			public Brush colSECUVEVT { get; set; }

			public string GFLTEVT { get; set; }

			public Brush colGFLTEVT { get; set; }

			public string FLTEVT { get; set; }

			public Brush colFLTEVT { get; set; }

			public string PINSTAT { get; set; }

			public Brush colPINSTAT { get; set; }

			public string COMERRST { get; set; }

			public Brush colCOMERRST { get; set; }

			public string CHIPSTAT { get; set; }

			public Brush colCHIPSTAT { get; set; }

			public string EVTSTICK { get; set; }

			public Brush colEVTSTICK { get; set; }

			public string UV1FCNT { get; set; }

			public Brush colUV1FCNT { get; set; }

			public string UV2FCNT { get; set; }

			public Brush colUV2FCNT { get; set; }

			public string D2ECNT { get; set; }

			public Brush colD2ECNT { get; set; }

			public string ADCMVDIF { get; set; }

			public Brush colADCMVDIF { get; set; }

			public string ADCMGND2 { get; set; }

			public Brush colADCMGND2 { get; set; }

			public string ADCMVCC2 { get; set; }

			public Brush colADCMVCC2 { get; set; }

			public string ADCMTEMP { get; set; }

			public Brush colADCMTEMP { get; set; }

			public string ADCMVEXT { get; set; }

			public Brush colADCMVEXT { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;

			public void NotifyPropertyChanged(string propName)
			{
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
				}
			}
		}

		/// <summary>
		/// One row of a hex dump covering 8 buffer words: value[2j] holds GetByte2 and value[2j+1]
		/// GetByte1 of word j, each with its own highlight brush.
		/// </summary>
		public class FpgaRawShow : INotifyPropertyChanged
		{
			public string[] value { get; set; } = new string[16];


			public Brush[] color { get; set; } = new Brush[16];


			public string address { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;

			public void NotifyPropertyChanged(string propName)
			{
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
				}
			}
		}

		/// <summary>
		/// Monitoring rule for one status-table column, matched by Name. When Use is set, hex
		/// columns are highlighted on equality with Set (parsed as hex), and numeric columns are
		/// coloured by whether the value lies in Min..Max inclusive.
		/// </summary>
		public class FpgaMonitor : INotifyPropertyChanged
		{
			public string Name { get; set; }

			public FPGA_DATA_TYPE Type { get; set; }

			public bool Use { get; set; }

			public float Max { get; set; }

			public string Set { get; set; }

			public float Min { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;

			public void NotifyPropertyChanged(string propName)
			{
				if (this.PropertyChanged != null)
				{
					this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
				}
			}
		}

		/// <summary>
		/// Rows bound to listView_Bms, replaced on each read.
		/// </summary>
		private ObservableCollection<FpgaShow> valueShow;

		/// <summary>
		/// Hex dumps of buffer 0 (input) and buffer 1 (output). The collection bound before a read
		/// serves as the previous state for change highlighting.
		/// </summary>
		private ObservableCollection<FpgaRawShow> valueInRawShow = null;

		private ObservableCollection<FpgaRawShow> valueOutRawShow = null;

		/// <summary>
		/// Names must match columnName and the column header Names looked up in
		/// Button_Monitoring_Click.
		/// </summary>
		public ObservableCollection<FpgaMonitor> monitor = new ObservableCollection<FpgaMonitor>();

		/// <summary>
		/// Per fpgaIndex: [0] is the word count read from buffer 0 and [1] the count from buffer 1,
		/// where 0 means the output dump is hidden and never read. Dumps show 8 words per row, so
		/// 224 words give 28 rows and 32 words give 4.
		/// </summary>
		private short[,] fpgaBufferWords = new short[2, 2]
		{
			{
				224,
				0
			},
			{
				64,
				32
			}
		};

		/// <summary>
		/// Label texts for the 8×4 name grid: entry (r−1)×4 + (c−1) goes to textBlock_Name{r}_{c},
		/// so textBlock_Name6_2 gets index 21 ("Ur" for fpgaIndex 1). Empty strings leave a cell
		/// blank.
		/// </summary>
		private string[][] defName = new string[2][]
		{
			new string[32]
			{
				"IID",
				"Ver.",
				"Tanxb",
				"",
				"SW0",
				"SW1",
				"SW2",
				"",
				"F1I",
				"F2I",
				"F3I",
				"",
				"F1E",
				"F2E",
				"F3E",
				"",
				"ACK",
				"CRC",
				"cCRC",
				"",
				"UTc",
				"VTc",
				"WTc",
				"",
				"",
				"",
				"",
				"",
				"",
				"",
				"",
				""
			},
			new string[32]
			{
				"IID",
				"Ver.",
				"Tanxb",
				"",
				"SW0",
				"SW1",
				"SW2",
				"",
				"F1I",
				"F2I",
				"F3I",
				"",
				"F1E",
				"F2E",
				"F3E",
				"",
				"ACK",
				"CRC",
				"cCRC",
				"",
				"Ul",
				"Ur",
				"It",
				"",
				"nl",
				"nr",
				"Tl",
				"Tr",
				"",
				"",
				"",
				""
			}
		};

		/// <summary>
		/// Row labels of the status table, one per chip. The "TMP" substring switches that row's
		/// last column from a voltage to a temperature.
		/// </summary>
		private string[][] defNameTable = new string[2][]
		{
			new string[21]
			{
				"UVT1",
				"UVT2",
				"UVT3",
				"UVT4",
				"UVT5",
				"UVT6",
				"UTMP7",
				"VVT1",
				"VVT2",
				"VVT3",
				"VVT4",
				"VVT5",
				"VVT6",
				"VTMP7",
				"WVT1",
				"WVT2",
				"WVT3",
				"WVT4",
				"WVT5",
				"WVT6",
				"WTMP7"
			},
			new string[4]
			{
				"LVT1",
				"LVT2",
				"RVT1",
				"RVT2"
			}
		};

		/// <summary>
		/// Word offset of each chip's 8-word block in buffer 0, parallel to defNameTable, so both
		/// need the same length per variant. A chip's fields sit in words offset+0 to offset+7.
		/// </summary>
		private uint[][] defOffset = new uint[2][]
		{
			new uint[21]
			{
				16u,
				24u,
				32u,
				40u,
				48u,
				56u,
				64u,
				80u,
				88u,
				96u,
				104u,
				112u,
				120u,
				128u,
				144u,
				152u,
				160u,
				168u,
				176u,
				184u,
				192u
			},
			new uint[4]
			{
				16u,
				24u,
				32u,
				40u
			}
		};

		/// <summary>
		/// Column keys in FpgaShow order: index k is the column passed to SetVisibility for the
		/// k-th field and the Name of the k-th monitor entry.
		/// </summary>
		private string[] columnName = new string[16]
		{
			"RDYSTAT",
			"SECUVEVT",
			"GFLTEVT",
			"FLTEVT",
			"PINSTAT",
			"COMERRST",
			"CHIPSTAT",
			"EVTSTICK",
			"UV1FCNT",
			"UV2FCNT",
			"D2ECNT",
			"ADCMVDIF",
			"ADCMGND2",
			"ADCMVCC2",
			"ADCMTEMP",
			"ADCMVEXT"
		};

		/// <summary>
		/// Starts true so the first tick after the control is ready reads once even with cyclic
		/// update off.
		/// </summary>
		private bool update = true;

		public Fpga()
		{
			InitializeComponent();
			InitFpgaMonitor();
		}

		/// <summary>
		/// Activates the control only for a known fpgaIndex with FPGA use enabled; otherwise
		/// nothing is labelled and isUse is not set here.
		/// </summary>
		public override void Init()
		{
			if (def.fpgaIndex >= 0 && def.fpgaIndex < fpgaBufferWords.GetLength(0) && def.Source.useFpga)
			{
				// This variant has no output buffer, so its hex dump and splitter are hidden.
				if (fpgaBufferWords[def.fpgaIndex, 1] == 0)
				{
					listView_FpgaOutRaw.Visibility = Visibility.Collapsed;
					gridSplitter_FpgaOutRaw.Visibility = Visibility.Collapsed;
				}
				textBlock_Name1_1.Text = defName[def.fpgaIndex][0];
				textBlock_Name1_2.Text = defName[def.fpgaIndex][1];
				textBlock_Name1_3.Text = defName[def.fpgaIndex][2];
				textBlock_Name1_4.Text = defName[def.fpgaIndex][3];
				textBlock_Name2_1.Text = defName[def.fpgaIndex][4];
				textBlock_Name2_2.Text = defName[def.fpgaIndex][5];
				textBlock_Name2_3.Text = defName[def.fpgaIndex][6];
				textBlock_Name2_4.Text = defName[def.fpgaIndex][7];
				textBlock_Name3_1.Text = defName[def.fpgaIndex][8];
				textBlock_Name3_2.Text = defName[def.fpgaIndex][9];
				textBlock_Name3_3.Text = defName[def.fpgaIndex][10];
				textBlock_Name3_4.Text = defName[def.fpgaIndex][11];
				textBlock_Name4_1.Text = defName[def.fpgaIndex][12];
				textBlock_Name4_2.Text = defName[def.fpgaIndex][13];
				textBlock_Name4_3.Text = defName[def.fpgaIndex][14];
				textBlock_Name4_4.Text = defName[def.fpgaIndex][15];
				textBlock_Name5_1.Text = defName[def.fpgaIndex][16];
				textBlock_Name5_2.Text = defName[def.fpgaIndex][17];
				textBlock_Name5_3.Text = defName[def.fpgaIndex][18];
				textBlock_Name5_4.Text = defName[def.fpgaIndex][19];
				textBlock_Name6_1.Text = defName[def.fpgaIndex][20];
				textBlock_Name6_2.Text = defName[def.fpgaIndex][21];
				textBlock_Name6_3.Text = defName[def.fpgaIndex][22];
				textBlock_Name6_4.Text = defName[def.fpgaIndex][23];
				textBlock_Name7_1.Text = defName[def.fpgaIndex][24];
				textBlock_Name7_2.Text = defName[def.fpgaIndex][25];
				textBlock_Name7_3.Text = defName[def.fpgaIndex][26];
				textBlock_Name7_4.Text = defName[def.fpgaIndex][27];
				textBlock_Name8_1.Text = defName[def.fpgaIndex][28];
				textBlock_Name8_2.Text = defName[def.fpgaIndex][29];
				textBlock_Name8_3.Text = defName[def.fpgaIndex][30];
				textBlock_Name8_4.Text = defName[def.fpgaIndex][31];
				// Ticks every 2 s, so a manual update shows within one interval.
				dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 2, 0);
				isUse = true;
			}
		}

		private void InitFpgaMonitor()
		{
			// Builds 16 entries in columnName order, all disabled with Set "00" and Min = Max = 0.
			// Indices 0–10 (RDYSTAT to D2ECNT) are HEX and 11–15 (the ADCM columns) are FLOAT.
			for (int i = 0; i < 16; i++)
			{
				FpgaMonitor item = new FpgaMonitor
				{
					Name = columnName[i],
					Type = ((i < 11) ? FPGA_DATA_TYPE.HEX : FPGA_DATA_TYPE.FLOAT),
					Use = false,
					Min = 0f,
					Set = "00",
					Max = 0f
				};
				monitor.Add(item);
			}
		}

		/// <summary>
		/// The timer is stopped while read() awaits, so ticks cannot overlap, and Communication is
		/// raised for the same span. A tick before ready returns at once and leaves a pending
		/// update for later.
		/// </summary>
		public override async void dispatcherTimer_Tick(object sender, EventArgs e)
		{
			if (!ready)
			{
				return;
			}
			dispatcherTimer.IsEnabled = false;
			Communication++;
			if (update || ToggleButton_CyclicUpdate.IsChecked == true)
			{
				await read();
			}
			// Cleared after the tick, so one manual request yields one read.
			update = false;
			Communication--;
			dispatcherTimer.IsEnabled = true;
		}

		/// <summary>
		/// While cyclic reads run, the manual button is disabled and dimmed.
		/// </summary>
		private void ToggleButton_CyclicUpdate_Checked(object sender, RoutedEventArgs e)
		{
			Button_Update.IsEnabled = false;
			Button_Update.Opacity = ToolFuncs.OPACITIDISABLE;
		}

		private void ToggleButton_CyclicUpdate_Unchecked(object sender, RoutedEventArgs e)
		{
			Button_Update.IsEnabled = true;
			Button_Update.Opacity = ToolFuncs.OPACITIENABLE;
		}

		private void Button_Update_Click(object sender, RoutedEventArgs e)
		{
			// Only flags the request; the read happens on the next timer tick.
			update = true;
		}

		/// <summary>
		/// Fills three views from one buffer-0 read: the fixed grid, the chip table and the input
		/// dump. Buffer 1 is then read into the output dump, but only if the first read succeeded
		/// and the variant has an output buffer. On failure each view is rebuilt with "-"
		/// placeholders so stale numbers do not remain.
		/// </summary>
		private async Task read()
		{
			Label_State.Content = ToolFuncs.GetText("Reading");
			FpgaValues values = new FpgaValues(0, fpgaBufferWords[def.fpgaIndex, 0]);
			bool ok = await def.Source.ReadFpga(values, 0, null);
			if (ok)
			{
				textBlock_Value1_1.Text = $"0x{values.GetByte2(0u):X2}";
				// Value[7] is shown in thousandths, for example 12345 becomes "12.345".
				textBlock_Value1_2.Text = $"{values.Value[7] / 1000.0:0.000}";
				textBlock_Value2_1.Text = $"0x{values.Value[0]:X4}";
				textBlock_Value2_2.Text = $"0x{values.Value[1]:X4}";
				textBlock_Value2_3.Text = $"0x{values.Value[2]:X4}";
				textBlock_Value3_1.Text = $"{values.Value[8]:D} rpm";
				textBlock_Value3_2.Text = $"{values.Value[9]:D} rpm";
				textBlock_Value3_3.Text = $"{values.Value[10]:D} rpm";
				textBlock_Value4_1.Text = $"{values.Value[12]:D} rpm";
				textBlock_Value4_2.Text = $"{values.Value[13]:D} rpm";
				textBlock_Value4_3.Text = $"{values.Value[14]:D} rpm";
				textBlock_Value5_1.Text = $"{values.Value[6]:D}";
				// Last word of buffer 0 (index count − 1, which is 223 or 63).
				textBlock_Value5_2.Text = $"0x{values.Value[fpgaBufferWords[def.fpgaIndex, 0] - 1]:X4}";
				textBlock_Value5_3.Text = $"{values.Value[5]:D}";
				if (def.fpgaIndex == 0)
				{
					// Byte2 becomes the high byte and only bit 7 of Byte1 is kept, giving a signed
					// value in 0.5 °C steps. For example, 0x19 and 0x80 give 0x1980 = 6528, which
					// shows 25.5 °C; 0xFF and 0x00 give (short)0xFF00 = −256, which shows −1.0 °C.
					textBlock_Value1_3.Text = $"{(short)((values.GetByte2(208u) << 8) + (values.GetByte1(208u) & 0x80)) / 256.0:0.0} °C";
					textBlock_Value6_1.Text = $"{(short)((values.GetByte2(72u) << 8) + (values.GetByte1(72u) & 0x80)) / 256.0:0.0} °C";
					textBlock_Value6_2.Text = $"{(short)((values.GetByte2(136u) << 8) + (values.GetByte1(136u) & 0x80)) / 256.0:0.0} °C";
					textBlock_Value6_3.Text = $"{(short)((values.GetByte2(200u) << 8) + (values.GetByte1(200u) & 0x80)) / 256.0:0.0} °C";
				}
				else if (def.fpgaIndex == 1)
				{
					textBlock_Value1_3.Text = $"{(short)((values.GetByte2(48u) << 8) + (values.GetByte1(48u) & 0x80)) / 256.0:0.0} °C";
					// Masking with 0xFFFF reads the word as unsigned 0–65535, scaled so that 65535
					// equals PAR_UDCAINMAX1 × PAR_K_TUNE_UDC1.
					textBlock_Value6_1.Text = $"{(double)(values.Value[50] & 0xFFFF) * def.Params.GetFltValue(def.Params.DefineToId("PAR_UDCAINMAX1"), 0) * def.Params.GetFltValue(def.Params.DefineToId("PAR_K_TUNE_UDC1"), 0) / 65535.0:0.0} V";
					textBlock_Value6_2.Text = $"{(double)(values.Value[51] & 0xFFFF) * def.Params.GetFltValue(def.Params.DefineToId("PAR_UDCAINMAX2"), 0) * def.Params.GetFltValue(def.Params.DefineToId("PAR_K_TUNE_UDC2"), 0) / 65535.0:0.0} V";
					// Bipolar current: (raw − 32767) / 32767 × 1.5 is divided by PAR_UAIN_INOMDCT
					// and multiplied by PAR_NOM_IDCT, so raw 32767 shows 0.0 A.
					textBlock_Value6_3.Text = $"{((values.Value[52] & 0xFFFF) - 32767.0) * 1.5 / 32767.0 / def.Params.GetFltValue(def.Params.DefineToId("PAR_UAIN_INOMDCT"), 0) * def.Params.GetFltValue(def.Params.DefineToId("PAR_NOM_IDCT"), 0):0.0} A";
					// Full scale 65535 is 100 %, and 32768 shows 50.0 %.
					textBlock_Value7_1.Text = $"{(values.Value[53] & 0xFFFF) * 100 / 65535.0:0.0} %";
					textBlock_Value7_2.Text = $"{(values.Value[54] & 0xFFFF) * 100 / 65535.0:0.0} %";
					// Word to temperature: ln(53739520 / raw − 914) + 2.9971452288, then 3433
					// divided by that, minus 273.15, times 1.2423. For raw ≈ 28077 the log
					// argument is about 1000, giving 3433 / 9.9049 − 273.15 ≈ 73.4, then × 1.2423
					// ≈ 91.2 °C.
					double temperature = values.Value[55];
					temperature = Math.Log(53739520.0 / temperature - 914.0);
					temperature += 2.9971452288;
					temperature = 3433.0 / temperature - 273.15;
					temperature *= 1.2423;
					textBlock_Value7_3.Text = $"{temperature:0.0} °C";
					// Same conversion for Value[56].
					temperature = values.Value[56];
					temperature = Math.Log(53739520.0 / temperature - 914.0);
					temperature += 2.9971452288;
					temperature = 3433.0 / temperature - 273.15;
					temperature *= 1.2423;
					textBlock_Value7_4.Text = $"{temperature:0.0} °C";
				}
			}
			else
			{
				// On a failed read, every grid value the success path writes for this variant is
				// blanked with "-".
				textBlock_Value1_1.Text = "-";
				textBlock_Value1_2.Text = "-";
				textBlock_Value2_1.Text = "-";
				textBlock_Value2_2.Text = "-";
				textBlock_Value2_3.Text = "-";
				textBlock_Value3_1.Text = "-";
				textBlock_Value3_2.Text = "-";
				textBlock_Value3_3.Text = "-";
				textBlock_Value4_1.Text = "-";
				textBlock_Value4_2.Text = "-";
				textBlock_Value4_3.Text = "-";
				textBlock_Value5_1.Text = "-";
				textBlock_Value5_2.Text = "-";
				textBlock_Value5_3.Text = "-";
				if (def.fpgaIndex == 0)
				{
					textBlock_Value1_3.Text = "-";
					textBlock_Value6_1.Text = "-";
					textBlock_Value6_2.Text = "-";
					textBlock_Value6_3.Text = "-";
				}
				else if (def.fpgaIndex == 1)
				{
					textBlock_Value1_3.Text = "-";
					textBlock_Value6_1.Text = "-";
					textBlock_Value6_2.Text = "-";
					textBlock_Value6_3.Text = "-";
					textBlock_Value6_4.Text = "-";
					textBlock_Value7_1.Text = "-";
					textBlock_Value7_2.Text = "-";
					textBlock_Value7_3.Text = "-";
					textBlock_Value7_4.Text = "-";
				}
			}
			// One status row per defNameTable entry. Chip data are taken from buffer 0 at
			// defOffset, so these rows exist even after a failed read and then show "-".
			valueShow = new ObservableCollection<FpgaShow>();
			for (uint i = 0u; i < defNameTable[def.fpgaIndex].Length; i++)
			{
				FpgaShow item = new FpgaShow();
				item.address = defNameTable[def.fpgaIndex][i];
				// A first byte of 0 or 255 counts as no chip, and such rows are filled with "-"
				// like a failed read.
				bool chipPresent = values.GetByte2(defOffset[def.fpgaIndex][i]) != 0 && values.GetByte2(defOffset[def.fpgaIndex][i]) != 255;
				if (ok && chipPresent)
				{
					// Words offset+0 to offset+3 hold the eight status bytes in columnName order,
					// Byte2 before Byte1, shown as hex.
					item.RDYSTAT = $"0x{values.GetByte2(defOffset[def.fpgaIndex][i]):X2}";
					item.colRDYSTAT = SetVisibility(columnName[0], values.GetByte2(defOffset[def.fpgaIndex][i]));
					item.SECUVEVT = $"0x{values.GetByte1(defOffset[def.fpgaIndex][i]):X2}";
					item.colSECUVEVT = SetVisibility(columnName[1], values.GetByte1(defOffset[def.fpgaIndex][i]));
					item.GFLTEVT = $"0x{values.GetByte2(defOffset[def.fpgaIndex][i] + 1):X2}";
					item.colGFLTEVT = SetVisibility(columnName[2], values.GetByte2(defOffset[def.fpgaIndex][i] + 1));
					item.FLTEVT = $"0x{values.GetByte1(defOffset[def.fpgaIndex][i] + 1):X2}";
					item.colFLTEVT = SetVisibility(columnName[3], values.GetByte1(defOffset[def.fpgaIndex][i] + 1));
					item.PINSTAT = $"0x{values.GetByte2(defOffset[def.fpgaIndex][i] + 2):X2}";
					item.colPINSTAT = SetVisibility(columnName[4], values.GetByte2(defOffset[def.fpgaIndex][i] + 2));
					item.COMERRST = $"0x{values.GetByte1(defOffset[def.fpgaIndex][i] + 2):X2}";
					item.colCOMERRST = SetVisibility(columnName[5], values.GetByte1(defOffset[def.fpgaIndex][i] + 2));
					item.CHIPSTAT = $"0x{values.GetByte2(defOffset[def.fpgaIndex][i] + 3):X2}";
					item.colCHIPSTAT = SetVisibility(columnName[6], values.GetByte2(defOffset[def.fpgaIndex][i] + 3));
					item.EVTSTICK = $"0x{values.GetByte1(defOffset[def.fpgaIndex][i] + 3):X2}";
					item.colEVTSTICK = SetVisibility(columnName[7], values.GetByte1(defOffset[def.fpgaIndex][i] + 3));
					// The counters come from both bytes of offset+4 and Byte2 of offset+5, shown
					// in decimal.
					item.UV1FCNT = $"{values.GetByte2(defOffset[def.fpgaIndex][i] + 4):D}";
					item.colUV1FCNT = SetVisibility(columnName[8], values.GetByte2(defOffset[def.fpgaIndex][i] + 4));
					item.UV2FCNT = $"{values.GetByte1(defOffset[def.fpgaIndex][i] + 4):D}";
					item.colUV2FCNT = SetVisibility(columnName[9], values.GetByte1(defOffset[def.fpgaIndex][i] + 4));
					item.D2ECNT = $"{values.GetByte2(defOffset[def.fpgaIndex][i] + 5):D}";
					item.colD2ECNT = SetVisibility(columnName[10], values.GetByte2(defOffset[def.fpgaIndex][i] + 5));
					// ADC voltages use 0.15165 V per count: Byte1 of offset+6 is ADCMVDIF and
					// Byte1 of offset+5 is ADCMVCC2. For example, 20 counts shows "3.03 V".
					item.ADCMVDIF = $"{values.GetByte1(defOffset[def.fpgaIndex][i] + 6) * 0.15165:0.00} V";
					item.colADCMVDIF = SetVisibility(columnName[11], inverted: false, values.GetByte1(defOffset[def.fpgaIndex][i] + 6) * 0.15165);
					// ADCMGND2 is shown with a leading minus and checked with inverted: true, so
					// the monitor range sees the negated value. For example, 20 counts shows
					// "-3.03 V" and is tested as −3.033.
					item.ADCMGND2 = $"-{values.GetByte2(defOffset[def.fpgaIndex][i] + 6) * 0.15165:0.00} V";
					item.colADCMGND2 = SetVisibility(columnName[12], inverted: true, values.GetByte2(defOffset[def.fpgaIndex][i] + 6) * 0.15165);
					item.ADCMVCC2 = $"{values.GetByte1(defOffset[def.fpgaIndex][i] + 5) * 0.15165:0.00} V";
					item.colADCMVCC2 = SetVisibility(columnName[13], inverted: false, values.GetByte1(defOffset[def.fpgaIndex][i] + 5) * 0.15165);
					// Die temperature is (count − 85) × 3.2203, so 100 gives 48.3 °C and 85 gives
					// 0.0 °C.
					item.ADCMTEMP = $"{(values.GetByte2(defOffset[def.fpgaIndex][i] + 7) - 85.0) * 3.2203:0.0} °C";
					item.colADCMTEMP = SetVisibility(columnName[14], inverted: false, (values.GetByte2(defOffset[def.fpgaIndex][i] + 7) - 85.0) * 3.2203);
					// Entries without "TMP" show Byte1 of offset+7 as a voltage at 0.0112 V per
					// count; "TMP" entries convert that voltage to a temperature instead.
					if (!defNameTable[def.fpgaIndex][i].Contains("TMP"))
					{
						item.ADCMVEXT = $"{values.GetByte1(defOffset[def.fpgaIndex][i] + 7) * 0.0112:0.00} V";
						item.colADCMVEXT = SetVisibility(columnName[15], inverted: false, values.GetByte1(defOffset[def.fpgaIndex][i] + 7) * 0.0112);
					}
					else
					{
						// A zero byte is replaced by one count (0.0112 V) so that the 5.0 / voltage below
						// never divides by zero.
						double temperature = ((chipPresent && values.GetByte1(defOffset[def.fpgaIndex][i] + 7) != 0) ? (values.GetByte1(defOffset[def.fpgaIndex][i] + 7) * 0.0112) : 0.0112);
						// The voltage is first mapped to (5/V − 1) × 330 − 150, then goes through
						// the same log, 3433 and 273.15 steps as the grid temperatures, but
						// without the 1.2423 factor. For example, 100 counts gives 1.12 V, then
						// 993.2, then ln + 2.9971 ≈ 9.898, which shows ≈ 73.7 °C.
						temperature = Math.Log((5.0 / temperature - 1.0) * 330.0 - 150.0);
						temperature += 2.9971452288;
						temperature = 3433.0 / temperature - 273.15;
						item.ADCMVEXT = $"{temperature:0.0} °C";
						item.colADCMVEXT = SetVisibility(columnName[15], inverted: false, temperature);
					}
				}
				else
				{
					// Transparent brushes keep absent or unread chips uncoloured whatever the
					// monitor settings are.
					item.RDYSTAT = "-";
					item.colRDYSTAT = Brushes.Transparent;
					item.SECUVEVT = "-";
					item.colSECUVEVT = Brushes.Transparent;
					item.GFLTEVT = "-";
					item.colGFLTEVT = Brushes.Transparent;
					item.FLTEVT = "-";
					item.colFLTEVT = Brushes.Transparent;
					item.PINSTAT = "-";
					item.colPINSTAT = Brushes.Transparent;
					item.COMERRST = "-";
					item.colCOMERRST = Brushes.Transparent;
					item.CHIPSTAT = "-";
					item.colCHIPSTAT = Brushes.Transparent;
					item.EVTSTICK = "-";
					item.colEVTSTICK = Brushes.Transparent;
					item.UV1FCNT = "-";
					item.colUV1FCNT = Brushes.Transparent;
					item.UV2FCNT = "-";
					item.colUV2FCNT = Brushes.Transparent;
					item.D2ECNT = "-";
					item.colD2ECNT = Brushes.Transparent;
					item.ADCMVDIF = "-";
					item.colADCMVDIF = Brushes.Transparent;
					item.ADCMGND2 = "-";
					item.colADCMGND2 = Brushes.Transparent;
					item.ADCMVCC2 = "-";
					item.colADCMVCC2 = Brushes.Transparent;
					item.ADCMTEMP = "-";
					item.colADCMTEMP = Brushes.Transparent;
					item.ADCMVEXT = "-";
					item.colADCMVEXT = Brushes.Transparent;
				}
				valueShow.Add(item);
			}
			listView_Bms.ItemsSource = valueShow;
			valueInRawShow = new ObservableCollection<FpgaRawShow>();
			// The dump bound from the previous pass is the reference for highlighting. On the
			// first pass there is none, so the new collection itself is used; each row is added
			// before it is looked up, so it is compared with itself and nothing is highlighted.
			ObservableCollection<FpgaRawShow> previousRaw = listView_FpgaInRaw.ItemsSource as ObservableCollection<FpgaRawShow>;
			if (previousRaw == null)
			{
				previousRaw = valueInRawShow;
			}
			if (ok)
			{
				// Row i covers words 8i to 8i+7, that is bytes from address 16i, so row 2 is
				// labelled 0x0020.
				for (uint i = 0u; i < fpgaBufferWords[def.fpgaIndex, 0] / 8; i++)
				{
					FpgaRawShow fpgaRawShow = new FpgaRawShow();
					valueInRawShow.Add(fpgaRawShow);
					FpgaRawShow previousRawShow = previousRaw[(int)i];
					fpgaRawShow.address = $"0x{i * 16:X4}";
					for (uint j = 0u; j < 8; j++)
					{
						fpgaRawShow.value[j * 2] = $"{values.GetByte2(i * 8 + j):X2}";
						fpgaRawShow.value[j * 2 + 1] = $"{values.GetByte1(i * 8 + j):X2}";
						// A byte that differs from the same cell of the previous dump turns
						// yellow. After a failed pass the previous cells hold "-", so every byte
						// of the next successful pass is highlighted.
						fpgaRawShow.color[j * 2] = ((fpgaRawShow.value[j * 2] == previousRawShow.value[j * 2]) ? Brushes.Transparent : Brushes.Yellow);
						fpgaRawShow.color[j * 2 + 1] = ((fpgaRawShow.value[j * 2 + 1] == previousRawShow.value[j * 2 + 1]) ? Brushes.Transparent : Brushes.Yellow);
					}
				}
			}
			else
			{
				for (uint i = 0u; i < fpgaBufferWords[def.fpgaIndex, 0] / 8; i++)
				{
					FpgaRawShow fpgaRawShow = new FpgaRawShow();
					valueInRawShow.Add(fpgaRawShow);
					fpgaRawShow.address = $"0x{i * 16:X4}";
					for (uint j = 0u; j < 16; j++)
					{
						fpgaRawShow.value[j] = "-";
						fpgaRawShow.color[j] = Brushes.Transparent;
					}
				}
			}
			listView_FpgaInRaw.ItemsSource = valueInRawShow;
			// Buffer 1 is read only after buffer 0 succeeded; otherwise the output dump keeps what
			// it showed last.
			if (ok && fpgaBufferWords[def.fpgaIndex, 1] != 0)
			{
				values = new FpgaValues(0, fpgaBufferWords[def.fpgaIndex, 1]);
				// ok now reflects this second read, so the state label reports its outcome.
				ok = await def.Source.ReadFpga(values, 1, null);
				valueOutRawShow = new ObservableCollection<FpgaRawShow>();
				// Same previous-dump handling as for the input buffer.
				previousRaw = listView_FpgaOutRaw.ItemsSource as ObservableCollection<FpgaRawShow>;
				if (previousRaw == null)
				{
					previousRaw = valueOutRawShow;
				}
				if (ok)
				{
					for (uint i = 0u; i < fpgaBufferWords[def.fpgaIndex, 1] / 8; i++)
					{
						FpgaRawShow fpgaRawShow = new FpgaRawShow();
						valueOutRawShow.Add(fpgaRawShow);
						FpgaRawShow previousRawShow = previousRaw[(int)i];
						fpgaRawShow.address = $"0x{i * 16:X4}";
						for (uint j = 0u; j < 8; j++)
						{
							fpgaRawShow.value[j * 2] = $"{values.GetByte2(i * 8 + j):X2}";
							fpgaRawShow.value[j * 2 + 1] = $"{values.GetByte1(i * 8 + j):X2}";
							fpgaRawShow.color[j * 2] = ((fpgaRawShow.value[j * 2] == previousRawShow.value[j * 2]) ? Brushes.Transparent : Brushes.Yellow);
							fpgaRawShow.color[j * 2 + 1] = ((fpgaRawShow.value[j * 2 + 1] == previousRawShow.value[j * 2 + 1]) ? Brushes.Transparent : Brushes.Yellow);
						}
					}
				}
				else
				{
					for (uint i = 0u; i < fpgaBufferWords[def.fpgaIndex, 1] / 8; i++)
					{
						FpgaRawShow fpgaRawShow = new FpgaRawShow();
						valueOutRawShow.Add(fpgaRawShow);
						fpgaRawShow.address = $"0x{i * 16:X4}";
						for (uint j = 0u; j < 16; j++)
						{
							fpgaRawShow.value[j] = "-";
							fpgaRawShow.color[j] = Brushes.Transparent;
						}
					}
				}
				listView_FpgaOutRaw.ItemsSource = valueOutRawShow;
			}
			// The status text is cleared only when the last attempted read succeeded.
			if (ok)
			{
				Label_State.Content = "";
			}
			else
			{
				Label_State.Content = ToolFuncs.GetText("ReadError");
			}
		}

		private void Button_Monitoring_Click(object sender, RoutedEventArgs e)
		{
			// The clicked header's Name selects the monitor entry, so header Names must equal the
			// columnName strings; an unmatched header opens nothing.
			GridViewColumnHeader gridViewColumnHeader = sender as GridViewColumnHeader;
			FpgaMonitor fpgaMonitor = null;
			foreach (FpgaMonitor item in monitor)
			{
				if (item.Name == gridViewColumnHeader.Name)
				{
					fpgaMonitor = item;
				}
			}
			if (fpgaMonitor == null)
			{
				return;
			}
			Popup popup = new Popup();
			// The popup gets the same FpgaMonitor instance that SetVisibility reads, so any change
			// made to it affects colouring from the next read on.
			FpgaDataMonitor fpgaDataMonitor = new FpgaDataMonitor(popup, fpgaMonitor);
			popup.Child = fpgaDataMonitor;
			fpgaDataMonitor.SetVisibility();
			popup.Placement = PlacementMode.Mouse;
			popup.IsOpen = true;
			// With StaysOpen false, WPF closes the popup when the user clicks outside it.
			popup.StaysOpen = false;
		}

		/// <summary>
		/// Colours a hex column yellow when its enabled entry's Set, parsed as hex digits without a
		/// 0x prefix, equals the byte; the default "00" matches 0. Otherwise the cell is
		/// transparent. An entry whose Set does not parse is skipped, which also leaves the cell
		/// transparent.
		/// </summary>
		private Brush SetVisibility(string name, byte v)
		{
			Brush result = Brushes.Transparent;
			foreach (FpgaMonitor item in monitor)
			{
				if (item.Name != name || !item.Use || !int.TryParse(item.Set, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var setValue))
				{
					continue;
				}
				if (v == setValue)
				{
					result = Brushes.Yellow;
					break;
				}
				result = Brushes.Transparent;
				break;
			}
			return result;
		}

		/// <summary>
		/// Colours a numeric column: transparent when its entry is disabled, otherwise light green
		/// inside [Min, Max] inclusive and indian red outside. With the default Min = Max = 0, only
		/// exactly 0 shows green.
		/// </summary>
		private Brush SetVisibility(string name, bool inverted, double v)
		{
			Brush result = Brushes.Transparent;
			// The value is negated first, so a value displayed with a minus sign is compared as
			// shown.
			if (inverted)
			{
				v = -v;
			}
			foreach (FpgaMonitor item in monitor)
			{
				if (item.Name == name && item.Use)
				{
					if (v >= item.Min && v <= item.Max)
					{
						result = Brushes.LightGreen;
						break;
					}
					result = Brushes.IndianRed;
					break;
				}
			}
			return result;
		}
	}
}
