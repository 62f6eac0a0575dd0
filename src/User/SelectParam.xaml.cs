/*
 * Dialog for picking one parameter of a device from a tree, optionally for every device of the
 * same type. The constructors feed SelectParamInit, whose combo box selection raises
 * comboBox_Devices_SelectionChanged to build the tree and reselect lastId. OK, double-click or
 * Enter fill selectedDevices and selectedId through AddSelection. When AddFunc is given, Add,
 * double-click and Enter instead pass each chosen device to AddFunc and keep the window open. The
 * caller reads the public fields after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    public partial class SelectParam : Window
    {
        SortedList<string, DeviceDef> devices;
        public List<DeviceDef> selectedDevices = new List<DeviceDef>();
        /// <summary>
        /// Id to reselect when the tree is next built, with -1 meaning none; AddSelection then
        /// reuses it for the chosen id.
        /// </summary>
        public short selectedId = -1;
        /// <summary>
        /// Becomes true once any AddFunc call returns true; Cancel does not reset it.
        /// </summary>
        public bool changed = false;
        private Func<DeviceDef, short, bool> AddFunc;
        TreeParamNode root;

        public SelectParam(DeviceDef def, short lastId, Func<DeviceDef, short, bool> AddFunc = null)
        {
            // A single device is wrapped in a one-entry list keyed by its full name, so
            // SelectParamInit hides the device chooser.
            SortedList<string, DeviceDef> devices = new SortedList<string, DeviceDef>();
            devices.Add(def.GetFullName(true), def);
            SelectParamInit(devices, def, lastId, AddFunc);
        }

        public SelectParam(SortedList<string, DeviceDef> devices, DeviceDef lastDev, short lastId, Func<DeviceDef, short, bool> AddFunc = null)
        {
            SelectParamInit(devices, lastDev, lastId, AddFunc);
        }

        public void SelectParamInit(SortedList<string, DeviceDef> devices, DeviceDef lastDev, short lastId, Func<DeviceDef, short, bool> AddFunc)
        {
            InitializeComponent();
            Owner = App.Current.MainWindow;
            this.devices = devices;
            comboBox_Devices.ItemsSource = devices;
            // With zero or one device there is nothing to choose between, so the chooser and the
            // all-devices option are hidden and row 3 of the grid shrinks to its content.
            if (devices.Count <= 1)
            {
                comboBox_Devices.Visibility = Visibility.Collapsed;
                CheckBox_AllDevices.Visibility = Visibility.Collapsed;
                gridAll.RowDefinitions[3].Height = GridLength.Auto;
            }

            if (devices.Count > 0)
            {
                bool found = false;
                if (lastDev != null)
                {
                    foreach (KeyValuePair<string, DeviceDef> pair in devices)
                        if (pair.Value == lastDev)
                        {
                            // selectedId must be set before SelectedItem, because assigning
                            // SelectedItem raises SelectionChanged, which builds the tree and
                            // looks for that id. The items are KeyValuePair entries of the sorted
                            // list, so the pair is assigned.
                            selectedId = lastId;
                            comboBox_Devices.SelectedItem = pair;
                            found = true;
                            break;
                        }
                }
                // If lastDev is not in the list, the first device is shown and lastId is ignored,
                // since selectedId stays -1.
                if (!found) comboBox_Devices.SelectedIndex = 0;
            }
            this.AddFunc = AddFunc;
            // Hidden rather than Collapsed keeps the button's space in the layout.
            if (AddFunc == null) Button_Add.Visibility = Visibility.Hidden;
        }

        private void comboBox_Devices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Every device change rebuilds the tree and replaces root, which the search also uses.
            root = TreeParamNode.CreateTree((comboBox_Devices.SelectedValue as DeviceDef), 2, SHOW_TREE.SELECT, SHOW_TREE_FILTER.ALL);
            treeView_Params.ItemsSource = root.Items;
            // The first top-level item is selected and expanded so the tree never opens with
            // nothing selected, unless the tree is empty.
            if (root.Items.Count == 0)
                return;
            root.Items[0].IsSelected = true;
            root.Items[0].IsExpanded = true;

            // najdenie vybranej param. v celom strome  
            if (selectedId >= 0)
            {
                bool run = true;
                TreeParamNode node = (TreeParamNode)treeView_Params.Items[0];
                // Walks the tree with Next until a node with the wanted id turns up, or to the end
                // of the tree when the id is not in it.
                while (run && node != null)
                {
                    if (selectedId >= 0 && node.Id == selectedId) run = false;
                    if (!run)
                    {
                        node.IsExpanded = true;
                        node.IsSelected = true;
                    }
                    else node = node.Next(true, false);
                }
                // Cleared so later device changes do not try to reselect the same id.
                selectedId = -1;
            }
        }

        private void TextBox_Search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) Button_Search_Click(sender, null);
        }

        /// <summary>
        /// Last search text, kept across clicks and passed by ref so SearchTree can read and
        /// replace it.
        /// </summary>
        private string searchText = "";

        private void Button_Search_Click(object sender, RoutedEventArgs e)
        {
            Tree.SearchTree(treeView_Params, root, ref searchText, TextBox_Search.Text);
        }

        private void Add_Param()
        {
            if (AddSelection())
            {
                // With |= every device still gets its AddFunc call after one returns true, and
                // changed stays true once set.
                foreach (DeviceDef dev in selectedDevices) changed |= AddFunc(dev, selectedId);
            }
        }

        private bool AddSelection()
        {
            // Cleared first so a failed selection leaves an empty list and -1. The root node is
            // rejected because it is not a parameter.
            selectedDevices.Clear();
            selectedId = -1;
            if (comboBox_Devices.SelectedIndex >= 0
                && treeView_Params.SelectedItem != null)
            {
                TreeParamNode node = (TreeParamNode)treeView_Params.SelectedItem;
                if (!node.IsRoot)
                {
                    selectedId = node.Id;
                    DeviceDef def = comboBox_Devices.SelectedValue as DeviceDef;
                    selectedDevices.Add(def);
                    // Example: with devices A, B and C, A chosen, B of the same type having the id
                    // and C of another type, the list becomes A then B. A is skipped in the loop
                    // because it is already first.
                    if (CheckBox_AllDevices.IsChecked == true)
                    {
                        foreach (KeyValuePair<string, DeviceDef> pair in devices)
                            if (pair.Value.type == def.type && pair.Value.Params.IsParam(selectedId) && pair.Value != def)
                                selectedDevices.Add(pair.Value);
                    }
                    return true;
                }
            }
            return false;
        }

        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            Add_Param();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // False when nothing valid is selected, so the caller gets a false result with empty
            // fields.
            DialogResult = AddSelection();
            Close();
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Clearing means results left by earlier Add clicks are not returned, though changed
            // still reports them.
            selectedDevices.Clear();
            selectedId = -1;
            Close();
        }

        private void treeView_MouseDblClick(object sender, MouseButtonEventArgs e)
        {
            // Without AddFunc a double-click acts like OK but closes only on a valid selection;
            // with AddFunc it adds and the window stays open.
            if (AddFunc == null)
            {
                if (AddSelection())
                {
                    DialogResult = true;
                    Close();
                }
            }
            else
            {
                Add_Param();
            }
        }

        private void treeView_KeyPress(object sender, KeyEventArgs e)
        {
            // Enter in the tree follows the same rule as a double-click.
            if (e.Key == Key.Return)
            {
                if (AddFunc == null)
                {
                    if (AddSelection())
                    {
                        DialogResult = true;
                        Close();
                    }
                }
                else
                {
                    Add_Param();
                }
            }
        }
    }
}
