using System;
using System.IO;
using System.Xml;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;


namespace MelbeMex.Services.DownloadUpdates
{
  public delegate void DownloadProgress(string name, int segmentNumber, int totalSegments);
  public delegate void DownloadSegment(string name, int segmentNumber);
  public delegate void VerifyDownload(string name);
  public delegate void UpdateReady(string name, bool forceUpdate);

  public delegate void InstallProgress(string name, int percent, string message);
  public delegate void InstallComplete(string name);
  public delegate void InstallError(string name, string errorMessage);


  /// <summary>
  /// Base for update providers that fetch an install file in numbered segments, check it by byte
  /// sum and length, save it in the install folder, and leave installing to subclasses. State moves
  /// Nothing, then DownloadingFile, then ReadyToInstall. AbortDownload keeps the received segments
  /// so the same version can resume.
  /// </summary>
  public abstract class AbstractDownloadUpdateProvider : IDownloadUpdateProvider, IConfigurable
  {
    private static ILog _log = LogManager.GetLogger(typeof (AbstractDownloadUpdateProvider));

    protected class Version
    {
      public int Major;
      public int Minor;
      public string Path;

      /// <summary>
      /// Two versions match only when major, minor and path all agree. Path must be non-null on
      /// this instance.
      /// </summary>
      public override bool Equals(object obj)
      {
        Version other = obj as Version;
        if (other != null && Major == other.Major && Minor == other.Minor && Path.Equals(other.Path))
          return true;

        return false;
      }
    }

    public event DownloadProgress OnDownloadProgress;
    public event DownloadSegment OnDownloadSegment;
    public event VerifyDownload OnRetrieveVerify;
    public event UpdateReady OnUpdateReady;

    public event InstallProgress OnInstallProgress;
    public event InstallComplete OnInstallComplete;
    public event InstallError OnInstallError;
    
    
    private string _name;

    private System.Collections.Generic.List<Version> _installFiles;
    private string _installFolder;
    private string _installFileType;


    private SegmentData[] _data;

    private DownloadUpdateState _state;
    /// <summary>
    /// Index of the segment last asked for. -1 means the next RequestNextSegment asks again, even
    /// for the same index.
    /// </summary>
    private int _lastSeqmentRequested;

    private Version _currentVersion;
    protected Version CurrentVersion { get { return _currentVersion; } }

    public int MajorVersion { get { return _currentVersion.Major; } }
    public int MinorVersion { get { return _currentVersion.Minor; } }

    public DownloadUpdateState State
    {
      get { return _state; }
      protected set { _state = value; }
    }


    /// <summary>
    /// Starts or resumes a download from an update header. In any state other than Nothing or
    /// DownloadAborted the header is only logged.
    /// </summary>
    public void NewUpdateToDownload(int majorVersion, int minorVersion, int segmentCount, uint checkSum)
    {
      //Download was aborted so see if this is a continuation of that download
      if (_state == DownloadUpdateState.DownloadAborted)
      {
        // A header for the same major.minor after an abort resumes with the segments already held.
        // A different version drops them and starts over.
        if (_currentVersion.Major == majorVersion && _currentVersion.Minor == minorVersion && _data != null)
        {
          _state = DownloadUpdateState.DownloadingFile;
          // Cleared so the first missing segment is asked for again, even if it was the one
          // pending when the download was aborted.
          _lastSeqmentRequested = -1;
          _log.InfoFormat("Continuing download of Update {0}.{1}, {2} segments", _currentVersion.Major, _currentVersion.Minor, segmentCount);
          RequestNextSegment();
          return;
        }
        else
        {
          _state = DownloadUpdateState.Nothing;              
        }
      }



      if (_state == DownloadUpdateState.Nothing)
      {
        _currentVersion = new Version();
        _currentVersion.Major = majorVersion;
        _currentVersion.Minor = minorVersion;
        // Install file name is name, major, underscore, minor, then the type. For example, name
        // "Nec", version 3.7 and type "bin" give "Nec3_7.bin". ReadExistingFileList parses this
        // same form.
        _currentVersion.Path = Path.Combine(_installFolder, String.Format("{0}{1}_{2}.{3}", _name, majorVersion, minorVersion, _installFileType));

        // A cached file whose byte sum matches the header skips the download. OnUpdateReady then
        // gets true; a fresh download passes false.
        if (File.Exists(_currentVersion.Path) && ValidateCheckSum(checkSum))
        {
          _log.InfoFormat("install file for {0}.{1} already exists on unit, set state to ReadyToInstall", _currentVersion.Major, _currentVersion.Minor);

          _state = DownloadUpdateState.ReadyToInstall;
          if (OnUpdateReady != null )
            OnUpdateReady(_name, true);
        }
        else
        {
          _state = DownloadUpdateState.DownloadingFile;
          _lastSeqmentRequested = -1;
          _data = new SegmentData[segmentCount];
          _log.InfoFormat("Start download of Update {0}.{1}, {2} segments", _currentVersion.Major, _currentVersion.Minor, segmentCount);
          RequestNextSegment();
        }
      }
      else
      {
        _log.InfoFormat("Received download header when current state is {0}", _state);
      }
    }

    public void SegmentsDownloaded(int majorVersion, int minorVersion, int segmentCount, SegmentData[] data)
    {
      if (_state == DownloadUpdateState.DownloadingFile)
      {
        // Segments are stored only when version and segment count match the header that started
        // this download.
        if (_currentVersion.Major == majorVersion && _currentVersion.Minor == minorVersion && _data.Length == segmentCount)
        {
          foreach (SegmentData segment in data)
          {
            // SegmentNumber indexes _data directly, so it must lie in 0..segmentCount-1. A
            // repeated segment overwrites the earlier copy.
            _data[segment.SegmentNumber] = segment;
            _log.DebugFormat("Received segemnt {0}", segment.SegmentNumber);
          }

          // Progress counts filled slots, so repeated segments do not inflate it.
          int totalDownloaded = 0;
          for (int i = 0; i < _data.Length; i++)
          {
            if (_data[i] != null)
              totalDownloaded++;
          }

          if (OnDownloadProgress != null)
            OnDownloadProgress(_name, totalDownloaded, _data.Length);
        }
        else
        {
          _log.ErrorFormat("received segments for {0}.{1} total seg {4}, expecting version {2}.{3} total seg {5}", majorVersion, minorVersion, _currentVersion.Major, _currentVersion.Minor, segmentCount, _data.Length);
          // Cleared so the following RequestNextSegment asks again for the segment that is still
          // missing.
          _lastSeqmentRequested = -1;
        }

        RequestNextSegment();
      }
      else
      {
        _log.InfoFormat("Received download segment when current state is {0}", _state);      
        
      }
    }

    /// <summary>
    /// Compares the held segments with the sender's totals. Any mismatch discards them all and
    /// downloads again; otherwise the file is written. Every slot is expected to be filled here.
    /// </summary>
    public void VerifyDownload(uint checkSum, uint byteTotal, int segmentCount)
    {
      if (_state == DownloadUpdateState.DownloadingFile)
      {
        bool bRetry = false;

        if (_data.Length != segmentCount)
        {
          _log.ErrorFormat("Verify Segment Count expected {0}, downloaded {1}", _data.Length, segmentCount);
          bRetry = true;
        }

        int byteCount = 0;
        uint totalCheckSum = 0;

        foreach (SegmentData data in _data)
        {
          byteCount += data.Data.Length;
          for (int i = 0; i < data.Data.Length; i++)
          {
            // Unsigned sum of every byte, wrapping modulo 2^32. ValidateCheckSum computes the same
            // sum over a saved file.
            totalCheckSum += data.Data[i];
          }
        }

        if (byteCount != byteTotal)
        {
          _log.ErrorFormat("total downloaded bytes {0} not the same as verified number {1}", byteCount, byteTotal);
          bRetry = true;
        }
        // GetBytes and ToUInt32 use the same byte order, so this returns totalCheckSum unchanged.
        UInt32 newCheckSum = BitConverter.ToUInt32(BitConverter.GetBytes(totalCheckSum), 0);
        if (newCheckSum != checkSum)
        {
          _log.ErrorFormat("downloaded checksum {0} not the same as verified checksum {1}", newCheckSum, checkSum);
          bRetry = true;
        }

        if (bRetry)
        {
          _log.InfoFormat("Re Start download of Update {0}.{1}, {2} segments", _currentVersion.Major, _currentVersion.Minor, segmentCount);
          // Sized from the verify message's count, which may differ from the header's.
          _data = new SegmentData[segmentCount];
          RequestNextSegment();
        }
        else
        {
          SaveFileToDisk();
        }
      }
      else
      {
        _log.InfoFormat("Received verfiy download when current state is {0}", _state);              
      }
    }


    /// <summary>
    /// Asks only for the lowest missing segment and does nothing while that index is already
    /// pending. With no OnDownloadSegment handler, nothing is recorded as pending. When no slot is
    /// empty, OnRetrieveVerify asks the sender for the totals.
    /// </summary>
    public void RequestNextSegment()
    {
      for (int i = 0; i < _data.Length; i++)
      {
        if (_data[i] == null)
        {
          if (_lastSeqmentRequested != i)
          {
            if (OnDownloadSegment != null)
            {
              _lastSeqmentRequested = i;
              OnDownloadSegment(_name, i);
            }
          }
          return;
        }
      }

      if (OnRetrieveVerify != null)
        OnRetrieveVerify(_name);
    }

    /// <summary>
    /// Lets the next RequestNextSegment repeat the pending request.
    /// </summary>
    public void RequestSegmentFailed()
    {
      _lastSeqmentRequested = -1;
    }



    public abstract void StartInstall();

    /// <summary>
    /// Only the state changes. Segments and version are kept for a resuming header.
    /// </summary>
    public void AbortDownload()
    {
      _state = DownloadUpdateState.DownloadAborted;
    }


    /// <summary>
    /// Collects install files already in the folder, creating the folder if it is absent. A name
    /// without an underscore or with a non-numeric part throws inside the try and is skipped.
    /// </summary>
    private void ReadExistingFileList()
    {
      if (_installFileType != null && _installFolder != null)
      {
        Directory.CreateDirectory(_installFolder);

        FileInfo[] files = new DirectoryInfo(_installFolder).GetFiles(String.Format("*.{0}", _installFileType));
        for (int i = 0; i < files.Length; i++)
        {
          try
          {
            string name = Path.GetFileNameWithoutExtension(files[i].FullName);
            if (name.StartsWith(_name))
            {
              name = name.Substring(_name.Length);
              int index = name.IndexOf('_');
              Version version = new Version();
              version.Major = int.Parse(name.Substring(0, index));
              version.Minor = int.Parse(name.Substring(index + 1));
              version.Path = files[i].FullName;
              _installFiles.Add(version);
            }
          }
          catch
          {
            _log.DebugFormat("failed to read version numbers for file {0}", files[i].FullName);
          }
        }
      }
    }


    public abstract string Description
    {
      get;
    }

    public virtual void Initialise(string name, IConfigSection configSection)
    {
      _name = name;

      _state = DownloadUpdateState.Nothing;

      _installFiles = new System.Collections.Generic.List<Version>();
      // Defaults are a folder "\Storage Card\" plus the name, and file type "txt".
      _installFolder = configSection["InstallFolder", String.Format("\\Storage Card\\{0}", _name)];
      _installFileType = configSection["InstallFileType", "txt"];
      _currentVersion = new Version();

      ReadExistingFileList();
    }

    public string Name
    {
      get { return _name; }
    }

    /// <summary>
    /// These report the provider assembly's version and file creation time, not the update's
    /// version.
    /// </summary>
    public string VersionNumber { get { return String.Format("{0}.{1}", MajorNumber, MinorNumber); } }
    public int MajorNumber { get { return GetType().Assembly.GetName().Version.Major; } }
    public int MinorNumber { get { return GetType().Assembly.GetName().Version.Minor; } }
    public DateTime Date { get { return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; } }

    protected void FireInstallProgressEvent(int percentComplete, string message)
    {
      if (OnInstallProgress != null )
        OnInstallProgress(Name, percentComplete, message);
    }

    protected void FireInstallCompleteEvent()
    {
      if (OnInstallComplete != null )
        OnInstallComplete(_name);
    }

    protected void FireInstallErrorEvent(string message)
    {
      if (OnInstallError != null )
        OnInstallError(_name, message);
    }

    public abstract void Dispose();

    /// <summary>
    /// FileMode.Create replaces any existing file, and segments are written in index order. On
    /// failure the state stays DownloadingFile and the segments are kept.
    /// </summary>
    private void SaveFileToDisk()
    {
      FileStream stream = null;
      try
      {
        stream = new FileStream(_currentVersion.Path, FileMode.Create);
        foreach (SegmentData data in _data)
        {
          stream.Write(data.Data, 0, data.Data.Length);
          stream.Flush();
        }
        stream.Close();
        _data = null;
        _installFiles.Add(_currentVersion);
        _state = DownloadUpdateState.ReadyToInstall;
        if (OnUpdateReady != null) 
          OnUpdateReady(_name, false);
      }
      catch (Exception e)
      {
        _log.ErrorFormat("unable to write install file {0}. {1}", _currentVersion.Path, e.Message);
        if (stream != null)
          stream.Close();
      }
    }

    /// <summary>
    /// A missing or unreadable file counts as a mismatch.
    /// </summary>
    private bool ValidateCheckSum(uint checkSum)
    {
      FileStream stream = null;
      bool retval = false;
      try
      {
        stream = new FileStream(_currentVersion.Path, FileMode.Open);
        int c;
        uint readFileChecksum = 0;

        while((c = stream.ReadByte())!=-1)
        {
          readFileChecksum += (uint) c;
        }
        uint calcedCheckSum = BitConverter.ToUInt32(BitConverter.GetBytes(readFileChecksum), 0);
        if (calcedCheckSum == checkSum)
        {
          retval = true;
        }
        else
        {
          _log.ErrorFormat("cached file {0} checksum {1} not the same as verified checksum {2}", _currentVersion.Path, calcedCheckSum, checkSum);
        }
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error reading file {0} to validate its checksum: {1}", _currentVersion.Path, e.Message);        
      }
      finally
      {
        if (stream != null)
          stream.Close();
      }
     
      return retval;
    }

    #region IConfigurable Members

    public virtual void Configure(object context, Config config, string path, System.Xml.XmlNode configNode)
    {
      _state = DownloadUpdateState.Nothing;
      _currentVersion = new Version();
      if (configNode != null)
      {
        // Name, InstallFolder and InstallFileType are all required. GetNamedItem returns null for
        // a missing attribute, so .Value throws.
        _name = configNode.Attributes.GetNamedItem("Name").Value;
        _installFiles = new System.Collections.Generic.List<Version>();
        _installFolder = configNode.Attributes.GetNamedItem("InstallFolder").Value;
        _installFileType = configNode.Attributes.GetNamedItem("InstallFileType").Value;

        ReadExistingFileList();

      }
    }

    #endregion
  }
}
