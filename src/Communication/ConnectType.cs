using System.ComponentModel;

namespace ALVOTOR.Communication
{
    /// <summary>
    /// One entry of the connection type combo in Reconnect: the type is the selected value and the
    /// name is shown. SetLanguage renames the entries, so Name notifies bound views.
    /// </summary>
    public class ConnectType : INotifyPropertyChanged
    {
        public CONNECT_TYPE type { get; set; }

        private string Name_;
        public string Name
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

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
