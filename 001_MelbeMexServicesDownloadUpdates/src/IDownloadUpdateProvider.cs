using MelbeMex.Sys;
using MelbeMex.Sys.Services;


namespace MelbeMex.Services.DownloadUpdates
{
  /// <summary>
  /// InActive and READY share Nothing's value, and Active shares InstallingFile's. They compare
  /// equal, and a switch cannot list both names.
  /// </summary>
  public enum DownloadUpdateState
  {
    Nothing = 0,
    DownloadingFile,
    ReadyToInstall,
    InstallingFile,
    DownloadAborted,
    // names the app uses: idle (ready for a header), and installing
    InActive = Nothing,
    READY = Nothing,
    Active = InstallingFile,
  }

  /// <summary>
  /// The state checks expect this order: header, then segments as OnDownloadSegment asks,
  /// VerifyDownload after OnRetrieveVerify, and StartInstall after OnUpdateReady.
  /// </summary>
  public interface IDownloadUpdateProvider : IProvider, IVersion
  {
    int MajorVersion { get; }
    int MinorVersion { get; }

    DownloadUpdateState State { get; }
    event DownloadProgress OnDownloadProgress;
    event DownloadSegment OnDownloadSegment;
    event VerifyDownload OnRetrieveVerify;
    event UpdateReady OnUpdateReady;

    event InstallProgress OnInstallProgress;
    event InstallComplete OnInstallComplete;
    event InstallError OnInstallError;
    
    void NewUpdateToDownload(int majorVersion, int minorVersion, int segmentCount, uint checkSum);
    void SegmentsDownloaded(int majorVersion, int minorVersion, int segmentCount, SegmentData[] data);
    void VerifyDownload(uint checkSum, uint byteTotal, int segmentCount);
    void StartInstall();

    void RequestNextSegment();
    void RequestSegmentFailed();
    void AbortDownload();


  }
}
