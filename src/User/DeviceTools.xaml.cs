/*
 * Flashes device firmware from a zip archive, either over a directly opened USB serial port
 * (connection type 0) or through the device's own communication source (connection type 1, chosen
 * by Init). While the port list is visible and enabled, a dispatcher timer rescans the available
 * ports every five seconds. The flash handler checks that the archive holds matching .hex, .sci
 * and .cfg triples and puts the device into flash mode. For each triple it then uploads and starts
 * the bootloader, initialises flash, erases the chosen sectors, writes the firmware and finishes,
 * and at the end it resets the device. The fields port and def hold the open port and the active
 * device definition; ClosePort releases both, and SetEnable locks or unlocks the controls around
 * each operation.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    public partial class DeviceTools : Tools.Item
    {
        /// <summary>
        /// Shared progress reporter handed to every transfer; offset and koeficient are set before
        /// each transfer, cancel is cleared when a flash starts and raised by the Cancel button.
        /// </summary>
        public ProgressValue progress;
        public DeviceTools()
        {
            InitializeComponent();
            Image = ToolFuncs.GetIcon("IcoFlasher");
            ErrorClose = false;
            // Progress<double> captures the UI synchronization context when it is built here, so
            // ReportProgress runs on the UI thread, where it may update the progress bar.
            progress = new ProgressValue(new Progress<double>(ReportProgress));
            AvailablePorts = new ObservableCollection<ComPort>();
            comboBox_Port.ItemsSource = AvailablePorts;
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new System.EventHandler(dispatcherTimer_Tick);
            // Five-second interval between port rescans.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 5);
            dispatcherTimer.Start();
            // Run must be true, together with Active, before a tick enumerates ports.
            Run = true;
            // Starts in USB port mode with the selector hidden; Init later shows the selector and
            // switches to device mode.
            comboBox_ConnectionType.SelectedIndex = 0;
            comboBox_ConnectionType.Visibility = Visibility.Collapsed;
            SetLanguage();
            // All controls are enabled and Cancel is disabled until a flash starts.
            SetEnable(true, false);
        }

        public ObservableCollection<ComPort> AvailablePorts { get; set; }
        /// <summary>
        /// Called with a device definition: selects connection type 1, shows the selector so the
        /// user can still choose USB, and labels the device with its full name.
        /// </summary>
        public override void Init(DeviceDef item)
        {
            comboBox_ConnectionType.SelectedIndex = 1;
            comboBox_ConnectionType.Visibility = Visibility.Visible;
            Label_Device.Content = item.GetFullName(true);
        }
        public override void SetLanguage()
        {
            // With a device whose Address is 3, the title becomes "3 - " followed by the localized
            // Flasher text; with no devices it is the text alone.
            file = devices.Count != 0 ? devices[0].Address + " - " : "";
            file += ToolFuncs.GetText("Flasher");
        }
        public override void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Skips the scan in device mode, where the port list is collapsed, and while an
            // operation runs, when SetEnable has disabled the list.
            if (!comboBox_Port.IsEnabled || comboBox_Port.Visibility == Visibility.Collapsed) return;
            if (Active && Run)
            {
                // The timer is paused while the port list is rebuilt and resumed afterwards.
                dispatcherTimer.IsEnabled = false;
                try
                {
                    FtdiPort.GetAvailables(AvailablePorts, false);
                } catch
                {
                    // Any enumeration failure shows this prompt modally and then kills the whole
                    // process, so the rest of the tick never runs in that case.
                    SearchFTDIExceptionPrompt prompt = new SearchFTDIExceptionPrompt();
                    prompt.ShowDialog();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                // Picks the first port only when nothing is selected yet, so the user's choice
                // survives later rescans.
                if (comboBox_Port.SelectedIndex < 0 && AvailablePorts.Count > 0) comboBox_Port.SelectedIndex = 0;
                dispatcherTimer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Nothing to persist, so saving always reports success.
        /// </summary>
        public override bool onSave()
        {
            return true;
        }

        private void button_Browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            // Only zip archives are offered, matching what the flash handler opens.
            dlg.Filter = ToolFuncs.GetText("ZipFiles") + " (*.zip)|*.zip";
            if (dlg.ShowDialog() != true) return;
            TextBox_File.Text = dlg.FileName;
        }
        public void ReportProgress(double value)
        {
            // The fractional part of the reported value is dropped.
            progressBar_Value.Value = (int)value;
        }
        /// <summary>
        /// Cancel is set apart from the other controls: a flash passes (false, true) so only Cancel
        /// stays usable, the quick USB actions pass (false, false), and every finish path passes
        /// (true, false).
        /// </summary>
        private void SetEnable(bool Enable, bool Cancel = false)
        {
            comboBox_ConnectionType.IsEnabled = Enable;
            comboBox_Port.IsEnabled = Enable;
            button_Browse.IsEnabled = Enable;
            button_Flash.IsEnabled = Enable;
            button_Reset.IsEnabled = Enable;
            button_FlashUSB.IsEnabled = Enable;
            button_ResetUSB.IsEnabled = Enable;
            button_Config.IsEnabled = Enable;
            button_Cancel.IsEnabled = Cancel;
        }
        /// <summary>
        /// Index 0 shows the port list and the raw USB buttons and hides the device label and
        /// device reset; any other index does the reverse.
        /// </summary>
        private void comboBox_ConnectionType_Selected(object sender, RoutedEventArgs e)
        {
            if (comboBox_ConnectionType.SelectedIndex == 0)
            {
                comboBox_Port.Visibility = Visibility.Visible;
                Label_Device.Visibility = Visibility.Collapsed;
                button_Reset.Visibility = Visibility.Collapsed;
                button_FlashUSB.Visibility = Visibility.Visible;
                button_ResetUSB.Visibility = Visibility.Visible;
                button_Config.Visibility = Visibility.Visible;
                // Runs a scan right away instead of waiting up to five seconds; the tick ignores
                // its arguments, so nulls are accepted.
                dispatcherTimer_Tick(null, null);
            }
            else
            {
                comboBox_Port.Visibility = Visibility.Collapsed;
                Label_Device.Visibility = Visibility.Visible;
                button_Reset.Visibility = Visibility.Visible;
                button_FlashUSB.Visibility = Visibility.Collapsed;
                button_ResetUSB.Visibility = Visibility.Collapsed;
                button_Config.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Device definition that the flash steps talk through: devices[0] in device mode, or a new
        /// DeviceDef(1) after the bootloader upload in USB mode; ClosePort sets it back to null.
        /// </summary>
        DeviceDef def = null;
        /// <summary>
        /// The return value is inverted, true meaning failure, so callers write if (TestResult(x))
        /// return. On failure it prints Fail, re-enables the controls and closes the port; showOK
        /// false hides the OK line for intermediate steps. It also refreshes the status text
        /// whenever def is set.
        /// </summary>
        private bool TestResult(bool ok, bool showOK = true)
        {
            if (def != null) tbStatus.Text = def.Source.GetStateConnection();
            if (ok)
            {
                if (showOK) TextBlock_State.Inlines.Add("..." + ToolFuncs.GetText("OK") + "\n");
            }
            else
            {
                TextBlock_State.Inlines.Add("..." + ToolFuncs.GetText("Fail") + "\n");
                SetEnable(true, false);
                ClosePort();
            }
            return !ok;
        }

        private async void button_Flash_Click(object sender, RoutedEventArgs e)
        {
            Value_ result = new Value_();
            DateTime start = DateTime.Now;

            // A blank path does nothing and leaves the controls as they are.
            if (TextBox_File.Text.Trim() == "") return;
            if (comboBox_ConnectionType.SelectedIndex == 0)
            {
                // USB mode opens the selected port, device mode creates the device's source; if
                // that fails the handler returns before locking the controls.
                if (!OpenPort()) return;
            }
            else
            {
                if (!devices[0].Source.Create()) return;
            }
            SetEnable(false, true);
            // Clears a cancel left over from an earlier run.
            progress.cancel = false;
            try
            {
                using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(TextBox_File.Text))
                {
                    List<ZipArchiveEntry> fwList = new List<ZipArchiveEntry>();
                    List<ZipArchiveEntry> blList = new List<ZipArchiveEntry>();
                    List<ZipArchiveEntry> cfgList = new List<ZipArchiveEntry>();
                    TextBlock_State.Inlines.Clear();
                    TextBlock_State.Inlines.Add(ToolFuncs.GetText("FirmwareFile"));
                    // Entries are sorted by extension, ignoring case; any other entries in the
                    // archive are ignored.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName.ToLower().EndsWith(".hex"))
                            fwList.Add(entry);
                        else if (entry.FullName.ToLower().EndsWith(".sci"))
                            blList.Add(entry);
                        else if (entry.FullName.ToLower().EndsWith(".cfg"))
                            cfgList.Add(entry);
                    }
                    // Sorting each list by full name lines up triples by index, so "a/m1.hex",
                    // "a/m1.sci" and "a/m1.cfg" all land at the same position.
                    fwList.Sort((x, y) => x.FullName.CompareTo(y.FullName));
                    blList.Sort((x, y) => x.FullName.CompareTo(y.FullName));
                    cfgList.Sort((x, y) => x.FullName.CompareTo(y.FullName));
                    // The counts must be equal, and each index must share its directory and base
                    // name. For example, m1.hex, m1.sci, m1.cfg, m2.hex and m2.sci give counts 2,
                    // 2 and 1 and fail. An archive with none of these files passes, flashes
                    // nothing and goes straight to the reset.
                    bool ok = (fwList.Count == blList.Count && fwList.Count == cfgList.Count);
                    for (int i = 0; ok && i < fwList.Count; i++)
                    {
                        string name = Path.GetFileNameWithoutExtension(fwList[i].FullName);
                        string dir = Path.GetDirectoryName(fwList[i].FullName);
                        if (name != Path.GetFileNameWithoutExtension(blList[i].FullName) || dir != Path.GetDirectoryName(blList[i].FullName) ||
                            name != Path.GetFileNameWithoutExtension(cfgList[i].FullName) || dir != Path.GetDirectoryName(cfgList[i].FullName))
                        {
                            ok = false;
                        }
                    }
                    if (TestResult(ok)) return;
                    TextBlock_State.Inlines.Add(ToolFuncs.GetText("SendFlash"));
                    // USB mode drives the port's bit-mode lines and purges the port; device mode
                    // purges the source and sends the FLASH command.
                    if (comboBox_ConnectionType.SelectedIndex == 0)
                    {
                        if (TestResult(await SendFlashUSB(), false)) return;
                        if (TestResult(port.Purge(), false)) return;
                    }
                    else
                    {
                        def = devices[0];
                        if (TestResult(def.Source.Purge(), false)) return;
                        if (TestResult(await def.Source.SendCommand("FLASH"), false)) return;
                    }
                    TestResult(true);
                    // i selects the target passed to every device call, and i != 0 is passed to
                    // the parsers and to several commands, so the first triple is treated
                    // differently from the others.
                    for (ushort i = 0; i < fwList.Count; i++)
                    {
                        TextBlock_State.Inlines.Add("\n");
                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("FileConfiguration"));
                        // The cfg file is parsed first because its bit8 flag and sector list feed
                        // the bootloader and firmware parsers.
                        FileSectorCfg cfg = new FileSectorCfg(new StreamReader(cfgList[i].Open()));
                        // An empty msg means the parse succeeded. Otherwise TestResult has already
                        // closed the port and re-enabled the controls before the message box names
                        // the file.
                        if (TestResult(cfg.msg == ""))
                        {
                            MessageBox.Show(cfgList[i].FullName + " : " + cfg.msg, ToolFuncs.GetText("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("FileBootloader"));
                        FileHexSci hexS = new FileHexSci(new StreamReader(blList[i].Open()), i != 0, cfg.bit8);
                        if (TestResult(hexS.msg == ""))
                        {
                            MessageBox.Show(blList[i].FullName + " : " + hexS.msg, ToolFuncs.GetText("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("FileFirmware"));
                        FileHex hex = new FileHex(new StreamReader(fwList[i].Open()), cfg.sectors, i != 0, cfg.bit8);
                        if (TestResult(hex.msg == ""))
                        {
                            MessageBox.Show(fwList[i].FullName + " : " + hex.msg, ToolFuncs.GetText("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        TextBlock_State.Inlines.Add("\n" + cfg.name + "\n");

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("UploadBootloader"));
                        // Only the first triple in USB mode sends the raw bootloader over the
                        // serial echo path; later triples, and device mode, write it block by
                        // block through def.Source.
                        if (i == 0 && comboBox_ConnectionType.SelectedIndex == 0)
                        {
                            // A leading 'A' byte is inserted before the raw data and counted in
                            // the progress range, so 1000 raw bytes give a maximum of 1001.
                            hexS.rawData.Insert(0, (byte)'A');

                            progressBar_Value.Value = 0;
                            progressBar_Value.Maximum = hexS.rawData.Count;
                            progress.offset = 0;
                            progress.koeficient = hexS.rawData.Count;
                            if (TestResult(await port.WriteBytesEcho(hexS.rawData.ToArray(), progress))) return;
                            // After the upload the port moves to 115200 baud and is wrapped in
                            // ModbusRTU; the later steps reach the device through def.Source.
                            port.SetBaudRate(115200, 1000, 2);
                            def = new DeviceDef(1);
                            ModbusParamFile2 mbParam = new ModbusParamFile2(new ModbusRTU(port), def.Address, def);
                        }
                        else
                        {
                            // Only for a Modbus RTU source on an FtdiPort: the current baud rate
                            // is reapplied with 1000 as the second argument. The same value is
                            // raised to 3000 only around the sector erase and set back afterwards.
                            if ((def.Source as ModbusParam).mb is ModbusRTU)
                            {
                                FtdiPort ftdi = ((def.Source as ModbusParam).mb as ModbusRTU).port as FtdiPort;
                                ftdi.SetBaudRate(ftdi.GetBaudRate(), 1000, 2);
                            }

                            progressBar_Value.Value = 0;
                            progressBar_Value.Maximum = 0;
                            // The bar's maximum is the total data count of all blocks, while
                            // koeficient is reset to each block's own count.
                            foreach (MemoryDataWord item in hexS.HexData) progressBar_Value.Maximum += item.data.Count;
                            progress.offset = 0;
                            foreach (MemoryDataWord item in hexS.HexData)
                            {
                                progress.koeficient = item.data.Count;
                                if (TestResult(await def.Source.WriteMemory(i, item, progress), false)) return;
                                // A block that waits for a reply and returns a non-zero result
                                // fails the run, printing that result and the block address in
                                // hex.
                                if (item.useWait && item.result != 0)
                                {
                                    TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}...adr 0x{1:X8}", item.result, item.adr));
                                    TestResult(false);
                                    return;
                                }
                                // offset adds up across blocks: blocks of 256 and 128 start at
                                // offsets 0 and 256 against a maximum of 384.
                                progress.offset += item.data.Count;
                            }
                            TestResult(true);
                            TextBlock_State.Inlines.Add(ToolFuncs.GetText("RunBootloader"));
                            ushort[] StartAdr = new ushort[2];
                            // Splits the 32-bit entry point into two words, high word first:
                            // 0x00123456 becomes {0x0012, 0x3456}.
                            StartAdr[0] = (ushort)((hexS.EntryPoint >> 16) & 0xFFFF);
                            StartAdr[1] = (ushort)(hexS.EntryPoint & 0xFFFF);
                            // Command 0 carries the entry-point words; a non-zero result.Uint is
                            // printed in hex and treated as failure.
                            if (TestResult(await def.Source.SendCommand(i, 0, StartAdr, i != 0, result), false)) return;
                            if (result.Uint != 0)
                            {
                                TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}", result.Uint));
                                TestResult(false);
                                return;
                            }
                            TestResult(true);
                        }

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("InitFlash"));
                        // Command 6 with two zero words runs in both modes; as before, a non-zero
                        // result aborts the run.
                        if (TestResult(await def.Source.SendCommand(i, 6, new ushort[] { 0, 0 }, true, result), false)) return;
                        if (result.Uint != 0)
                        {
                            TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}", result.Uint));
                            TestResult(false);
                            return;
                        }
                        TestResult(true);

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("EraseSectors") + " ");
                        if ((def.Source as ModbusParam).mb is ModbusRTU)
                        {
                            FtdiPort ftdi = ((def.Source as ModbusParam).mb as ModbusRTU).port as FtdiPort;
                            ftdi.SetBaudRate(ftdi.GetBaudRate(), 3000, 2);
                        }
                        // Only sectors flagged useSector are erased, each with its own bit as the
                        // mask: sector index 3 sends 1 << 3 = 0x8.
                        for (int j = 0; j < cfg.sectors.Count; j++)
                        {
                            if (cfg.sectors[j].useSector)
                            {
                                TextBlock_State.Inlines.Add(cfg.sectors[j].Name);
                                if (TestResult(await def.Source.EraseMemory(i, (uint)(1 << j), result, progress), false)) return;
                                if (result.Uint != 0)
                                {
                                    TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}", result.Uint));
                                    TestResult(false);
                                    return;
                                }
                            }
                        }
                        if ((def.Source as ModbusParam).mb is ModbusRTU)
                        {
                            FtdiPort ftdi = ((def.Source as ModbusParam).mb as ModbusRTU).port as FtdiPort;
                            ftdi.SetBaudRate(ftdi.GetBaudRate(), 1000, 2);
                        }
                        TestResult(true);

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("UploadFirmware"));
                        progressBar_Value.Value = 0;
                        progressBar_Value.Maximum = 0;
                        // Same accumulation as for the bootloader: the maximum is the sum of block
                        // sizes and offset advances after each block.
                        foreach (MemoryDataWord item in hex.HexData) progressBar_Value.Maximum += item.data.Count;
                        progress.offset = 0;
                        foreach (MemoryDataWord item in hex.HexData)
                        {
                            progress.koeficient = item.data.Count;
                            if (TestResult(await def.Source.WriteMemory(i, item, progress), false)) return;
                            if (item.useWait && item.result != 0)
                            {
                                TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}...adr 0x{1:X8}", item.result, item.adr));
                                TestResult(false);
                                return;
                            }
                            progress.offset += item.data.Count;
                        }
                        TestResult(true);

                        TextBlock_State.Inlines.Add(ToolFuncs.GetText("FinishFlash"));
                        // Command 4 with two zero words finishes this triple; a non-zero result
                        // aborts.
                        if (TestResult(await def.Source.SendCommand(i, 4, new ushort[] { 0, 0 }, true, result), false)) return;
                        if (result.Uint != 0)
                        {
                            TextBlock_State.Inlines.Add(string.Format("...0x{0:X8}", result.Uint));
                            TestResult(false);
                            return;
                        }
                        TestResult(true);
                    }

                    // Runs once after all triples; the result of the reset is not checked.
                    TextBlock_State.Inlines.Add("\n" + ToolFuncs.GetText("SendReset"));
                    if (comboBox_ConnectionType.SelectedIndex == 0)
                        await SendResetUSB();
                    else
                        await def.Source.SendCommand("RESET");
                }
            }
            catch
            {
                // Any exception in the try block lands here and is reported as a bad firmware
                // file, including a failed archive open and errors thrown by device calls. Early
                // returns through TestResult skip this and the lines after, since TestResult
                // already closed the port.
                MessageBox.Show(ToolFuncs.GetText("FirmwareFileNG"), ToolFuncs.GetText("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                ClosePort();
                SetEnable(true, false);
                return;
            }
            ClosePort();
            DateTime end = DateTime.Now;
            TimeSpan ts = end - start;
            // Elapsed time is shown as hours:minutes:seconds, so 95 seconds prints 00:01:35.
            TextBlock_State.Inlines.Add("\n" + ToolFuncs.GetText("FlashCompleted") + "..." + string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds));
            SetEnable(true, false);
        }

        /// <summary>
        /// Device-mode reset: the result of the command is ignored, and only the connection status
        /// is refreshed.
        /// </summary>
        private async void button_Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!devices[0].Source.Create()) return;
            SetEnable(false, true);
            await devices[0].Source.SendCommand("RESET");
            tbStatus.Text = devices[0].Source.GetStateConnection();
            ClosePort();
            SetEnable(true, false);
        }

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only raises the flag on the shared progress object; the flash handler clears it at
            // its next start.
            progress.cancel = true;
        }

        /// <summary>
        /// FTDI port opened for USB-mode operations and wrapped by ModbusRTU after the bootloader
        /// upload.
        /// </summary>
        FtdiPort port = null;

        /// <summary>
        /// Closes anything already open, then opens the selected device by serial number at 115200
        /// and switches it to 38400. On failure it clears port and shows a message; with an empty
        /// list it returns false without a message.
        /// </summary>
        private bool OpenPort()
        {
            ClosePort();
            if (comboBox_Port.Items.Count > 0)
            {
                ComPort cp = comboBox_Port.SelectedItem as ComPort;
                port = FtdiPort.GetPortBySN(cp.SN, 115200);
                bool ok = port.Create();
                if (ok) ok = port.SetBaudRate(38400, 100, 0);
                if (!ok)
                {
                    port = null;
                    MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("NoOpenPort"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return ok;
            }
            return false;
        }
        private void ClosePort()
        {
            // Tears down both the USB port and the device source whichever mode was used, so every
            // exit path can call it the same way.
            if (port != null) port.Destroy();
            if (devices.Count > 0) devices[0].Source.Destroy();
            def = null;
        }

        /// <summary>
        /// Writes bit modes 0xC4, 0xCC, 0xC4 and 0xC0 with pauses of 200, 1000 and 200 ms between
        /// them; the first call that does not return FT_OK stops the sequence and gives false.
        /// </summary>
        private async Task<bool> SendFlashUSB()
        {
            if (port.SetBitMode(0xC4, 0) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return false;
            await ToolFuncs.Wait(200);
            if (port.SetBitMode(0xCC, 0) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return false;
            await ToolFuncs.Wait(1000);
            if (port.SetBitMode(0xC4, 0) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return false;
            await ToolFuncs.Wait(200);
            return port.SetBitMode(0xC0, 0) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
        }
        /// <summary>
        /// Writes bit mode 0xC8, waits 1000 ms, then writes 0xC0; any status other than FT_OK gives
        /// false.
        /// </summary>
        private async Task<bool> SendResetUSB()
        {
            if (port.SetBitMode(0xC8, 0) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK) return false;
            await ToolFuncs.Wait(1000);
            return port.SetBitMode(0xC0, 0) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
        }
        /// <summary>
        /// Runs the flash-mode line sequence on its own with Cancel disabled, reports a write error
        /// if it fails, and always closes the port.
        /// </summary>
        private async void button_FlashUSB_Click(object sender, RoutedEventArgs e)
        {
            if (!OpenPort()) return;
            SetEnable(false, false);
            if (!await SendFlashUSB()) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            ClosePort();
            SetEnable(true, false);
        }

        /// <summary>
        /// Runs the reset line sequence on its own, the same way as the flash-mode button.
        /// </summary>
        private async void button_ResetUSB_Click(object sender, RoutedEventArgs e)
        {
            if (!OpenPort()) return;
            SetEnable(false, false);
            if (!await SendResetUSB()) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            ClosePort();
            SetEnable(true, false);
        }
        /// <summary>
        /// Reads the FT232R EEPROM, sets the five CBUS fields and writes it back only if the read
        /// succeeded; the read and write run synchronously on the UI thread.
        /// </summary>
        private void button_Config_Click(object sender, RoutedEventArgs e)
        {
            if (!OpenPort()) return;
            SetEnable(false, false);
            bool ok;
            FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE e2p = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();
            ok = port.ReadFT232REEPROM(e2p) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            e2p.Cbus0 = 3;
            e2p.Cbus1 = 2;
            e2p.Cbus2 = 0xA;
            e2p.Cbus3 = 0xA;
            e2p.Cbus4 = 1;
            if (ok) ok = port.WriteFT232REEPROM(e2p) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            ClosePort();
            if (!ok) MessageBox.Show(ToolFuncs.GetText("COMPort"), ToolFuncs.GetText("WriteError"), MessageBoxButton.OK, MessageBoxImage.Error);
            SetEnable(true, false);
        }
    }

    /// <summary>
    /// Plain holder of a named address range from startAdr to endAdr.
    /// </summary>
    class Sectors
    {
        public string name { get; set; }
        public uint startAdr { get; set; }
        public uint endAdr { get; set; }
    }
}
