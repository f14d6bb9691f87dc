using System;
using log4net;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys.Config;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// Provider for app package updates that arrive as a version and download link; the
    /// segment-based download members only log or do nothing here.
    /// </summary>
    public class AndroidApkDownloadUpdate : IDownloadUpdateProvider
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(AndroidApkDownloadUpdate));
        private string _name;
        private DownloadUpdateState _state;
        private Version _currentVersion;
        private string _downloadUrl;

        /// <summary>
        /// If there is an available update, this will get the latest available version number
        /// </summary>
        public Version CurrentVersion  { get { return _currentVersion; } }

        /// <summary>
        /// If there is an available update, this will download it
        /// </summary>
        public string DownloadUrl { get { return _downloadUrl; } }

        /// <summary>
        /// If there is an available update, this will get the latest available major version number
        /// </summary>
        public int MajorVersion { get { return _currentVersion.Major; } }

        /// <summary>
        /// If there is an available update, this will get the latest available minor version number
        /// </summary>
        public int MinorVersion { get { return _currentVersion.Minor; } }

        /// <summary>
        /// The setter is protected, so only this class or a subclass can change the state.
        /// </summary>
        public DownloadUpdateState State { get { return _state; } protected set { _state = value; } }

        /// <summary>
        /// This event is registered by our downloader and is used to keep the UI updated during the download process
        /// we tell it how many bytes we have downloaded so they progress bar can be updated
        /// </summary>
        public event DownloadProgress OnDownloadProgress;

        /// <summary>
        /// This event is registered by our downloader and is used to register the vital signs that comprise the download
        /// we provide the data after each succesful download
        /// </summary>
        public event DownloadSegment OnDownloadSegment;

        /// <summary>
        /// This event is registered by our downloader and tells us when to verify the download
        /// this gives use the opportunity to call our own verify check to avoid CRC check clashes
        /// </summary>
        public event VerifyDownload OnRetrieveVerify;

        /// <summary>
        /// This event is raised once we have downloaded an upgrade and informs the downloader that the update is ready
        /// </summary>
        public event UpdateReady OnUpdateReady;

        /// <summary>
        /// This event is raised when the install process is progressing
        /// </summary>
        public event InstallProgress OnInstallProgress;

        /// <summary>
        /// This event is raised when the install process has completed
        /// </summary>
        public event InstallComplete OnInstallComplete;

        /// <summary>
        /// This event is raised when the install process has aborted
        /// </summary>
        public event InstallError OnInstallError;

        /// <summary>
        /// The segmented overload is logged as an error because this provider only takes the
        /// version-and-link header below.
        /// </summary>
        public void NewUpdateToDownload(int majorVersion, int minorVersion, int segmentCount, uint checkSum)
        {
            _log.Error("NewUpdateToDownload called for AndroidAPK download update - not in use");
        }

        public void SegmentsDownloaded(int majorVersion, int minorVersion, int segmentCount, SegmentData[] data)
        {
            _log.Error("SegmentsDownloaded called for AndroidAPK download update - not in use");
        }

        public void VerifyDownload(uint checkSum, uint byteTotal, int segmentCount)
        {
            _log.Error("VerifyDownload called for AndroidAPK download update - not in use");
        }

        /// <summary>
        /// Install, segment requests and abort are left empty; the downloader can call them without
        /// any effect here.
        /// </summary>
        public void StartInstall()
        {
        }

        public void RequestNextSegment()
        {
        }

        public void RequestSegmentFailed()
        {
        }
        public void AbortDownload()
        {
        }

        public string Description { get { return "Android APK download"; } }
        /// <summary>
        /// Resets to an inactive state with version 0.0 and an empty link, so the version
        /// properties are defined before any header arrives.
        /// </summary>
        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            _state = DownloadUpdateState.InActive;
            _currentVersion = new Version();
            _downloadUrl = string.Empty;
        }
        public string Name { get { return _name; } }
        public void Dispose()
        {
        }
        // IVersion
        public string VersionNumber { get { return string.Format("{0}.{1}", this.MajorNumber, this.MinorNumber); } }
        /// <summary>
        /// These describe the assembly holding this class, not the update offered; CurrentVersion
        /// holds the offered one.
        /// </summary>
        public int MajorNumber { get { return this.GetType().Assembly.GetName().Version.Major; } }
        public int MinorNumber { get { return this.GetType().Assembly.GetName().Version.Minor; } }
        /// <summary>
        /// Reads the creation time of the module file on disk, so it depends on the file system,
        /// not on build data.
        /// </summary>
        public DateTime Date { get { return new System.IO.FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; } }

        /// <summary>
        /// Each header replaces the stored version and link; nothing checks whether it is newer
        /// than the one already stored.
        /// </summary>
        public void NewUpdateToDownload(int majorVersion, int minorVersion, string downloadUrl)
        {
            _log.InfoFormat("Received AndroidAPK download header {0}.{1} - Url {2}", majorVersion, minorVersion, downloadUrl);

            // Version(3, 7) gives 3.7 with Build and Revision left undefined (-1).
            _currentVersion = new Version(majorVersion, minorVersion);
            _downloadUrl = downloadUrl;

            // Passes false as the second argument and leaves State unchanged.
            if (OnUpdateReady != null)
                OnUpdateReady(_name, false);
        }

        // IConfigurable
        public virtual void Configure(object context, Config config, string path, System.Xml.XmlNode configNode)
        {
            // Unlike Initialise, the download link is not cleared here.
            _state = DownloadUpdateState.InActive;
            _currentVersion = new Version();
            // Needs a "Name" attribute on the node; without one, GetNamedItem returns null and
            // reading Value throws.
            if (configNode != null)
                _name = configNode.Attributes.GetNamedItem("Name").Value;
        }
    }
}
