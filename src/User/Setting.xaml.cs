/*
 * Settings panel shown as an Item, offering a language choice and a button that opens the FTDI
 * diagnostics panel. The constructor fills the language list, starts the item's timer and sets its
 * icon. Choosing a language saves it and has the main window apply it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ALVOTOR.Tools;

namespace ALVOTOR.User
{
    public partial class Setting : Item
    {
        List<LanguageSet> languageList;

        public Setting()
        {
            InitializeComponent();
            ErrorClose = false; //cannot close

            languageList = new List<LanguageSet>();
            // The Name string is what gets saved as the Language setting, so renaming an entry
            // changes the stored value.
            languageList.Add(new LanguageSet() { Image = ToolFuncs.GetIcon("IcoSK"), Name = "Slovensky" });
            languageList.Add(new LanguageSet() { Image = ToolFuncs.GetIcon("IcoEN"), Name = "English" });
            ComboBox_Language.ItemsSource = languageList;

            Run = true;
            dispatcherTimer.Start();
            Image = ToolFuncs.GetIcon("IcoSettings16");
        }

        public override void SetLanguage()
        {
            // Reloads this panel's text in the current language from the SettingVDS key.
            file = ToolFuncs.GetText("SettingVDS");
        }

        private void ComboBox_Language_Selected(object sender, RoutedEventArgs e)
        {
            // The choice is stored, then the main window switches the language and calls
            // SetLanguage on panels such as this one.
            if (ComboBox_Language.SelectedItem is LanguageSet lang)
                ALVOTOR.Properties.Settings.Default.Language = lang.Name;
            MainWindow.AppWindow.SetLanguage();
        }

        private void Button_FTDI_Click(object sender, RoutedEventArgs e)
        {
            // Each click adds a new DiagFtdi panel to the main window.
            MainWindow.AppWindow.AddItem(new DiagFtdi());
        }
    }

    /// <summary>
    /// potrebne pre prehled o zmene jazyka
    /// </summary>
    public class LanguageSet
    {
        public ControlTemplate Image { get; set; }
        public string Name { get; set; }
    }


}
