using System;
using System.Collections;
using System.Xml;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.CustomStrings;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;
using log4net;
using MelbeMex.Sys.Threading;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// Wraps an NECComs over an ISerialIO and re-raises its events. It is set up either from a
	/// config section (Initialise) or from XML (Configure).
	/// </summary>
	[CustomClassProviderDescription("NEC serial communications service")]
    public class NecService : IService, IVersion, INECComs, ICommsService, IRunnable, IConfigurable
	{
		private ILog _log = LogManager.GetLogger(typeof(NecService));

		private ISerialIO _serialIo = null;

		private INECComs _necComms = null;

		private IConfigSection _streamSection = null;
		private ISerialIOFactory _factory = null;
		private System.Threading.Timer _timer = null;
		private MelbeMex.Sys.Threading.IEventFactory _eventFactory = null;
		/// <summary>
		/// Records a Start call made before NECComs exists, so that CreateNec starts it once it is
		/// created.
		/// </summary>
		private bool _startNec = false;
		/// <summary>
		/// In milliseconds. Overridden by the "RetryTimeout" config value.
		/// </summary>
		private int _retryTimeOut = 5000;

		private string _name = "NEC";
		/// <summary>
		/// The name of this instance of a NEC Service.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		private ProviderCollection _providers = new ProviderCollection();

		/// <summary>
		/// Add a service provider e.g. TripService provider.
		/// </summary>
		/// <param name="provider"></param>
		public void AddProvider( IProvider provider )
		{
			_providers.Add( provider );
		}

		/// <summary>
		/// Initialise the service.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="configSection"></param>
		public void Initialise( string name, MelbeMex.Sys.Config.IConfigSection configSection )
		{
			_name = name;

			_factory = (ISerialIOFactory)configSection.CreateInstance("SerialIOFactoryType");

			_streamSection = configSection.GetConfigSection("NECComs");

			_eventFactory = (MelbeMex.Sys.Threading.IEventFactory)configSection.CreateInstance("EventFactoryType");

			_retryTimeOut = configSection["RetryTimeout", 5000];

			// If creation fails, it is retried every second on a timer, so this may return before
			// comms exist.
			CreateNec();
		}

		/// <summary>
		/// Configure the NEC service.
		/// </summary>
		/// <param name="context">The context to use when creating objects from config.</param>
		/// <param name="config">The config document to use.</param>
		/// <param name="path">The element path to the element or node that contains configuration for this component e.g. "Project/NEC".</param>
		/// <param name="configNode">The element or node that contains configuration for this component  e.g. configNode("Project/NEC").</param>
		public void Configure( object context, MelbeMex.Sys.Config.Config config, string path, XmlNode configNode )
		{
			if ( configNode != null )
			{
				Loader.Loader loader = new Loader.Loader();

				if (_log.IsInfoEnabled) _log.Info("Configuring NEC Stream Factory");

				// Create the serial io object.
				XmlNode nodeSerialStreamFactory = configNode.SelectSingleNode("SerialIO");

				if ( nodeSerialStreamFactory != null)
				{
					// Create the stream factory
					ISerialIOFactoryEx serialStreamFactory = (ISerialIOFactoryEx)loader.Create(context, nodeSerialStreamFactory );

					if (_log.IsInfoEnabled) _log.InfoFormat("Configuring NEC Stream Factory : {0}", serialStreamFactory.GetType().FullName );

					// Keep trying if the streamfactory fails.
					while (_serialIo == null)
					{
						try
						{
							_serialIo = serialStreamFactory.Create();
						}
						catch (Exception e)
						{
							_log.ErrorFormat("Unable to create NECComs. {0}",e.Message);
							System.Threading.Thread.Sleep(1000);
						}
					}
				}
				else
				{
					if (_log.IsWarnEnabled) _log.Warn("No config node available for Stream Factory");
				}

				XmlNode nodeSerialEventFactory = configNode.SelectSingleNode("EventFactory");

				if ( nodeSerialEventFactory != null )
				{
					// Create the event factory.
					IEventFactory serialEventFactory = (IEventFactory)loader.Create( context, nodeSerialEventFactory );

					// _serialIo is still null here when the SerialIO node is absent.
					_necComms = new NECComs( (ISerialIO)_serialIo, (IEventFactory)serialEventFactory );

					// Recall event handler types
					_necComms.AckPacketReceived += new PacketHandler(NecAckPacketReceived);
					_necComms.PacketReceived += new PacketHandler(NecPacketReceived);
					_necComms.OnPacketSentOrRecieved += new CommsPacketSentOrReceived(NecPacketSentOrRecieved);
					_necComms.OnCommsInterrupted += new CommsDelegate(CommsInterrupted);
					_necComms.OnCommsReconnected += new CommsDelegate(CommsReconnected);

					XmlNode attr = configNode.Attributes.GetNamedItem("Name");

					if ( attr != null )
					{
						_name = attr.Value;
					}

					attr = configNode.Attributes.GetNamedItem("RetryTimeout");

					if ( attr != null )
					{
						// Int32.Parse throws out of Configure if the attribute is not a number.
						_necComms.RetryTimeout = Int32.Parse(attr.Value);
					}
				}
				else
				{
					if (_log.IsWarnEnabled) _log.Warn("No config node available for NEC Event Factory");
				}
			}
			else
			{
				if (_log.IsWarnEnabled) _log.Warn("No config node available for NecService");
			}
		}

		/// <summary>
		/// Called when the service is no longer required.
		/// </summary>
		public void Dispose()
		{
			if ( _providers != null )
			{
				foreach( IProvider provider in _providers )
				{
					if ( provider != null )
					{
						provider.Dispose();
					}
				}
			}

			_providers = null;

			// Disposed after the providers, and NECComs is disposed before the ISerialIO it was
			// built on.
			if ( _timer != null )
			{
				_timer.Dispose();
			}

			if ( _necComms != null )
			{
				_necComms.Dispose();
			}

			if ( _serialIo != null )
			{
				_serialIo.Dispose();
			}
		}

		/// <summary>
		/// Provide unique version info for this component.
		/// </summary>
		public string VersionNumber
		{
			get
			{
				return string.Format("{0}.{1}", MajorNumber, MinorNumber);
			}
		}

		/// <summary>
		/// Provide unique version info for this component.
		/// </summary>
		public int MajorNumber
		{
			get
			{
				return GetType().Assembly.GetName().Version.Major;
			}
		}

		/// <summary>
		/// Provide unique version info for this component.
		/// </summary>
		public int MinorNumber
		{
			get
			{
				return GetType().Assembly.GetName().Version.Minor;
			}
		}

		/// <summary>
		/// Provide unique version info for this component.
		/// </summary>
		public DateTime Date
		{
			get
			{
				// This is the creation time of the assembly file on disk, so it changes when the
				// file is copied.
				System.IO.FileInfo fi = new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName );
				return fi.CreationTime;
			}
		}

		/// <summary>
		///  Used to return an enumerator used by the serialisation process to serialise all the custom service providers.
		/// </summary>
		/// <returns>An enumerator if serivce providers are available, otherwise, null.</returns>
		public IEnumerator GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

		#region INECComs

		/// <summary>
		/// Called to transmit a message and wait for a reply.
		/// </summary>
		/// <param name="necPacket">A complete nec packet, including header information. See description of INECComs for default behaviour of .SourceInstance.</param>
		/// <param name="retries">A value of 0 = no retries. Omitting the parameter defaults to a single retry.</param>
		/// <returns>The success status and no
		/// null if failure.</returns>
		/// <remarks>The default behaviour of the NEC stack is to set the source to 0, and assign the packet sequence number, whenever the DestinationInstance is not zero.
		/// However, to send a message to an instance with an ID of zero, then simply set the Ack = false.
		/// However, if the item being sent has multi-sequences e.g. BatchFile, then the sequence number must be set.</remarks>
		public NECPacket SendPacket( NECPacket necPacket, int retries )
		{
			if ( _necComms != null )
			{
				return _necComms.SendPacket(necPacket, retries );
			}

			// Returned when comms have not been created yet.
			return null;
		}

		/// <summary>
		/// Packets received from the NEC stream which are not Ack packets are delivered via this callback.
		/// </summary>
		public event PacketHandler PacketReceived;

		/// <summary>
		/// Ack packets are delivered via this callback.
		/// </summary>
		public event PacketHandler AckPacketReceived;

		/// <summary>
		/// A structure containing information about the NEC input and output.
		/// </summary>
		public CommsCounters Counters
		{
			get
			{
				if ( _necComms != null )
				{
					return _necComms.Counters;
				}

				else
				{
					return new CommsCounters();
				}
			}
		}

		/// <summary>
		/// Start processing data.
		/// </summary>
		public void Start()
		{
			if ( _necComms != null )
			{
				_necComms.Start();
			}
			else
			{
				// Deferred until CreateNec succeeds.
				_startNec = true;
			}
		}

		/// <summary>
		/// The amount of time to wait without responding before considering the comms interrupted.
		/// </summary>
		public int RetryTimeout
		{
			get
			{
				return _necComms != null ? _necComms.RetryTimeout : _retryTimeOut;
			}
			set
			{
				if ( _necComms != null )
				{
					_necComms.RetryTimeout = value;
				}
			}
		}

		/// <summary>
		/// handled is passed by ref so that a subscriber's decision flows back to NECComs.
		/// </summary>
		private void NecPacketReceived( NECPacket necPacket, ref bool handled )
		{
			if ( PacketReceived != null )
			{
				PacketReceived( necPacket, ref handled );
			}
		}

		private void NecAckPacketReceived( NECPacket necPacket, ref bool handled )
		{
			if ( AckPacketReceived != null )
			{
				AckPacketReceived( necPacket, ref handled );
			}
		}

		private void NecPacketSentOrRecieved( bool sent )
		{
			if ( OnPacketSentOrRecieved != null )
			{
				OnPacketSentOrRecieved( sent );
			}
		}

		private void CommsInterrupted()
		{
			if ( OnCommsInterrupted != null )
			{
				OnCommsInterrupted();
			}
		}

		private void CommsReconnected()
		{
			if ( OnCommsReconnected != null )
			{
				OnCommsReconnected();
			}
		}

		#endregion

		#region IRunnable

		public void Run()
		{
			Start();
		}

		#endregion

		#region Implementation of  IConfigurable

		/// <summary>
		/// Handlers are attached and RetryTimeout applied before Start, so no packet arrives
		/// without a subscriber. Any failure schedules another attempt one second later.
		/// </summary>
		private void CreateNec()
		{
			try
			{
				_serialIo = _factory.Create(_streamSection, this);

				_necComms = new NECComs((ISerialIO)_serialIo, _eventFactory);

				// Recall event handler types
				_necComms.AckPacketReceived += new PacketHandler(NecAckPacketReceived);
				_necComms.PacketReceived += new PacketHandler(NecPacketReceived);
				_necComms.OnPacketSentOrRecieved += new CommsPacketSentOrReceived(NecPacketSentOrRecieved);
				_necComms.OnCommsInterrupted += new CommsDelegate(CommsInterrupted);
				_necComms.OnCommsReconnected += new CommsDelegate(CommsReconnected);

				_necComms.RetryTimeout = _retryTimeOut;

				if (_startNec)
				{
					_necComms.Start();
				}
			}
			catch ( Exception e )
			{
				_log.ErrorFormat("Unable to create NECComs. {0}",e.Message);
				// A period of -1 fires once. Every failed attempt creates a new timer.
				_timer = new System.Threading.Timer(RetryCreateNec, null, 1000, -1);
			}
		}

		private void RetryCreateNec( object state )
		{
			// Runs on a thread-pool thread. The timer that just fired is disposed before the next
			// attempt.
			_timer.Dispose();
			CreateNec();
		}  

		#endregion

		#region Implementation of  ICommsService


		public bool HasCommsReceivedData
		{
			get
			{
				// Until comms exist, these report no data, not interrupted and DateTime.MinValue.
				if( _necComms == null ) return false;
				return _necComms.HasCommsReceivedData;
			}
		}

		public bool IsCommsInterrupted
		{
			get
			{
				if( _necComms == null ) return false;
				return _necComms.IsCommsInterrupted;
			}
		}

		public DateTime LastPacketSent
		{
			get
			{
				if( _necComms == null ) return DateTime.MinValue;
				return _necComms.LastPacketSent;
			}
		}

		public DateTime LastPacketReceived
		{
			get
			{
				if( _necComms == null ) return DateTime.MinValue;
				return _necComms.LastPacketReceived;
			}
		}

		public event CommsPacketSentOrReceived OnPacketSentOrRecieved;

		public event CommsDelegate OnCommsInterrupted;

		public event CommsDelegate OnCommsReconnected;
		#endregion
	}
}
