using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ALVOTOR.Properties;
using ALVOTOR.Tools;

namespace ALVOTOR.AutoUpdate
{
    /// <summary>
    /// Interaktionslogik für UpdateProgressBar.xaml
    /// </summary>
    public partial class UpdateProgressBar : Window
    {
        int numOfFilesDownloaded = 0;           // how many files have been downloaded so far in this session
        long totalDownloadSize = 0;             // total number of bytes to be downloaded, per folder
        WebClient client = null;

        double numBytesDownloaded = 0;          // how many bytes have been downloaded
        double numTotalBytes = 0;               // total number of bytes to be downloaded
        int lastUpdateDownloadedSize = 0;       // how many bytes in total had been downloaded after the last speed check   

        public bool cancelFlag = false;         // cancels the Download
        public DateTime timeLastChange = DateTime.Now;  // for the speed check
        public long downloadSpeed = 0;          // stores downloadspeed

        
        //UpdateXMLObj() details all components, Size, Name, Description and Download URL
        public UpdateProgressBar(ObservableCollection<UpdateXMLObj> colUpdateInfo, long _allDownloadSize, long allDownloadCount, string folderXml)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            // set some info here
            totalDownloadSize = _allDownloadSize;
            numberOfFiles_max.Text = allDownloadCount.ToString();
            amountOfData_max.Text = AutoUpdateClass.BytesToString(totalDownloadSize);

            // The constructor cannot await, so the download starts here and keeps running on the
            // UI thread after the constructor returns.
            DownloadHandler(colUpdateInfo, folderXml); // download process all selected files
        }

        #region  Download
        /// <summary>
        /// Runs all downloads, then closes the window by setting DialogResult: false on an
        /// exception or a cancel, true otherwise.
        /// </summary>
        async void DownloadHandler(ObservableCollection<UpdateXMLObj> colUpdateInfo, string folderXml)
        {
            try
            {
                await Download(colUpdateInfo, folderXml);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                cancelFlag = true;
                this.DialogResult = false;
            }
            finally
            {
                client?.Dispose();
                // The delay makes this method yield before DialogResult is set. With an empty
                // list, nothing is set while the constructor is still running.
                await Task.Delay(100);
                // DialogResult is null while the dialog is open. A false already set by the catch
                // or by CancelButton is kept.
                if (this.DialogResult != false) this.DialogResult = !cancelFlag;
            }
        }

        /// <summary>
        /// Downloads the selected items one after another into folderXml. After any item, a set
        /// cancelFlag ends the loop.
        /// </summary>
        async Task<Task> Download(ObservableCollection<UpdateXMLObj> colUpdateInfo, string folderXml)
        {
            client = new WebClient(); // the download client
            int index = 0;
            string filePath = "";

            foreach (UpdateXMLObj item in colUpdateInfo)
            {
                // index advances once per iteration and a cancel returns, so colUpdateInfo[index]
                // is always the same element as item.
                if (colUpdateInfo[index].SelectedProperty == true)
                {
                    filePath = GetPathInFolder(folderXml, colUpdateInfo[index].FileName);

                    FileInfoLabel.Text = colUpdateInfo[index].FileName; //filename in download progress bar

                    // This package is the application itself. It is saved to the temp folder as
                    // the executable, and client_VDSCompleted installs it once the download
                    // finishes.
                    if (colUpdateInfo[index].FileName == "CYRETEC Drive Studio 4")
                    {
                        //install the new application once its download has completed
                        client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_VDSCompleted);
                        filePath = AutoUpdateClass.FolderAppTemp + "ALVOTOR.exe";
                    }
                    //sets progress bar value with (bytes_received / bytes_total)
                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                    //count the finished file once the download is completed
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);

                    //the actual download happens here; Cancel aborts it and the partial file is removed below
                    try { await client.DownloadFileTaskAsync(new Uri(colUpdateInfo[index].DownloadURL), filePath); }
                    catch (Exception) when (cancelFlag) { }
                }

                // This is checked after every item, selected or not. filePath still holds the last
                // file that was started.
                if (cancelFlag == true)
                {
                    if (File.Exists(filePath))
                    {
                        // A file whose length matches RemoteFileSize is complete, so it is kept.
                        if (new FileInfo(filePath).Length != colUpdateInfo[index].RemoteFileSize)
                        {
                            // cancel and remove file previously finished if StopFlag is true
                            File.Delete(filePath);
                        }
                    }
                    client.CancelAsync();
                    client.Dispose();

                    return Task.CompletedTask;
                }
                else
                {
                    index++;
                }
            }
            return Task.CompletedTask;
        }

        // builds the local path of a package and makes sure it stays inside the download folder
        private static string GetPathInFolder(string folder, string fileName)
        {
            // folder must end with a separator. Otherwise the name is glued to the folder name,
            // e.g. "C:\dl" + "a.zip" gives "C:\dla.zip", which fails the check below and throws.
            string combined = folder + fileName;
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            // An empty folder resolves against the current directory.
            string full = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(".", fileName ?? "") : combined);
            // A name leaving the folder, e.g. "..\x.exe", throws. So does a name that resolves to
            // the folder itself, where both lengths are equal.
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || full.Length == baseFull.Length)
                throw new InvalidOperationException("Invalid file name: " + fileName);
            return combined;
        }
        #endregion

        #region Handler
        /// <summary>
        /// Installs the downloaded executable. It kills other running instances and writes a
        /// VBScript and a batch file to the temp folder. It then starts them and kills the current
        /// process.
        /// </summary>
        void client_VDSCompleted(object sender, AsyncCompletedEventArgs e)
        {

            // The exe file name of the running app. The batch script uses it both to find the
            // process and as the file to replace.
            string VDS_Name = AppDomain.CurrentDomain.FriendlyName;

            if (e.Cancelled == true)
            {
                cancelFlag = true;
            }
            else if (e.Error != null)
            {
                cancelFlag = true;
            }
            else if (cancelFlag == false)
            {
                try
                {
                    // Process list of processes running from second app name and then closes them
                    List<Process> ls = new List<Process>(Process.GetProcessesByName("ALVOTOR"));
                    // Get running process for current App
                    Process CurrentProcess = Process.GetCurrentProcess();
                    // The current process is taken out of the list so it survives until the
                    // scripts are written. Ids are unique, so the loop stops at the first match.
                    for (int i = 0; i < ls.Count; i++)
                    {
                        // Compares lists either proccess is running of current App, then removes them 
                        if (ls[i].Id.Equals(CurrentProcess.Id))
                        {
                            ls.Remove(ls[i]);
                            break;
                        }
                    }
                    // Kill running Tasks
                    foreach (Process p in ls)
                        p.Kill();





                    // I need to start the batch script in hidden mode without seeing the black console that appears for half a second
                    // I found a solution at https://stackoverflow.com/a/2301698

                    // Define FileStream and use it for creating script file at program temp folder
                    FileStream fs = new FileStream(AutoUpdateClass.FolderAppTemp + "update_hidden.vbs", FileMode.Create, FileAccess.Write,
                        FileShare.Read);
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);   // code page 1252 is not built into .NET
                    // The VBScript is written in code page 1252, so only characters of that code
                    // page survive in the paths.
                    StreamWriter ws = new StreamWriter(fs, Encoding.GetEncoding(1252));
                    // Write the script that runs the batch file hidden
                    ws.WriteLine("Set objShell = CreateObject(\"WScript.Shell\")");
                    // The tripled quotes put the path in quotes inside the script, so spaces work.
                    // 0 hides the window, and False starts the batch without waiting.
                    ws.WriteLine("objShell.Run \"\"\"" + AutoUpdateClass.FolderAppTemp + "update.bat\"\"\", 0, False");
                    // Empty the get, flushes it.
                    ws.Flush();
                    // Close it for any communication
                    ws.Close();


                    // Define FileStream and use it for updating from different directory than Application
                    fs = new FileStream(AutoUpdateClass.FolderAppTemp + "update.bat", FileMode.Create, FileAccess.Write,
                        FileShare.Read);
                    ws = new StreamWriter(fs, new UTF8Encoding(true));

                    // Write bacth script
                    ws.WriteLine("@echo off");
                    // Polls every 5 seconds while tasklist shows a process containing this name,
                    // case-insensitively. The loop ends once the current process has killed
                    // itself.
                    ws.WriteLine(":waitloop > nul");
                    ws.WriteLine("tasklist | find /i \"" + VDS_Name + "\" > nul");
                    ws.WriteLine("if %errorlevel%==0 (");
                    ws.WriteLine("    timeout /t 5 /nobreak > nul");
                    ws.WriteLine("    goto waitloop");
                    ws.WriteLine(") else (");
                    // The move happens only after the old executable has exited, since a running
                    // exe cannot be overwritten.
                    ws.WriteLine("    move \"" + AutoUpdateClass.FolderAppTemp + "ALVOTOR.exe\" \"" + AutoUpdateClass.FolderApp + VDS_Name + "\"");
                    ws.WriteLine("    start \"\" \"" + AutoUpdateClass.FolderApp + VDS_Name + "\"");
                    ws.WriteLine("    del \"" + AutoUpdateClass.FolderAppTemp + "update_hidden.vbs\"");
                    // %~f0 is the batch file's own full path, so it deletes itself last.
                    ws.WriteLine("    del \"%~f0\"");
                    ws.WriteLine(")");
                    ws.WriteLine("exit /b");

                    // Empty the get, flushes it.
                    ws.Flush();
                    // Close it for any communication
                    ws.Close();
                    // Start the batch file that was created
                    Process.Start(new ProcessStartInfo(AutoUpdateClass.FolderAppTemp + "update_hidden.vbs") { UseShellExecute = true });
                    // Close it current process
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    if (File.Exists(AutoUpdateClass.FolderAppTemp + "ALVOTOR.exe_old")) File.Move(AutoUpdateClass.FolderAppTemp + "ALVOTOR.exe_old", AutoUpdateClass.FolderAppTemp + VDS_Name);
                    // Any failure during install ends the dialog with false.
                    cancelFlag = true;
                }
            }
        }


        /// <summary>
        /// Unsubscribes itself, so each per-file subscription fires once. It runs on cancel and
        /// error too. numTotalBytes is the last size seen for the file just finished.
        /// </summary>
        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            client.DownloadFileCompleted -= new AsyncCompletedEventHandler(client_DownloadFileCompleted);
            numBytesDownloaded += numTotalBytes;
            numOfFilesDownloaded++;
            numberOfFiles_min.Text = numOfFilesDownloaded.ToString();
        }

        /// <summary>
        /// Example: 3725 gives "1 Hour, 2 Minute, 5 Second", with the words from GetText. Hours are
        /// total hours, so 90000 gives 25. Seconds always appear for input of 0 or more.
        /// </summary>
        public static string FormatDurationSeconds(int seconds)
        {
            TimeSpan t = TimeSpan.FromSeconds(seconds);

            string answer = "";
            if (t.TotalHours >= 1) answer += (int)t.TotalHours + " " + ToolFuncs.GetText("Hour") + ", ";
            if (t.TotalMinutes >= 1) answer += t.Minutes + " " + ToolFuncs.GetText("Minute") + ", ";
            if (t.TotalSeconds >= 0) answer += t.Seconds + " " + ToolFuncs.GetText("Second");

            return answer;
        }

        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            
            // One subscription is removed here and added back at the end, so the count of
            // subscriptions is unchanged afterwards.
            client.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);

            double bytesIn = double.Parse(e.BytesReceived.ToString()); // bytes downloaded yet per file
            // TotalBytesToReceive is -1 when the server sends no length. The guard below then
            // shows 0 %.
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString()); // bytes total per file

            double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0; // percentage per file, 0 while the size is unknown

            // set progress bar and progress text
            singleFileProgress_bar.Value = int.Parse(Math.Truncate(percentage).ToString());
            singleFileProgress_text.Text = Math.Truncate(percentage).ToString() + " %";
            // Max keeps the received count when the total is unknown, so completion adds the real
            // size.
            numTotalBytes = Math.Max(totalBytes, bytesIn);

            //sums up number of downloaded bytes per folder and bytes downloaded of current file
            double bytesInTotal = numBytesDownloaded + bytesIn;
            double totalBytesDouble = double.Parse(totalDownloadSize.ToString());
            percentage = totalBytesDouble > 0 ? bytesInTotal / totalBytesDouble * 100 : 0;

            // set progress bar and progress text
            multiFileProgress_bar.Value = int.Parse(Math.Truncate(percentage).ToString());
            multiFileProgress_text.Text = Math.Truncate(percentage).ToString() + " %";
            amountOfData_min.Text = AutoUpdateClass.BytesToString(long.Parse(bytesInTotal.ToString()));

            // calculate speed
            DateTime now = DateTime.Now;
            TimeSpan span = now - timeLastChange;
            Double secondsSinceLastUpdate = span.TotalSeconds;
            // Speed and remaining time are recomputed at most once per second. In between, the
            // last speed stays shown.
            if (secondsSinceLastUpdate >= 1)
            {
                int bytesDifference = (int)(bytesInTotal - lastUpdateDownloadedSize);
                // Example: 2,000,000 bytes in 2 seconds gives 1,000,000 bytes per second.
                downloadSpeed = (int)Math.Floor(bytesDifference / secondsSinceLastUpdate); // [Bytes/second]

                //estimated time
                double estimatedTime = (totalDownloadSize - bytesInTotal) / downloadSpeed;
                Estimated.Text = FormatDurationSeconds((int)estimatedTime);

                //save status for the next speed calculation
                lastUpdateDownloadedSize = (int)bytesInTotal;
                this.timeLastChange = now;

            }
            speedInBytes.Text = AutoUpdateClass.BytesToString(downloadSpeed); // set downloadspeed

            client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
        }

        #endregion
        #region ButtonHandler

        /// <summary>
        /// The flag is set before CancelAsync. The exception from the awaited download then passes
        /// the when (cancelFlag) filter and is swallowed. The false DialogResult is kept by
        /// DownloadHandler.
        /// </summary>
        private void CancelButton(object sender, RoutedEventArgs e)
        {
            cancelFlag = true;
            client?.CancelAsync();
            DialogResult = false;
        }

        #endregion
    }
}
