/*
 * Shows an EnDat encoder's memory in a grouped list and can export it to CSV. Init looks up the
 * drive parameters used for reads and loads an embedded XML catalogue of EnDat areas into
 * EnDatData entries and EnDatMRS memory descriptors. The Status, Encoder and Read all buttons call
 * ReadData, which reads catalogue entries through ReadItem word by word over the device source.
 * Read all also builds OEM area entries from the allocation words held in the memory entries.
 * ReadItem creates a display row the first time an entry is read, so the list only ever holds
 * entries that have been read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for EnDat.xaml
    /// </summary>
    public partial class EnDat : DeviceControl
    {
        /// <summary>
        /// One catalogue or OEM area: a memory range selector code, a start address and a buffer of
        /// 16-bit words filled by ReadItem.
        /// </summary>
        public class EnDatData
        {
            /// <summary>
            /// Memory range selector code; ReadItem writes it and expects it back in the high byte
            /// of the echoed address.
            /// </summary>
            public ushort mrs;
            public byte address;
            public short index { get; set; }
            public short type;
            public ushort[] data;
            public string name { get; set; }
            public string group { get; set; }
            /// <summary>
            /// True only after the most recent ReadItem of this entry finished without a failed
            /// parameter call; GetValue and GetText return empty strings while it is false.
            /// </summary>
            public bool exists;
            /// <summary>
            /// Display row for this entry, created on its first read and reused after that.
            /// </summary>
            public EnDatShow item;

            /// <summary>
            /// Starts with exists false and a zeroed buffer of size words, so an entry with size 0
            /// reads nothing.
            /// </summary>
            public EnDatData(short index, ushort mrs,
                byte address, byte size, short type, string name, string group)
            {
                this.index = index;
                this.mrs = mrs;
                this.address = address;
                this.type = type;
                this.name = name;
                this.group = group;
                exists = false;
                data = new ushort[size];
            }

            /// <summary>
            /// Writes outside the buffer are ignored.
            /// </summary>
            public void SetData(int offset, ushort data)
            {
                if (offset < this.data.Length) this.data[offset] = data;
            }

            /// <summary>
            /// Returns exists for an in-range offset; an out-of-range offset yields 0xffff and
            /// false.
            /// </summary>
            public bool GetData(int offset, out ushort data)
            {
                if (offset < this.data.Length)
                {
                    data = this.data[offset];
                    return exists;
                }
                else
                {
                    data = 0xffff;
                    return false;
                }
            }

            /// <summary>
            /// Swaps in a new zeroed buffer and drops the old contents without touching exists.
            /// </summary>
            public void ChangeSize(byte size)
            {
                data = new ushort[size];
            }

            /// <summary>
            /// Each word is prepended, so the last word becomes the most significant digits:
            /// {0x1234, 0xABCD} gives "ABCD1234".
            /// </summary>
            public string GetValue()
            {
                if (!exists) return "";
                string s = "";
                for (int i = 0; i < data.Length; i++)
                    s = string.Format("{0:X4}", data[i]) + s;
                return s;
            }

            /// <summary>
            /// Each word gives its high byte then its low byte, and bytes below 32 show as '.'.
            /// Words are prepended as in GetValue, so {0x4142, 0x0043} gives ".CAB".
            /// </summary>
            public string GetText()
            {
                if (!exists) return "";
                string s = "";
                for (int i = 0; i < data.Length; i++)
                {
                    int value = data[i] >> 8;
                    char c1 = value < 32 ? '.' : Convert.ToChar(value);
                    value = data[i] & 0xff;
                    char c2 = value < 32 ? '.' : Convert.ToChar(value);
                    s = c1.ToString() + c2.ToString() + s;
                }
                return s;
            }
        }

        /// <summary>
        /// Entries defined by the XML catalogue, built once in Init.
        /// </summary>
        List<EnDatData> value = null;
        /// <summary>
        /// Entries derived from the allocation words during the latest Read all; they are rebuilt
        /// on every Read all.
        /// </summary>
        List<EnDatData> valueOEM = null;
        /// <summary>
        /// Rows bound to the list view and grouped by their group property; the CSV export walks
        /// the same collection.
        /// </summary>
        ObservableCollection<EnDatShow> valueShow = null;
        /// <summary>
        /// Display row for one entry. Only Value and text raise change notifications, so re-reads
        /// refresh those two columns, while the other columns are set once when the row is made.
        /// </summary>
        public class EnDatShow : INotifyPropertyChanged
        {
            public string mrs { get; set; }
            public string address { get; set; }
            public string size { get; set; }
            public string name { get; set; }
            public string group { get; set; }
            string value_;
            public string Value
            {
                get { return value_; }
                set {
                    if (value_ != value)
                    {
                        value_ = value;
                        NotifyPropertyChanged("Value");
                    }
                }
            }
            public string text_;
            public string text
            {
                get { return text_; }
                set
                {
                    if (text_ != value)
                    {
                        text_ = value;
                        NotifyPropertyChanged("text");
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(String propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// OEM descriptor from a catalogue selector element that has no child elements. ReadData
        /// expands it into address ranges.
        /// </summary>
        public class EnDatMRS
        {
            public ushort mrs;
            public short index { get; set; }
            public short type;
            /// <summary>
            /// Index into the three-slot memory array filled in Init, which selects the entry whose
            /// words give this descriptor's ranges.
            /// </summary>
            public short memIndex;
            public string group;

            public EnDatMRS(short index, ushort mrs, short type, short memIndex, string group)
            {
                this.index = index;
                this.mrs = mrs;
                this.type = type;
                this.memIndex = memIndex;
                this.group = group;
            }
        }
        /// <summary>
        /// OEM descriptors read from the catalogue.
        /// </summary>
        List < EnDatMRS> mrsOEM = null;

        /// <summary>
        /// ReadItem uses parWrite by position: selector first, then address. parRead holds the
        /// echoed selector/address pair first, then the data word.
        /// </summary>
        List<ParamValue> parWrite, parRead;
        EnDatData version = null;
        /// <summary>
        /// Entries whose words hold the OEM allocation nibbles. Init sets them from selector A1
        /// address 09, A1 address 0B and BD address 18.
        /// </summary>
        EnDatData[] memory = null;

        public EnDat()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If any parameter name is undefined or the source has EnDat turned off, this returns
        /// before loading the catalogue and isUse is never set. The fixed parameter positions that
        /// ReadItem relies on hold only because of that count check.
        /// </summary>
        public override void Init()
        {
            parWrite = new List<ParamValue>();
            string[] parWriteNames = { "PAR_ENDAT_MRS", "PAR_ENDAT_ADR", "PAR_ENDAT_COMMAND" };
            foreach (string name in parWriteNames)
            {
                short id = def.Params.DefineToId(name);
                if (id >= 0) parWrite.Add(new ParamValue(id, 0));
            }
            parRead = new List<ParamValue>();
            string[] parReadNames = { "ZOV_ENDAT_PARAM_ADR", "PAR_ENDAT_PARAM" };
            foreach (string name in parReadNames)
            {
                short id = def.Params.DefineToId(name);
                if (id >= 0) parRead.Add(new ParamValue(id, 0));
            }
            if (parWrite.Count != parWriteNames.Length ||
                parRead.Count != parReadNames.Length || !def.Source.useEndat)
                return;

            XmlDocument doc;
            try
            {
                // The catalogue is an embedded resource. A missing resource or an XML error leaves
                // the control unused, the same as the early return above.
                string res = "ALVOTOR.Resources.endat.xml";
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
                if (stream == null) return;
                doc = new XmlDocument();
                doc.Load(stream);
            }
            catch
            {
                return;
            }

            value = new List<EnDatData>();
            valueOEM = new List<EnDatData>();
            valueShow = new ObservableCollection<EnDatShow>();
            mrsOEM = new List<EnDatMRS>();
            version = null;
            // The slots stay null unless the catalogue has the matching selector and address
            // pairs.
            memory = new EnDatData[3];
            memory[0] = memory[1] = memory[2] = null;
            foreach (XmlNode grNode in doc.GetElementsByTagName("group"))
            {
                string group = grNode.Attributes.GetNamedItem("name").InnerText;
                short index;
                try
                {
                    index = short.Parse(grNode.Attributes.GetNamedItem("index").InnerText);
                }
                catch
                {
                    // A group without a usable index gets 3, so only Read all reads it.
                    index = 3;
                }
                short rdType;
                try
                {
                    rdType = short.Parse(grNode.Attributes.GetNamedItem("type").InnerText);
                }
                catch
                {
                    // Read type defaults to 1, the type that every read pass accepts.
                    rdType = 1;
                }
                foreach (XmlNode mrsNode in grNode.ChildNodes)
                {
                    ushort mrs;
                    try
                    {
                        mrs = ushort.Parse(mrsNode.Attributes.GetNamedItem("code").InnerText, NumberStyles.HexNumber);
                    }
                    catch
                    {
                        continue;
                    }
                    // A selector element with no children is an OEM descriptor and needs a hex
                    // memory attribute. Otherwise each child is one area with hex adr and size
                    // attributes and its text as the name, and a child with bad attributes is
                    // skipped.
                    if (mrsNode.ChildNodes.Count == 0)
                    {
                        // EnDat mrs
                        short memory;
                        try
                        {
                            memory = short.Parse(mrsNode.Attributes.GetNamedItem("memory").InnerText, NumberStyles.HexNumber);
                        }
                        catch
                        {
                            continue;
                        }
                        mrsOEM.Add(new EnDatMRS(index, mrs, rdType, memory, group));
                        continue;
                    }
                    foreach (XmlNode adrNode in mrsNode.ChildNodes)
                    {
                        byte address;
                        byte size;
                        try
                        {
                            address = byte.Parse(adrNode.Attributes.GetNamedItem("adr").InnerText, NumberStyles.HexNumber);
                            size = byte.Parse(adrNode.Attributes.GetNamedItem("size").InnerText, NumberStyles.HexNumber);
                        }
                        catch
                        {
                            continue;
                        }
                        value.Add(new EnDatData(index, mrs, address, size, rdType, adrNode.InnerText, group));
                        // Remembers the version entry and the three allocation entries so ReadData
                        // can reach them directly.
                        if (mrs == 0xA1)
                        {
                            if (address == 0x08) version = value.Last();
                            else if (address == 0x09) memory[0] = value.Last();
                            else if (address == 0x0B) memory[1] = value.Last();
                        }
                        else if (mrs == 0xBD && address == 0x18) memory[2] = value.Last();
                    }
                }
            }
            listView_Endat.ItemsSource = valueShow;
            ICollectionView view = CollectionViewSource.GetDefaultView(listView_Endat.ItemsSource);
            // Groups rows by the EnDatShow group property, which is copied from the catalogue
            // group name.
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("group");
            view.GroupDescriptions.Add(groupDescription);
            isUse = true;
        }

        /// <summary>
        /// Communication works as a busy counter. A click while another exchange is running is
        /// ignored, and the counter is dropped again once the read completes.
        /// </summary>
        private async void Button_Status_Click(object sender, RoutedEventArgs e)
        {
            if (Communication != 0) return;
            Communication++;
            await ReadData(1);
            Communication--;
        }

        private async void Button_Encoder_Click(object sender, RoutedEventArgs e)
        {
            if (Communication != 0) return;
            Communication++;
            await ReadData(2);
            Communication--;
        }

        private async void Button_ReadAll_Click(object sender, RoutedEventArgs e)
        {
            if (Communication != 0) return;
            Communication++;
            await ReadData(3);
            Communication--;
        }

        /// <summary>
        /// Index 1 gives the status set, 2 adds the encoder set and 3 reads everything. The toolbar
        /// stays disabled for the whole sequence so no second read can start.
        /// </summary>
        private async Task ReadData(short index)
        {
            ToolBar_EnDat.IsEnabled = false;
            ToolBar_EnDat.Opacity = ToolFuncs.OPACITIDISABLE;

            foreach (EnDatData data in value)
            {
                // Index 1 entries are read by every button, index 2 entries only by Encoder and
                // Read all, and index 3 entries and OEM areas only by Read all.
                if (data.index != 1) continue;
                await ReadItem(data);
            }
            if (index > 1)
            {
                foreach (EnDatData data in value)
                {
                    if (data.index != 2 || data.type != 1) continue;
                    await ReadItem(data);
                }
                // Type 2 entries at index 2 are read only when the online PAR_ENDAT_MODE value is
                // 2.
                if (def.Params.GetValue(def.Params.DefineToId("PAR_ENDAT_MODE"), 0, ParamSource.Online) == 2)
                {
                    foreach (EnDatData data in value)
                    {
                        if (data.index != 2 || data.type != 2) continue;
                        await ReadItem(data);
                    }
                }
            }
            if (index == 3)
            {
                foreach (EnDatData data in value)
                {
                    if (data.index != 3 || data.type != 1) continue;
                    await ReadItem(data);
                }
                // Removes the previous OEM rows before rebuilding, so repeated Read all clicks do
                // not pile up duplicate rows.
                foreach (EnDatData data in valueOEM)
                    if (data.item != null) valueShow.Remove(data.item);
                valueOEM.Clear();
                // Maps each 4-bit allocation code to an address. Codes 6 to 15 fall outside this
                // table and their range is skipped.
                byte[] address = { 0x00, 0x1f, 0x3f, 0x40, 0x7f, 0xff };
                foreach (EnDatMRS mrs in mrsOEM)
                {
                    // Each descriptor has four ranges. Range i takes byte i&1 of word i>>1 and is
                    // read with selector mrs + 2*i.
                    for (int i = 0; i < 4; i++)
                    {
                        // Low nibble is the start code and high nibble the end code. For example,
                        // byte 0x31 gives start code 1 (0x1f) and end code 3 (0x40).
                        byte start = (byte)((memory[mrs.memIndex].data[i >> 1] >> ((i & 1) * 8)) & 0x0f);
                        byte end = (byte)((memory[mrs.memIndex].data[i >> 1] >> ((i & 1) * 8 + 4)) & 0x0f);
                        if (start >= address.Length || end >= address.Length) continue;
                        start = address[start];
                        end = address[end];
                        // Splits the range into entries of at most 16 words. With 0x1f to 0x40 the
                        // size is 34, giving 16 words at 0x1f, 16 at 0x2f and 2 at 0x3f. If start
                        // is past end, nothing is added.
                        for (int size = end - start + 1; size > 0; size -= 16)
                        {
                            valueOEM.Add(new EnDatData(mrs.index, (ushort)(mrs.mrs + (i << 1)), start,
                                (byte)(size >= 16 ? 16 : size), mrs.type, "", mrs.group));
                            start += 16;
                        }
                    }
                }
                foreach (EnDatData data in valueOEM)
                {
                    if (data.index != 3 || data.type != 1) continue;
                    await ReadItem(data);
                }
            }

            ToolBar_EnDat.Opacity = ToolFuncs.OPACITIENABLE;
            ToolBar_EnDat.IsEnabled = true;
        }

        /// <summary>
        /// Reads the entry one word at a time through the drive parameters, then creates or updates
        /// its display row. A failed set or get stops the loop and leaves exists false.
        /// </summary>
        private async Task ReadItem(EnDatData data)
        {
            data.exists = false;
            bool result = true;
            for (int i = 0; result && i < data.data.Length; i++)
            {
                // Selects the selector and word address to read; the command parameter keeps the 0
                // it was created with.
                parWrite[0].Value.Int = data.mrs;
                parWrite[1].Value.Int = data.address + i;
                result = await def.Source.SetParams(parWrite);
                // Polls until the echoed parameter equals (mrs << 8) | address, which shows the
                // data word belongs to this request. For example, mrs A1 at address 09 expects
                // 0xA109.
                while (result)
                {
                    result = await def.Source.GetParams(parRead);
                    if (parRead[0].Value.Int == ((data.mrs << 8) | (data.address + i)))
                        break;
                }
                data.SetData(i, (ushort)parRead[1].Value.Uint);
            }
            data.exists = result;

            // A row is added to valueShow only on the first read, so rows appear in the order
            // entries were first read.
            if (data.item == null)
            {
                data.item = new EnDatShow()
                {
                    mrs = string.Format("{0:X2}", data.mrs),
                    address = string.Format("{0:X2}", data.address),
                    size = string.Format("{0:X2}", data.data.Length),
                    name = data.name,
                    group = data.group
                };
                valueShow.Add(data.item);
            }
            // Setting these raises PropertyChanged, which refreshes the row in the list.
            data.item.Value = data.GetValue();
            data.item.text = data.GetText();
        }

        /// <summary>
        /// Writes one line per displayed row: group, selector, address, size, name, hex value and
        /// text. Every field ends in a semicolon and every line in CRLF.
        /// </summary>
        private void Button_Export_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv|" + ToolFuncs.GetText("AllFiles") + " (*.*)|*.*";
            dlg.DefaultExt = "csv";
            if (dlg.ShowDialog() != true) return;
            try
            {
                // UTF8Encoding(true) writes a byte order mark. Passing false overwrites an
                // existing file.
                using (StreamWriter stm = new StreamWriter(dlg.FileName, false, new UTF8Encoding(true)))
                {
                    foreach (var item in valueShow)
                    {
                        string text = "";
                        text += item.group + ";";
                        text += item.mrs + ";";
                        text += item.address + ";";
                        text += item.size + ";";
                        text += item.name + ";";
                        text += item.Value + ";";
                        text += item.text + ";";
                        text += "\r\n";
                        stm.Write(text);
                    }
                    stm.Flush();
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or writing the file is reported in a message box, and
                // nothing is retried.
                MessageBox.Show(ex.Message, ToolFuncs.GetText("Save"),
                  MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
