/*
 * Holds one monitored item's display data for WPF binding. Name, Image, ParamValue and BckgColor
 * raise PropertyChanged under their own names when set, so bound controls refresh. DeviceName, Id
 * and dev are plain members that never notify.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;

namespace ALVOTOR.User {
    public class MonitorItem : INotifyPropertyChanged {
        public ALVOTOR.Params.DeviceDef dev = null;
        public string DeviceName { get; set; } = "";
        /// <summary>
        /// -1 is the starting value until a caller assigns one.
        /// </summary>
        public Int16 Id { get; set; } = -1;
        public string Name {
            get { return Name_; }
            set {
                // Strings compare by value here, so assigning equal text raises no event.
                if (Name_ != value) {
                    Name_ = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        private string Name_ = "";
        public ControlTemplate Image {
            get { return Image_; }
            set {
                if (Image_ != value) {
                    Image_ = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }
        private ControlTemplate Image_ = null;
        public string ParamValue {
            get { return ParamValue_; }
            set {
                if (ParamValue_ != value) {
                    ParamValue_ = value;
                    NotifyPropertyChanged("ParamValue");
                }
            }
        }
        private string ParamValue_ = "";
        public SolidColorBrush BckgColor {
            get { return BckgColor_; }
            set {
                if (BckgColor_ != value) {
                    BckgColor_ = value;
                    NotifyPropertyChanged("BckgColor");
                } else {
                    NotifyPropertyChanged("BckgColor");
                }
            }
        }
        /// <summary>
        /// ARGB with alpha 0, so fully transparent. Writing this public field directly skips
        /// notification.
        /// </summary>
        public SolidColorBrush BckgColor_ = (SolidColorBrush)new BrushConverter().ConvertFrom("#00000000");
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName)
            {
            // With no subscribers, nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
}
