/*
 * Drives the tab strip's add button. Clicking the button opens its context menu. Each menu entry
 * does one of four things: creates a new tab item and passes it to MainWindow.AppWindow.AddItem,
 * loads a chosen file, starts the auto-update routine, or shows the About dialog modally. Opening
 * a file branches on its extension: CSV and log files go through parameter readers to AddDevice,
 * while monitor and trend files go to those classes' static openers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ALVOTOR.AutoUpdate;
using ALVOTOR.Params;
using ALVOTOR.User;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// AddTabHeader.xaml の相互作用ロジック
    /// </summary>
    public partial class AddTabHeader : UserControl
    {
        public AddTabHeader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Generated once when the class is first initialized, so it differs between runs of the
        /// program but is the same for every instance within one run.
        /// </summary>
        public static readonly string UTID = Guid.NewGuid().ToString();

        private void button_add_Click(object sender, RoutedEventArgs e)
        {
            // The menu is anchored to the button and opened in code, and marking the event handled
            // keeps the click from bubbling to parent elements.
            var menu = button_add.ContextMenu;
            menu.PlacementTarget = button_add;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void button_add_MouseEnter(object sender, MouseEventArgs e)
        {
            button_add.Foreground = Brushes.Blue;
        }

        private void button_add_MouseLeave(object sender, MouseEventArgs e)
        {
            button_add.Foreground = Brushes.Black;
        }

        private void cm_Connect_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.AddItem(new Search());
        }

        private void cm_Open_Click(Object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = ToolFuncs.GetText("SupportedFiles") + " (*.csv; *.vm; *.vt; *.log)|*.csv; *.vm; *.vt; *.log|" + ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv|" +
                    ToolFuncs.GetText("MonitorFiles") + " (*.vm)|*.vm|" + ToolFuncs.GetText("TrendFiles") + " (*.vt)|*.vt"
            };

            // ShowDialog returns a nullable bool, so this also returns when the result is null,
            // not only when it is false.
            if (dlg.ShowDialog() != true) return;

            // Lowercasing lets "Data.CSV" match the ".csv" branch, and an extension that matches
            // none of the branches falls through without opening anything.
            var ext = System.IO.Path.GetExtension(dlg.FileName).ToLower();
            if (ext == ".csv")
            {
                var csv = new ParamCSV(dlg.FileName, true, true);
                // The device is named after the file's stem, so "C:\logs\pump.csv" adds a device
                // called "pump".
                MainWindow.AppWindow.AddDevice(csv.GetDevice, System.IO.Path.GetFileNameWithoutExtension(dlg.FileName));
            }
            else if (ext == ".log")
            {
                var log = new ParamLog(dlg.FileName, true);
                MainWindow.AppWindow.AddDevice(log.GetDevice, System.IO.Path.GetFileNameWithoutExtension(dlg.FileName));
            }
            else if (ext == ".vm")
            {
                Monitor.Open_File(dlg.FileName);
            }
            else if (ext == ".vt")
            {
                Trend.Open_File(dlg.FileName, false);
            }
        }

        private void cm_Monitor_Click(Object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.AddItem(new Monitor(null));
        }

        private void cm_Trend_Click(Object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.AddItem(new Trend());
        }

        private void cm_Setting_Click(Object sender, RoutedEventArgs e)
        {
            MainWindow.AppWindow.AddItem(new Setting());
        }

        /// <summary>
        /// This shares the same handler as Update Settings and differs only in the second argument (show the settings prompt).
        /// </summary>
        private void cm_Update_Click(Object sender, RoutedEventArgs e)
        {
            AutoUpdateClass update = new AutoUpdateClass();
            update.AutoUpdateHandle(false, false);
        }

        private void cm_Update_Settings(Object sender, RoutedEventArgs e)
        {
            AutoUpdateClass update = new AutoUpdateClass();
            update.AutoUpdateHandle(false, true);
        }

        private void cm_About_Click(Object sender, RoutedEventArgs e)
        {
            About win = new About();
            win.ShowDialog();
        }
    }
}
