/*
 * Represents a serial port entry that orders by a zero-padded SortName derived in the Name setter,
 * matches other entries on SN alone, and raises PropertyChanged when Name changes.
 */
using System;
using System.ComponentModel;

namespace ALVOTOR.Communication
{
    public class ComPort : IComparable<ComPort>, IEquatable<ComPort>, INotifyPropertyChanged
    {
        private string Name_;
        public string SortName;

        public string Name
        {
            get
            {
                return Name_.ToUpper();
            }
            set
            {
                if (Name_ != value)
                {
                    Name_ = value;
                    // The prefix check is case-sensitive, so a lowercase name such as "com3" is
                    // stored unpadded in SortName.
                    if (Name_.StartsWith("COM"))
                    {
                        // Example: "COM7" gives x "0007", whose last three characters make
                        // SortName "COM007", so it sorts before "COM12" ("COM012").
                        string x = "000" + Name_.Substring(3);
                        SortName = "COM" + x.Substring(x.Length - 3);
                    }
                    else
                    {
                        SortName = Name_;
                    }
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string SN { get; set; }

        public bool use { get; set; }

        public ComPort(string Name, string SN)
        {
            // Assigning through the property rather than Name_ fills SortName, which CompareTo
            // depends on.
            this.Name = Name;
            this.SN = SN;
            use = true;
        }

        public int CompareTo(ComPort other)
        {
            if (SortName == other.SortName) return 0;
            else return SortName.CompareTo(other.SortName);
        }

        public override string ToString()
        {
            return Name;
        }

        public bool Equals(ComPort other)
        {
            // Name is ignored here, so two ports with the same SN compare equal even under
            // different names.
            if (SN.Equals(other.SN)) return true;
            else return false;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
