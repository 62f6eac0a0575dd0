/*
 * Two bindable item types: UpdateXMLObj describes one downloadable update with its sizes and link,
 * and ProductTypes describes one product filter entry. Both keep a selection flag that raises
 * PropertyChanged only when it changes, so bound views can track checkboxes. Their Formatted_
 * properties are computed on every read from the raw values and raise no notification of their
 * own.
 */
using System;
using ALVOTOR.Tools;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Forms;

namespace ALVOTOR.AutoUpdate
{
    public class UpdateXMLObj : INotifyPropertyChanged
    {
        public string FileName { get; set; }
        public string ProductLine { get; set; }
        public string Formatted_FileName => ToolFuncs.TryGetText(FileName);
        public string Condition { get; set; }
        public string Formatted_Condition
        {
            get
            {
                // For one exact FileName value the raw Condition is shown; any other name sends
                // Condition to ToolFuncs.GetText, which needs Condition to be non-null.
                if (FileName != "CYRETEC Drive Studio 4") {  return ToolFuncs.GetText(Condition.ToString()); }
                else{ return Condition; }

            }
        }
        public long LocalFileSize { get; set; }
        public string Formatted_LocalFileSize => AutoUpdateClass.BytesToString(LocalFileSize);
        public long RemoteFileSize { get; set; }
        public string Formatted_RemoteFileSize => AutoUpdateClass.BytesToString(RemoteFileSize);
        public string DownloadURL { get; set; }
        /// <summary>
        /// Private backing store for SelectedProperty; the public setter is the only path that
        /// notifies.
        /// </summary>
        private bool selectedProperty { get; set; }
        public bool SelectedProperty
        {
            get { return selectedProperty; }
            set
            {
                // Assigning the current value again raises nothing, so re-selecting an already
                // selected item causes no refresh.
                if (selectedProperty != value)
                {
                    selectedProperty = value;
                    NotifyPropertyChanged("SelectedProperty");
                }
            }
        }
        /// <summary>
        /// Plain auto-property without notification, so a change after binding is not pushed to
        /// views.
        /// </summary>
        public bool ShowProperty { get; set; }


        #region helpers
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName)
        {
            // With no subscribers the event is null and the call is skipped.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }

    public class ProductTypes : INotifyPropertyChanged
    {
        public string FilterName { get; set; }
        public string Formatted_FilterName
        {
            get
            {
                // Any exception from TryGetText falls back to the untranslated FilterName, so the
                // display never fails here.
                try
                {
                    return ToolFuncs.TryGetText(FilterName);
                }
                catch (Exception)
                {
                    return FilterName;
                }
            }
        }
        private bool selectedProperty { get; set; }
        public bool SelectedProperty
        {
            get { return selectedProperty; }
            set
            {
                if (selectedProperty != value)
                {
                    selectedProperty = value;
                    NotifyPropertyChanged("SelectedProperty");
                }
            }
        }

        #region helpers
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }
}
