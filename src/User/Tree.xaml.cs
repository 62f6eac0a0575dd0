/*
 * A WPF control that shows a device's parameter tree, a list of the selected branch's children
 * with a live value per set, and an editor panel for one parameter. Init adds one value column per
 * set, and SetLanguage rebuilds the tree from the chosen access level and filter;
 * RadioButton_Show_Checked reruns it. Selecting a tree node fills the list and registers ids in
 * parList, and each timer tick refreshes the rows through ShowValue. ShowEdit builds editor
 * controls into Grid_Param and records them in a list that GetEdit indexes by set number. SetParam
 * reads the edited value back through GetEdit and writes it via def.Source, using Communication to
 * refuse overlapping writes. Save writes every shown parameter to a text stream in tree order, and
 * SearchTree steps through nodes until one matches a name or an id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using ALVOTOR.Properties;
using ALVOTOR.Tools;
using ALVOTOR.Params;
using System.IO;
namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для Tree.xaml
    /// </summary>
    public partial class Tree : DeviceControl
    {
        /// <summary>
        /// Editor controls built by ShowEdit for the current parameter; GetEdit reads them back
        /// using the set number as the index.
        /// </summary>
        List<Control> controls = new List<Control>();
        /// <summary>
        /// Tree built by SetLanguage; also the starting point for the double-click lookup and for
        /// search.
        /// </summary>
        TreeParamNode root;
        /// <summary>
        /// Id of the parameter shown in the editor; SetParam writes to it and ShowValue reads its
        /// live bits.
        /// </summary>
        short selectedId;
        /// <summary>
        /// Filled by ShowEdit only when the editor is read-only and the parameter is BITENUM;
        /// ShowValue then refreshes each item's Check from the live value.
        /// </summary>
        List<BitEnumItems> BitEnumOptions = new List<BitEnumItems>();
        public Tree()
        {
            InitializeComponent();
            // Уникальное имя группы для радиокнопок
            string guid = Guid.NewGuid().ToString();
            RadioButton_Everyone.GroupName = guid;
            RadioButton_User.GroupName = guid;
            RadioButton_Service.GroupName = guid;
            // A second GUID gives the view filter buttons their own group, so checking a filter
            // does not clear the access-level choice.
            guid = Guid.NewGuid().ToString();
            RadioButton_Tree.GroupName = guid;
            RadioButton_SetDiff.GroupName = guid;
            RadioButton_DefaultDiff.GroupName = guid;
        }

        /// <summary>
        /// One bit of a BITENUM value shown as a checkbox row; Check raises PropertyChanged only on
        /// a real change, so rewriting the same bits every tick leaves the bound CheckBox
        /// untouched.
        /// </summary>
        public class BitEnumItems : INotifyPropertyChanged
        {
            private bool Check_;
            public string Name { get; set; }
            public bool Check
            {
                get => Check_;
                set
                {
                    if (Check_ != value)
                    {
                        Check_ = value;
                        NotifyPropertyChanged("Check");
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises PropertyChanged for the given name; does nothing when nothing is subscribed.
            /// </summary>
            public void NotifyPropertyChanged(String propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        public override void Init()
        {
            // The saved level maps 0 to Everyone, 1 to User, and any other value to Service.
            switch (Settings.Default.LevelTree)
            {
                case 0:
                    RadioButton_Everyone.IsChecked = true;
                    break;
                case 1:
                    RadioButton_User.IsChecked = true;
                    break;
                default:
                    RadioButton_Service.IsChecked = true;
                    break;
            }
            // One column per set, bound to the row's indexer as "Item[0]", "Item[1]" and so on;
            // with maxSada 3 the columns for sets 0, 1, 2 appear in that order.
            for (int i = 0; i < def.maxSada; i++)
            {
                GridViewColumn col = new GridViewColumn();
                col.Width = 80;
                col.DisplayMemberBinding = new Binding("Item[" + i.ToString() + "]");
                // Inserting at Count - 1 each time keeps the column defined last in XAML after all
                // the value columns.
                GridViewParam.Columns.Insert(GridViewParam.Columns.Count - 1, col);
            }
            RadioButton_Tree.IsChecked = true;
            // SetLanguage returns at once until isUse is set here, so no tree is built before the
            // value columns exist.
            isUse = true;
        }

        /// <summary>
        /// Rebuilds the whole tree from the current radio choices, so expansion and selection from
        /// the previous tree are lost.
        /// </summary>
        public override void SetLanguage()
        {
            if (!isUse)
                return;
            // Level mirrors the mapping in Init: Everyone 0, User 1, otherwise 2.
            ushort lvl;
            if (RadioButton_Everyone.IsChecked == true)
                lvl = 0;
            else if (RadioButton_User.IsChecked == true)
                lvl = 1;
            else lvl = 2;
            // The filter chooses between the full tree and the two difference views, based on
            // which of the three buttons is checked.
            SHOW_TREE_FILTER filter;
            if (RadioButton_Tree.IsChecked == true)
                filter = SHOW_TREE_FILTER.ALL;
            else if (RadioButton_SetDiff.IsChecked == true)
                filter = SHOW_TREE_FILTER.SETS_DIF;
            else filter = SHOW_TREE_FILTER.DEFAULT_DIF;
            root = TreeParamNode.CreateTree(def,
                lvl, SHOW_TREE.NORMAL, filter);
            treeView_Params.ItemsSource = root.Items;
            // A filter can leave the tree empty; then nothing is selected.
            if (root.Items.Count > 0)
            {
                // Selecting the first top node fills the list and editor for it.
                root.Items[0].IsSelected = true;
                root.Items[0].IsExpanded = true;
            }
            // Value columns are addressed from index 2 on, which assumes two columns come before
            // them; headers read as the "SetValue" text followed by the 1-based set number.
            for (int i = 0; i < def.maxSada; i++)
                GridViewParam.Columns[i + 2].Header = ToolFuncs.GetText("SetValue") + (i + 1).ToString();
        }

        public override void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Nothing is polled until the device is ready and a list selection has registered
            // parameters in parList.
            if (!ready)
                return;
            if (parList.Count == 0)
                return;
            // The timer is switched off around ShowValue and back on after it, which restarts its
            // interval.
            dispatcherTimer.IsEnabled = false;
            ShowValue();
            dispatcherTimer.IsEnabled = true;
        }

        /// <summary>
        /// Carried in a control's Tag so event handlers know which parameter, set and device they
        /// act on; value holds the raw value, which the shortcut picker replaces.
        /// </summary>
        private class DevParam
        {
            public DeviceDef def { get; set; }
            public short Id { get; set; }
            public short Sada { get; set; }
            public uint value { get; set; }
        }
        /// <summary>
        /// One row of the parameter list; the indexer holds the displayed text for each set.
        /// </summary>
        private class ListParamItem : INotifyPropertyChanged
        {
            private bool isRoot;
            public int Size
            {
                get { return data.Length; }
                // Setting Size allocates a fresh array filled with "", so sets that are never
                // filled, such as sets 1 and up of a one-set parameter, show empty text.
                set
                {
                    data = new string[value];
                    for (int i = 0; i < value; i++)
                        data[i] = "";
                }
            }
            public short Id { get; set; }
            public string Name { get; set; }

            private string[] data;
            public string this[int index]
            {
                get { return data[index]; }
                set
                {
                    if (data[index] != value)
                    {
                        data[index] = value;
                        // "Item[]" is the WPF name for an indexer change; it refreshes every
                        // "Item[i]" binding of the row, not just the changed one.
                        NotifyPropertyChanged("Item[]");
                    }
                }
            }
            public string Default { get; set; }
            public System.Windows.Controls.ControlTemplate Image { get; private set; }
            /// <summary>
            /// Setting IsRoot also picks the icon: folder for true, file for false.
            /// </summary>
            public bool IsRoot { get => isRoot;
                set { isRoot = value; 
                    Image = value ? ToolFuncs.GetIcon("IcoFolder") : ToolFuncs.GetIcon("IcoFile"); } }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(String propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
        /// <summary>
        /// Any change of level or filter rebuilds the tree through SetLanguage.
        /// </summary>
        private void RadioButton_Show_Checked(object sender, RoutedEventArgs e)
        {
            SetLanguage();
        }
        private void TreeView_Params_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Scrolls the new selection into view when its container has been generated.
            var treeViewItem = treeView_Params.ItemContainerGenerator.ContainerFromItem(e.NewValue)
                as TreeViewItem;
            if (treeViewItem != null)
                treeViewItem.BringIntoView();
            TreeParamNode node = (TreeParamNode)treeView_Params.SelectedItem;
            if (node == null)
                return;
             // The selected node's id is kept even when its parent's children are listed, so the
             // matching row can be highlighted.
             selectedId = node.Id;
            // A leaf has no children to list, so its parent's children are shown instead and the
            // leaf appears among its siblings.
            if (node.Items.Count == 0)
                node = node.Parent;
            List<ListParamItem> items = new List<ListParamItem>();
            ListParamItem selected = null;
            // Clearing parList means the tick only polls the rows now being listed.
            parList.Clear();
            foreach (TreeParamNode itemNode in node.Items)
            {
                // Hidden parameters get an empty default and are not polled.
                string def_value = def.Params.IsShow(itemNode.Id) ?
                     def.Params.GetStrValueFull(itemNode.Id, 0, ParamSource.Default, ParamFormat.Current)
                    :"";
                items.Add(new ListParamItem()
                {
                    Id = itemNode.Id,
                    Name = itemNode.Name,
                    Size = def.maxSada,
                    Default = def_value,
                    IsRoot = itemNode.IsRoot
                });
                if (def.Params.IsShow(itemNode.Id))
                {
                    // One-set parameters poll set 0 only; the others poll every set.
                    short cnt = def.Params.IsOneSet(itemNode.Id) ? (short)1 : def.maxSada;
                    for (short sada = 0; sada < cnt; sada++)
                    {
                        parList.AddParam(new ParamValue(itemNode.Id, sada));
                        // The id returned by GetDpar is polled for each set together with the
                        // parameter itself.
                        parList.AddParam(new ParamValue(def.Params.GetDpar(itemNode.Id), sada));
                    }
                }
                // Remembers the row for the selected leaf so it ends up selected in the list.
                if (selectedId == itemNode.Id)
                    selected = items.Last();
            }
            listView_Params.ItemsSource = items;
            listView_Params.SelectedItem = selected;
            // Values are filled at once instead of waiting for the next tick, then the editor is
            // built for selectedId.
            ShowValue();
            ShowEdit(false, false, selectedId, def, this, Grid_Param, controls, TextBox_ID, BitEnumOptions, SetParam);
        }
        /// <summary>
        /// Copies live values into the listed rows; the indexer only notifies on changed text.
        /// </summary>
        private void ShowValue()
        {
            List<ListParamItem> items = (List<ListParamItem>)listView_Params.ItemsSource;
            foreach (ListParamItem item in items)
            {
                // One-set parameters fill column 0 only; the other columns keep the "" set by
                // Size.
                if (def.Params.IsShow(item.Id))
                {
                    short cnt = def.Params.IsOneSet(item.Id) ? (short)1 : def.maxSada;
                    for (short sada = 0; sada < cnt; sada++)
                        item[sada] = def.Params.GetStrValueFull(item.Id, sada, ParamSource.Online, ParamFormat.Current);
                }
            }
            // The list is non-empty only for a read-only BITENUM editor; bit i of the live value
            // at set 0 drives item i, so 5 (binary 101) checks items 0 and 2.
            if (BitEnumOptions.Count != 0)
            {
                uint value = def.Params.GetValue(selectedId, 0, ParamSource.Online);
                for (int i = 0; i < BitEnumOptions.Count; i++)
                    BitEnumOptions[i].Check = (value & (1 << i)) != 0;
            }
        }
        /// <summary>
        /// Builds the editor for one parameter into Grid_Param, one row per shown set: editor in
        /// column 0, range label in 1, shortcut button in 2, Set in 3, SetAll or date/time in 4,
        /// DivideSets in 5, description in 6. noEdit makes it read-only and showSets forces one row
        /// per set; it is static so callers pass all the controls it fills.
        /// </summary>
        public static void ShowEdit(bool noEdit, bool showSets, short Id, DeviceDef def, UserControl control, Grid Grid_Param, List<Control> controlsList,
            TextBox TextBox_ID, List<BitEnumItems> BitEnumOptions, Action<short, bool> SetParam) //Отображение ределактирования
        {
            if (BitEnumOptions != null)
                BitEnumOptions.Clear();
            // A negative id means nothing to edit; the grid keeps whatever it showed before.
            if (Id < 0)
                return;
            Grid_Param.Children.Clear();
            Grid_Param.RowDefinitions.Clear();
            controlsList.Clear();
            // The header text reads " <path> \ <name> ID[<id>] ".
            string path = " " + def.Params.GetPath(Id);
            path += " \\ " + def.Params.GetName(Id);
            path += " ID[" + Id.ToString() + "] ";
            TextBox_ID.Text = path;
            // Constant parameters are always read-only, whatever the caller asked for.
            noEdit = noEdit || def.Params.IsConst(Id);
            // A device with a single set is treated like a one-set parameter.
            bool IsOneSet = def.Params.IsOneSet(Id) || def.maxSada == 1;
            short maxSada = IsOneSet ? (short)1 : def.maxSada;
            string[] strVal = new string[maxSada];
            short[] master = new short[maxSada];
            DevParam[] devParams = new DevParam[maxSada];
            // Snapshot per set of the displayed text, the master id and the raw value; the
            // master's type picks the editor for that set.
            for (short sada = 0; sada < maxSada; sada++)
            {
                strVal[sada] = def.Params.GetStrValue(Id, sada, ParamSource.Online, ParamFormat.Current);
                master[sada] = def.Params.GetMaster(Id, sada, ParamSource.Online);
                devParams[sada] = new DevParam();
                devParams[sada].Id = Id;
                devParams[sada].Sada = sada;
                devParams[sada].def = def;
                devParams[sada].value = def.Params.GetValue(Id, sada, ParamSource.Online);
            }
            bool setsDiffer = false;
            bool mastersDiffer = false;
            bool notEnum = true;
            bool computeHeight = true;
            // Compares every set with set 0; with only one set both flags stay false.
            for (short sada = 0; sada < maxSada; sada++)
            {
                // setsDiffer and mastersDiffer become true when any set differs from set 0, whether in
                // the shown text or in its master.
                if (strVal[0] != strVal[sada])
                    setsDiffer = true;
                if (master[0] != master[sada])
                    mastersDiffer = true;
            }
            // Collapses to one row when read-only, or when all sets agree in text and master and
            // separate sets were not requested; for example four sets all showing "10" with the
            // same master get a single row with SetAll and DivideSets.
            if (noEdit || !setsDiffer && !mastersDiffer && !showSets)
                maxSada = 1;
            for (short sada = 0; sada < maxSada; sada++)
            {
                // In read-only mode only BITENUM rows are built, and only when an options list was
                // passed; other types get no editor, only the description.
                if (noEdit && (def.Params.GetType(master[sada]) != "BITENUM" || BitEnumOptions == null))
                    continue;
                string dimension = def.Params.GetStrDimension(Id, sada, ParamSource.Online);
                RowDefinition row = new RowDefinition();
                Grid_Param.RowDefinitions.Add(row);
                // Enum types get a ComboBox whose index is the raw value when it is in range and 0
                // otherwise; a value of 7 with three entries selects entry 0.
                if (def.Params.GetType(master[sada]) == "ENUM" || def.Params.GetType(master[sada]) == "COMMANDENUM")
                {
                    var cb = new ComboBox();
                    cb.Style = control.FindResource("ComboBoxStyle") as Style;
                    Grid.SetRow(cb, sada);
                    Grid_Param.Children.Add(cb);
                    controlsList.Add(cb);
                    notEnum = false;
                    List<string> items = def.Params.GetEnum(master[sada], sada, ParamSource.Online);
                    cb.ItemsSource = items;
                    uint current_val = def.Params.GetValue(Id, sada, ParamSource.Online);
                    cb.SelectedIndex = current_val < cb.Items.Count ? (int)current_val : 0;
                }
                else if (def.Params.GetType(master[sada]) == "BITENUM")
                {
                    // BITENUM gets a ListBox of CheckBoxes bound to Name and Check; computeHeight
                    // is cleared so the row heights below are left alone.
                    var lb = new ListBox();
                    lb.Style = control.FindResource("ListBoxStyle") as Style;
                    Grid.SetRow(lb, sada);
                    Grid_Param.Children.Add(lb);
                    var factory = new FrameworkElementFactory(typeof(CheckBox));
                    factory.SetValue(ContentControl.ContentProperty, new Binding("Name"));
                    factory.SetValue(ToggleButton.IsCheckedProperty, new Binding("Check"));
                    if(noEdit)
                    {
                        // Read-only checkboxes ignore clicks and focus, so only ShowValue changes
                        // them.
                        factory.SetValue(IsHitTestVisibleProperty, false);
                        factory.SetValue(FocusableProperty, false);
                    }    
                    DataTemplate dt = new DataTemplate();
                    dt.VisualTree = factory;
                    lb.ItemTemplate = dt;
                    controlsList.Add(lb);
                    computeHeight = false;
                    List<string> items = def.Params.GetEnum(master[sada], sada, ParamSource.Online);
                    uint current_val = def.Params.GetValue(Id, sada, ParamSource.Online);
                    List<BitEnumItems> itemBit = new List<BitEnumItems>();
                    for (int i = 0; i < items.Count; i++)
                        itemBit.Add(new BitEnumItems() { Name = items[i], Check = ((current_val & (1 << i)) != 0) });
                    lb.ItemsSource = itemBit;
                    // Sharing the items with BitEnumOptions is what lets ShowValue's live updates
                    // reach the displayed checkboxes.
                    if (noEdit && BitEnumOptions != null)
                    {
                        foreach (BitEnumItems item in itemBit)
                            BitEnumOptions.Add(item);
                    }    
                }
                else if (def.Params.GetType(master[sada]) != "COMMAND")
                {
                    var tb = new TextBox();
                    tb.Style = control.FindResource("TextBoxStyle") as Style;
                    Grid.SetRow(tb, sada);
                    tb.Tag = devParams[sada];
                    // Enter writes just this row's set when rows are per set; in the collapsed
                    // single row it writes the value to every set.
                    if (IsOneSet || setsDiffer || mastersDiffer || showSets)
                        tb.KeyDown += delegate (object sender, KeyEventArgs e)
                     {
                         if (e.Key == Key.Return)
                             SetParam(((DevParam)tb.Tag).Sada, false);
                     };
                    else tb.KeyDown += delegate (object sender, KeyEventArgs e)
                    {
                        if (e.Key == Key.Return)
                            SetParam(0, true);
                    };
                    Grid_Param.Children.Add(tb);
                    controlsList.Add(tb);
                    tb.Text = strVal[sada];
                }
                // Read-only rows get no range label and no buttons.
                if (noEdit)
                    continue;
                // Numeric types show their range as "(min ÷ max) dimension"; the single | on
                // booleans gives the same result as ||.
                if (def.Params.GetType(master[sada]) == "SETVALUE" | def.Params.GetType(master[sada]) == "SETVALUE_DMM" |
                    def.Params.GetType(master[sada]) == "SETVALUE_DMIN" | def.Params.GetType(master[sada]) == "SETVALUE_DMAX" |
                    def.Params.GetType(master[sada]) == "INTEGER")
                {
                    path = "";
                    path = "(" + def.Params.GetStrMin(Id, sada, ParamSource.Online, ParamFormat.Current);
                    path += " ÷ " + def.Params.GetStrMax(Id, sada, ParamSource.Online, ParamFormat.Current);
                    path += ") " + def.Params.GetStrDimension(Id, sada, ParamSource.Online);

                }
                else
                {
                    path = "";
                }
                // A label is also added when masters differ, even with empty text.
                if (path != "" | mastersDiffer)
                {
                    Label lb = new Label();
                    lb.Content = path;
                    lb.Margin = new Thickness(2);
                    Grid.SetRow(lb, sada);
                    Grid.SetColumn(lb, 1);
                    Grid_Param.Children.Add(lb);
                }
                // The "..." button opens SelectParam with the current raw value as the starting
                // id; on OK the chosen id becomes the value and the text box is reformatted from
                // it, and GetEdit later decodes that text.
                if (def.Params.GetType(master[sada]) == "SHORTCUT")
                {
                    var bt = new Button();
                    bt.Content = "...";
                    bt.Style = control.FindResource("ButtonStyle2") as Style;
                    Grid.SetRow(bt, sada);
                    Grid.SetColumn(bt, 2);
                    bt.Tag = devParams[sada];
                    bt.Click += delegate (object sender, RoutedEventArgs e)
                    {
                        DevParam devPar = (DevParam)bt.Tag;
                        var form = new SelectParam(devPar.def, (short)devPar.value);
                        form.ShowDialog();
                        if (form.DialogResult == true)
                        {
                            devPar.value = (uint)form.selectedId;
                            ((TextBox)controlsList[devPar.Sada]).Text = def.Params.GetStrValue(Id, devPar.Sada, devPar.value, ParamSource.Online, ParamFormat.Current);
                        }
                    };
                    Grid_Param.Children.Add(bt);
                }
                // Per-set Set buttons appear whenever rows are per set; the caption adds the
                // 1-based set number unless the parameter has one set.
                if (IsOneSet || setsDiffer || mastersDiffer || showSets)
                {
                    var bt = new Button();
                    bt.Content = ToolFuncs.GetText("Set") + (IsOneSet ? "" : (sada + 1).ToString());
                    bt.Style = control.FindResource("ButtonStyle") as Style;
                    Grid.SetRow(bt, sada);
                    Grid.SetColumn(bt, 3);
                    bt.Tag = devParams[sada];
                    bt.Click += delegate (object sender, RoutedEventArgs e)
                    {
                        SetParam(((DevParam)bt.Tag).Sada, false);
                    };
                    Grid_Param.Children.Add(bt);
                    // Date parameters also get a button that fills in today's date in long date
                    // format of the Save culture and writes it at once.
                    if (def.Params.GetType(master[sada]) == "DATE")
                    {
                        var dateBt = new Button();
                        dateBt.Content = ToolFuncs.GetText("SetDate");
                        dateBt.Style = control.FindResource("ButtonStyle") as Style;
                        Grid.SetRow(dateBt, sada);
                        Grid.SetColumn(dateBt, 4);
                        dateBt.Tag = devParams[sada];
                        dateBt.Click += delegate (object sender, RoutedEventArgs e)
                        {
                            // bt is this row's Set button, whose Tag holds the same DevParam, so
                            // the same set's text box is used.
                            TextBox tb = (TextBox)controlsList[((DevParam)bt.Tag).Sada];
                            tb.Text = DateTime.Now.Date.ToString("D",
                                ParamsColection.GetCulture(ParamFormat.Save));
                            SetParam(((DevParam)dateBt.Tag).Sada, false);
                        };
                        Grid_Param.Children.Add(dateBt);
                    }
                    else if (def.Params.GetType(master[sada]) == "TIME")
                    {
                        var timeBt = new Button();
                        timeBt.Content = ToolFuncs.GetText("SetTime");
                        timeBt.Style = control.FindResource("ButtonStyle") as Style;
                        Grid.SetRow(timeBt, sada);
                        Grid.SetColumn(timeBt, 4);
                        timeBt.Tag = devParams[sada];
                        timeBt.Click += delegate (object sender, RoutedEventArgs e)
                        {
                            TextBox tb = (TextBox)controlsList[((DevParam)bt.Tag).Sada];
                            tb.Text = DateTime.Now.ToString("T",
                                ParamsColection.GetCulture(ParamFormat.Save));
                            SetParam(((DevParam)timeBt.Tag).Sada, false);
                        };
                        Grid_Param.Children.Add(timeBt);
                    }
                }
                // SetAll is offered on the first row whenever there are several sets with the same
                // master; it writes row 0's value to every set.
                if (!IsOneSet && !mastersDiffer && sada == 0)
                {
                    var bt = new Button();
                    bt.Content = ToolFuncs.GetText("SetAll");
                    bt.Style = control.FindResource("ButtonStyle") as Style;
                    Grid.SetRow(bt, sada);
                    Grid.SetColumn(bt, 4);
                    bt.Click += delegate (object sender, RoutedEventArgs e)
                    {
                        SetParam(0, true);
                    };
                    Grid_Param.Children.Add(bt);
                }
                // DivideSets appears only on the collapsed row and rebuilds the editor with
                // showSets set, giving one row per set.
                if (!IsOneSet && !showSets && !mastersDiffer && !setsDiffer && sada == 0)
                {
                    var bt = new Button();
                    bt.Content = ToolFuncs.GetText("DivideSets");
                    bt.Style = control.FindResource("ButtonStyle") as Style;
                    Grid.SetRow(bt, sada);
                    Grid.SetColumn(bt, 5);
                    bt.Click += delegate (object sender, RoutedEventArgs e)
                    {
                        ShowEdit(false, true, Id, def, control, Grid_Param, controlsList, TextBox_ID, BitEnumOptions, SetParam);
                    };
                    Grid_Param.Children.Add(bt);
                }
            }
            // Without any BITENUM row, all rows but the last get Auto height when there are
            // several text or enum rows; the last keeps the default star height and takes the
            // remaining space.
            if (computeHeight && ((mastersDiffer && notEnum) || (!mastersDiffer && maxSada > 1)))
            {
                for (short sada = 0; sada < maxSada - 1; sada++)
                    Grid_Param.RowDefinitions[sada].Height = new GridLength(0, GridUnitType.Auto);
            }
            // When masters agree, or no ENUM or BITENUM row was built, one description box spans
            // all rows and describes set 0; otherwise each row gets its own set's description.
            // With three agreeing sets that is one box at row 0 spanning 3.
            short rowSpan = 1;
            if (!mastersDiffer || (notEnum && computeHeight))
            {
                rowSpan = maxSada;
                maxSada = 1;
            }
            for (short sada = 0; sada < maxSada; sada++)
            {
                var rtb = new RichTextBox();
                rtb.Style = control.FindResource("RichTextBoxStyle") as Style;
                Grid.SetRow(rtb, sada);
                Grid.SetColumn(rtb, 6);
                Grid.SetRowSpan(rtb, rowSpan);
                Grid_Param.Children.Add(rtb);
                def.Params.GetDesc(Id, sada, rtb, ParamSource.Online);
            }
        }
        /// <summary>
        /// Runs as async void from button and key handlers; Communication is set to 1 before the
        /// first await, so a second request during a write is refused, and every exit path puts it
        /// back to 0.
        /// </summary>
        private async void SetParam(short sada, bool all)
        {
            StatusDev status = new StatusDev();
            if(Communication != 0)
            {
                MessageBox.Show(ToolFuncs.GetText("WritingLast"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            Communication = 1;
            if( !await def.Source.GetStatus(status) )
            {
                MessageBox.Show(ToolFuncs.GetText("ConnectionFail"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Hand);
                Communication = 0;
                return;
            }
            // Parameters flagged by IsStop cannot be written while the device reports it is
            // running.
            if(def.Params.IsStop(selectedId) && status.IsRun())
            {
                MessageBox.Show(ToolFuncs.GetText("WriteInStart"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Hand);
                Communication = 0;
                return;
            }
            // When the parameter needs a higher access level than the device reports, the password
            // dialog must succeed before writing.
            if(def.Params.GetAccess(selectedId) > status.Access)
            {
                var passwd = new Password(def, def.Params.GetAccess(selectedId), false);
                passwd.ShowDialog();
                if (!passwd.result)
                {
                    Communication = 0;
                    return;
                }
            }    
            // Null means the text did not decode, was out of range, or a command was declined;
            // GetEdit has already told the user.
            ParamValue par = GetEdit(selectedId, sada, def, controls);
            if (par == null)
            {
                Communication = 0;
                return;
            }
            bool res = true;
            // The same ParamValue is reused with its Sada changed for each set; &= keeps going
            // after a failure, so every set is attempted and a single error message follows.
            if(all)
            {
                for (short i = 0; i < def.maxSada; i++)
                {
                    par.Sada = i;
                    res &= await def.Source.SetParam(par);
                }
            }
            else
            {
                res &= await def.Source.SetParam(par);
            }
            // Changing is set after the writes whether they succeeded or not.
            device.Changing = true;
            if (!res)
                MessageBox.Show(ToolFuncs.GetText("WriteError"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Hand);
            Communication = 0;
        }

        /// <summary>
        /// Turns the editor control for one set into a ParamValue, using the type of that set's
        /// master to decide how to read it.
        /// </summary>
        public static ParamValue GetEdit(short Id, short sada, DeviceDef def, List<Control> controlsList)
        {
            ParamValue par = new ParamValue(Id, sada);
            string type = def.Params.GetType(def.Params.GetMaster(Id, sada, ParamSource.Online));
            string dimension = def.Params.GetStrDimension(Id, sada, ParamSource.Online);
            if (type == "ENUM" || type == "COMMANDENUM")
            {
                var cb = (ComboBox)controlsList[sada];
                // The ComboBox position is the enum value itself.
                par.Value.Uint = (uint)cb.SelectedIndex;
            }
            else if(type == "BITENUM")
            {
                var lb = (ListBox)controlsList[sada];
                List<BitEnumItems> items = (List<BitEnumItems>)lb.ItemsSource;
                // Rebuilds the mask from the checkboxes; items 0 and 3 checked give 9.
                par.Value.Uint = 0;
                for (int i = 0; i< items.Count; i++)
                {
                    if (items[i].Check)
                        par.Value.Uint |= 1u << i;
                }    
            }
            else if (type == "COMMAND")
            {
                // Commands carry the value 1 and read no control.
                par.Value.Uint = 1;
            }
            else
            {
                var tb = (TextBox)controlsList[sada];
                uint value = 0;
                // Text is decoded through the parameter definition; a failure shows a message and
                // cancels the write.
                if (!def.Params.DecodeStrValue(Id, sada, tb.Text, ref value, ParamSource.Online, ParamFormat.Current))
                {
                    MessageBox.Show(ToolFuncs.GetText("InvalidValue"), ToolFuncs.GetText("Value"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }
                par.Value.Uint = value;
                ParamValue min = new ParamValue(Id, sada);
                ParamValue max = new ParamValue(Id, sada);
                min.Value.Uint = def.Params.GetMin(Id, sada, ParamSource.Online);
                max.Value.Uint = def.Params.GetMax(Id, sada, ParamSource.Online);
                // Set values are compared as floats with a tolerance of 0.01% of the range, and
                // values past a bound by less than that are snapped to it; with min 0 and max 100
                // the tolerance is 0.01, so 100.005 becomes 100 while 100.02 is out of range.
                if (type == "SETVALUE" | type == "SETVALUE_DMM" |
                    type == "SETVALUE_DMIN" | type == "SETVALUE_DMAX")
                {
                    float epsilon = Math.Abs(max.Value.Flt - min.Value.Flt) * 0.0001f;
                    if (par.Value.Flt >= max.Value.Flt &&
                        par.Value.Flt - max.Value.Flt < epsilon)
                        par.Value.Flt = max.Value.Flt;
                    else if (par.Value.Flt <= min.Value.Flt &&
                        min.Value.Flt - par.Value.Flt < epsilon)
                        par.Value.Flt = min.Value.Flt;
                    else if (par.Value.Flt < min.Value.Flt || par.Value.Flt > max.Value.Flt)
                    {
                        MessageBox.Show(ToolFuncs.GetText("OutOfRange"), ToolFuncs.GetText("Value"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }

                }
                // Integers are compared as signed values against the limits.
                if (type == "INTEGER")
                {
                    if (par.Value.Int < min.Value.Int || par.Value.Int > max.Value.Int)
                    {
                        MessageBox.Show(ToolFuncs.GetText("OutOfRange"), ToolFuncs.GetText("Value"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return null;
                    }
                }
            }
            // Commands are only sent after the user confirms; No cancels the write.
            if ( type == "COMMAND" || type == "COMMANDENUM")
            {
                if (MessageBoxResult.No == MessageBox.Show(ToolFuncs.GetText("ExecuteCommand"), ToolFuncs.GetText("Value"), MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return null;
                }
            }
            return par;
        }
        /// <summary>
        /// Writes a header line, then one semicolon-separated line per shown parameter: id, path
        /// followed by " \ ", name, and the Save-format value of every set.
        /// </summary>
        public void Save(StreamWriter sw)
        {
            short Id = 0;
            Stack<short> stack = new Stack<short>();
            sw.WriteLine(ToolFuncs.GetText("ParamsWriteHeader"));
            // Walks the parameter tree in pre-order starting at id 0: go to the first child and
            // push the next sibling, otherwise go to the next sibling, otherwise pop back up; -1
            // means none.
            while (Id >= 0)
            {
                if(def.Params.IsShow(Id))
                {
                    string str = string.Format("{0}", Id);
                    str += ";" + def.Params.GetPath(Id) + " \\ ";
                    str += ";" + def.Params.GetName(Id);

                    for (short s = 0; s < def.maxSada; s++)
                    {
                        str += ";" + def.Params.GetStrValueFull(Id, s, ParamSource.Online, ParamFormat.Save, true);
                    }
                    sw.WriteLine(str);
                }
                ParamDef param = def.Params.GetParam(Id);
                if (param.Child != -1)
                {
                    // A -1 may be pushed when there is no next sibling; the pop loop below skips
                    // it.
                    stack.Push(param.Next);
                    Id = param.Child;
                }
                else if (param.Next != -1)
                {
                    Id = param.Next;
                }
                else
                {
                    Id = -1;
                    // Pops until a real id is found; an empty stack leaves Id at -1 and ends the
                    // walk.
                    while (stack.Count != 0 && Id < 0)
                        Id = stack.Pop();
                }
            }
        }

        /// <summary>
        /// Picking a row shows that parameter in the editor.
        /// </summary>
        private void ListView_Params_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (listView_Params.SelectedItem == null)
                return;
            selectedId = ((ListParamItem)listView_Params.SelectedItem).Id;
            ShowEdit(false, false, selectedId, def, this, Grid_Param, controls, TextBox_ID, BitEnumOptions, SetParam);
        }

        /// <summary>
        /// Double-clicking a branch row opens it in the tree: its parent is expanded and the branch
        /// selected; leaves are left alone since the list already shows their siblings.
        /// </summary>
        private void ListView_Params_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (listView_Params.SelectedItem == null)
                return;
            ListParamItem selected = (ListParamItem)listView_Params.SelectedItem;
            // Walks the tree in order from root with Next(true, false) until the matching id is
            // found.
            for (TreeParamNode node = root; node != null; node = node.Next(true, false))
                if (node.Id == selected.Id)
                {
                    if (node.Items.Count != 0)
                    {
                        node.Parent.IsExpanded = true;
                        node.IsSelected = true;
                    }    
                    break;
                }
        }
        /// <summary>
        /// The last searched text; repeating it continues from the current selection instead of
        /// starting again.
        /// </summary>
        string searchText = "";
        private void TextBox_Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Button_Search_Click(sender, null);
        }

        private void Button_Search_Click(object sender, RoutedEventArgs e)
        {
           SearchTree(treeView_Params, root, ref searchText, TextBox_Search.Text);
        }
        /// <summary>
        /// Static so other controls can reuse it; OldText carries the previous search between
        /// calls.
        /// </summary>
        public static void SearchTree(System.Windows.Controls.TreeView tree, TreeParamNode root, ref string OldText, string searchText)
        {
            if (root.Items.Count == 0)
                return;
            // A new text starts at the first top node; the same text starts at the node after the
            // current selection.
            TreeParamNode start = (OldText != searchText) ? root.Items[0] :
                ((TreeParamNode)tree.SelectedItem).Next(true, true);
            OldText = searchText;
            // An empty search only resets the remembered text.
            if (searchText == "")
                return;
            // Both sides are lowercased and passed through ReplaceNational, and numeric input also
            // matches by id, so "12" finds id 12 or any name containing "12".
            string search = ToolFuncs.ReplaceNational(searchText.Trim()).ToLower();
            if (!short.TryParse(search, out short Id))
                Id = -1;
            bool Search = true;
            TreeParamNode cur = start;
            while (Search)
            {
                if (Id >= 0 && cur.Id == Id)
                    Search = false;
                else if (ToolFuncs.ReplaceNational(cur.Name).ToLower().Contains(search))
                    Search = false;
                // A match is expanded and selected, which also fills the list and editor.
                if (!Search)
                {
                    cur.IsExpanded = true;
                    cur.IsSelected = true;
                }
                else
                {
                    cur = cur.Next(true, true);
                    // The loop ends when a match is found or the walk comes back to the start,
                    // which reports the text as not found.
                    if (cur == start)
                    {
                        Search = false;
                        MessageBox.Show(searchText + " " + ToolFuncs.GetText("NotFound"), ToolFuncs.GetText("Search"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }    
                }
            }
        }
    }
}
