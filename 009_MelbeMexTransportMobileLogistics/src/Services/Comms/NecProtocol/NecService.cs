/*
 * Provides an NEC packet link over a serial port. It builds and tears down an NECComs instance as
 * the reachability service reports the current profile connecting or disconnecting. Initialise
 * must run before Run, because CreateNec uses the serial factory, comms settings, event factory
 * and retry timeout it stores. NECComs events are re-raised through this class's own events. While
 * no link exists, the members return fallbacks: SendPacket signals the packet's failure event,
 * Counters returns a new empty set, and the timestamps come from cached copies. A failed creation
 * is retried on a one-shot one-second timer until it succeeds.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
  using System;
  using System.Collections;
  using System.Threading;
  using log4net;
  using MelbeMex.Sys.Comms;
  using MelbeMex.Sys.Config;
  using MelbeMex.Sys.IO.Nec;
  using MelbeMex.Sys.IO.Serial;
  using MelbeMex.Sys.Services;
  using MelbeMex.Sys.Threading;
  using MelbeMex.Transport.Mobile.Logistics.Services.Network;
  using MelbeMex.Transport.Mobile.Logistics.Utilities;

  public class NecService : IService, INECComs, IRunnable
  {
    readonly ILog _log = LogManager.GetLogger(typeof(NecService));

    string _name = "NEC";
    ProviderCollection _providers = new ProviderCollection();
    /// <summary>
    /// Cached copies of the link's last send and receive times, so LastPacketSent and
    /// LastPacketReceived still have a value after CloseNec drops the link.
    /// </summary>
    DateTime _lastNecPacketSent = DateTime.MinValue;
    DateTime _lastNecPacketReceived = DateTime.MinValue;

    public NecService()
    {

    }

    #region IService implementation
    public string Name
    {
      get { return _name; }
    }

    public void AddProvider(IProvider provider)
    {
      _providers.Add(provider);
    }

    /// <summary>
    /// The configSection is used to pick up the serial IO factory, the NEC comms
    /// settings, the event factory and the retry timeout.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="configSection"></param>
    public void Initialise(string name, IConfigSection configSection)
    {
      _name = name;
      _factory = (ISerialIOFactory)configSection.CreateInstance("SerialIOFactoryType");
      _streamSection = configSection.GetConfigSection("NECComs");
      _eventFactory = (IEventFactory)configSection.CreateInstance("EventFactoryType");
      // Kept here and applied to each new NECComs in CreateNec. The RetryTimeout property returns
      // it while no link exists.
      _retryTimeOut = configSection["RetryTimeout", 5000];
    }

    /// <summary>
    /// Unsubscribes from reachability first, so a later connection change cannot recreate the link.
    /// Then it disposes the providers, the NECComs and the serial port. The provider collection is
    /// set to null afterwards.
    /// </summary>
    public void Dispose()
    {
      if (_reachabilityService != null)
      {
        _reachabilityService.CurrentProfileConnectionChanged -= this.ReachabilityServiceCurrentProfileConnectionChanged;
      }
      if (_providers != null)
      {
        foreach (IProvider provider in _providers)
        {
          if (provider != null)
          {
            provider.Dispose();
          }
        }
      }
      _providers = null;

      if (_necComms != null)
      {
        _necComms.Dispose();
      }
      if (_serialIo != null)
      {
        _serialIo.Dispose();
      }
    }

    public string VersionNumber
    {
      get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
    }

    public int MajorNumber
    {
      get
      {
        System.Type t = this.GetType();
        return t.Assembly.GetName().Version.Major;
      }
    }

    public int MinorNumber
    {
      get
      {
        System.Type t = this.GetType();
        return t.Assembly.GetName().Version.Minor;
      }
    }

    public DateTime Date
    {
      get
      {
        System.Type t = this.GetType();
        // The file's creation time as reported by the file system, not a value stored in the
        // assembly.
        System.IO.FileInfo fi = new System.IO.FileInfo(t.Assembly.ManifestModule.FullyQualifiedName);
        return fi.CreationTime;
      }
    }

    #endregion

    #region IEnumerable Implementation
    public IEnumerator GetEnumerator()
    {
      return _providers.GetEnumerator();
    }
    #endregion

    #region INECComs implementation
    /// <summary>
    /// Without a link, it sets the packet's TxFailEvent so a caller waiting on it is released, and
    /// returns the same packet.
    /// </summary>
    public NECPacket SendPacket(NECPacket necPacket, int retries)
    {
      if (_necComms != null)
      {
        return _necComms.SendPacket(necPacket, retries);
      }

      if (necPacket.TxFailEvent != null)
        necPacket.TxFailEvent.Set();

      return necPacket;
    }

    public event PacketHandler PacketReceived;
    public event PacketHandler AckPacketReceived;

    public CommsCounters Counters
    {
      get { return _necComms != null ? _necComms.Counters : new CommsCounters(); }
    }

    // The NEC does the heavy lifting
    public void Start()
    {
    }

    public int RetryTimeout
    {
      get { return _necComms != null ? _necComms.RetryTimeout : _retryTimeOut; }
      // While no link exists, the assigned value is discarded. The next link gets the timeout read
      // in Initialise.
      set { if (_necComms != null) _necComms.RetryTimeout = value; }
    }

    void NecPacketReceived(NECPacket necPacket, ref bool handled)
    {
      if (PacketReceived != null) PacketReceived(necPacket, ref handled);
    }

    void NecAckPacketReceived(NECPacket necPacket, ref bool handled)
    {
      if (AckPacketReceived != null) AckPacketReceived(necPacket, ref handled);
    }

    /// <summary>
    /// Copies the relevant timestamp from the live link before re-raising the event, which keeps
    /// the cached values current for when the link is gone.
    /// </summary>
    void NecPacketSentOrRecieved(bool sent)
    {
      if (sent)
      {
        _lastNecPacketSent = _necComms.LastPacketSent;
      }
      else
      {
        _lastNecPacketReceived = _necComms.LastPacketReceived;
      }
      if (OnPacketSentOrRecieved != null) OnPacketSentOrRecieved(sent);
    }

    void CommsInterrupted()
    {
      if (OnCommsInterrupted != null) OnCommsInterrupted();
    }

    void CommsReconnected()
    {
      if (OnCommsReconnected != null) OnCommsReconnected();
    }

    #endregion

    #region Parts for the NEC
    private ISerialIO _serialIo;
    private INECComs _necComms;
    private IConfigSection _streamSection;
    private ISerialIOFactory _factory;
    private System.Threading.Timer _timer;
    private IEventFactory _eventFactory;
    private int _retryTimeOut;

    private IReachabilityService _reachabilityService;

    #endregion

    /// <summary>
    /// Every service is entitled to have a runnable thread if it needs it
    /// </summary>
    public void Run()
    {
      // Subscribes before checking the current state, so a connection that arrives after the check
      // still triggers CreateNec.
      _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
      _reachabilityService.CurrentProfileConnectionChanged += this.ReachabilityServiceCurrentProfileConnectionChanged;
      if (_reachabilityService.IsCurrentProfileConnected)
      {
        this.CreateNec();
      }
    }

    void CreateNec()
    {
      try
      {
        // The factory receives this service along with the NECComs config section.
        _serialIo = _factory.Create(_streamSection, this);

        _necComms = new NECComs(_serialIo, _eventFactory);
        // All handlers and the retry timeout are attached before Start, so no event raised during
        // start-up goes unhandled.
        _necComms.AckPacketReceived += NecAckPacketReceived;
        _necComms.PacketReceived += NecPacketReceived;
        _necComms.OnPacketSentOrRecieved += NecPacketSentOrRecieved;
        _necComms.OnCommsInterrupted += CommsInterrupted;
        _necComms.OnCommsReconnected += CommsReconnected;

        _necComms.RetryTimeout = _retryTimeOut;

        _necComms.Start();
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Unable to create NECComs. {0}", e.Message);
        // Due in 1000 ms with a period of -1 (Timeout.Infinite), so the timer fires once.
        // RetryCreateNec schedules the next attempt by failing again if needed.
        _timer = new System.Threading.Timer(RetryCreateNec, null, 1000, -1);
      }
    }

    /// <summary>
    /// Runs on a timer thread. It disposes the spent timer, clears any half-built link through
    /// CloseNec, and tries again, which repeats every second while creation keeps throwing.
    /// </summary>
    void RetryCreateNec(object state)
    {
      _timer.Dispose();
      CloseNec();
      CreateNec();
    }

    /// <summary>
    /// Disposes the retry timer, then the link, then the serial port. Both references are set to
    /// null so the properties fall back to their defaults. OnCommsInterrupted is then raised to
    /// subscribers. Errors are logged and not rethrown.
    /// </summary>
    void CloseNec()
    {
      if (_timer != null)
      {
        _timer.Dispose();
      }
      try
      {
        if (_necComms != null)
        {
          _necComms.Dispose();
          _necComms = null;
        }
        if (_serialIo != null)
        {
          _serialIo.Dispose();
          _serialIo = null;
        }

        if (OnCommsInterrupted != null) OnCommsInterrupted();
      }
      catch (Exception e)
      {
        _log.ErrorFormat("Error closing NECComs. {0}", e.Message);
      }
    }

    void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
    {
      // A connected profile builds a new link and a lost one tears it down. Both paths go through
      // the same create and close steps used by the retry timer.
      if (isConnected)
      {
        this.CreateNec();
      }
      else
      {
        this.CloseNec();
      }
    }

    #region ICommsService Members

    public bool HasCommsReceivedData
    {
      // Both flags read false while no link exists.
      get { return _necComms != null ? _necComms.HasCommsReceivedData : false; }
    }

    public bool IsCommsInterrupted
    {
      get { return _necComms != null ? _necComms.IsCommsInterrupted : false; }
    }

    public DateTime LastPacketSent
    {
      get { return _necComms != null ? _necComms.LastPacketSent : _lastNecPacketSent; }
    }

    public DateTime LastPacketReceived
    {
      get { return _necComms != null ? _necComms.LastPacketReceived : _lastNecPacketReceived; }
    }

    public event CommsPacketSentOrReceived OnPacketSentOrRecieved;
    public event CommsDelegate OnCommsInterrupted;
    public event CommsDelegate OnCommsReconnected;

    #endregion
  }
}
