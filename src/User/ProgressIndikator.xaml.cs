/*
 * Owned progress window whose bar position is computed from a reported fraction, using the current
 * ProgressData scale and offset. It has an optional cancel button that only sets a flag for the
 * caller to read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ALVOTOR.Params;

namespace ALVOTOR.User
{
    /// <summary>
    /// Логика взаимодействия для ProgressIndikator.xaml
    /// </summary>
    public partial class ProgressIndikator : Window
    {
        ProgressData data;
        public IProgress<double> progress;
        public ProgressIndikator()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Progress<double> posts each Report to the synchronization context captured here, so
            // background code can report through progress.
            progress = new Progress<double>(Report);
            SetRange(new ProgressData(1, 0, ""));
            button_Cancel.Visibility = Visibility.Collapsed;
        }
        public ProgressIndikator(bool useCancel) : this()
        {
            button_Cancel.Visibility = useCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetRange(ProgressData data)
        {
            this.data = data;
            label_Text.Content = data.text;
            Report(0);
        }

        /// <summary>
        /// Example: koef 0.5, offset 0.5 and value 0.4 on a bar with Maximum 100 give (0.2 + 0.5) *
        /// 100 = 70. The result is truncated to int.
        /// </summary>
        public void Report(double value)
        {
            progressBar_Value.Value = (int)((value * data.koef + data.offset) * progressBar_Value.Maximum);
        }

        public void Report(double value, string text)
        {
            Report(value);
            label_Text.Content = text;
        }

        /// <summary>
        /// Set by the cancel button and not cleared anywhere in this class.
        /// </summary>
        public bool Canceled = false;

        private void button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Canceled = true;
        }
    }
}
