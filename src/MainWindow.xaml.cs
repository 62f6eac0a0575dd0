/*
 * Hosts the application's pages as tabs in tcMain, where a trailing tab always stays last and is
 * never left selected, so each page is inserted just before it. Construction publishes the window
 * through a static property, applies the language, sets the title from the executable's product
 * version, optionally runs an update check and opens a search page. Device pages are reused by
 * matching their first DeviceDef, and GetDevices gathers distinct definitions from all open pages.
 * Closing is cancelled and replaced by an asynchronous pass that asks each page to close, last to
 * first, and shuts down only if every page agrees.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ALVOTOR.Params;
using ALVOTOR.Tools;
using ALVOTOR.User;

namespace ALVOTOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor before InitializeComponent, so it refers to the most recently
        /// constructed window.
        /// </summary>
        public static MainWindow AppWindow { get; private set; }

        public MainWindow()
        {
            AppWindow = this; //nastaví sa okno v aplikácii
            InitializeComponent();
            SetLanguage();//nastavenie jazyku
            //nastavenie titulku
            System.Reflection.Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo file = System.Diagnostics.FileVersionInfo.GetVersionInfo(thisExe.Location);
            // Only the major and minor parts are shown; for example, major 2 and minor 5 give the
            // product name followed by " 2.5".
            this.Title = file.ProductName + " " + file.ProductMajorPart.ToString() + "."+ file.ProductMinorPart.ToString();

            //kontrola, či je možné overiť update
            if (Properties.Settings.Default.AllowUpdates == 1)
            {
              AutoUpdate.AutoUpdateClass update = new AutoUpdate.AutoUpdateClass();
              update.AutoUpdateHandle(true, false);
            }
            // The search page is added after SetLanguage, so AddItem applies the language that was
            // just chosen.
            AddItem(new ALVOTOR.User.Search());
        }

        public void AddItem(Item page)
        {            
            // Pages that failed while being built flag ErrorClose and get no tab.
            if (!page.ErrorClose)
            {
                // Inserting at Count - 1 keeps the trailing tab last; with three tabs the page
                // goes to index 2 and the trailing tab moves to index 3.
                tcMain.Items.Insert(tcMain.Items.Count - 1, page.TabPage);
                tcMain.SelectedItem = page.TabPage;
                page.SetLanguage();
            }
        }

        public TabItem GetActual()
        { return tcMain.SelectedItem as TabItem; }

        public void SetActual(TabItem item)
        { tcMain.SelectedItem = item; }

        public void AddDevice(DeviceDef def, string name = null)
        {
            if (def == null) return;
            if (ParamsColection.CreateParam(def) == null) return;//nemôže sa prečítať definícia, končím
            Device page = new Device();
            page.AddDevice(def);
            // An explicit name wins; otherwise the title is the definition's full name.
            if (name != null) page.Title = name; else page.Title = def.GetFullName(true);
            AddItem(page);
        }

        public void OpenDevice(DeviceDef def)
        {
            TabItem result = null;
            foreach (TabItem item in tcMain.Items)
            {
                if (item.Content is Device)
                {
                    Device device = item.Content as Device;
                    // Only the first entry of each Device page's devices is compared, so a page
                    // that shows def at another position does not count and a new page is opened.
                    if (device.devices[0] == def)
                    {
                        result = item;
                        break;
                    }
                }
            }
            if (result != null) tcMain.SelectedItem = result;
            else AddDevice(def);
        }

        public SortedList<string, DeviceDef> GetDevices()
        {
            SortedList<string, DeviceDef> result = new SortedList<string, DeviceDef>();
            foreach (TabItem tab in tcMain.Items)
            {
                if (tab.Content is Item)
                {
                    Item item= tab.Content as Item;                    
                    foreach (DeviceDef def in item.devices)
                    {
                        // The first definition in tab order wins: a later one is skipped if it is
                        // the same object or shares its full name. The keys keep the result sorted
                        // by full name.
                        if (!result.ContainsValue(def) && !result.ContainsKey(def.GetFullName(true)))
                            result.Add(def.GetFullName(true), def);
                    }
                }
            }
            return result;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is always cancelled here. The real exit is Shutdown in DialogsBeforeExit,
            // which is scheduled on the UI synchronization context so its dialogs run on the UI
            // thread after this handler returns.
            e.Cancel = true;
            var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            var cancellationToken = new CancellationToken();
            Task.Factory.StartNew(DialogsBeforeExit, cancellationToken, TaskCreationOptions.None, scheduler);
        }

        private async void DialogsBeforeExit()
        {
            // Starting at Count - 2 skips the trailing tab. A false result from any page stops the
            // loop, leaving the window open with settings unsaved.
            for (int i = (tcMain.Items.Count - 2); i >= 0; i--)
            {
                if (!await ((Item)((ClosableTab)tcMain.Items[i]).Content).Close()) return;
            }
                            
            Properties.Settings.Default.Save();
            Application.Current.Shutdown();
        }

        public void SetLanguage()
        {
            ResourceDictionary languageDictionary = new ResourceDictionary();
            // Any value other than "English" falls back to the Slovak resources and the "SKK"
            // code.
            if (Properties.Settings.Default.Language.Equals("English"))
            {
                languageDictionary.Source = new Uri("\\Resources\\Lang_EN.xaml", UriKind.Relative);
                ParamsColection.lang = "ENG";
            }
            else
            {
                languageDictionary.Source = new Uri("\\Resources\\Lang_SK.xaml", UriKind.Relative);
                ParamsColection.lang = "SKK";
            }              
            
            // Earlier language dictionaries are not removed. In WPF the most recently merged
            // dictionary takes precedence, so the newest language wins.
            Application.Current.Resources.MergedDictionaries.Add(languageDictionary);
            foreach (TabItem tab in tcMain.Items)
            {
                if (tab.Content is Item)
                {
                    Item item = tab.Content as Item;
                    item.SetLanguage();
                }
            }               
        }

        private void tcMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tcMain.Items.Count <= 1) return;
            // Selecting the trailing tab redirects to the tab before it. That assignment raises
            // this event again with the corrected selection.
            if (tcMain.SelectedIndex == tcMain.Items.Count - 1)
                tcMain.SelectedIndex = tcMain.Items.Count - 2;
            foreach (TabItem tab in tcMain.Items)
            {
                if (tab.Content is Item)
                {
                    Item item = tab.Content as Item;
                    // Only the page whose content is currently displayed becomes Active, and every
                    // page then refreshes through ChangeState.
                    item.Active = (tcMain.SelectedContent == item);
                    item.ChangeState();
                }
            }
        }
    }
}
