using static ALVOTOR.User.Fpga;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace ALVOTOR.User
{
    /// <summary>
    /// Interaction logic for FpgaDataMonitor.xaml
    /// </summary>
    public partial class FpgaDataMonitor : UserControl
    {
        private Popup popup { get; set; }
        private FpgaMonitor selected { get; set; }

        public FpgaDataMonitor(Popup _codePopup, FpgaMonitor _selected)
        {
            DataContext = _selected;
            selected = _selected;
            popup = _codePopup;
            InitializeComponent();
        }

        public void SetVisibility()
        {
            // Max and min are only shown for float fields, the set control only for hex fields;
            // other types hide all three.
            MaxControl.Visibility = selected.Type == FPGA_DATA_TYPE.FLOAT ? Visibility.Visible : Visibility.Collapsed;
            MinControl.Visibility = selected.Type == FPGA_DATA_TYPE.FLOAT ? Visibility.Visible : Visibility.Collapsed;
            SetControl.Visibility = selected.Type == FPGA_DATA_TYPE.HEX ? Visibility.Visible : Visibility.Collapsed;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing the popup that hosts this control is all the button does.
            popup.IsOpen = false;
        }
    }
}
