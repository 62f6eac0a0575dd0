/*
 * Shows live values of the device's info parameters and a sorted list of active errors and
 * warnings. Init builds parList from def.InfoId, finds the error and warning bitfield parameters
 * by probing numbered names, and parses the description of def.stateId[2] into a map from codes
 * such as "E5" to extra value parameters. Each timer tick compares every bit of every bitfield
 * with actualError, inserting or removing rows at their sorted position. errListVal is kept
 * aligned with actualError index for index. The tick then refreshes those extra values and the
 * info values, highlighting the info values that changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : DeviceControl
    {
        /// <summary>
        /// Error bitfields first, then warnings; an entry's position is the block number used in
        /// error codes.
        /// </summary>
        public ParamList errList;               //error and warning parameters
        int errCount;                           //count of error parametr (Warning = all - Error)
        /// <summary>
        /// Parallel to actualError: the same index gives that error's extra value parameter, id -1
        /// when none is mapped.
        /// </summary>
        public ParamList errListVal;            //list of shown errors code
        /// <summary>
        /// Keys are upper-case codes such as "E5" or "W12".
        /// </summary>
        SortedDictionary<string, short> errDesc;  //error code and number from description
        /// <summary>
        /// One row per parList entry in the same order; the tick pairs them by index.
        /// </summary>
        ObservableCollection<HomeItem> actualValue;
        ObservableCollection<HomeItem> actualError;

        public Home() : base()
        {
            InitializeComponent();

            errList = new ParamList(true);
            errListVal = new ParamList(false);
            actualValue = new ObservableCollection<HomeItem>();
            actualError = new ObservableCollection<HomeItem>();
        }

        public override void Init()
        {
            short parId;
            foreach (string p in def.InfoId)                    //define parList from definition
            {
                parId = def.Params.DefineToId(p);
                parList.Add(new ParamValue(parId, 0));
            }

            foreach (ParamValue pv in parList)
            {
                actualValue.Add(new HomeItem
                {
                    Name = "",
                    Value = "",
                    id = pv.Id
                });
            }

            // Probes ZOV_ERROR, ZOV_ERROR2, ZOV_ERROR3 and so on, stopping at the first undefined
            // name. With two found, errCount is 2 and blocks 0 and 1 are errors.
            for (int i = 1; true; i++)
            {
                string name = "ZOV_ERROR";
                if (i != 1) name += i.ToString();
                parId = def.Params.DefineToId(name);
                if (parId >= 0) errList.Add(new ParamValue(parId, 0));
                else
                {
                    errCount = i - 1;
                    break;
                }
            }

            // Warnings are appended after the errors, so a block index of errCount or more is a
            // warning.
            for (int i = 1; true; i++)
            {
                string name = "ZOV_WARNING";
                if (i != 1) name += i.ToString();
                parId = def.Params.DefineToId(name);
                if (parId >= 0) errList.Add(new ParamValue(parId, 0));
                else
                {
                    break;
                }
            }

            errDesc = new SortedDictionary<string, short>();

            if (def.stateId[2] >= 0)
            {
                string all = def.Params.GetDesc(def.stateId[2], 0, ParamSource.Online);
                // Entries look like "E5 120", separated by commas; entries without two words, with
                // a non-numeric id or with an unknown parameter are skipped. A repeated code makes
                // Add throw.
                string[] arr = all.Split(new char[] { ',' });

                foreach (string s in arr)
                {
                    string[] ss = s.Trim().Split(new char[] { ' ' });
                    if (ss.Length >= 2)
                    {
                        if (short.TryParse(ss[1], out short code))
                        {
                            if (def.Params.IsParam(code))
                                errDesc.Add(ss[0].ToUpper(), code);
                        }
                    }
                }
            }

            listView_Actual.ItemsSource = actualValue;
            listView_Error.ItemsSource = actualError;

            // NaN lets the name column size itself to its content.
            GridViewActual.Columns[0].Width = Double.NaN;
            ListView_Actual_SizeChanged(null, null);
            isUse = true;
        }

        public override void SetLanguage()
        {
            foreach (HomeItem item in actualValue)
            {
                item.Name = def.Params.GetName(item.id);
            }

            foreach (HomeItem item in actualError)
            {
                // The stored code splits back into bitfield block and bit, as the tick built it.
                int block = item.code / 32;
                int bit = item.code % 32;
                item.Name = def.Params.GetStrValue(errList[block].Id, errList[block].Sada, (uint)1 << bit, ParamSource.Online, ParamFormat.Current);
            }
        }

        public override void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!ready) return;
            string OldData;
            //update Error State
            for (int block = 0; block < errList.Count; block++)
            {
                uint err = def.Params.GetValue(errList[block].Id, errList[block].Sada, ParamSource.Online);         //go trought all errors
                for (int bit = 0; bit < 32; bit++)
                {
                    // Codes run consecutively over all blocks, so actualError stays sorted
                    // ascending by bitfield and bit.
                    int errorCode = block * 32 + bit;
                    bool set = (err & (1 << bit)) != 0;
                    int pos = 0;
                    // Linear search for the first row whose code is not below this one, which is
                    // the slot to remove or insert.
                    while (pos < actualError.Count && actualError[pos].code < errorCode) { pos++; }               //find possition in List
                    if (!set && pos < actualError.Count && actualError[pos].code == errorCode)                 //Do not contain error and is in list => remove  
                    {
                        actualError.RemoveAt(pos);
                        // Removing from both lists at the same index keeps errListVal aligned with
                        // actualError.
                        errListVal.RemoveAt(pos);
                    }
                    else if (set && (pos >= actualError.Count || actualError[pos].code != errorCode))          //is not in list and do contain => insert             
                    {
                        actualError.Insert(pos, new HomeItem
                        {
                            code = errorCode,
                            Name = def.Params.GetStrValue(errList[block].Id, errList[block].Sada, (uint)1 << bit, ParamSource.Online, ParamFormat.Current),
                            Value = ""
                        });
                        string Desc;
                        // Errors number from block 0, warnings restart after the error blocks.
                        // With errCount 2: block 1 bit 3 gives "E36", block 2 bit 4 gives "W5".
                        if (block < errCount) Desc = "E" + ((block * 32 + bit) + 1).ToString();
                        else Desc = "W" + ((block - errCount) * 32 + bit + 1).ToString();
                        errListVal.Insert(pos, new ParamValue((short)((errDesc.ContainsKey(Desc)) ? errDesc[Desc] : -1), 0));
                    }

                }
            }

            for (int block = 0; block < errListVal.Count; block++)
                actualError[block].Value = def.Params.GetStrValueFull(errListVal[block].Id, errListVal[block].Sada, ParamSource.Online, ParamFormat.Current, false);

            for (int i = 0; i < parList.Count; i++)
            {
                OldData = actualValue[i].Value;
                actualValue[i].Value = def.Params.GetStrValueFull(parList[i].Id, parList[i].Sada, ParamSource.Online, ParamFormat.Current);
                // A value that changed since the last tick turns yellow for that tick only.
                if (OldData != actualValue[i].Value)
                {
                    actualValue[i].BckgColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#ffffff00");
                }
                else
                {
                    actualValue[i].BckgColor = (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");
                }
            }
        }

        private void ListView_Actual_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Refits the value columns of both lists after a resize.
            ListView_Actual_HeaderClick(sender, new RoutedEventArgs(null, GridViewActual.Columns[1]));
            ListView_Error_HeaderClick(sender, new RoutedEventArgs(null, GridViewError.Columns[1]));
        }

        private void ListView_Actual_HeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumn gvc = e.OriginalSource is GridViewColumn ? (GridViewColumn)e.OriginalSource : ((GridViewColumnHeader)e.OriginalSource).Column;
            // Resetting the width to NaN makes the column re-measure its content.
            gvc.Width = gvc.ActualWidth; gvc.Width = Double.NaN;
            listView_Actual.UpdateLayout();
            // Stretches the value column to fill the rest of the view less 10 pixels; it is never
            // shrunk here.
            if (GridViewActual.Columns[1].ActualWidth < listView_Actual.ActualWidth - GridViewActual.Columns[0].ActualWidth - 10) GridViewActual.Columns[1].Width = listView_Actual.ActualWidth - GridViewActual.Columns[0].ActualWidth - 10;
        }

        private void ListView_Error_HeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumn gvc = e.OriginalSource is GridViewColumn ? (GridViewColumn)e.OriginalSource : ((GridViewColumnHeader)e.OriginalSource).Column;
            gvc.Width = gvc.ActualWidth; gvc.Width = Double.NaN;
            listView_Error.UpdateLayout();
            if (GridViewError.Columns[1].ActualWidth < listView_Error.ActualWidth - GridViewError.Columns[0].ActualWidth - 10) GridViewError.Columns[1].Width = listView_Error.ActualWidth - GridViewError.Columns[0].ActualWidth - 10;
        }
    }
}
