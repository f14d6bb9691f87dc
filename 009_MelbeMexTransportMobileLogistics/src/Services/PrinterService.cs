/*
 * Sends raw bytes to a printer reached through a remote COM port at the configured IP address. The
 * connection stays open only while the current profile is connected and defines a printer port.
 * Initialise reads the address and creates the factory. Run then subscribes to reachability and
 * profile-configuration changes and calls ProfileUpdated, which reads the port and baud rate and
 * rebuilds the stream. Connection changes open or close the stream. A failed open is retried on a
 * 10-second one-shot timer until it succeeds or its conditions no longer hold.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
  public class PrinterService : IService, IDisposable, IVersion, IEnumerable, IRunnable
  {
    private ILog _log = LogManager.GetLogger(typeof(PrinterService));

    #region Private Fields
    private RemoteCOMPortSerialIOFactory _factory;
    private ISerialIO _printerStream;
    private Timer _timer;
    /// <summary>
    /// Read from the profile override PrinterPort; -1 when the override is absent, which stops
    /// CreateStream from opening anything.
    /// </summary>
    private int _port;
    private int _baudRate;
    private string _address;
    private MelbeMex.Transport.Mobile.Logistics.Services.Network.IReachabilityService _reachabilityService;


    private ProviderCollection _providers = new ProviderCollection();
    #endregion

    #region IDisposable Members

    /// <summary>
    /// Run must have been called first, since _reachabilityService is only assigned there.
    /// </summary>
    public void Dispose()
    {
      _reachabilityService.CurrentProfileConnectionChanged -= new CurrentProfileConnectionChangedEventHandler(ReachabilityServiceCurrentProfileConnectionChanged);

      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
            provider.Dispose();
        }
      }

      _providers = null;
      CloseStream();
    }

    #endregion

    #region IService Members

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    public void Initialise(string name, MelbeMex.Sys.Config.IConfigSection configSection)
    {
      _address = configSection["IPAddress", "10.5.5.1"];
      _factory = new RemoteCOMPortSerialIOFactory();
    }

    public string Name
    {
      get { return "Printer"; }
    }


    #endregion

    #region IVersion Members

    public string VersionNumber
    {
      get
      {
        return string.Format("{0}.{1}", MajorNumber, MinorNumber);
      }
    }

    public int MajorNumber
    {
      get
      {
        return this.GetType().Assembly.GetName().Version.Major;
      }
    }

    public int MinorNumber
    {
      get
      {
        return this.GetType().Assembly.GetName().Version.Minor;
      }
    }

    public DateTime Date
    {
      get
      {
        return new FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;
      }
    }

    #endregion

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return _providers.GetEnumerator();
    }

    #endregion

    #region Public methods
    public void PrintDocument(PrintDocument document)
    {
      try
      {
        byte[] data = document.GetPrintData();
        _printerStream.TxBytes(data);
      }
      catch (Exception ex)
      {
        _log.Error("Error sending document to printer", ex);
      }
    }

    /// <summary>
    /// When no stream exists, because the profile has no printer or is disconnected, the transmit
    /// fails inside the try and is only logged, so callers get no error.
    /// </summary>
    public void Print(byte[] data)
    {
      try
      {
        _printerStream.TxBytes(data);
      }
      catch (Exception ex)
      {
        _log.Error("Error sending data to printer", ex);
      }
    }
    #endregion

    #region Private Methods
    private void CreateStream()
    {
      //check if the profile requirers a printer, if not don't create a stream
      if (_reachabilityService.IsCurrentProfileConnected && _port>0)
      {
        try
        {
          _printerStream = _factory.Create(string.Format("{0}:{1}", _address, _port), _baudRate);
          _printerStream.ErrorHandler = new SerialIOErrorHandler(PrinterSerialIOError);
          _printerStream.RxHandler = new SerialIORxHandler(PrinterSerialRx);
        }
        catch (Exception x)
        {
          // The timer below fires once after 10000 ms, since a period of -1 disables repetition;
          // RetryCreateStream may then schedule the next attempt.
          _log.ErrorFormat("Error creating Printer Service, will try again in 10 seconds. {0}", x.Message);
          //try again in 10 seconds
          _timer = new Timer(RetryCreateStream, null, 10000, -1);
        }
      }
    }

    private void CloseStream()
    {
      if (_printerStream != null)
      {
        _printerStream.Dispose();
        _printerStream = null;
      }
    }

    private void RetryCreateStream(object state)
    {
      // The stream is closed first so a retry never leaves an earlier connection open, and the
      // timer that fired is disposed before CreateStream may create a new one.
      CloseStream();
      _timer.Dispose();
      CreateStream();
    }

    private void PrinterSerialIOError(ISerialIO sender, Exception ex)
    {
      _log.Error("IO Error reading Printer data", ex);
    }

    private void PrinterSerialRx(ISerialIO sender, byte[] data)
    {
      // Incoming printer data is only logged, never interpreted.
      _log.Error("received data from Printer");
    }

    /// <summary>
    /// Called at start-up and whenever the profile configuration changes; closing first means a
    /// changed port or baud rate always gets a fresh connection.
    /// </summary>
    private void ProfileUpdated()
    {
      CloseStream();
      CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
      _port = currentProfile.GetOverrideInt("PrinterPort", -1);
      _baudRate = currentProfile.GetOverrideInt("PrinterBaudRate", -1);
      CreateStream();
    }


    private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
    {
      // CreateStream still checks the port, so reconnecting a profile with no printer opens
      // nothing.
      if (isConnected)
      {
        CreateStream();
      }
      else
      {
        CloseStream();
      }
    }

    #endregion

    #region IRunnable Members

    public void Run()
    {
      _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
      _reachabilityService.CurrentProfileConnectionChanged += new CurrentProfileConnectionChangedEventHandler(ReachabilityServiceCurrentProfileConnectionChanged);

      CurrentProfileService currentProfile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
      currentProfile.OnProfileConfigChanged += new CurrentProfileService.ProfileChangedDelegate(ProfileUpdated); 
      ProfileUpdated();
    }
    #endregion
  }
}
