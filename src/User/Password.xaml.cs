/*
 * Asks for a device password, packs its first four characters into a 32-bit value, writes that
 * value to the device and reads back the device status to check that the granted access level
 * reaches the requested one. The window can be used once and closed. With repeat set, it is
 * instead kept hidden and reused: SetPassword first tries the stored value and only shows the
 * dialog when no value is known yet or the stored one grants too little access.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading.Tasks;
using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для Password.xaml
    /// </summary>
    public partial class Password : Window
    {
        public DeviceDef dev { get; set; }
        ushort wantAccess;
        uint passwd;
        public bool repeat { get; set; }
        public bool result { get; set; }
        bool init;

        public Password(DeviceDef dev, ushort access, bool repeat = false)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            this.dev = dev;
            this.wantAccess = access;
            this.repeat = repeat;
            // In repeat mode no password is known yet, so the first SetPassword call opens the
            // dialog instead of writing anything.
            init = !repeat;

            result = false;
        }

        private async void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            // The padding guarantees four characters even for empty input. Each character keeps
            // only its low byte, with the first character lowest. Example: "ab" becomes "AB0000",
            // giving 0x30304241.
            string temp = PasswordBox_Password.Password.ToUpper() + "0000";
            passwd = ((uint)temp[0]) & 0xffu;
            passwd |= (((uint)temp[1]) & 0xffu) << 8;
            passwd |= (((uint)temp[2]) & 0xffu) << 16;
            passwd |= (((uint)temp[3]) & 0xffu) << 24;
            init = true;
            await SetPassword();
        }

        public async Task SetPassword()
        {
            // result is cleared first, so it is true only when the write, the status read and the
            // access check all succeed in this call.
            result = false;
            if (!init)
            {
                ShowDialog();
                return;
            }
            StatusDev status = new StatusDev();
            bool ok = true;
            if (!await dev.Source.SetPassword(passwd))
            {
                ok = false;
                MessageBox.Show(ToolFuncs.GetText("WriteError"),
                                ToolFuncs.GetText("Password"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (ok && !await dev.Source.GetStatus(status))
            {
                ok = false;
                MessageBox.Show(ToolFuncs.GetText("ConnectionFail"),
                                ToolFuncs.GetText("Password"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // In repeat mode, while the window is not active, a stored password with too little
            // access opens the dialog instead of an error. OK then calls back here with the new
            // value.
            if (ok && status.Access < wantAccess)
            {
                if (repeat && !IsActive)
                {
                    ShowDialog();
                    return;
                }
                ok = false;
                MessageBox.Show(ToolFuncs.GetText("WrongPassword"),
                                ToolFuncs.GetText("Password"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (ok)
                result = true;
            if (ok)
            {
                // Hiding keeps a repeat-mode window and its stored password for later calls, while
                // Close ends a one-shot window.
                if (repeat)
                    Hide();
                else
                    Close();
            }
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (repeat)
                Hide();
            else
                Close();
        }

        /// <summary>
        /// Enter and Escape run the button handlers with null event args, which those handlers
        /// don't read.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Button_OK_Click(sender, null);
            else if (e.Key == Key.Escape)
                Button_Cancel_Click(sender, null);
        }
    }
}
