/*
 * Wraps one OxyPlot LinearAxis placed on the left of a plot and exposes its title, visibility and
 * color as properties that raise PropertyChanged only when the value really changes. Each axis
 * gets its key from a shared static counter, and TrendItem binds its line series to this axis
 * through that key.
 */
namespace ALVOTOR.User
{
    using System.ComponentModel;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;

    public class AxisItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance and advanced once per constructor call, so successive axes get
        /// the keys "Y0", "Y1" and so on.
        /// </summary>
        public static int index;
        public string Name
        {
            get => Axis.Title;
            set
            {
                if (Axis.Title != value)
                {
                    Axis.Title = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        private bool Show_;

        public bool Show
        {
            get => Show_;

            set
            {
                if (Show_ != value)
                {
                    Show_ = value;
                    UpdateSeries();
                    NotifyPropertyChanged("Show");
                }
            }
        }

        public bool lastShow = true;
        public LinearAxis Axis;
        public double lastSaturation = -1;
        public double lastValue = -1;
        private bool selectedProperty { get; set; }

        public bool SelectedProperty
        {
            get => selectedProperty;

            set
            {
                if (selectedProperty != value)
                {
                    selectedProperty = value;
                    NotifyPropertyChanged("SelectedProperty");
                }
            }
        }

        /// <summary>
        /// Это конструктор AxisItem
        /// </summary>
        public AxisItem(string Name, OxyColor oxyCol, double _max, double _min)
        {
            // The axis is created before Name and oxyCol are assigned below, because both setters
            // read and write the wrapped axis.
            Axis = new LinearAxis { Position = AxisPosition.Left, Key = "Y" + (index++) };
            Axis.AxislineThickness = 2;
            Axis.AxislineStyle = LineStyle.Solid;

            this.Name = Name;
            this.oxyCol = oxyCol;
            // Show_ starts false, so this assignment always passes the change check and makes the
            // axis visible.
            Show = true;

            // Zoom runs only for a positive span. Equal or reversed bounds, such as 0 and 0, leave
            // the axis range untouched.
            if (_max > _min)
            {
                Axis.Zoom(_max, _min);
            }
        }

        /// <summary>
        /// Обновить серии
        /// </summary>
        private void UpdateSeries()
        {
            Axis.IsAxisVisible = Show;
        }

        public OxyColor oxyCol
        {
            get => Axis.TextColor;

            set
            {
                // One color drives the text, axis line, tick lines and title together. The getter
                // reports the text color as the color of the whole axis.
                if (Axis.TextColor != value)
                {
                    Axis.TextColor = value;
                    Axis.AxislineColor = value;
                    Axis.TicklineColor = value;
                    Axis.TitleColor = value;

                    NotifyPropertyChanged("oxyCol");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
