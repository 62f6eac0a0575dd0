/*
 * Loads a device from a saved parameter CSV. ReadFile collects the hex value text of each
 * parameter id per set. DecodeParam finds the device type and version among those values, loads
 * the matching parameter definitions and writes every value into them, and the constructor then
 * attaches a CSV ParamWork source. Problems with single lines are gathered in msg by line number
 * and offered to the user as one yes/no prompt; a fatal problem or a refusal leaves GetDevice
 * null.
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
    class ParamLog
    {
        /// <summary>
        /// Keyed by parameter id, so DecodeParam walks the ids in ascending order within each pass.
        /// </summary>
        SortedList<short, paramTextLog> paramText = new SortedList<short, paramTextLog>();
        protected DeviceDef defFile = null;
        bool messageShow;

        class paramTextLog
        {
            /// <summary>
            /// First file line that named this id, used for later error reports.
            /// </summary>
            public UInt32 line;
            public UInt32 count;
            public string[] value;

            public paramTextLog(UInt32 line, UInt32 count)
            {
                this.line = line;
                // Slots are capped at 64; ReadFile always asks for 4, one per set marker <1> to
                // <4>.
                this.count = count > 64 ? 64 : count;
                value = new string[this.count];
            }
        };

        /// <summary>
        /// Problems keyed by file line number and kept sorted, so the prompt lists them in file
        /// order.
        /// </summary>
        SortedList<UInt32, string> msg = new SortedList<UInt32, string>();

        /// <summary>
        /// With messageShow false no dialog appears and line problems are ignored, so the device is
        /// kept. Any exception, such as a missing file, ends with GetDevice null.
        /// </summary>
        public ParamLog(string file, bool messageShow = true)
        {
            this.messageShow = messageShow;
            try
            {
                ReadFile(file);
                DecodeParam();

                if (defFile == null)
                    return;

                // Only a successfully decoded device gets a source, pointed at this same file.
                defFile.Source = new ParamWork(0, defFile, file, CONNECT_TYPE.CSV);

                if (msg.Count != 0 && messageShow)
                {
                    string message = ToolFuncs.GetText("InvalidData") + "\r\n";
                    foreach (var m in msg)
                        message += string.Format("{0} {1}: {2}\r\n", ToolFuncs.GetText("Line"), m.Key, m.Value);
                    message += ToolFuncs.GetText("ContinueQuestion");

                    MessageBoxResult ans = Message.Show(message, ToolFuncs.GetText("Open"), MessageBoxButton.YesNoCancel);
                    // No and Cancel both discard the device.
                    if (ans != MessageBoxResult.Yes)
                        defFile = null;
                }
            }
            catch (Exception ex)
            {
                if (messageShow)
                    MessageBox.Show(ex.Message, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
                defFile = null;
            }
        }

        public DeviceDef GetDevice { get => defFile; }

        void ReadFile(string file)
        {
            using (StreamReader sr = new StreamReader(file))
            {
                // Lines before the first set marker are skipped because sada starts at -1.
                short sada = -1;
                string line;
                UInt32 count = 0;

                while ((line = sr.ReadLine()) != null)
                {
                    count++;
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    string[] items = line.Split(';');
                    // Markers <1> to <4> select set slots 0 to 3. The marker <0> and lines
                    // starting with LOAD or END close the current set, so the rows that follow are
                    // ignored until the next marker.
                    if (items[0] == "<0>")
                        sada = -1;
                    else if (items[0] == "<1>")
                        sada = 0;
                    else if (items[0] == "<2>")
                        sada = 1;
                    else if (items[0] == "<3>")
                        sada = 2;
                    else if (items[0] == "<4>")
                        sada = 3;
                    else if (items[0].ToUpper().StartsWith("LOAD") || items[0].ToUpper().StartsWith("END"))
                        sada = -1;
                    else
                    {
                        if (sada < 0) continue;
                        if (items.Length < 2)
                        {
                            msg.Add(count, ToolFuncs.GetText("LowItem"));
                            continue;
                        }

                        short id;
                        // Replacing X with 0 lets a 0x prefix pass the hex parse: 0x13 becomes
                        // 0013, which is id 19.
                        if (!Int16.TryParse(items[0].ToUpper().Replace('X', '0'),
                            System.Globalization.NumberStyles.HexNumber,
                            ParamsColection.GetCulture(ParamFormat.Save),
                            out id))
                        { msg.Add(count, string.Format("{0} {1}", ToolFuncs.GetText("UnknowId"), items[0]));  continue; }

                        // The first line seen for an id is kept for error reports, while a
                        // repeated id in the same set overwrites the earlier value text.
                        if (!paramText.ContainsKey(id))
                            paramText.Add(id, new paramTextLog(count, 4));
                        paramText[id].value[sada] = items[1].ToUpper().Replace('X', '0');
                    }
                }
            }
        }

        /// <summary>
        /// The order matters here. The type comes from parameter 19 in the first set, and the type
        /// fixes VersionId. Only then can CreateParam pick the definitions for that type and
        /// version.
        /// </summary>
        protected virtual void DecodeParam()
        {
            string ss = "";

            // create DEF
            defFile = new DeviceDef(0);

            // device and version
            ParamValue val = new ParamValue(19, 0);
            if (!paramText.ContainsKey(19))
                ss = ToolFuncs.GetText("NoDeviceType");
            else
            {
                if (!UInt32.TryParse(paramText[19].value[0],
                    System.Globalization.NumberStyles.HexNumber,
                    ParamsColection.GetCulture(ParamFormat.Save),
                    out val.Value.Uint))
                    ss = ToolFuncs.GetText("UnknowDevice");
                // The hex text fills Value.Uint, and the type code is read back through Value.Flt,
                // truncated to UInt16.
                UInt16 dev = (UInt16)val.Value.Flt;
                if (!defFile.FindDevice(dev))
                    ss = ToolFuncs.GetText("UnsupportDevice");
                else
                {
                    if (!paramText.ContainsKey(defFile.VersionId))
                        ss = ToolFuncs.GetText("NoVersion");
                    else
                    {
                        if (!UInt32.TryParse(paramText[defFile.VersionId].value[0],
                            System.Globalization.NumberStyles.HexNumber,
                            ParamsColection.GetCulture(ParamFormat.Save),
                            out val.Value.Uint))
                            ss = ToolFuncs.GetText("UnknowVersion");
                        double ver = val.Value.Flt;
                        // A decimal version such as 2.0996 gives (int)(2099.6 + 0.5) = 2100; with
                        // VersionHex the integer view is used unchanged.
                        defFile.Version = defFile.VersionHex ? val.Value.Int : (int)(ver * 1000 + 0.5);
                    }
                }
            }

            // Any of these errors is fatal: one message box, if allowed, and a null device.
            if (ss != "")
            {
                if (messageShow)
                    MessageBox.Show(ss, ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Error);
                defFile = null;
                return;
            }

            // load params
            if (ParamsColection.CreateParam(defFile) == null)
            {
                defFile = null;
                return;
            }

            // Three passes by kind write SHORTCUT entries first, then function entries, then
            // everything else, so SetValue gets them in that order whatever their ids.
            for (int bt=0; bt<3; bt++)
            { 
                for (int pItem = 0; pItem < paramText.Count; pItem++)
                {
                    val.Id = paramText.ElementAt(pItem).Key;
                    string typ = defFile.Params.GetType(val.Id);
                    if (typ == "SHORTCUT")
                    {
                        if (bt != 0) continue;
                    }
                    else if (defFile.Params.IsFunc(val.Id))
                    {
                        if (bt != 1) continue;
                    }
                    else if (bt != 2) continue;

                    // Ids that the definitions do not know are reported against their line and
                    // skipped.
                    if (!defFile.Params.IsParam(val.Id))
                    {
                        msg.Add(paramText[val.Id].line, string.Format("{0} {1}", ToolFuncs.GetText("UnknowId"), val.Id));
                        continue;
                    }

                    // ss now gathers the failed sets of this one id, for example "Sada2 1G; ".
                    ss = "";
                    for (val.Sada = 0; val.Sada < defFile.maxSada; val.Sada++)
                    {
                        // A single-set parameter is written only for set 0.
                        if (defFile.Params.IsOneSet(val.Id) && val.Sada > 0)
                            break;

                        string item;
                        // Sets past the stored slots fall back to the first set's text. A set the
                        // file never gave is null and fails the parse below.
                        if (paramText[val.Id].value.Length == 0)
                            item = "";
                        else if (paramText[val.Id].value.Length > val.Sada)
                            item = paramText[val.Id].value[val.Sada];
                        else
                            item = paramText[val.Id].value[0];

                        if (!UInt32.TryParse(item,
                            System.Globalization.NumberStyles.HexNumber,
                            ParamsColection.GetCulture(ParamFormat.Save),
                            out val.Value.Uint))
                        {
                            ss += "Sada" + (val.Sada + 1).ToString() + " ";
                            ss += item;
                            ss += "; ";
                        }
                        else
                            defFile.Params.SetValue(val, ParamSource.Online);
                    }
                    if (ss != "")
                        msg.Add(paramText[val.Id].line, string.Format("{0} {1}", ToolFuncs.GetText("InvalidValue"), ss));
                }
            }
        }
    }
}
