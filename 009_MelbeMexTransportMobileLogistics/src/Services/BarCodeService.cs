/*
 * Reads bar codes from a serial reader reached over a TCP endpoint and raises OnBarCodeReceived
 * for each completed line. Initialise sets the endpoint host and creates the byte buffer. Run must
 * follow: it looks up the GPS, reachability and current-profile services, subscribes to their
 * change events and calls ProfileUpdated. ProfileUpdated reads the port and baud rate from the
 * profile and reopens the stream, while connection changes open or close it, and a failed open
 * retries after ten seconds. Received bytes build up in _buffer across callbacks until a CR or LF
 * ends a code, which is then stamped with the last GPS location.
 */
using System;
using System.Collections;
using System.IO;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;

using Threading = System.Threading;


namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    /// <summary>
    ///   Bar code service that reads bar codes from a reader connected over a remote COM port.
    /// </summary>
    public class BarCodeService : IService, IDisposable, IVersion, IEnumerable, IRunnable
    {
        private static ILog _log = LogManager.GetLogger(typeof(BarCodeService));

        // hosted tcp os version and port number.
        private string fmtEndPoint = "10.5.5.1:{0}";
        private string _name;
        private ISerialIO _barCodeStream;
        /// <summary>
        /// Collects the bytes of a bar code that may arrive split over several receive callbacks;
        /// it is replaced with a fresh stream after each code is dispatched.
        /// </summary>
        private MemoryStream _buffer;
        private IGpsService _gps;
        private ProviderCollection _providers = new ProviderCollection();
        private RemoteCOMPortSerialIOFactory _factory;
        /// <summary>
        /// One-shot retry timer, created only when opening the stream fails; RetryOpenBarCode
        /// disposes it before trying again.
        /// </summary>
        private Threading.Timer _timer;
        /// <summary>
        /// Port and baud rate come from the current profile's overrides and are -1 when unset; a
        /// port of zero or below keeps the reader closed.
        /// </summary>
        private int _port;
        private int _baudRate;
        private IReachabilityService _reachabilityService;

        

        // Delegate called as a Bar Code is received
        public delegate void BarCodeReceivedDelegate(BarCode barCode);


        // Bar Code Reader stuff

        public event BarCodeReceivedDelegate OnBarCodeReceived;

        #region IService Members

        /// <summary>
        /// Expects Run to have been called, since _reachabilityService is assigned there. Disposes
        /// every non-null provider, drops the collection and then closes the stream.
        /// </summary>
        public void Dispose()
        {
            _reachabilityService.CurrentProfileConnectionChanged -=
                ReachabilityServiceCurrentProfileConnectionChanged;
            
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)  
                        provider.Dispose();
                }
            }
            _providers = null;

            CloseBarCode();
        }

        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _log.Debug("Initialising barcode service.");

            _name = name;
            // Only the host part comes from configuration, with the same default host as the field
            // initializer; the {0} is filled with the profile's port when opening, so port 7 gives
            // "host:7".
            fmtEndPoint = configSection["IPAddress", "10.5.5.1"] + ":{0}";
            _factory = new RemoteCOMPortSerialIOFactory();
			_buffer = new MemoryStream();

            _log.Debug("Barcode service initialised.");
        }

        public string Name
        {
            get { return _name; }
        }
        #endregion


        #region IVersion Members

        public string VersionNumber
        {
            // Major and minor come from the assembly version, so version 3.2.x.x reads as "3.2".
            get { return string.Format("{0}.{1}", MajorNumber, MinorNumber); }
        }

        public int MajorNumber
        {
            get { return GetType().Assembly.GetName().Version.Major; }
        }

        public int MinorNumber
        {
            get { return GetType().Assembly.GetName().Version.Minor; }
        }

        public DateTime Date
        {
            get
            {
                // Uses the creation time of the assembly's module file on disk.
                return (new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName)).CreationTime;
            }
        }
        #endregion



        #region IEnumerable Members

        /// <summary>
        ///   Returns an enumerator to enumerate all the objects in this collection.
        /// </summary>
        /// <returns>An enumertor of all objects in this collection.</returns>
        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }
        #endregion



        private void BarCodeSerialIOError(ISerialIO sender, Exception ex)
        {
            _log.Error("IO Error reading bar code data", ex);
        }

        /// <summary>
        /// Drops NUL, STX (2) and ETX (3) framing bytes, keeps every other byte including the CR or
        /// LF terminator, and dispatches a BarCode when a terminator arrives; the BarCode
        /// constructor's Trim then removes that terminator. For bytes 02 'A' 'B' 0D 03 the handler
        /// receives "AB"; a CR that directly follows an LF trims to an empty string and is not
        /// dispatched.
        /// </summary>
        private void BarCodeSerialRx(ISerialIO sender, byte[] data)
        {
            _log.DebugFormat("Barcode data received: {0}",BitConverter.ToString(data));
            try
            {
                foreach (byte c in data)
                {
                    if (c == 0 || c == 2)
                        continue;

                    if (c == 3) // transmission complete.
                    {
                        continue;
                    }

                    _buffer.WriteByte(c);

                    if (c == 0x0a || c == 0x0d)
                    {
                        // Have a complete packet, dispatch it to the call-back handler.
                        BarCode barCode = new BarCode(_buffer.ToArray(), _gps.LastLocation);
                        // The buffer is reset before the handler is called, so a handler that
                        // throws leaves no bytes of the dispatched code behind.
                        _buffer = new MemoryStream();
                        if (barCode.BarCodeString.Length > 0 && OnBarCodeReceived != null)
                        {
                            OnBarCodeReceived(barCode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by an event handler, discards the rest of
                // this data array; bytes already written to _buffer remain there for the next
                // call.
                _log.Error("Error reading bar code data", ex);
                // ignore the invalid data.
                return;
            }
        }

        
        

        private void OpenBarCode()
        {
            // Does nothing while the profile has no connection or no valid port; a later
            // connection change or profile update calls this again.
            if (!_reachabilityService.IsCurrentProfileConnected || _port <= 0)
                return;
            try
            {
                _barCodeStream = _factory.Create(string.Format(fmtEndPoint, _port), _baudRate);
                _barCodeStream.ErrorHandler = BarCodeSerialIOError;
                _barCodeStream.RxHandler = BarCodeSerialRx;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Error creating Bar Code Service, will retry again in 10 seconds. {0}", ex.Message);
                // A period of -1 makes the timer fire once. Each failed attempt schedules its own
                // retry, so retries continue every ten seconds until an open succeeds or the
                // checks above return early.
                _timer = new Threading.Timer(RetryOpenBarCode, null, (int)TimeSpan.FromSeconds(10).TotalMilliseconds, -1);
            }
        }

        private void CloseBarCode()
        {
            if (_barCodeStream != null)
            {
                _barCodeStream.Dispose();
                _barCodeStream = null;
            }
        }

        /// <summary>
        /// Runs on a timer thread; it closes any stream left over from an earlier attempt and
        /// disposes the spent one-shot timer before opening again.
        /// </summary>
        private void RetryOpenBarCode(object state)
        {
            CloseBarCode();
            _timer.Dispose();
            OpenBarCode();
        }

        /// <summary>
        /// Closes first so that a changed port or baud rate takes effect on reopening; overrides
        /// missing from the profile give -1, which leaves the reader closed.
        /// </summary>
        private void ProfileUpdated()
        {
            CloseBarCode();
            var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            _port = profileService.GetOverrideInt("BarCodePort", -1);
            _baudRate = profileService.GetOverrideInt("BarCodeBaudRate", -1);
            OpenBarCode();
        }

        private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
        {
            if (isConnected)
                OpenBarCode();
            else
                CloseBarCode();
        }

        #region IRunnable Members

        /// <summary>
        /// Subscribes to both change sources before the first ProfileUpdated, so any later
        /// connection or profile change reopens or closes the reader.
        /// </summary>
        public void Run()
        {
            _gps = ServicesList.Instance["GPS"] as IGpsService;
            _reachabilityService =
                ServiceContainer.Resolve<IReachabilityService>();
            _reachabilityService.CurrentProfileConnectionChanged +=
                ReachabilityServiceCurrentProfileConnectionChanged;
            var profileService = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            profileService.OnProfileConfigChanged += ProfileUpdated;
            ProfileUpdated();


        }

        #endregion
    }
}
