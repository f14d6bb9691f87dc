/*
 * Drives an app-update cycle through a small state machine: wait, check versions, offer a
 * download, download a zip, extract its APK, then prompt for install. Profile events fill a table
 * of advertised versions and their URLs. CheckForUpdate compares that table against the installed
 * versions its caller passes in, and DownloadFile starts a WebClient download whose completion
 * handler extracts .apk entries beside the zip. Outward communication goes through
 * OnPropertyChanged names such as "FileToDownload", "CheckVersion", "DownloadComplete",
 * "DownloadCancelled" and "StartInstall", plus alerts. A ten-minute timer refreshes profiles or
 * re-raises pending prompts while a profile is attached.
 */
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics;
using Java.Util.Zip;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class CheckForUpdatesViewModel : ViewModelBase
    {
        /// <summary>
        /// The usual path is Nothing, CheckingForUpdate, FileToDownload, Downloading,
        /// ReadyToInstall, Installing and back to Nothing. Failures and cancelled downloads return
        /// to Nothing, and a cancelled install returns to ReadyToInstall.
        /// </summary>
        public enum CheckForUpdateStates
        {
            Nothing,                        // nothing happening
            CheckingForUpdate,              // in the process of checking for updates
            FileToDownload,                 // we have a URL to download from
            Downloading,                    // app is downloading the update
            ReadyToInstall,                 // waiting for the user to confirm the installation of the update
            Installing,                     // installer has been presented
        }

        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(CheckForUpdatesViewModel));

        /// <summary>
        /// Read and written outside _lockObject, from caller threads, WebClient callbacks and the
        /// timer callback.
        /// </summary>
        private CheckForUpdateStates _currentState;
        /// <summary>
        /// Maps each advertised version to its download URL. Both add handlers remove any entry
        /// with the same PackageName first, so there is at most one entry per package.
        /// </summary>
        private Dictionary<Talon3rdPartyAppVersionInfo, String> _appsToDownload;
        public CheckForUpdateStates CurrentState { get { return _currentState; }  }
        public string CurrentAppToDownload { get; private set; }        
        /// <summary>
        /// Holds the zip path after DownloadFile, then is overwritten with the path of each
        /// extracted .apk entry.
        /// </summary>
        public string DownloadedFileName { get; private set; }
        private readonly LogisticsViewModel _logisticsViewModel;
        private CurrentProfileService _currentProfile;
        private string _lastConfigError;
        public string LastConfigError { get { return _lastConfigError; } }
        private readonly MelbeMex.Transport.Mobile.Logistics.Services.IConfigWebService _configWebService = ServiceContainer.Resolve<MelbeMex.Transport.Mobile.Logistics.Services.IConfigWebService>();
        /// <summary>
        /// Created stopped and only armed by InitialiseCurrentProfile while a profile is attached.
        /// </summary>
        private Timer _checkUpdateTimer;
        /// <summary>
        /// Guards only _appsToDownload.
        /// </summary>
        private object _lockObject;

        /// <summary>
        /// Percentage from 0 to 100, set by the progress handler.
        /// </summary>
        public int DownloadProgress { get; set; }

        public List<Talon3rdPartyAppVersionInfo> GetAppInfos
        {
            get
            {
                // Returns a new list of the keys rather than the live key collection.
                return _appsToDownload.Keys.ToList();
            }
        }

        public CheckForUpdatesViewModel()
        {
            _currentState = CheckForUpdateStates.Nothing;
            _appsToDownload = new Dictionary<Talon3rdPartyAppVersionInfo, string>();
            // A due time and period of Infinite mean the callback never fires until Change is
            // called.
            _checkUpdateTimer = new Timer(new TimerCallback(CheckUpdateTimeOut), null, Timeout.Infinite, Timeout.Infinite);
            _lockObject = new object();

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            // The handler only reacts to later state changes, so an already running logistics
            // state is handled just below.
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseCurrentProfile(_logisticsViewModel.Logistics.CurrentProfile);
            }
        }

        // called by app / device driver
        public void CheckForUpdate(List<Talon3rdPartyAppVersionInfo> currentVersions)
        {
            if (_currentState == CheckForUpdateStates.Nothing)
            {
                _currentState = CheckForUpdateStates.CheckingForUpdate;
                foreach (var version in currentVersions)
                {
                    // After the first differing app changes the state, later apps are skipped, so
                    // only one download is chosen per check.
                    if (_currentState == CheckForUpdateStates.CheckingForUpdate)
                    {                        
                        _log.InfoFormat("start Check For {0} App {1} - {2}", version.PackageName, version.VersionCode, version.VersionName);
                        Talon3rdPartyAppVersionInfo appVersion = null;
                        lock (_lockObject)
                        {
                            appVersion = _appsToDownload.Keys.FirstOrDefault(a => { return a.PackageName == version.PackageName; });
                        }
                        if (appVersion != null)
                        {
                            // different version available
                            if (appVersion.VersionCode != version.VersionCode || appVersion.VersionName != version.VersionName)
                            {
                                _currentState = CheckForUpdateStates.FileToDownload;
                                CurrentAppToDownload = appVersion.PackageName;
                                // Defaults to false when no profile is attached or the override is
                                // missing.
                                bool silentDownload = _currentProfile?.GetOverrideBool("SilentDownload", false) ?? false;
                                _log.InfoFormat("File To Download, check silent download {0}", silentDownload);
                                if (silentDownload)
                                {
                                    // A silent download skips the prompt and raises the same
                                    // notification a "Yes" would raise through
                                    // UserConfirmDownloadToStart.
                                    OnPropertyChanged("FileToDownload");
                                }
                                else
                                {
                                    CreateAlert(Alert.AlertTypes.DownloadReady);
                                }
                            }
                        }
                    }                    
                }                

                // No differing app was found, so the state returns to idle and the next check can
                // run.
                if (_currentState == CheckForUpdateStates.CheckingForUpdate)
                {
                    _currentState = CheckForUpdateStates.Nothing;
                }
            }
        }

        /// <summary>
        /// A "No" leaves the state at FileToDownload, so the timer re-shows the DownloadReady alert
        /// on its next tick.
        /// </summary>
        public void UserConfirmDownloadToStart(bool start)
        {
            if (_currentState == CheckForUpdateStates.FileToDownload)
            {
                if (start)
                {
                    OnPropertyChanged("FileToDownload");
                }
            }
        }

        // called by app / device driver
        public void DownloadFile(string directory)
        {
            try
            {
                if (_currentState == CheckForUpdateStates.FileToDownload)
                {
                    _currentState = CheckForUpdateStates.Downloading;
                    _log.InfoFormat("Download File task started");
                    Talon3rdPartyAppVersionInfo package = null;
                    string url = null;
                    lock (_lockObject)
                    {
                        package = _appsToDownload.Keys.FirstOrDefault(a => { return a.PackageName == CurrentAppToDownload; });
                        url = _appsToDownload[package];
                    }
                    if (package != null)
                    {
                        // For example, directory "/d", package "com.x" and version "1.3" give
                        // "/d/com.x_1.3.zip". Extraction later writes into this same directory.
                        DownloadedFileName = string.Format("{0}/{1}_{2}.zip", directory, package.PackageName, package.VersionName);
                        WebClient client = new WebClient();
                        client.DownloadProgressChanged += FileDownloadProgessChanged;
                        client.DownloadFileCompleted += FileDownloadComplete;
                        client.DownloadFileAsync(new Uri(url), DownloadedFileName);
                    }
                    else
                    {
                        _currentState = CheckForUpdateStates.Nothing;
                        _log.ErrorFormat("Cancelling Download as unable to find package {0}", CurrentAppToDownload);
                    }
                }
                else
                {
                    _log.InfoFormat("not starting Download has state is {0}", _currentState);
                }
            }
            catch (Exception ex)
            {
                _currentState = CheckForUpdateStates.Nothing;
                OnPropertyChanged("DownloadCancelled");
                _log.ErrorFormat("Download File exception {0}", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Raises "StartInstall" but leaves the state at ReadyToInstall. StartInstall moves it on,
        /// and a "No" leaves it there for the timer to prompt again.
        /// </summary>
        public void UserConfirmInstallToStart(bool start)
        {
            if (_currentState == CheckForUpdateStates.ReadyToInstall)
            {
                if (start)
                {
                    OnPropertyChanged("StartInstall");
                }
            }
        }

        /// <summary>
        /// Going back to ReadyToInstall lets the timer offer the install prompt again.
        /// </summary>
        public void UserCancelledInstall()
        {
            if (_currentState == CheckForUpdateStates.Installing)
            {
                _currentState = CheckForUpdateStates.ReadyToInstall;
            }
        }

        public void StartInstall()
        {
            if (_currentState == CheckForUpdateStates.ReadyToInstall)
            {       
                _currentState = CheckForUpdateStates.Installing;
            }
        }

        /// <summary>
        /// Installs of any other package are ignored, so only the downloaded app completes the
        /// cycle.
        /// </summary>
        public void PackageInstalled(string packageName)
        {
            if (_currentState == CheckForUpdateStates.Installing && CurrentAppToDownload == packageName)
            {
                _currentState = CheckForUpdateStates.Nothing;
            }
        }

        private void FileDownloadProgessChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // For example, 512000 of 2048000 bytes gives 25.
            int progress = (int)((double)e.BytesReceived / (double)e.TotalBytesToReceive * 100);
            // Notifies only when the whole percentage changes, so at most about one notification
            // per percent.
            if (progress != DownloadProgress)
            {
                DownloadProgress = progress;
                OnPropertyChanged("DownloadProgress");
            }            
        }

        /// <summary>
        /// Runs when the async download ends. Cancellation or an error returns to Nothing and
        /// raises "DownloadCancelled" without trying to extract.
        /// </summary>
        private void FileDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                _log.InfoFormat("Download Failed - cancelled {0}, error {1}", e.Cancelled, e.Error);
                _currentState = CheckForUpdateStates.Nothing;
                OnPropertyChanged("DownloadCancelled");
                return;
            }

            try
            {                
                FileInfo zipFileInfo = new FileInfo(DownloadedFileName);
                string targetDirectory = Path.GetFullPath(zipFileInfo.DirectoryName);
                // The trailing separator stops a sibling such as "/d2/x.apk" from passing a prefix
                // test against "/d".
                string targetDirectoryPrefix = targetDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? targetDirectory
                    : targetDirectory + Path.DirectorySeparatorChar;

                using (ZipInputStream zipInputStream = new Java.Util.Zip.ZipInputStream(File.OpenRead(DownloadedFileName)))
                {
                    ZipEntry entry = null;
                    while ((entry = zipInputStream.NextEntry) != null)
                    {
                        // Only .apk entries are extracted, and all other entries are passed over.
                        if (entry.Name.EndsWith(".apk"))
                        {
                            // GetFullPath resolves ".." segments, so an entry named "../x.apk"
                            // under "/d" becomes "/x.apk" and fails the prefix test below.
                            string entryPath = Path.GetFullPath(Path.Combine(targetDirectory, entry.Name));
                            if (!entryPath.StartsWith(targetDirectoryPrefix, StringComparison.Ordinal))
                            {
                                _log.ErrorFormat("Skipping zip entry {0} as it lies outside {1}", entry.Name, targetDirectory);
                                continue;
                            }
                            // With several .apk entries, the last one extracted is what the
                            // install step gets.
                            DownloadedFileName = entryPath;
                            using (FileStream fileStream = File.Create(DownloadedFileName))
                            {
                                int num = 2048;
                                byte[] bytes = new byte[num];
                                // Read on ZipInputStream returns only the current entry's bytes
                                // and ends at zero or less, copied in 2048-byte chunks.
                                while (true)
                                {
                                    num = zipInputStream.Read(bytes, 0, bytes.Length);
                                    if (num <= 0)
                                    {
                                        break;
                                    }
                                    fileStream.Write(bytes, 0, num);
                                }
                                
                            }
                        }
                    }
                }



                // The state is set before notifying, so listeners and a later
                // UserConfirmInstallToStart already see ReadyToInstall.
                _currentState = CheckForUpdateStates.ReadyToInstall;
                OnPropertyChanged("DownloadComplete");
                CreateAlert(Alert.AlertTypes.StartInstall);
            }
            catch (Exception ex)
            {
                _log.Error(string.Format("Unable to unzip downloaded file {0}", DownloadedFileName), ex);
                _currentState = CheckForUpdateStates.Nothing;
                OnPropertyChanged("DownloadCancelled");
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // States other than Running and NotRunning leave the attached profile as it is.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseCurrentProfile(_logisticsViewModel.Logistics.CurrentProfile);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotRunning)
                {
                    InitialiseCurrentProfile(null);
                }
            }
        }

        /// <summary>
        /// Detaches the previous profile's handlers and stops the timer before swapping, so events
        /// from an old profile no longer reach this object. Passing null just detaches.
        /// </summary>
        private void InitialiseCurrentProfile(CurrentProfileService currentProfile)
        {
            _log.Error("init current profile");
            if (_currentProfile != null)
            {
                _log.Error("remove old events");
                _currentProfile.OnAndroidConfigUpdated -= ConfigUpdated;
                _currentProfile.OnProfileConfigErrorChanged -= ProfileConfigError;
                _currentProfile.OnAndroidApkDownloadRequired -= ApkDownloadRequired;
                _currentProfile.OnNewTalon3rdPartyAppToDownload -= NewTalon3rdPartyAppToDownload;
                _checkUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            _currentProfile = currentProfile;

            _log.Error("set current profile");

            if (_currentProfile != null)
            {
                _log.Error("add events");
                _currentProfile.OnAndroidConfigUpdated += ConfigUpdated;
                _currentProfile.OnProfileConfigErrorChanged += ProfileConfigError;
                _currentProfile.OnAndroidApkDownloadRequired += ApkDownloadRequired;
                _currentProfile.OnNewTalon3rdPartyAppToDownload += NewTalon3rdPartyAppToDownload;
                // 1000 × 60 × 10 = 600000 ms, so the first tick and every later one come ten
                // minutes apart.
                _checkUpdateTimer.Change(1000 * 60 * 10, 1000 * 60 * 10);
            }
        }

        private void ConfigUpdated()
        {
            CreateAlert(Alert.AlertTypes.ConfigUpdated);
        }

        private void ProfileConfigError(string error)
        {
            // Stored before notifying so listeners reading LastConfigError get the new value.
            _lastConfigError = error;
            OnPropertyChanged("ProfileConfigError");
        }

        /// <summary>
        /// Registers the app's own update under ServiceContainer.AppName. VersionCode -1 means it
        /// differs from an installed version with any other code, and VersionName keeps only major
        /// and minor, so version 2.5.3 becomes "2.5".
        /// </summary>
        private void ApkDownloadRequired(Version version, String downloadUrl)
        {            
            var talonApp = new Talon3rdPartyAppVersionInfo()
            {
                DisplayName = ServiceContainer.AppName,
                PackageName = ServiceContainer.AppName,
                VersionCode = -1,
                VersionName = string.Format("{0}.{1}", version.Major, version.Minor),
            };
            lock (_lockObject)
            {
                var existingApp = _appsToDownload.Keys.FirstOrDefault(a => { return a.PackageName == ServiceContainer.AppName; });
                if (existingApp != null)
                {
                    // The previous entry is removed first because its key object may differ in
                    // versions, and only the newest URL is kept for the package.
                    _appsToDownload.Remove(existingApp);
                }

                _appsToDownload.Add(talonApp, downloadUrl);
            }            

            // Tells listeners that the advertised versions changed so a version check can follow.
            OnPropertyChanged("CheckVersion");
        }

        /// <summary>
        /// Same replace-then-add rule as ApkDownloadRequired, keyed by the incoming package name.
        /// </summary>
        private void NewTalon3rdPartyAppToDownload(Talon3rdPartyAppVersionInfo appInfo, string downloadUrl)
        {
            lock (_lockObject)
            {
                var existingApp = _appsToDownload.Keys.FirstOrDefault(a => { return a.PackageName == appInfo.PackageName; });
                if (existingApp != null)
                {
                    _appsToDownload.Remove(existingApp);
                }
                _appsToDownload.Add(appInfo, downloadUrl);
            }
            OnPropertyChanged("CheckVersion");
        }

        /// <summary>
        /// Runs on a thread-pool thread every ten minutes. When idle it refreshes profiles, which
        /// may raise the add handlers, and requests a version check. When a prompt is pending it
        /// shows that prompt again.
        /// </summary>
        private void CheckUpdateTimeOut(object state)
        {
            _log.Info("CheckUpdate timer finished");
            switch (_currentState)
            {
                case CheckForUpdateStates.CheckingForUpdate:
                    // we should never be in this state coming from the timer
                    break;
                case CheckForUpdateStates.Nothing:
                    _log.InfoFormat("Refresh profiles and check for app version");
                    _configWebService.RefreshProfiles();
                    OnPropertyChanged("CheckVersion");
                    break;
                case CheckForUpdateStates.FileToDownload:
                    CreateAlert(Alert.AlertTypes.DownloadReady);
                    break;
                case CheckForUpdateStates.Downloading:
                    // we should never be in this state coming from the timer
                    break;
                case CheckForUpdateStates.ReadyToInstall:
                    CreateAlert(Alert.AlertTypes.StartInstall);
                    break;
                case CheckForUpdateStates.Installing:
                    // we should never be in this state coming from the timer
                    break;
            }
        }

        /// <summary>
        /// Does nothing when there is no alert model. Alert types not handled below leave message
        /// null, so no alert is added.
        /// </summary>
        private void CreateAlert(Alert.AlertTypes alertType)
        {
            AlertModel alertModel = _logisticsViewModel.Logistics.AlertModel;
            if (alertModel != null)
            {                
                string message = null;
                var buttons = new List<Alert.Button>();
                switch (alertType)
                {
                    case Alert.AlertTypes.ConfigUpdated:
                        message = string.Format("{0}'s config has been updated", ServiceContainer.AppName);
                        buttons.Add(new Alert.Button(Alert.ButtonTypes.Ok));
                        break;
                    case Alert.AlertTypes.DownloadReady:
                        message = "There is a new update to download, would you like to start the download?";
                        // No is added before Yes for both confirmation prompts.
                        buttons.Add(new Alert.Button(Alert.ButtonTypes.No));
                        buttons.Add(new Alert.Button(Alert.ButtonTypes.Yes));
                        break;
                    case Alert.AlertTypes.StartInstall:
                        message = "New update downloaded. Would you like to install the update?";
                        buttons.Add(new Alert.Button(Alert.ButtonTypes.No));
                        buttons.Add(new Alert.Button(Alert.ButtonTypes.Yes));
                        break;
                }

                if (message != null)
                {
                    var alert = new Alert
                    {
                        AlertType = alertType,
                        ActionFlags = Alert.AlertActionFlags.ShowMessage,
                        MessageMain = message,
                        DisableBackButton = true,
                        Buttons = buttons
                    };

                    alertModel.AddAlert(alert, true);
                }
            }
        }
    }
}
