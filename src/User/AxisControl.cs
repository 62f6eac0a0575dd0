/*
 * Keeps the y-axis key picked for one named plot series and applies it to an OxyPlot model.
 * Setting a new SelectedOption goes through NotifyPropertyChanged, which retargets every series
 * whose Title equals Name, refreshes axis visibility through Dlog, redraws, and then tells
 * listeners.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.ComponentModel;


namespace ALVOTOR.User
{
    public class AxisControl : INotifyPropertyChanged
    {
        public System.Collections.ObjectModel.ObservableCollection<string> ComboBoxOptions { get; set; }
        private string _SelectedOption { get; set; }
        public string SelectedOption {
            get
            {
                return _SelectedOption;
            }
            set
            {
                // Assigning the same value does nothing, so there is no retargeting or redraw.
                if (_SelectedOption != value)
                {
                    _SelectedOption = value;
                    NotifyPropertyChanged("SelectedOption");
                }
            }
        }
        public string Name { get; set; }

        public Dlog DataContext { get; set; }

        private void SelectionChanged(Dlog dataContext)
        {
            // Series are read by position up to the count of def.dlog, so those two collections
            // are treated as aligned.
            for (int i = 0; i < dataContext.def.dlog.Count; i++)
            {
                var series = dataContext.MyModel.Series[i] as LineSeries;
                if (series.Title == Name)
                {
                    series.YAxisKey = SelectedOption;
                }
            }
            Dlog.AxesVisibility(dataContext);
            // Passing false redraws without re-reading series data, since only axis keys changed.
            dataContext.MyModel.InvalidatePlot(false);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            // The plot is updated before PropertyChanged listeners run, and only once DataContext
            // has been set.
            if ((propName == "SelectedOption") && ( DataContext != null))
                SelectionChanged(DataContext);

            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
