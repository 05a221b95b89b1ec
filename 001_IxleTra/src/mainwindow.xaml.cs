/*
 * Lists attached disk drives whose model starts with a fixed prefix, shows the movie clip
 * directories on the chosen drive and exports the selected clips to a folder as numbered .dng
 * files. The constructor relaunches the program elevated when it is not run as administrator.
 * Otherwise it builds the GUI, the export worker, the drive list and a WMI watcher. Watcher events
 * arrive off the UI thread and are marshalled through the Dispatcher to add or remove drives.
 * Selecting a drive creates or reuses a cached M43DiskWrapper. Exporting hands that wrapper, the
 * target folder and the selected clips to a BackgroundWorker, which reports progress and opens the
 * folder when it succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using M43RawLibrary;
using MessageBox = System.Windows.MessageBox;

namespace IxleTra
{
    /// <summary>
    /// One row of the clip list: a directory on the drive, with its frame count and frame rate.
    /// </summary>
    class MovieClip
    {
        public string Name { get; set; }
        public uint Frames { get; set; }
        public double FPS { get; set; }
        /// <summary>
        /// Length in seconds, or 0 when FPS is not positive; e.g. 240 frames at 24 FPS give 10.
        /// </summary>
        public double Time
        {
            get
            {
                return FPS > 0 ? (Frames/FPS) : 0;
            }
        }
    }
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// _exportWorker is created once and reused for every export. _mewWatcher reports drive
        /// arrivals and removals.
        /// </summary>
        private BackgroundWorker _exportWorker;
        private ManagementEventWatcher _mewWatcher;
        private readonly About _about;
        // DiskWrapper cache
        private Dictionary<string, M43DiskWrapper> _diskDict;
        /// <summary>
        /// Used with Dispatcher.Invoke, which runs the handler on the UI thread with the DeviceID
        /// as its only argument.
        /// </summary>
        private delegate void DevicePluggedIn(string drive);
        private delegate void DevicePluggedOut(string drive);

        #region Win32 API
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        #endregion

        #region Constants

        /// <summary>
        /// Same drag constants as in About: a press treated as a title-bar press starts a window
        /// move.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        #endregion

        #region Constructor
        /// <summary>
        /// When the process is not elevated, it starts a new copy with the shell's runas verb and
        /// shuts this one down before any control is built. The setup below therefore runs only as
        /// administrator.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // check admin permission
                var identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    var principal = new WindowsPrincipal(identity);
                    var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    if (!isAdmin)
                    {
                        // restart with admin permission
                        var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().CodeBase)
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        // Declining the elevation prompt makes Process.Start throw, which shows
                        // the message; the process still shuts down afterwards.
                        try
                        {
                            Process.Start(info);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(
                                "Sorry, but I don't seem to be able to start this program with administrator rights!");
                        }

                        // just shutdown current session.
                        Application.Current.Shutdown();
                        // Returning skips all setup, so _about stays null in this instance, which
                        // is shutting down.
                        return;
                    }
                }

                // Order matters. Controls exist only after InitializeComponent, and the worker
                // must exist before any export. _diskDict must exist before PrepareDevices selects
                // a drive, because deviceCombo_SelectionChanged reads it.
                InitializeComponent();
                _about = new About();
                PrepareGui();
                PrepareExportWorker();
                _diskDict = new Dictionary<string, M43DiskWrapper>();
                PrepareDevices();
                PrepareWatcher();
            }
            catch (Exception ex)
            {
                // Any setup failure, such as a WMI error, is only shown as a message, and the
                // window stays partly set up.
                MessageBox.Show(ex.Message);
            }

        }
        #endregion

        #region Preparation
        private void PrepareGui()
        {
            exportGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Subscribes to WMI creation, deletion and modification events for Win32_DiskDrive, polled
        /// every second. The handler runs on a WMI thread, not the UI thread.
        /// </summary>
        private void PrepareWatcher()
        {
            var wqlEventQuery = new WqlEventQuery
            {
                EventClassName = "__InstanceOperationEvent",
                WithinInterval = new TimeSpan(0, 0, 1),
                Condition = @"TargetInstance ISA 'Win32_DiskDrive'"
            };
            var scope = new ManagementScope(@"root\CIMV2") { Options = { EnablePrivileges = true } };
            _mewWatcher = new ManagementEventWatcher(scope, wqlEventQuery);
            _mewWatcher.EventArrived += mewWatcher_EventArrived;
            _mewWatcher.Start();
        }

        /// <summary>
        /// Rebuilds the drive list from a fresh WMI query and keeps only drives whose model starts
        /// with BRIREREL. It then selects the first drive so that its clips load.
        /// </summary>
        private void PrepareDevices()
        {
            // update local device combo
            ManagementObjectCollection moc;
            using (var mos = new ManagementObjectSearcher("Select * From Win32_DiskDrive"))
            {
                moc = mos.Get();
            }

            deviceCombo.Items.Clear();
            foreach (var mo in moc)
            {
                var item = new DiskDrive((string)mo.GetPropertyValue("DeviceID"),
                                    (string)mo.GetPropertyValue("Model"),
                                    (string)mo.GetPropertyValue("InterfaceType"),
                                    (string)mo.GetPropertyValue("SerialNumber"));
                if (item.Model.StartsWith("BRIREREL"))
                {
                    deviceCombo.Items.Add(item);

                }
            }

            if (deviceCombo.Items.Count > 0)
            {
                deviceCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Progress and cancellation are both enabled: ExportWorker_Do reports after each file and
        /// checks CancellationPending before each file.
        /// </summary>
        private void PrepareExportWorker()
        {
            _exportWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _exportWorker.DoWork += ExportWorker_Do;
            _exportWorker.RunWorkerCompleted += ExportWorker_Completed;
            _exportWorker.ProgressChanged += ExportWorker_Progress;
        }
        #endregion

        #region Events
        /// <summary>
        /// Each event carries TargetInstance as an embedded object. Other properties either fail
        /// the cast to ManagementBaseObject or are null, and are skipped. Once an embedded object
        /// shows a SCSI or USB interface, a creation event goes to OnDevicePluggedIn and a deletion
        /// event to OnDevicePluggedOut. Modification events are ignored.
        /// </summary>
        private void mewWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            var containsUsb = false;
            foreach (PropertyData pd in e.NewEvent.Properties)
            {
                ManagementBaseObject obj;
                try
                {
                    obj = (ManagementBaseObject)pd.Value;

                }
                catch (Exception)
                {
                    continue;
                }
                if (obj != null)
                {
                    foreach (PropertyData pdSub in obj.Properties)
                    {
                        Console.WriteLine("Property Name:{0}, value:{1}", pd.Name, pd.ToString());
                    }
                    // containsUsb is never reset, so a match on one embedded object also holds for
                    // the later properties of the same event.
                    if (obj.Properties.Cast<PropertyData>().Any(pdDataSub => pdDataSub.Name == "InterfaceType" && (pdDataSub.Value.ToString() == "SCSI" || pdDataSub.Value.ToString() == "USB")))
                    {
                        containsUsb = true;
                    }
                    if (containsUsb)
                    {
                        if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                        {
                            Console.WriteLine("USB was plugged in{0}", obj.Properties["DeviceID"].Value);
                            // Dispatcher.Invoke blocks this WMI thread until the UI thread has
                            // handled the drive.
                            Dispatcher.Invoke(new DevicePluggedIn(OnDevicePluggedIn), obj.Properties["DeviceID"].Value.ToString());
                        }
                        else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                        {
                            Console.WriteLine("USB was plugged out{0}", obj.Properties["DeviceID"].Value);
                            Dispatcher.Invoke(new DevicePluggedOut(OnDevicePluggedOut), obj.Properties["DeviceID"].Value.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores a DeviceID that is already listed, so repeated creation events add no duplicate.
        /// Otherwise it queries WMI again and adds the drive only if its model has the expected
        /// prefix. The new drive is not selected.
        /// </summary>
        void OnDevicePluggedIn(string drive)
        {
            if (deviceCombo.Items.Cast<DiskDrive>().Any(item => item.DeviceID == drive))
            {
                return;
            }
            // new device
            ManagementObjectCollection moc;
            using (var mos = new ManagementObjectSearcher("Select * From Win32_DiskDrive"))
            {
                moc = mos.Get();
            }
            foreach (var mo in moc)
            {
                if (mo.GetPropertyValue("DeviceID").ToString() == drive)
                {
                    // found the drive
                    var item = new DiskDrive((string)mo.GetPropertyValue("DeviceID"),
                        (string)mo.GetPropertyValue("Model"),
                        (string)mo.GetPropertyValue("InterfaceType"),
                        (string)mo.GetPropertyValue("SerialNumber"));
                    if (item.Model.StartsWith("BRIREREL"))
                    {
                        deviceCombo.Items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// The loop returns as soon as it removes the entry, so the foreach never continues over
        /// the changed Items collection. The cached wrapper is dropped too, so a drive that is
        /// plugged in again gets a new one.
        /// </summary>
        void OnDevicePluggedOut(string drive)
        {
            foreach (DiskDrive item in deviceCombo.Items)
            {
                if (item.DeviceID == drive)
                {
                    // during an export the combo is disabled, so its selection is the disk being exported
                    if (item == deviceCombo.SelectedItem)
                    {
                        // CancelAsync only sets a flag; the worker stops before its next file.
                        _exportWorker.CancelAsync();
                    }
                    deviceCombo.Items.Remove(item);
                    try
                    {
                        _diskDict.Remove(drive);

                    }
                    catch (KeyNotFoundException)
                    {
                        return;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Reads the disk wrapper, target folder and selected clips from the dictionary built in
        /// OnExportButtonClick. Result is set to the folder first, so ExportWorker_Completed can
        /// open it. A cancel request or a null file read ends the run with e.Cancel set.
        /// </summary>
        private void ExportWorker_Do(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var disk = (M43DiskWrapper) ((Dictionary<string, object>) e.Argument)["disk"];
            var folder = (string)((Dictionary<string, object>) e.Argument)["folder"];
            var movieClips = (IList) ((Dictionary<string, object>) e.Argument)["movieClips"];
            var clipCount = movieClips.Count;
            var clipsDone = 0;

            e.Result = folder;

            foreach(MovieClip item in movieClips)
            {
                // Picks an unused folder name: if folder\A and folder\A_1 exist, clip A goes to
                // folder\A_2.
                var clipPath = folder + @"\" + item.Name;
                var idx = 1;
                var clipFolder = clipPath;
                while (Directory.Exists(clipFolder))
                {
                    clipFolder = clipPath + "_" + idx;
                    idx++;
                }
                // A clip name that resolves outside the chosen folder, e.g. one containing .., is
                // skipped but still counted as done for progress.
                if (!IsInsideFolder(folder, clipFolder))
                {
                    clipsDone++;
                    continue;
                }
                Directory.CreateDirectory(clipFolder);
                var dir = disk.DirectoryNamed(item.Name);
                // Writes files 0 to max-1, matching the Frames count shown in the clip list.
                var max = dir.fileCount() - 1;
                for (var k = 0; k < max; k++)
                {
                    if(worker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    var data = dir.FileDataAt(k);
                    if(data == null)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // Frame numbers are zero-padded to six digits; e.g. frame 42 of clip A becomes
                    // A_000042.dng.
                    var filePath = $"{clipFolder}\\{item.Name}_{k:D6}.dng";
                    if (!IsInsideFolder(clipFolder, filePath))
                    {
                        continue;
                    }
                    using (var f = File.Open(filePath, FileMode.OpenOrCreate))
                    {
                        f.Write(data, 0, data.Length);
                    }
                    // Integer percentage over all clips. With 2 clips of 100 frames each, frame 50
                    // of the second clip gives (1*100+50)*100/(100*2) = 75.
                    var progressPercentage = (clipsDone*max + k) *100/ (max * clipCount);
                    try
                    {
                        // A failed progress report is ignored so the export continues.
                        worker.ReportProgress(progressPercentage, $"{item.Name} | {k}");

                    }
                    catch (Exception)
                    {
                    }
                }
                clipsDone++;
            }

        }

        /// <summary>
        /// Makes both paths absolute and gives the base exactly one trailing separator, so C:\out
        /// accepts C:\out\A but not C:\outside\A. The match ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on the UI thread after success, cancellation or an exception. The UI is restored in
        /// every case, and only a successful run opens the folder through the shell.
        /// </summary>
        private void ExportWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            exportGrid.Visibility = Visibility.Hidden;
            EnableUi();

            // Checked before e.Result is read, because reading Result throws when the worker
            // failed or was cancelled.
            if (e.Cancelled || e.Error != null)
            {
                return;
            }
            try
            {
                var path = (string) e.Result;
                Process.Start(path);

            }
            catch (InvalidOperationException)
            {
                
            }
        }

        /// <summary>
        /// UserState is the "name | frame" text built in ExportWorker_Do.
        /// </summary>
        private void ExportWorker_Progress(object sender, ProgressChangedEventArgs e)
        {
            exportInfo.Content = e.UserState;
            progressBar.Value = e.ProgressPercentage;
            exportInfo2.Content = $"{e.ProgressPercentage}%";
        }

        /// <summary>
        /// Returns silently when no drive or clip is selected, when the folder dialog is not
        /// confirmed, or when the drive has no cached wrapper yet.
        /// </summary>
        private void OnExportButtonClick(object sender, RoutedEventArgs e)
        {
            if (deviceCombo.SelectedItem == null)
            {
                return;
            }

            if (movieClipListView.SelectedItems.Count == 0)
            {
                return;
            }
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            var result = dlg.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var item = (DiskDrive)deviceCombo.SelectedItem;
            M43DiskWrapper disk;
            try
            {
                disk = _diskDict[item.DeviceID];
            }
            catch (KeyNotFoundException)
            {
                return;
            }

            // disable ui during exporting
            DisableUi();
            exportGrid.Visibility = Visibility.Visible;
            exportInfo.Content = "Starting...";
            exportInfo2.Content = "--:--";

            // The live SelectedItems collection is handed to the worker; the disabled list keeps
            // it from changing during the export.
            _exportWorker.RunWorkerAsync(new Dictionary<string, object> { { "disk", disk }, { "folder", dlg.SelectedPath }, { "movieClips", movieClipListView.SelectedItems } });
        }

        /// <summary>
        /// Also disables close and refresh, so neither the window nor the drive list changes while
        /// the worker runs.
        /// </summary>
        private void DisableUi()
        {
            deviceCombo.IsEnabled = false;
            movieClipListView.IsEnabled = false;
            exportButton.IsEnabled = false;
            closeButton.IsEnabled = false;
            refreshButton.IsEnabled = false;
        }

        /// <summary>
        /// Called from ExportWorker_Completed whatever the outcome.
        /// </summary>
        private void EnableUi()
        {
            deviceCombo.IsEnabled = true;
            movieClipListView.IsEnabled = true;
            exportButton.IsEnabled = true;
            closeButton.IsEnabled = true;
            refreshButton.IsEnabled = true;
        }
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // do nothing currently
        }
        #endregion

        #region Mouse Event
        /// <summary>
        /// Same drag as in About: ReleaseCapture, then a simulated caption press moves the
        /// borderless window.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton == MouseButtonState.Pressed)
            {
                // Start Move Drag
                ReleaseCapture();
                WindowInteropHelper helper = new WindowInteropHelper(this);
                SendMessage(helper.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }
        #endregion

        #region Close Button Event
        /// <summary>
        /// Shuts the whole application down, not just this window.
        /// </summary>
        private void OnCloseButtonClicked(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        #endregion

        private void movieClipListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Empties the clip list when nothing is selected, e.g. after the selected drive is
        /// removed. Otherwise it reuses or creates the cached M43DiskWrapper for the DeviceID. Each
        /// name from DirectoryNameList then becomes a clip with fileCount() - 1 frames and the
        /// directory's frame rate.
        /// </summary>
        private void deviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (deviceCombo.SelectedItem == null)
            {
                movieClipListView.Items.Clear();
                return;
            }
            var item = (DiskDrive)deviceCombo.SelectedItem;
            var devId = item.DeviceID;
            // update list
            M43DiskWrapper disk;
            try
            {
               disk = _diskDict[devId];
            }
            catch (KeyNotFoundException)
            {
                disk = new M43DiskWrapper(devId);
                _diskDict[devId] = disk; // add to dict
            }

            var names = disk.DirectoryNameList();
            movieClipListView.Items.Clear();
            foreach (var name in names)
            {
                var dir = disk.DirectoryNamed(name);
                movieClipListView.Items.Add(new MovieClip { Name = name, Frames = (uint)(dir.fileCount() - 1), FPS = dir.frameRate() });
            }
        }

        /// <summary>
        /// Does nothing when no export is running. Otherwise the worker stops before its next file,
        /// and ExportWorker_Completed skips opening the folder.
        /// </summary>
        private void OnCancelExportButtonClick(object sender, RoutedEventArgs e)
        {
            if(!_exportWorker.IsBusy)
            {
                return;
            }

            _exportWorker.CancelAsync();
        }

        /// <summary>
        /// Rebuilds the drive list; wrappers already cached in _diskDict are kept.
        /// </summary>
        private void OnRefreshButtonClick(object sender, RoutedEventArgs e)
        {
            PrepareDevices();
        }

        /// <summary>
        /// Opens About as a modal window, which starts its version check when it becomes visible.
        /// </summary>
        private void OnAboutButtonClicked(object sender, RoutedEventArgs e)
        {
            _about.ShowDialog();
        }
    }
}
