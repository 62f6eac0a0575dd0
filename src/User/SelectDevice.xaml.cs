/*
 * Dialog that lists devices of the same type as a given device that also have a given parameter,
 * and returns the rows the user picks in selectedDevices. Filter must be called to fill the grid;
 * OK or a double-click on a row accepts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для SelectDevice.xaml
    /// </summary>
    public partial class SelectDevice : Window
    {
        private SortedList<string, DeviceDef> devicesAll = null;
        private ObservableCollection<DeviceDef> devicesShow = new ObservableCollection<DeviceDef>();

        public List<DeviceDef> selectedDevices = new List<DeviceDef>();

        public SelectDevice(SortedList<string, DeviceDef> devices)
        {
            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;

            DataGrid_Devices.ItemsSource = devicesShow;
            devicesAll = devices;
        }

        /// <summary>
        /// Rebuilds the shown list from scratch. It keeps devices with dev's type whose Params
        /// contain id, and excludes dev itself by reference.
        /// </summary>
        public void Filter(DeviceDef dev, Int16 id)
        {
            devicesShow.Clear();
            foreach (KeyValuePair<string, DeviceDef> pair in devicesAll)
            {
                if (pair.Value.type == dev.type
                     && pair.Value.Params.IsParam(id)
                     && (pair.Value != dev))
                    devicesShow.Add(pair.Value);
            }
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // Selections are appended, so entries from an earlier OK stay in the list.
            foreach (var item in DataGrid_Devices.SelectedItems)
                selectedDevices.Add(item as DeviceDef);
            DialogResult = true;
            Close();
        }
        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false.
            Close();
        }

        private void DataGrid_Devices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Accepts only a double-click inside a row while something is selected; double-clicks
            // elsewhere in the grid are ignored.
            var row = ToolFuncs.TryFindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row != null)
                if( DataGrid_Devices.SelectedItems.Count > 0)
                    Button_OK_Click(sender, null);
        }
    }
}
