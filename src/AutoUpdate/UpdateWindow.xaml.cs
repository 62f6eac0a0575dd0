/*
 * Lets the user pick which update packages to download. The package list shows only items whose
 * ShowProperty is set, sorted by file name. Product-line filters set that flag. Each list
 * selection change updates a running byte total and count, which callers read from the public
 * fields after the dialog closes. Update is enabled only while the selected size is nonzero. Stop
 * sets AllowUpdates to 0 before returning false, and Skip just returns false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ALVOTOR.Properties;

namespace ALVOTOR.AutoUpdate
{
    public partial class UpdateWindow : Window
    {

        private CollectionView ItemView { get; set; }
        private CollectionView FilterView { get; set; }

        /// <summary>
        /// Both totals are adjusted by deltas in updateLogView_SelectionChanged, so they stay
        /// correct only if every selection change passes through that handler.
        /// </summary>
        public long AllDownloadSize = 0; // Size of all selectedsingele xml files
        public long AllDownloadCount = 0; // Count of all selectedsingele xml files
        private ObservableCollection<UpdateXMLObj> ColUpdateInfo;


        /// <summary>
        /// While true, no filter is active and all packages are shown. The first filter chosen
        /// hides everything before showing its product line.
        /// </summary>
        private bool FilterFlag = true; //gets true if filters where never set before
        /// <summary>
        /// Number of selected filters. When it drops back to zero, all packages are shown again.
        /// </summary>
        private int FilterCount = 0;


        public UpdateWindow(ObservableCollection<UpdateXMLObj> colUpdateInfo, ObservableCollection<ProductTypes> colFilterTypes)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            ColUpdateInfo = colUpdateInfo;

            buttonUpdate.IsEnabled = false;

            updateLogView.ItemsSource = colUpdateInfo;
            ItemView = (CollectionView)CollectionViewSource.GetDefaultView(updateLogView.ItemsSource);
            ItemView.SortDescriptions.Add(new SortDescription("FileName", ListSortDirection.Ascending));
            // The filter is not re-run when ShowProperty changes, which is why
            // filterView_SelectionChanged calls Refresh.
            ItemView.Filter = UserFilter;

            filterView.ItemsSource = colFilterTypes;
            FilterView = (CollectionView)CollectionViewSource.GetDefaultView(filterView.ItemsSource);
            FilterView.SortDescriptions.Add(new SortDescription("Formatted_FilterName", ListSortDirection.Ascending));

            updatePromptWindow.MinHeight = updatePromptWindow.Height;
            updatePromptWindow.MinWidth = updatePromptWindow.Width;
        }

        private bool UserFilter(object obj)
        {
            return (obj as UpdateXMLObj).ShowProperty == true;
        }

        /// <summary>
        /// Clearing first makes the handler subtract every item and then add all visible ones, so
        /// with a filter active only the shown packages end up counted.
        /// </summary>
        private void AllButton(object sender, RoutedEventArgs e)
        {
            updateLogView.UnselectAll();
            updateLogView.SelectAll();
        }

        /// <summary>
        /// Selecting all first puts every visible item into the removed set, so the totals fall
        /// back through the handler's subtractions.
        /// </summary>
        private void NoneButton(object sender, RoutedEventArgs e)
        {
            updateLogView.SelectAll();
            updateLogView.UnselectAll();
        }

        private void StopButton(object sender, RoutedEventArgs e)
        {
            Settings.Default.AllowUpdates = 0;
            DialogResult = false;
        }

        private void SkipButton(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void UpdateButton(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Example: with no filter active, choosing filter A hides all packages, shows A's product
        /// line and sets the count to 1. Deselecting A hides that line, the count reaches 0, and
        /// every package is shown again.
        /// </summary>
        private void filterView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FilterFlag)
            {
                foreach (UpdateXMLObj item in ColUpdateInfo)
                {
                    item.ShowProperty = false;
                }
                FilterFlag = false;
            }

            foreach (ProductTypes item in e.RemovedItems)
            {
                item.SelectedProperty = false;
                foreach (UpdateXMLObj vds in ColUpdateInfo)
                {
                    if (item.FilterName == vds.ProductLine) vds.ShowProperty = false;
                }
                FilterCount--;
            }
            foreach (ProductTypes item in e.AddedItems)
            {
                item.SelectedProperty = true;

                foreach (UpdateXMLObj vds in ColUpdateInfo)
                {
                    if (item.FilterName == vds.ProductLine) vds.ShowProperty = true;
                }
                FilterCount++;
            }
            if (FilterCount == 0)
            {
                foreach (UpdateXMLObj item in ColUpdateInfo)
                {
                    item.ShowProperty = true;
                }
                FilterFlag = true;
            }
            // Needed so the view re-applies UserFilter after the ShowProperty changes above.
            CollectionViewSource.GetDefaultView(updateLogView.ItemsSource).Refresh();
        }

        /// <summary>
        /// Example: selecting packages of 10 and 20 bytes gives a size of 30 and a count of 2.
        /// Deselecting the 10-byte one leaves 20 and 1.
        /// </summary>
        private void updateLogView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (UpdateXMLObj item in e.RemovedItems)
            {
                item.SelectedProperty = false;
                AllDownloadSize -= item.RemoteFileSize;
                AllDownloadCount -= 1;
            }
            foreach (UpdateXMLObj item in e.AddedItems)
            {
                item.SelectedProperty = true;
                AllDownloadSize += item.RemoteFileSize;
                AllDownloadCount += 1;
            }

            // This test uses size, not count, so a selection made only of zero-size packages keeps
            // Update disabled.
            buttonUpdate.IsEnabled = AllDownloadSize != 0 ? true : false;
            AllDownload_textblock.Text = AutoUpdateClass.BytesToString(AllDownloadSize);
        }

        private void click_filterView(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// Opens Explorer on the XML folder, and only when that folder exists.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            string filePath = AutoUpdateClass.FolderXml;
            if (Directory.Exists(filePath))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    Arguments = filePath,
                    FileName = "explorer.exe"
                };

                Process.Start(startInfo);
            }
        }

     }
}
