/*
 * Base class for a tool shown as a closable tab. It owns a ClosableTab header, a device list and a
 * 500 ms dispatcher timer, and subclasses fill in the virtual hooks. The Title, file and Changing
 * properties feed each other, so the header shows the file stem plus "*" while changes are
 * unsaved. Close asks whether to save, then tears down the timer, the hooks, the devices and the
 * tab, in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ALVOTOR.Params;

namespace ALVOTOR.Tools
{
    public class Item : UserControl, INotifyPropertyChanged
    {
        public DeviceList devices;
        public DispatcherTimer dispatcherTimer;
        public int Communication = 0;
        public bool Run { get; set; } = false;
        public bool Active { get; set; } = true;
        public bool ErrorClose { get; set; } = true;

        public Item() : this("New")
        {
        }

        private ClosableTab page = null;
        public Item(string name, bool isFile = false)
        {
            // The header must exist before file and Title are assigned below, because the Title
            // setter writes page.Title.
            page = new ClosableTab();
            page.CloseTab += CloseTab;
            page.DataContext = this;
            devices = new DeviceList();
            // For a file, the file setter derives Title from the stem, so "D:\runs\a1.vt" gives
            // "a1"; otherwise name becomes both file and Title.
            if (isFile) file = name;
            else
            {
                file = name;
                Title = name;
            }

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // The timer is only configured here, and nothing in this class starts it.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
        }

        private bool Changing_ = false;
        private string Title_ = "";
        private string file_ = "";

        public TabItem TabPage
        {
            get
            {
                page.Content = this;
                return page;
            }
        }

        public bool Changing
        {
            get { return Changing_; }
            set
            {
                Changing_ = value;
                // Passing null leaves Title_ unchanged but re-renders the header, so the "*"
                // suffix follows the flag.
                Title = null;
            }
        }

        public string Title
        {
            get { return Title_; }
            set
            {
                // A null value only refreshes the header: Title_ "Pump" with Changing true shows
                // "Pump*". The first non-null title also becomes file_ while no file is set.
                if (value != null)
                {
                    Title_ = value;
                    if (file_ == "") file_ = value;
                }
                page.Title = Title_ + (Changing_ ? "*" : "");
            }
        }

        public string file
        {
            get { return file_; }
            set
            {
                if(file_ != value)
                {
                    file_ = value;
                    Title = System.IO.Path.GetFileNameWithoutExtension(file);
                }
            }
        }

        private ControlTemplate Image_;
        public ControlTemplate Image
        {
            get { return Image_; }
            set
            {
                if (Image_ != value)
                {
                    Image_ = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }
        
        public bool AddDevice(DeviceDef item)
        {
            // Init and SetLanguage run only when the list accepts the device; otherwise false is
            // returned and nothing else happens.
            if (devices.AddDevice(item))
            {
                Init(item);
                SetLanguage();
                return true;
            }
            else return false;
        }

        public void RemoveDevice(DeviceDef item)
        {
            devices.RemoveDevice(item);
        }

        public virtual void Init(DeviceDef item)
        {

        }
        public virtual void SetLanguage()
        {

        }

        public virtual void dispatcherTimer_Tick(object sender, EventArgs e)
        {

        }

        public virtual bool onSave()
        {
            // Returning false here means Save never succeeds unless a subclass overrides this.
            return false;
        }
        public bool Save()
        {
            var ret = onSave();

            // Clearing Changing only on success also drops the "*" from the header, and a failed
            // save leaves both unchanged.
            if (ret) Changing = false;
            return ret;
        }

        public virtual void ChangeState()
        {

        }

        public virtual Task onClose()
        {
            return Task.Run(() =>
            {

            });
        }
        public async Task<bool> Close()
        {
            var ret = !Changing_;
            if (Changing_)
            {
                string msg = ToolFuncs.GetText("SaveChanges") + " \"" + file + "\"?";
                var res = MessageBox.Show(msg, ToolFuncs.GetText("Save"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel keeps the tab open, No discards the changes and closes, and Yes closes
                // only if Save returns true.
                if (res == MessageBoxResult.Cancel) return false;
                if (res == MessageBoxResult.Yes) ret = Save();
                else ret = true;
            }
            
            if(ret)
            {
                Active = false;
                Run = false;
                ChangeState();

                // Polls every 100 ms for at most 31 passes, about 3.1 seconds, and leaves early
                // once the condition holds; the timer is stopped afterwards either way.
                for (int wait = 30; wait >= 0; wait--)
                {
                    if ((Communication <= 0) && dispatcherTimer.IsEnabled)
                    {
                        break;
                    }
                    await ToolFuncs.Wait(100);
                }
                    
                dispatcherTimer.Stop();
                // onClose is awaited before the device list is cleared and the tab is removed from
                // its parent TabControl.
                await onClose();

                devices.Clear();
                ((TabControl)page.Parent).Items.Remove(page);
            }
            

            return ret;
        }

        /// <summary>
        /// Wired to the header's CloseTab event in the constructor, and the result of Close is
        /// ignored here.
        /// </summary>
        private async void CloseTab(Object sender, RoutedEventArgs e)
        {
            await Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
