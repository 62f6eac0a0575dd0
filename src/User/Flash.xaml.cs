/*
 * Lists the connected FTDI devices in a combo box, refreshing the list every five seconds, and
 * acts on the selected device by serial number. One button rewrites its EEPROM CBUS settings, and
 * two buttons run timed sequences of bit-mode writes. Each button handler follows the same
 * pattern: it disables the controls, opens the port at 115200, runs steps that each depend on the
 * previous one succeeding, destroys the port, reports any failure and re-enables the controls. The
 * timer tick treats a disabled combo box as "busy", so the device list is not rebuilt while a
 * handler is running.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Windows = System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows;
using ALVOTOR.Communication;
using ALVOTOR.Tools;
using System.Diagnostics;
using FTD2XX_NET;
using System.Windows.Threading;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for Flash.xaml
    /// </summary>
    public partial class Flash : Item
    {
        // Available ports
        public ObservableCollection<ComPort> AvailablePorts { get; set; }

        // Init
        public Flash()
        {
            this.InitializeComponent();
            ErrorClose = false;
            // Port
            AvailablePorts = new ObservableCollection<ComPort>();
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 5);
            Run = true;
            dispatcherTimer.Start();
            // Runs one refresh right away so the list does not wait for the first five-second
            // interval; it still does nothing unless Active and Run are both set.
            dispatcherTimer_Tick(null, null);
            Image = ToolFuncs.GetIcon("IcoFlasher");
            comboBox_Port.ItemsSource = AvailablePorts;
        }

        // Lang
        public override void SetLanguage()
        {
            file = ToolFuncs.GetText("Flasher");
        }

        // Tick
        public override void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The combo box is disabled only by SetEnable(false) during a button operation, so the
            // refresh pauses until that operation finishes.
            if (!comboBox_Port.IsEnabled) return;
            if (Active && Run)
            {
                // The timer is stopped during enumeration so ticks cannot stack up, for example
                // while the error dialog is open.
                dispatcherTimer.IsEnabled = false;
                try
                {
                    FtdiPort.GetAvailables(AvailablePorts, false);
                }
                catch
                {
                    // Exit
                    SearchFTDIExceptionPrompt win = new SearchFTDIExceptionPrompt();
                    win.ShowDialog();
                    // A failed enumeration ends the whole process, so the timer is never
                    // re-enabled on that path.
                    Process.GetCurrentProcess().Kill();
                }
                // Picks the first device only when nothing is selected, which keeps the user's
                // existing choice across refreshes.
                if (comboBox_Port.SelectedIndex < 0 && AvailablePorts.Count > 0) comboBox_Port.SelectedIndex = 0;
                dispatcherTimer.IsEnabled = true;
            }
        }

        // Enable
        private void SetEnable(bool Enable)
        {
            comboBox_Port.IsEnabled = Enable;
            button_Reset.IsEnabled = Enable;
            button_Flash.IsEnabled = Enable;
            button_SetFTDI.IsEnabled = Enable;
        }

        // EEPROM
        private void button_SetFTDI_Click(object sender, RoutedEventArgs e)
        {
            // With no devices listed, the handler returns before any control is disabled.
            if (!(comboBox_Port.Items.Count > 0)) return;
            SetEnable(false);
            ComPort PortSel = comboBox_Port.SelectedItem as ComPort;
            FtdiPort Port = FtdiPort.GetPortBySN(PortSel.SN, 115200);
            bool ok;
            ok = Port.Create();
            if (ok)
            {
                FTDI.FT232R_EEPROM_STRUCTURE eeData = new FTDI.FT232R_EEPROM_STRUCTURE();
                // The CBUS fields are assigned whatever the read status is, but the write happens
                // only if the read succeeded.
                ok = Port.ReadFT232REEPROM(eeData)== FTDI.FT_STATUS.FT_OK;
                eeData.Cbus0 = 3;
                eeData.Cbus1 = 2;
                eeData.Cbus2 = 10;
                eeData.Cbus3 = 10;
                eeData.Cbus4 = 1;
                if (ok) ok = Port.WriteFT232REEPROM(eeData)== FTDI.FT_STATUS.FT_OK;
            }
            // Destroy runs even when Create failed, on every path.
            Port.Destroy();
            // The "COMPort" text is the message body and "WriteError" is the caption.
            if (!ok) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            SetEnable(true);
        }

        // Flash
        private async void button_Flash_Click(object sender, RoutedEventArgs e)
        {
            if (!(comboBox_Port.Items.Count > 0)) return;
            SetEnable(false);
            ComPort PortSel = comboBox_Port.SelectedItem as ComPort;
            FtdiPort Port = FtdiPort.GetPortBySN(PortSel.SN, 115200);
            bool ok;
            ok = Port.Create();
            if (ok)
            {
                // The steps are 0xC4, then 200 ms, 0xCC, 1000 ms, 0xC4, 200 ms, 0xC0, about 1.4 s
                // in all. The first failure skips every later step, and the awaits keep the UI
                // responsive while the controls stay disabled.
                ok = (Port.SetBitMode(0xC4, 0) == FTDI.FT_STATUS.FT_OK);
            }
            if (ok)
            {
                await ToolFuncs.Wait(200);
                ok = (Port.SetBitMode(0xCC, 0) == FTDI.FT_STATUS.FT_OK);
            }
            if (ok)
            {
                await ToolFuncs.Wait(1000);
                ok = (Port.SetBitMode(0xC4, 0) == FTDI.FT_STATUS.FT_OK);
            }
            if (ok)
            {
                await ToolFuncs.Wait(200);
                ok = (Port.SetBitMode(0xC0, 0) == FTDI.FT_STATUS.FT_OK);
            }
            Port.Destroy();
            if (!ok) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            SetEnable(true);
        }

        // Reset
        private async void button_Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!(comboBox_Port.Items.Count > 0)) return;
            SetEnable(false);
            ComPort PortSel = comboBox_Port.SelectedItem as ComPort;
            FtdiPort Port = FtdiPort.GetPortBySN(PortSel.SN, 115200);
            bool ok;
            ok = Port.Create();
            if (ok)
            {
                // Holds 0xC8 for 1000 ms and then writes 0xC0, with the same skip-on-failure
                // chaining as the flash sequence.
                ok = (Port.SetBitMode(0xC8, 0) == FTDI.FT_STATUS.FT_OK);
            }
            if (ok)
            {
                await ToolFuncs.Wait(1000);
                ok = (Port.SetBitMode(0xC0, 0) == FTDI.FT_STATUS.FT_OK);
            }
            Port.Destroy();
            if (!ok) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            SetEnable(true);
        }
    }
}
