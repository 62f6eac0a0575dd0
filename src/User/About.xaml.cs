/*
 * Shows the product name and version from the executing file's version info, owned by the main
 * window, and opens clicked hyperlinks with the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            //načítanie textu
            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            FileVersionInfo file = FileVersionInfo.GetVersionInfo(thisExe.Location);
            TextBox_Product.Text = file.ProductName;            
            // The label comes from ToolFuncs.GetText, so it follows the current language. Unlike
            // the main window title, it shows the full ProductVersion.
            TextBox_Version.Text = ToolFuncs.GetText("Version") + " " + file.ProductVersion;
            Owner = App.Current.MainWindow;
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the operating system open the URI with its default application.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
        }
    }
}
