/*
 * A WPF diagnostic panel that lists FTDI ports, as reported by FtdiPort.GetOpened, and runs driver
 * operations on the one the user selects. The constructor fills an observable collection and binds
 * it to the list view, and the Update button refills that same collection. Each action button
 * reads the selected ComPortDetail, calls one method on its port and shows the returned FT_STATUS
 * in a message box.
 */
using FTD2XX_NET;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALVOTOR.Communication;
using ALVOTOR.Properties;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interakční logika pro DiagFtdi.xaml
    /// </summary>
    public partial class DiagFtdi : Item
    {
        /// <summary>
        /// Stays the same instance for the panel's whole life, so entries GetOpened puts into it
        /// show up in the bound list without resetting ItemsSource.
        /// </summary>
        ObservableCollection<ComPortDetail> OpenedPorts = new ObservableCollection<ComPortDetail>();

        public DiagFtdi()
        {
            InitializeComponent();
            ErrorClose = false;
            Run = true;

            dispatcherTimer.Start();

            Image = ToolFuncs.GetIcon("IcoFTDI");
            file = "FTDI";

            // The collection is filled before it becomes the list's ItemsSource, so the first view
            // already holds the current ports.
            FtdiPort.GetOpened(OpenedPorts, false);
            listView_FTDI.ItemsSource = OpenedPorts;
        }

        public override async Task onClose()
        {
            // On closing, GetOpened gets true instead of the false used elsewhere, and this runs
            // before the base close logic.
            FtdiPort.GetOpened(OpenedPorts, true);
            await base.onClose();
        }

        private void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            // Refills the collection bound in the constructor rather than making a new one.
            FtdiPort.GetOpened(OpenedPorts, false);
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, the click does nothing and no message appears.
            if (listView_FTDI.SelectedItem != null)
            {
                FTDI.FT_STATUS stav;
                ComPortDetail pd = listView_FTDI.SelectedItem as ComPortDetail;
                stav = pd.port.Close();
                // The status name is shown whether the call succeeded or failed, and the list is
                // not refreshed afterwards.
                MessageBox.Show(stav.ToString(), "FTDI", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_Purge_Click(object sender, RoutedEventArgs e)
        {
            if (listView_FTDI.SelectedItem != null)
            {
                FTDI.FT_STATUS stav;
                ComPortDetail pd = listView_FTDI.SelectedItem as ComPortDetail;
                // Works like closing: acts on the selected port and reports the status it returns.
                stav = pd.port.Purge(3);
                MessageBox.Show(stav.ToString(), "FTDI", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_ResetDevice_Click(object sender, RoutedEventArgs e)
        {
            if (listView_FTDI.SelectedItem != null)
            {
                FTDI.FT_STATUS stav;
                ComPortDetail pd = listView_FTDI.SelectedItem as ComPortDetail;
                stav = pd.port.ResetDevice();
                MessageBox.Show(stav.ToString(), "FTDI", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_ResetPort_Click(object sender, RoutedEventArgs e)
        {
            if (listView_FTDI.SelectedItem != null)
            {
                FTDI.FT_STATUS stav;
                ComPortDetail pd = listView_FTDI.SelectedItem as ComPortDetail;
                stav = pd.port.ResetPort();
                MessageBox.Show(stav.ToString(), "FTDI", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_CyclePort_Click(object sender, RoutedEventArgs e)
        {
            if (listView_FTDI.SelectedItem != null)
            {
                FTDI.FT_STATUS stav;
                ComPortDetail pd = listView_FTDI.SelectedItem as ComPortDetail;
                stav = pd.port.CyclePort();
                MessageBox.Show(stav.ToString(), "FTDI", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
