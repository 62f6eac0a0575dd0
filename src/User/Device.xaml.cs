/*
 * Hosts one connected device as a tabbed view: Init hands the same DeviceDef to every tab control
 * and then starts a full parameter read, after which a 400 ms timer keeps polling a small set of
 * values. Each poll builds one request from the device state ids plus the lists of whichever home,
 * tree and history tabs report ready, and writes the answers back into the device parameter table.
 * The buttons read everything again, save tree and history to CSV, upload a CSV back to the
 * device, write the startup values from the device definition, or send control words. All device
 * traffic goes through devices[0].Source, and reload and upload share the progress dialog held in
 * prog, which reload closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ALVOTOR.Tools;
using ALVOTOR.Params;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;

namespace ALVOTOR.User
{
    public partial class Device : Item
    {
        /// <summary>
        /// Progress dialog shared by reload and upload; it must be assigned before either runs, and
        /// reload is the one that closes it, including when called from upload.
        /// </summary>
        private ProgressIndikator prog;

        /// <summary>
        /// Set while the startup values are being written, so a second click on that button is
        /// refused instead of starting an overlapping write.
        /// </summary>
        private bool setControl = false;

        /// <summary>
        /// True only after a complete read of every sada; the timer uses it to decide whether
        /// polling may pause while the device is stopped.
        /// </summary>
        private bool initLoad = false;

        /// <summary>
        /// Last control word sent; Start, Stop and fault acknowledge each change bits of this
        /// stored value rather than building a new one, so each result depends on what was sent
        /// before.
        /// </summary>
        private ushort CW = 0x477;

        public Device()
        {
            InitializeComponent();
            Image = ToolFuncs.GetIcon("IcoUnknow");
            ErrorClose = false;
        }

        public override void Init(DeviceDef item)
        {
            // The definition's full path becomes the default name and folder offered by the save
            // dialog.
            file = item.GetFullName(false);
            // Every tab control gets this view and the same definition before the first read,
            // because reload and the timer read the tabs' ready flags and parameter lists.
            devHome.SetDeviceDef(this, item);
            devTree.SetDeviceDef(this, item);
            devHistory.SetDeviceDef(this, item);
            devDlog.SetDeviceDef(this, item);
            devEndat.SetDeviceDef(this, item);
            devCam.SetDeviceDef(this, item);
            devBms.SetDeviceDef(this, item);
            devFpga.SetDeviceDef(this, item);

            Button_Reload_Click(null, null); // Задаем вопрос тут
                                             // Реакция происходит параллельно
                                             // так что не писать ничего после
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 400);
            dispatcherTimer.Start();
        }

        public override void SetLanguage()
        {
            // Every tab's content is cast to DeviceControl and asked to switch language.
            foreach (TabItem item in TabControl_Device.Items)
            {
                DeviceControl control = item.Content as DeviceControl;
                control.SetLanguage();
            }
        }

        //Обновление вывода Execute - функция таймера отвечает за читку с устройства и обновление ее, так же входящий обработчик полученных данных с устройства, лучще тут же и обрабатывать принятые пакеты 
        public override async void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Until a full read succeeds, initLoad is false and polling goes ahead even when Run
            // is false. After a successful read, polling pauses whenever the device is not
            // running; a later failed read sets initLoad back to false.
            if ((initLoad && !Run) || devices.Count < 1) return; // Перед запуском устройства, подписываем (задаем) адреса для периодического мониторинга параметров 

            // The timer is disabled for the length of the exchange so a slow GetParams cannot be
            // overlapped by the next tick; onClose also reads IsEnabled to tell whether a tick is
            // in progress.
            dispatcherTimer.IsEnabled = false;
            // The two device state ids go first, so the state icon and connection text get fresh
            // values even when no tab is ready.
            ParamList par = new ParamList(true); //создание__________
            par.AddParam(new ParamValue(devices[0].stateId[0], 0));
            par.AddParam(new ParamValue(devices[0].stateId[1], 0));

            // A tab's lists join the request only while that tab reports ready; for the home tab
            // the parameter list and both error lists are added.
            if (devHome.ready)
            {
                foreach (ParamValue p in devHome.parList)
                    par.AddParam(new ParamValue(p));
                foreach (ParamValue p in devHome.errList)
                    par.AddParam(new ParamValue(p));
                foreach (ParamValue p in devHome.errListVal)
                    par.AddParam(new ParamValue(p));
            }
            if (devTree.ready)
            {
                foreach (ParamValue p in devTree.parList)
                    par.AddParam(new ParamValue(p));
            }
            if (devHistory.ready)
            {
                foreach (ParamValue p in devHistory.parList)
                    par.AddParam(new ParamValue(p));
            }
            // Далее формируется запрос параметров периодического мониторинга, параметры на основании состоянии выбраных вкладок 

            if (await devices[0].Source.GetParams(par)) //Обмен с устройством по списку par - адресов
                devices[0].Params.SetValues(par, ParamSource.Online); // При обрыве связи записывается -1 

            // Считываем параметры, если устройство было переключено то делаем проверки состояния 
            if (devices.Count < 1)
            {
                Image = ToolFuncs.GetIcon("IcoUnknow");
                tbStatus.Text = "?";
            }
            else
            {
                // When the exchange fails the parameter table is left as it was, but the icon and
                // status text are still refreshed from the device state.
                Image = devices[0].GetStateIcon();
                tbStatus.Text = devices[0].Source.GetStateConnection();
            }
            // Re-enabling the timer is the last step, so the next tick can start only after this
            // one has finished.
            dispatcherTimer.IsEnabled = true;

        }

        public override void ChangeState()
        {
            // Re-applies the current Run value so tab states and button visibility follow any
            // change of Run or Active.
            DeviceRun(Run);

        }

        public override async Task onClose()
        {
            // Stopping first lets each tab finish its pending exchanges before its timer is
            // stopped.
            DeviceRun(false);
            // One budget of 30 steps of 100 ms, about 3 s, is shared by all tabs rather than given
            // to each; once it is used up, the remaining tabs have their timers stopped at once.
            int wait = 30;
            foreach (TabItem item in TabControl_Device.Items)
            {
                DeviceControl dev = item.Content as DeviceControl;
                for (; wait > 0; wait--)
                {
                    // A tab counts as idle when it has no exchange counted in Communication and
                    // its timer is enabled, meaning it is not inside a tick.
                    if (dev.Communication <= 0 && dev.dispatcherTimer.IsEnabled) break;
                    await ToolFuncs.Wait(100);
                }
                dev.dispatcherTimer.Stop();
            }
        }

        private void DeviceRun(bool Run)
        {
            // Stores Run, then marks as active only the selected tab, and only while this view is
            // Active and running. With no selection the first tab is selected, so there is always
            // one candidate.
            this.Run = Run;
            if (TabControl_Device.SelectedIndex < 0) TabControl_Device.SelectedIndex = 0;
            foreach (TabItem item in TabControl_Device.Items)
            {
                DeviceControl dev = item.Content as DeviceControl;
                bool active = (TabControl_Device.SelectedContent == dev) && Active && Run;
                dev.SetState(Run, active);
            }
            // Reload depends only on useUpload; every other button also needs Run, so all of them
            // except Reload are hidden after a failed read.
            Button_Reload.Visibility = (devices[0].Source.useUpload) ? Visibility.Visible : Visibility.Collapsed;
            Button_Save.Visibility = (Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Upload.Visibility = (devices[0].Source.useUpload && Run) ? Visibility.Visible : Visibility.Collapsed;

            Button_Home.Visibility = (devHome.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Tree.Visibility = (devTree.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_History.Visibility = (devHistory.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Dlog.Visibility = (devDlog.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Endat.Visibility = (devEndat.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Cam.Visibility = (devCam.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Bms.Visibility = (devBms.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Fpga.Visibility = (devFpga.isUse && Run) ? Visibility.Visible : Visibility.Collapsed;

            Button_Start.Visibility = (devices[0].Source.useUpload && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_Stop.Visibility = (devices[0].Source.useUpload && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_SetControl.Visibility = (devices[0].Source.useUpload && Run) ? Visibility.Visible : Visibility.Collapsed;
            Button_FaultAck.Visibility = (devices[0].Source.useUpload && Run) ? Visibility.Visible : Visibility.Collapsed;

        }

        /// <summary>
        /// The dialog is created before reload starts because reload reports into prog; ShowDialog
        /// keeps this handler in a modal loop while the read proceeds, and reload closes the
        /// dialog.
        /// </summary>
        private async void Button_Reload_Click(object sender, RoutedEventArgs e)
        {
            //read all
            prog = new ProgressIndikator();
            Task task = reload();
            prog.ShowDialog();
            await task;
        }

        private async Task reload()
        {
            // Stops the view, reads all sadas one by one, then history, and restarts the view only
            // if every parameter read worked.
            bool ret = true;
            DeviceRun(false); //Пункт меню Read 
            // Each sada gets an equal share of the bar: with maxSada 4, koef is 0.25 and sada 2
            // starts at 0.5.
            double koef = 1.0 / devices[0].maxSada;
            for (short sada = 0; ret && sada < devices[0].maxSada; sada++)
            {
                prog.SetRange(new ProgressData(koef, sada * koef, ToolFuncs.GetText("ReadParameters")));
                ParamValues par = new ParamValues(0, sada, devices[0].Params.CountId);
                // A failed read ends the loop with ret false; values of sadas read before it stay
                // in the table.
                ret = await devices[0].Source.ReadParams(par, prog);
                if (ret) devices[0].Params.SetValues(par, ParamSource.Online);
            }
           // initLoad is true only when every sada was read. One failure leaves the controls
           // in their stopped state.
           initLoad = ret;

            prog.SetRange(new ProgressData(1, 0, ToolFuncs.GetText("ReadHistory")));
            // History is read only after a full parameter read, and it uses the whole bar.
            if (ret) await devHistory.read(prog, false);

            // Closing here also ends the dialog opened by the upload handler, because upload calls
            // reload at its end.
            prog.Close();
            DeviceRun(initLoad); //Пункт меню Готово 
            // Changing is set only when the read succeeded and the source supports upload.
            if (ret && devices[0].Source.useUpload) Changing = true;
            if (!ret) MessageBox.Show(ToolFuncs.GetText("ReadParametersNG"), ToolFuncs.GetText("ReadParameters"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        public override bool onSave()
        {
            // The previous path supplies both folder and proposed name; cancelling returns false
            // and writes nothing.
            SaveFileDialog fn = new SaveFileDialog();
            fn.Filter = ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv|" + ToolFuncs.GetText("AllFiles") + " (*.*)|*.*";
            fn.InitialDirectory = Path.GetDirectoryName(file);
            fn.FileName = file;
            if (fn.ShowDialog() != true) return false;
            // Overwrites the chosen file, starting with a UTF-8 byte order mark; tree values come
            // first and history after them in the same file.
            using (StreamWriter fileWriter = new StreamWriter(fn.FileName, false, new UTF8Encoding(true)))
            {
                devTree.Save(fileWriter);
                devHistory.Save(fileWriter);
                fileWriter.Flush();
                // Later saves propose the path just written.
                file = fn.FileName;
            }
            return true;
        }

        private async void Button_Upload_Click(object sender, RoutedEventArgs e)
        {
            //write all parameters
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = ToolFuncs.GetText("CSVFiles") + " (*.csv)|*.csv|" + ToolFuncs.GetText("AllFiles") + " (*.*)|*.*";
            if (openFileDialog.ShowDialog() != true) return;
            ParamCSV csv = new ParamCSV(openFileDialog.FileName, true, true);

            // A file that yields no device is dropped without a message; a type mismatch stops the
            // upload, while a file for a newer version than the device only asks for confirmation.
            if (csv.GetDevice == null) return;
            if (devices[0].type != csv.GetDevice.type)
            {
                MessageBox.Show(ToolFuncs.GetText("BadType"), ToolFuncs.GetText("UploadParams"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (devices[0].Version < csv.GetDevice.Version)
            {
                string str = ToolFuncs.GetText("BadVersion") + "\r\n" + ToolFuncs.GetText("ContinueQuestion");
                if (MessageBox.Show(str, ToolFuncs.GetText("UploadParams"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            }

            // The chosen level decides both the access needed and the command sent after the
            // write.
            ChooseLevel chooseLevelDiag = new ChooseLevel();
            chooseLevelDiag.ShowDialog();
            if (chooseLevelDiag.DialogResult != true) return;
            ushort Level = chooseLevelDiag.Level;

            StatusDev status = new StatusDev();
            // Upload is refused when the status cannot be read or the device is running; a
            // password is asked only when the current access is below the chosen level.
            if (!await devices[0].Source.GetStatus(status))
            {
                MessageBox.Show(ToolFuncs.GetText("FailConnection"), ToolFuncs.GetText("UploadParams"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (status.IsRun())
            {
                MessageBox.Show(ToolFuncs.GetText("UploadInStart"), ToolFuncs.GetText("UploadParams"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (status.Access < Level)
            {
                Password passwd = new Password(devices[0], Level, false);
                passwd.ShowDialog();
                if (passwd.result == false) return;
            }

            //read all
            prog = new ProgressIndikator();
            // As with reload, prog is assigned before the task starts and the modal dialog opens;
            // upload ends by calling reload, which closes it.
            Task task = upload(csv.GetDevice, Level);
            prog.ShowDialog();
            await task;
        }

        private async Task upload(DeviceDef defFile, ushort Level)
        {
            // Writes every sada from the file's values, stops at the first failed write, then
            // sends PAR_MOVE with the level's command and, when the progress ids exist, follows
            // the device until it reports completion.
            bool res = true;
            DeviceRun(false);
            double koef = 1.0 / devices[0].maxSada;
            for (short sada = 0; res && sada < devices[0].maxSada; sada++)
            {
                prog.SetRange(new ProgressData(koef, sada * koef, ToolFuncs.GetText("UploadParams")));
                ParamValues par = new ParamValues(0, sada, defFile.Params.CountId);
                // Values come from the file's parameter table for this sada, sized by the file's
                // id count, not the device's.
                defFile.Params.GetValues(par, ParamSource.Online);
                res = await devices[0].Source.WriteParams(par, prog, true);
            }

            // Each id is checked for being negative before use; without a PAR_MOVE id this stage
            // is skipped and res keeps the result of the writes.
            ParamValue parMove = new ParamValue(devices[0].Params.DefineToId("PAR_MOVE"), 0, GetUploadCommand(Level));

            ParamValue parProcessCount = new ParamValue(devices[0].Params.DefineToId("PAR_PROCESS_COUNT"), 0);
            // A second counter value is kept so the reading taken before the move and the one
            // taken after it can be compared.
            ParamValue parProcessCount2 = new ParamValue(parProcessCount);
            ParamValue parProcess = new ParamValue(devices[0].Params.DefineToId("PAR_PROCESS"), 0, 0u);

            if (res && parMove.Id >= 0)
            {
                prog.SetRange(new ProgressData(1, 0, ToolFuncs.GetText("RestoringParams")));
                if (parProcessCount.Id >= 0 && parProcess.Id >= 0)
                {
                    // The counter is read before the move is sent, giving the baseline for the
                    // check after completion.
                    res = await devices[0].Source.GetParam(parProcessCount);
                    if (res) res = await devices[0].Source.SetParam(parMove);
                    // A negative PAR_PROCESS value or a failed read ends with failure, 100 or more
                    // ends the wait, and anything else is shown on the bar, for example 45 as
                    // 0.45.
                    while (res)
                    {
                        res = await devices[0].Source.GetParam(parProcess);
                        int progress = parProcess.Value.Int;
                        if (progress < 0) res = false;
                        if (progress >= 100) break;
                        ((IProgress<double>)prog.progress).Report(progress / 100.0);
                    }
                    if (res)
                    {
                        res = await devices[0].Source.GetParam(parProcessCount2);
                        // The move counts as done only if the counter rose by exactly one: a
                        // reading of 7 before must be 8 after.
                        if (parProcessCount.Value.Uint + 1 != parProcessCount2.Value.Uint) res = false;
                    }
                }
                else
                    res = await devices[0].Source.SetParam(parMove);
            }

            // The device is read again whatever the result, which refreshes the view and closes
            // the progress dialog before the message is shown.
            await reload();

            if (res)
                MessageBox.Show(ToolFuncs.GetText("RestoreOK"), ToolFuncs.GetText("RestoringParams"), MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(ToolFuncs.GetText("RestoreNG"), ToolFuncs.GetText("RestoringParams"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private static uint GetUploadCommand(ushort Level)
        {
            // Levels 1 and 2 have their own command words; any other level, including 0, falls to
            // the default.
            switch (Level)
            {
                case 1:
                    return 0x0B000000;
                case 2:
                    return 0x13000000;
                default:
                    return 0x03000000;
            }
        }

        private void Button_Home_Click(object sender, RoutedEventArgs e)
        {
            // Each tab button selects a fixed tab index and then re-applies the state so only the
            // newly selected tab becomes active.
            TabControl_Device.SelectedIndex = 0;
            DeviceRun(Run);
        }

        private void Button_Tree_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 1;
            DeviceRun(Run);
        }

        private void Button_History_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 2;
            DeviceRun(Run);
        }

        private void Button_Dlog_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 3;
            DeviceRun(Run);
        }

        private void Button_Endat_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 4;
            DeviceRun(Run);
        }

        private void Button_Cam_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 5;
            DeviceRun(Run);
        }

        private void Button_Bms_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 6;
            DeviceRun(Run);
        }

        private void Button_Fpga_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Device.SelectedIndex = 7;
            DeviceRun(Run);
        }

        private async void Button_SetControl_Click(object sender, RoutedEventArgs e)
        {
            //Пишет в устройство параметры указанные в DEF файле 
            if (setControl)
            {
                MessageBox.Show(ToolFuncs.GetText("WritingLast"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // First pass over the startup entries: any entry whose parameter is marked as
            // stop-only requires a stopped device, and the highest access of all entries decides
            // whether a password is needed.
            bool isStop = false;
            ushort access = 0;
            string names = "\r\n(";
            bool exist = false;

            StatusDev status = new StatusDev();
            for (int i = 0; i < devices[0].startDef.Length; i++)
            {
                short Id = devices[0].Params.DefineToId(devices[0].startDef[i].name);
                if (Id >= 0)
                {
                    if (devices[0].Params.IsStop(Id)) isStop = true;
                    if (devices[0].Params.GetAccess(Id) > access) access = devices[0].Params.GetAccess(Id);
                    if (exist) names += ", ";
                    names += devices[0].Params.GetName(Id);
                    exist = true;
                }
            }
            // Nothing is asked or written when no startup name resolves to an id, including when
            // startDef is empty.
            if (!exist) return;
            names += ")";
            if (MessageBoxResult.OK != MessageBox.Show(ToolFuncs.GetText("ConfirmChange"), ToolFuncs.GetText("Write"), MessageBoxButton.OKCancel, MessageBoxImage.Question)) return;

            // From here every return path clears setControl and decrements Communication, so
            // onClose does not keep waiting on a write that has ended.
            setControl = true;
            Communication++;
            if (!await devices[0].Source.GetStatus(status))
            {
                MessageBox.Show(ToolFuncs.GetText("ConnectionFail"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Error);
                setControl = false;
                Communication--;
                return;
            }

            if (isStop && status.IsRun())
            {
                MessageBox.Show(ToolFuncs.GetText("WriteInStart"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Error);
                setControl = false;
                Communication--;
                return;
            }

            if (access > status.Access)
            {
                Password passwd = new Password(devices[0], access, false);
                passwd.ShowDialog();
                if (passwd.result == false)
                {
                    setControl = false;
                    Communication--;
                    return;
                }
            }
            // Each resolved entry is written to every sada; res &= keeps going after a failed
            // write, so one error message covers all failures.
            bool res = true;
            // A single ParamValue is reused, with its Id, value and Sada changed before each
            // SetParam.
            ParamValue par = new ParamValue(0, 0);
             //тут задаются параметры стартовые записываемые в устройство каждый раз, 
            for (int i = 0; i < devices[0].startDef.Length; i++)
            {
                par.Id = devices[0].Params.DefineToId(devices[0].startDef[i].name);
                if (par.Id >= 0)
                {
                    par.Value.Int = devices[0].startDef[i].value;
                    for (short sada = 0; sada < devices[0].maxSada; sada++)
                    {
                        par.Sada = sada;
                        res &= await devices[0].Source.SetParam(par);
                    }
                }
            }
            setControl = false;
            Communication--;
            if (res == false) MessageBox.Show(ToolFuncs.GetText("WriteError"), ToolFuncs.GetText("Write"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            // Communication counts this exchange so onClose waits for it.
            Communication++;
            // Only bit 0x0008 is cleared and the bits of 0x477 are set, so other bits set earlier
            // stay set; from 0x47F the word becomes 0x477.
            CW &= 0xFFF7;
            CW |= 0x477;
            await devices[0].Source.SetControlWord(CW, 0);
            Communication--;
        }

        private async void Button_Start_Click(object sender, RoutedEventArgs e)
        {
            Communication++;
            // Only adds bits, so bits set by earlier commands stay set; from the initial 0x477 the
            // word becomes 0x47F.
            CW |= 0x47f;
            await devices[0].Source.SetControlWord(CW, 0);
            Communication--;
        }

        private async void Button_FaultAck_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole sequence, so it cannot be pressed again
            // partway through.
            Button_FaultAck.IsEnabled = false;
            Communication++;
            // Sends the word with 0x80 added, waits 2 s, then clears 0x80 again; starting from
            // 0x477 the device receives 0x4F7 and then 0x477.
            CW |= 0x480;
            await devices[0].Source.SetControlWord(CW, 0); //Сброс ошибок 
            await Task.Delay(2000);
            CW |= 0x400;
            CW &= 0xff7f;
            await devices[0].Source.SetControlWord(CW, 0);
            Communication--;
            Button_FaultAck.IsEnabled = true;
        }
    }
}
