/*
 * Modal dialog whose Level, starting at 1, is bound through a DataContext set to the window
 * itself. Continue makes ShowDialog return true, and Cancel makes it return false.
 */
using System.Windows;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for ChooseLevel.xaml
    /// </summary>
    public partial class ChooseLevel : Window
    {  
        public ushort Level { get; set; } = 1;
        public ChooseLevel()
        {
            InitializeComponent();
            Owner = App.Current.MainWindow;
            this.DataContext = this;
        }

        private void Button_Continue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
