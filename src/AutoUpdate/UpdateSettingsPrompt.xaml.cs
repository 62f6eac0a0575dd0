/*
 * Shows the product types as a list sorted by formatted name and copies the list's selection into
 * each item's SelectedProperty, so the caller reads the choice from the collection after the
 * dialog closes. Continue writes the AllowUpdates choice to its binding source and then returns
 * true. Cancel returns false and leaves that choice unwritten.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ALVOTOR.Properties;

namespace ALVOTOR.AutoUpdate
{
    public partial class UpdateSettingsPrompt : Window
    {
        private CollectionView SettingsView { get; set; }
        
        public UpdateSettingsPrompt(ObservableCollection<ProductTypes> colSettings)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            settingsView.ItemsSource = colSettings;
            // GetDefaultView hands back the view shared by every control showing this same
            // collection, so the sort applies there as well.
            SettingsView = (CollectionView)CollectionViewSource.GetDefaultView(settingsView.ItemsSource);
            SettingsView.SortDescriptions.Add(new SortDescription("Formatted_FilterName", ListSortDirection.Ascending));
            // The height comes from the content (SizeToContent): it is known once the window is laid out.
            updateSettingsWindow.Loaded += (s, e) => updateSettingsWindow.MinHeight = updateSettingsWindow.ActualHeight;
            updateSettingsWindow.MinWidth = updateSettingsWindow.Width;
        }

        #region ButtonHandler
        /// <summary>
        /// Selection changes arrive as deltas, so only items that were just deselected or selected
        /// are touched.
        /// </summary>
        private void settingsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (ProductTypes item in e.RemovedItems)
            {
                item.SelectedProperty = false;
            }
            foreach (ProductTypes item in e.AddedItems)
            {
                item.SelectedProperty = true;
            }
        }
        private void CancelButton(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void ContinueButton(object sender, RoutedEventArgs e)
        {
            // The AllowUpdates choice is bound with an explicit trigger: it is stored on Continue only.
            ComboBox_AllowUpdates.GetBindingExpression(ComboBox.SelectedIndexProperty).UpdateSource();
            DialogResult = true;
        }

        #endregion
    }
}
