/*
 * Shows several devices of one type side by side in a synchronization view and writes one
 * parameter to all of them together. The constructor checks that the devices match and builds one
 * row per device, with columns for five watched parameters and for every set of the selected
 * parameter. It also finds the device's error and warning registers. A timer polls each device in
 * turn, fills its row and keeps a grouped list of active error bits. Selecting a tree node changes
 * what is polled. Editing a value runs SetParam and then SetAll, which writes to every device
 * marked for writing behind a modal progress window. The Communication flag keeps polling and
 * writing apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для DeviceSynchro.xaml
    /// </summary>
    public partial class DeviceSynchro : Item
    {    
        /// <summary>
        /// One row of the device list view; its values change on the timer thread's passes, so each
        /// settable property raises PropertyChanged only when the value really differs.
        /// </summary>
        private class ListParamItem : INotifyPropertyChanged
        {
            public short Id { get; set; }
            public string Name { get; set; }
            public DeviceDef Def { get; set; }

            System.Windows.Controls.ControlTemplate image_;
            public System.Windows.Controls.ControlTemplate Image
            {
                get => image_ ;
                set 
                {
                    if (!ReferenceEquals(image_, value))
                    {
                        image_ = value;
                        NotifyPropertyChanged("Image");
                    }
                } 
            }
            string set_;
            public string Set
            {
                get => set_;
                set
                {
                    if (set_ != value)
                    {
                        set_ = value;
                        NotifyPropertyChanged("Set");
                    }
                }
            }
            bool write_;
            public bool Write
            {
                get => write_;
                set
                {
                    if (write_ != value)
                    {
                        write_ = value;
                        NotifyPropertyChanged("Write");
                    }
                }
            }
            string state_;
            public string State
            {
                get => state_;
                set
                {
                    if (state_ != value)
                    {
                        state_ = value;
                        NotifyPropertyChanged("State");
                    }
                }
            }
            string default_;
            public string Default
            {
                get => default_;
                set
                {
                    if (default_ != value)
                    {
                        default_ = value;
                        NotifyPropertyChanged("Default");
                    }
                }
            }

            /// <summary>
            /// Cells bound by index: slots 0..4 hold the five watched parameters, slots from
            /// OffsetId on hold the sets of the selected parameter.
            /// </summary>
            string[] data;
            public int Size
            {
                get => data.Length;
                // Allocates five more slots than requested, so with maxSada 4 the array has 9
                // entries and Size then reads back 9; only the first value entries are set to the
                // empty string.
                set
                {
                    data = new string[value + 5];
                    for (int i = 0; i < value; i++)
                        data[i] = "";
                }
            }

            public string this[int index]
            {
                get => data[index];
                set
                {
                    if (data[index] != value)
                    {
                        data[index] = value;
                        // WPF indexer bindings listen for the name "Item[]", so this one
                        // notification refreshes every indexed column of the row.
                        NotifyPropertyChanged("Item[]");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        };

        /// <summary>
        /// One active error or warning bit of one device; the pair of code and Device identifies
        /// the entry when the poll adds or removes it.
        /// </summary>
        class ListErrorItem : INotifyPropertyChanged
        {
            public int code { get; set; }
            public string Device { get; set; }
            public string Name_ { get; set; }

            public string Name
            {
                get => Name_;

                set 
                { 
                    if (Name_!= value)
                    {
                        Name_ = value;
                        NotifyPropertyChanged("Name");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged(string propName)
            {
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        };

        DeviceDef def;				//общий тип устройства
        TreeParamNode root;			//корневой элемент дерева параметров
        bool changed = false;		//изменен список параметров для показа
        bool changedPar = false;	//изменен список для запроса
        short selectedId;			//идентификатор выделенного параметра
        public ParamList parList;   //параметры для чтения
        public ParamList errList;   //параметры ошибок
        int errCount;               //количество параметров, содержащих ошибки

        /// <summary>
        /// Rows of the device list view, one per device passed to the constructor, in the same
        /// order.
        /// </summary>
        List<ListParamItem> listParamItem;
        List<System.Windows.Controls.Control> controls =  new List<System.Windows.Controls.Control>();

        /// <summary>
        /// Number of watched-parameter columns, and so the length of ShowId.
        /// </summary>
        const ushort MaxValue = 5;

        /// <summary>
        /// First row-cell index used for the sets of the selected parameter, placed right after the
        /// MaxValue watched columns.
        /// </summary>
        private const ushort OffsetId = 5;
        string searchText = "";//текст для повторного поиска
        /// <summary>
        /// Parameter ids of the watched columns; -1 marks a slot for which the device defines no
        /// synchronization parameter.
        /// </summary>
        short[] ShowId = new short[MaxValue];

        /// <summary>
        /// Static, so the count is shared by every synchro window and each new one gets the next
        /// number for its title.
        /// </summary>
        static short windowNumberNew; // счетчик созданных окон.
        short windowNumber;
        ProgressIndikator prog;

        System.Collections.ObjectModel.ObservableCollection<ListErrorItem> actualError;
        System.Windows.Data.CollectionView view;

        public DeviceSynchro(List<DeviceDef> devs)
        { 
            InitializeComponent();
            this.def = devs[0];

            foreach ( DeviceDef d in devs)
            {
                // Every device must have the type of the first one, whose definition drives the
                // tree and the columns; a mismatch stops setup here.
                if ( this.def.type != d.type )
                {
                    MessageBox.Show(ToolFuncs.GetText("DiffDevices"), ToolFuncs.GetText("Open"), MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
            }
            foreach (DeviceDef d in devs)
            {
                if (this.def.Version != d.Version)
                {
                    string str = ToolFuncs.GetText("DiffVersion") + ' ' + def.GetVersion + "\r\n" + ToolFuncs.GetText("DiffVersion2");
                    MessageBoxResult answer = MessageBox.Show(str, ToolFuncs.GetText("Open"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    // Yes accepts the version difference for the whole list and ends the check, so
                    // no further question is asked.
                    if (answer == MessageBoxResult.Yes)
                        break;
                    else
                        return;
                }
            }
            // A unique group name keeps these three buttons from grouping with the same-named
            // buttons of another synchro window.
            string grp = Guid.NewGuid().ToString(); // случайный идентификатор группы
            RadioButton_Everyone.GroupName = grp;
            RadioButton_User.GroupName = grp;
            RadioButton_Service.GroupName = grp;

            parList = new ParamList (true);

            // Adds one column per set before the last column, bound to row slots OffsetId+i;
            // SetLanguage finds these columns at the same positions to set their headers.
            for (int i = 0; i < def.maxSada; i++)
            {
                System.Windows.Controls.GridViewColumn col = new System.Windows.Controls.GridViewColumn();
                col.Width = 80;
                col.DisplayMemberBinding = new System.Windows.Data.Binding("Item[" + (OffsetId + i) + "]");
                GridViewParam.Columns.Insert(GridViewParam.Columns.Count - 1, col);
            }

            listParamItem = new List<ListParamItem>();
            foreach (DeviceDef d in devs)
            {
                // Stops setup if the parameter set of any device cannot be created; rows added so
                // far stay in the list.
                if (ParamsColection.CreateParam(d) == null) return;
                devices.AddDevice(d);
                listParamItem.Add(new ListParamItem { Name = d.Address.ToString() + ": " + d.Source.GetConnectionFull, Def = d, Write = true, Set = "", Size = def.maxSada, Default = "" });
            }

            // Fills the watched slots from the device's synchronization list in order; with three
            // entries, slots 3 and 4 get -1.
            for (int i = 0; i < ShowId.Length; i++)
            {
                if (i < def.SynchroId.Length)
                    ShowId[i] = def.Params.DefineToId(def.SynchroId[i]);
                else
                    ShowId[i] = -1;
            }

            actualError = new System.Collections.ObjectModel.ObservableCollection<ListErrorItem>();
            listView_Error.ItemsSource = actualError;
            view = (CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(listView_Error.ItemsSource);
            PropertyGroupDescription groupDescription = new PropertyGroupDescription("Device");
            view.GroupDescriptions.Add(groupDescription);
            //список параметров ошибок в устройстве
            errList = new ParamList(true);
            // Probes ZOV_ERROR, ZOV_ERROR2, ZOV_ERROR3 and so on until a name is undefined; if
            // only the first two exist, errCount becomes 2.
            for (int i = 1; ; i++)
            {
                string nameErr = "ZOV_ERROR";
                if (i != 1) nameErr += i;
                short errId = def.Params.DefineToId(nameErr);
                if (errId >= 0)
                    errList.Add(new ParamValue(errId, 0));
                else
                {
                    errCount = i - 1;
                    break;
                }
            }
            // Warning registers follow the error registers in errList, so their bits get the codes
            // after all error codes.
            for (int i = 1; ; i++)
            {
                string nameErr = "ZOV_WARNING";
                if (i != 1) nameErr += i;
                short errId = def.Params.DefineToId(nameErr);
                if (errId >= 0)
                    errList.Add(new ParamValue(errId, 0));
                else
                    break;
            }
            listView_Params.ItemsSource = listParamItem;


            // Setting a button raises its Checked handler, which calls SetLanguage and so builds
            // the tree for the first time.
            switch (ALVOTOR.Properties.Settings.Default.LevelTree) //правка согласно сохраненному в настройках уровню
            {
                case 0: RadioButton_Everyone.IsChecked = true; break;
                case 1: RadioButton_User.IsChecked = true; break;
                default: RadioButton_Service.IsChecked = true; break;
            }
            windowNumber = ++windowNumberNew;
            this.Image = ToolFuncs.GetIcon("IcoSyncArrow");
            this.ErrorClose = false;
            // Polling starts only after all lists exist, because the first tick reads
            // listParamItem, ShowId and errList.
            dispatcherTimer.Start();
        }

        public override void SetLanguage()
        {
            // Rebuilds the tab title, the tree for the chosen access level and all headers, so
            // changing the level or the language refreshes everything together.
            file = ToolFuncs.GetText("Synchro") + windowNumber.ToString();
            ushort levelTree;
            if (RadioButton_Everyone.IsChecked == true)
                levelTree = 0;
            else if (RadioButton_User.IsChecked == true)
                levelTree = 1;
            else
                levelTree = 2;
            root = TreeParamNode.CreateTree(def, levelTree, SHOW_TREE.NORMAL, SHOW_TREE_FILTER.ALL);            
            treeView_Params.ItemsSource = root.Items;
            if (root.Items.Count > 0)
            {
                root.Items[0].IsSelected = true;
                root.Items[0].IsExpanded = true;
            }

            // Addresses the set columns counted back from the last column, matching where the
            // constructor inserted them.
            for (int i = 0; i < def.maxSada; i++)
                GridViewParam.Columns[GridViewParam.Columns.Count - def.maxSada - 1 + i].Header = ToolFuncs.GetText("SetValue") + (i+1).ToString();

            for (int i = 0; i < MaxValue; i++)
                GridViewParam.Columns[i + OffsetId].Header = (i+1).ToString() + ':' + def.Params.GetName(ShowId[i]);
        }

        /// <summary>
        /// The timer is off during the whole pass, so a slow read over await cannot overlap with
        /// the next tick.
        /// </summary>
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.IsEnabled = false;
            // Polling runs only while the window is active and no write is going on.
            if (Active && Communication == 0)
            { 
                SetAllWaiting();
                short sada;
                ParamList par = new ParamList(true);
                foreach (ListParamItem item in listParamItem)
                {
                    // Set to true by a tree selection or a new watched column during the await; it
                    // then ends the pass, so the old request is not shown under the new choice.
                    changed = false;
                    par.Clear();
                    par.AddParam(new ParamValue(def.stateId[(int)STATE_ID.SW], 0));
                    par.AddParam(new ParamValue(def.stateId[(int)STATE_ID.SADA], 0));
                    // The set index for the watched values comes from the device's stored state,
                    // which is the value from the previous read.
                    sada = (short)item.Def.Params.GetIntValue(def.stateId[(int)STATE_ID.SADA], 0);
                    foreach (short id in ShowId)
                    {
                        par.AddParam(new ParamValue(id, sada));
                        // Each watched parameter is read together with its Dpar companion in the
                        // same set.
                        par.AddParam(new ParamValue(def.Params.GetDpar(id), sada));
                    }
                    foreach (ParamValue parItem in parList)
                        par.AddParam(new ParamValue(parItem.Id, parItem.Sada));
                    foreach (ParamValue parItem in errList)
                        par.AddParam(new ParamValue(parItem.Id, parItem.Sada));

                    item.State = ALVOTOR.Tools.ToolFuncs.GetText("Reading");
                    // Values are stored only when the read succeeds; on failure the row shows the
                    // values it held before.
                    if (await item.Def.Source.GetParams(par))
                        item.Def.Params.SetValues(par);
                    item.Image = item.Def.GetStateIcon();
                    //Запрос прервали таймером или он не успел из-за смены режима обмена
                    if (changed || !Active || Communication != 0)
                        break;
                    // The edit panel is refreshed once, after the first connected device has been
                    // read, so it shows values from a live device.
                    if (changedPar && item.Def.Source.isConnection)
                    {
                        Tree.ShowEdit(false, false, selectedId, def, this, Grid_Param, controls, TextBox_ID, null, SetParam);
                        changedPar = false;
                    }
                    for (short i = 0; i < MaxValue; i++)
                        item[i] = item.Def.Params.GetStrValueFull(ShowId[i], sada);
                    item.Set = item.Def.Params.GetStrValueFull(def.stateId[(int)STATE_ID.SADA], 0);
                    // Parameters with a single set fill only the first set column; the others keep
                    // the empty strings set when the node was selected.
                    if (def.Params.IsShow(selectedId))
                        for (short i = 0, max = (def.Params.IsOneSet(selectedId) ? (short)1 : def.maxSada); i < max; i++)
                            item[OffsetId + i] = item.Def.Params.GetStrValueFull(selectedId, i);
                    // Each error or warning register adds 32 codes; register 1, bit 3 gives code
                    // 35.
                    for (int i = 0; i < errList.Count; i++)
                    {
                        uint val = item.Def.Params.GetValue(errList[i].Id, errList[i].Sada);
                        string device = item.Def.GetFullName(true);
                        for (int j = 0; j < 32; j++)
                        {
                            int code = i * 32 + j;
                            bool actual = (val & (1 << j)) != 0;
                            int find = 0;
                            while (find < actualError.Count && (actualError[find].code != code || actualError[find].Device != device)) find++;
                            // A cleared bit removes its entry, and a set bit adds one only if it
                            // is missing, so the list holds each active bit once per device.
                            if (!actual && find < actualError.Count && actualError[find].code == code && actualError[find].Device == device)
                                actualError.RemoveAt(find); //Error is not actual
                            else if (actual && find >= actualError.Count)
                                actualError.Add(new ListErrorItem { code = code, Name = def.Params.GetStrValue(errList[i].Id, errList[i].Sada, 1u << j), Device = device });
                        }
                    }
                    item.State = ALVOTOR.Tools.ToolFuncs.GetText("OK");                    
                }
            }
            dispatcherTimer.IsEnabled = true;
        }
        /// <summary>
        /// Nothing in this view needs saving, so closing is always allowed.
        /// </summary>
        public override bool onSave()
        {
            return true;
        }

        private void RadioButton_Show_Checked(object sender, RoutedEventArgs e)
        {
            SetLanguage();
        }

        /// <summary>
        /// Enter repeats the search button, so the search state in searchText is shared by both
        /// ways of searching.
        /// </summary>
        private void TextBox_Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Button_Search_Click(sender, null);
        }

        private void Button_Search_Click(object sender, RoutedEventArgs e)
        {
            Tree.SearchTree(treeView_Params, root, ref searchText, TextBox_Search.Text);
        }

        //Выделен параметр в дереве
        private void TreeView_Params_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Scrolls the chosen node into view, for example after a search selects it.
            TreeViewItem item = treeView_Params.ItemContainerGenerator.ContainerFromItem(e.NewValue) as TreeViewItem;
            if (item != null)
                item.BringIntoView();
            TreeParamNode node = (TreeParamNode)treeView_Params.SelectedItem;
            if (node == null)
                return;
            selectedId = node.Id;

            //Отобразить заданное, запросить нужные параметры
            string defaultValue = def.Params.GetStrValueFull(selectedId, 0, ParamSource.Default);
            // All devices share one definition, so the default value is read once and shown in
            // every row, and the old set cells are cleared.
            foreach (ListParamItem paramItem in listParamItem)
            {
                paramItem.Default = defaultValue;
                for (short i = 0; i < def.maxSada; i++) paramItem[OffsetId + i] = "";
            }
            // Builds the extra read request for the poll: the selected parameter and its Dpar for
            // each set, or for set 0 alone when it has one set.
            parList.Clear();
            if (def.Params.IsShow(selectedId))
            {
                for (short i = 0, max = (def.Params.IsOneSet(selectedId) ? (short)1 : def.maxSada); i < max; i++)
                {
                    parList.AddParam(new ParamValue(selectedId, i));
                    parList.AddParam(new ParamValue(def.Params.GetDpar(selectedId), i));
                }
            }

            //Отобразить панель редактирования выделенного параметра
            Tree.ShowEdit(true, false, selectedId, def, this, Grid_Param, controls, TextBox_ID, null, SetParam);
            // changed ends the current poll pass, and changedPar makes the next pass refresh the
            // edit panel.
            changed = changedPar = true;
            SetAllWaiting();
        }

        private void SetAllWaiting()
        {
            foreach (ListParamItem item in listParamItem)
                item.State = ALVOTOR.Tools.ToolFuncs.GetText("Waiting");
        }

        /// <summary>
        /// Callback from the edit panel; sada is the edited set and all asks to write the value to
        /// every set.
        /// </summary>
        async void SetParam(short sada, bool all)
        {
            ParamValue par = Tree.GetEdit(selectedId, sada, def, controls);
            // Nothing is written when the panel gives no valid value.
            if (par == null)
                return;
            if (Communication != 0)
                MessageBox.Show(ToolFuncs.GetText("WritingLast"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Stop);
            else
            {
                // Marks a write in progress, so the timer skips polling and a second edit is
                // refused with a message.
                Communication = 1;
                SetAllWaiting();
                prog = new ProgressIndikator(true);
                // The task is started before ShowDialog, because ShowDialog blocks until SetAll
                // closes the progress window. A SetAll that has already finished has closed it.
                Task task = SetAll(par, all);
                if (!task.IsCompleted) prog.ShowDialog();
                await task;
                Communication = 0;
            }
        }

        async Task SetAll(ParamValue par, bool all)
        {
            StatusDev status = new StatusDev();
            Password passwd = new Password(def, def.Params.GetAccess(selectedId), true);
            passwd.repeat = true;
            string msg = "";
            // Each device takes an equal share of the progress bar, 0.25 of it with four devices.
            prog.SetRange(new ProgressData(1.0 / listParamItem.Count, 0, ""));
            for (int i = 0; i < listParamItem.Count; i++)
            {
                ListParamItem item = listParamItem[i];
                // Cancel takes effect between devices; a write already started is finished.
                if (prog.Canceled)
                    break;
                prog.Report(i, item.Def.GetFullName(true));
                //Прибор не отмечен для записи - пропускаем
                if (!item.Write)
                    continue;
                // Failures are gathered per device and shown together after the progress window
                // closes, so one device does not stop the others.
                if (!await item.Def.Source.GetStatus(status))
                    msg += item.Name + " : " + ToolFuncs.GetText("ConnectionFail") + "\r\n";
                else if (def.Params.IsStop(selectedId) && status.IsRun())
                    msg += item.Name + " : " + ToolFuncs.GetText("WriteInStart") + "\r\n";
                else
                {
                    // Asks for a password only when the parameter's access level is above the
                    // device's current level; if the password step fails, this device is skipped
                    // without a message.
                    if (def.Params.GetAccess(selectedId) > status.Access)
                    {
                        // One Password object with repeat set is reused, retargeted to each device
                        // in turn.
                        passwd.dev = item.Def;
                        await passwd.SetPassword();
                        if (!passwd.result)
                            continue;
                    }
                    List<ParamValue> parWrite  = new List<ParamValue>();
                    if (all)
                    {
                        // The value of the edited set is copied into every set index from 0 to
                        // maxSada-1.
                        for (short j = 0; j < def.maxSada; j++)
                            parWrite.Add(new ParamValue(par.Id, j, par.Value.Uint));
                    }
                    else
                        parWrite.Add(new ParamValue(par));
                    if (!await item.Def.Source.SetParams(parWrite))
                        msg += item.Name + " : " + ToolFuncs.GetText("WriteError") + "\r\n";
                }
            }
            // Closing here also ends the ShowDialog call in SetParam.
            prog.Close();
            if (msg != "")
                MessageBox.Show(msg, ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Stop);
        }

        /// <summary>
        /// The button's Tag gives the watched-column slot from 0 to 4; a Tag that is not a number
        /// is ignored.
        /// </summary>
        private void Button_SetId_Click(object sender, RoutedEventArgs e)
        {
            short i;
            //Tag node id
            if (!Int16.TryParse((sender as Button).Tag.ToString(), out i))
                return;
            // Replaces that watched column with the selected parameter and clears its cells until
            // the next poll fills them.
            ShowId[i] = selectedId;
            GridViewParam.Columns[i + OffsetId].Header = (i+1).ToString() +':' + def.Params.GetName(ShowId[i]);
            foreach (var item in listParamItem)
                item[i] = "";
            // Ends the current poll pass, so the next pass requests the new parameter.
            changed = true;            //changed param
            SetAllWaiting();
        }
    }
}
