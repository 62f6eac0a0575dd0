/*
 * Holds one name/value entry with a background brush and raises PropertyChanged when Name, Value
 * or BckgColor is set, so bound views can re-read them. Name and Value notify only on an actual
 * change, while BckgColor notifies on every set. Name_ and BckgColor_ are public, so writing them
 * directly skips notification.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Media;

namespace ALVOTOR.User
{
    class HomeItem : INotifyPropertyChanged
    {
        public short id { get; set; }
        public int code { get; set; }
        public String Name_ { get; set; }
        public String Name
        {
            get
            {
                return Name_;
            }

            set
            {
                if (Name_ != value)
                {
                    Name_ = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        private String value_;
        public String Value
        {
            get
            {
                return value_;
            }

            set
            {
                if ( value_ != value)
                {
                    value_ = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }
        
        /// <summary>
        /// Starts as a fully transparent brush, since the alpha byte of #00000000 is zero.
        /// </summary>
        public SolidColorBrush BckgColor_ = (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");
        public SolidColorBrush BckgColor
        {
            get
            {
                return BckgColor_;
            }

            set
            {
                if (BckgColor_ != value)
                {
                    BckgColor_ = value;
                    NotifyPropertyChanged("BckgColor");
                }
                else
                {
                    // Reassigning the same brush still raises the event, so bound views re-read
                    // it.
                    NotifyPropertyChanged("BckgColor");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            // With no subscribers the event is null, and nothing is raised.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
