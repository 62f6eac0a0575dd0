/*
 * Keeps local copies of device definition XML files and downloads missing ones from the server
 * that AutoUpdateClass.Server names. Lookups search three folders in order: application data, the
 * update folder, then the program folder. Downloads always go to the first folder. update compares
 * the server listing with local names and shows the window only if something is missing.
 * GetXmlFile builds a device's expected file name and downloads just that file when no folder has
 * it. Once shown, the window fetches the queued Files one by one, using the overall progress value
 * as index, and closes after the last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;

using ALVOTOR.Communication;
using ALVOTOR.Params;
using ALVOTOR.Tools;

namespace ALVOTOR.Params
{
    /// <summary>
    /// Interaction logic for XmlFiles.xaml
    /// </summary>
    public partial class XmlFiles : Window
    {
        /// <summary>
        /// Set by GetXmlFile and read by testXmlFile.
        /// </summary>
        public string fileName;
        /// <summary>
        /// Download queue for the window; update and GetXmlFile both clear and refill it before
        /// showing the window.
        /// </summary>
        List<FileData> Files = new List<FileData>();
        List<string> paths = new List<string>();

        public XmlFiles()
        {
            InitializeComponent();

            // paths[0] is the download target and is created when the window loads.
            paths.Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\VONSCH\VDS\xml\");
            // Definition files downloaded by the update check, before the ones shipped with the program.
            paths.Add(ALVOTOR.AutoUpdate.AutoUpdateClass.FolderXml);
            paths.Add(AppDomain.CurrentDomain.BaseDirectory + @"\xml\");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Files must be filled before the window is shown, since its count sets the number of
            // downloads.
            pbAll.Maximum = Files.Count;
            pbAll.Value = 0;
            Directory.CreateDirectory(paths[0]);

            download();
        }

        void download()
        {
            // pbAll.Value doubles as the index of the next file; DownloadCallback advances it.
            int item = (int)pbAll.Value;
            lbAll.Content = (item + 1).ToString() + "/" + pbAll.Maximum.ToString();

            // After the last file the window closes, which returns control from ShowDialog.
            if (item >= pbAll.Maximum)
            {
                Close();
                return;
            }

            string name = Files[item].Name;
            Uri url = new Uri(ALVOTOR.AutoUpdate.AutoUpdateClass.Server("https://www.xmlfiles.example/") + "xml/" + name);
            pbFile.Value = 0;
            lbFile.Content = name;
            using (var wc = new WebClient())
            {
                wc.DownloadFileCompleted += DownloadCallback;
                wc.DownloadProgressChanged += DownloadProgress;
                wc.DownloadFileAsync(url, paths[0] + name);
            }
        }

        void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            pbFile.Value = e.ProgressPercentage;
        }

        public void DownloadCallback(Object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download is deleted so testXmlFile cannot later find a partial
            // file; the chain continues with the next file either way.
            if (e.Cancelled || e.Error != null)
            {
                File.Delete(paths[0] + Files[(int)pbAll.Value].Name);
            }
            pbAll.Value++;
            download();
        }

        /// <summary>
        /// Errors from the listing request propagate to the caller, and the finally block still
        /// restores the cursor.
        /// </summary>
        public void update()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                List<FileData> local = getLocalList();
                List<FileData> web = getWebList();
                getList(local, web);
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }

            if (Files.Count > 0)
                ShowDialog();
        }

        /// <summary>
        /// Matches by name only, so a local file with a different size or date is not downloaded
        /// again.
        /// </summary>
        void getList(List<FileData> local, List<FileData> web)
        {
            Files.Clear();
            foreach (var w in web)
            {
                if (!inFilesList(local, w))
                    Files.Add(w);
            }
        }

        bool inFilesList(List<FileData> filesList, FileData file)
        {
            foreach (var l in filesList)
            {
                if (l.Name == file.Name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// When two folders hold the same name, the entry from the earlier folder is kept.
        /// </summary>
        List<FileData> getLocalList()
        {
            List<FileData> Files = new List<FileData>();

            foreach (var path in paths)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                if (!dirInfo.Exists)
                    continue;

                FileInfo[] di = dirInfo.GetFiles();
                foreach (var item in di)
                {
                    FileData fi = new FileData(item.Name, item.Length, item.LastWriteTime);
                    if (!inFilesList(Files, fi))
                        Files.Add(fi);
                }
            }
            return Files;
        }

        /// <summary>
        /// Expects lines of name;size;date;time. Lines with fewer fields, or that fail to parse,
        /// are dropped silently by the empty catch.
        /// </summary>
        List<FileData> getWebList()
        {
            List<FileData> Files = new List<FileData>();
            string[] lines;

            using (var wc = new WebClient())
            {
                var csv = wc.DownloadString(ALVOTOR.AutoUpdate.AutoUpdateClass.Server("https://xmlfiles.example/") + "xml/check.csv.php");
                lines = csv.Split('\n');
            }

            foreach (var line in lines)
            {
                try
                {
                    string[] items = line.Split(';');
                    if (items.Length < 4)
                        continue;

                    string name = items[0];
                    // Names with a directory part or invalid characters are rejected, because the
                    // name is appended to paths[0] when downloading.
                    if (name.Length == 0 || name == "." || name == ".." ||
                        name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                        Path.GetFileName(name) != name)
                        continue;

                    DateTime MyDateTime = DateTime.ParseExact(items[2] + " " + items[3], "yyyy-M-d H:m:s", CultureInfo.InvariantCulture);
                    Files.Add(new FileData(name, Int32.Parse(items[1]), MyDateTime));
                }
                catch
                { }
            }
            return Files;
        }

        /// <summary>
        /// Returns the first folder path that holds a readable fileName; opening a reader tests
        /// access, and any exception moves on to the next folder. Returns null when no folder has
        /// it.
        /// </summary>
        string testXmlFile()
        {
            foreach (var path in paths)
            {
                var myFile = path + fileName;

                try
                {
                    if (File.Exists(myFile))
                    {
                        using (var fs = new StreamReader(myFile))
                        { }
                        return myFile;
                    }
                }
                catch { }
            }

            return null;
        }

        public string GetXmlFile(DeviceDef dev)
        {
            // Version 2105 gives <File>_2_10x.xml: the whole thousands, then the next two digits;
            // the last digit is dropped, so versions 2100 to 2109 share one file.
            fileName = dev.File + "_" + (dev.Version / 1000).ToString() + "_" + (dev.Version % 1000 / 10).ToString("00") + "x.xml";

            string s = testXmlFile();
            if (s != null)
                return s;

            // Queues only this file, shows the download window, then searches again; null means
            // the download did not produce the file.
            Files.Clear();
            Files.Add(new FileData(fileName));
            ShowDialog();

            return testXmlFile();
        }
    }
}
