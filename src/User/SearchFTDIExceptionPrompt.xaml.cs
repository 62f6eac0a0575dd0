/*
 * Dialog, owned by the main window, whose hyperlinks open in the system's default handler.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for SearchFTDIExceptionPrompt.xaml
    /// </summary>
    public partial class SearchFTDIExceptionPrompt : Window
    {
        public SearchFTDIExceptionPrompt()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the shell open the URI. Following a link also closes the dialog
            // with a true result.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
            this.DialogResult = true;
        }
    }
}
