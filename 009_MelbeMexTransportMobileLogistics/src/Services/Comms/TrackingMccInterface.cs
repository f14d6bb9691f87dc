using System;
using System.Collections.Generic;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
	/// <summary>
	/// Implements the IMccInterface for Linehaul.
	/// see description of IMccInterface for architectural information.
	/// </summary>
	public class TrackingMccInterface : IMccInterface
	{
		static private log4net.ILog _log = log4net.LogManager.GetLogger(typeof(TrackingMccInterface));

		int _channel;

		int _fleetId;
		int _vehicleId;
		UnitKey _unitKey;
		string _name;

		// Use the data from the MCC so that if we move updates the ID's will change.
		public int Fleet { get { return _fleetId; } }
		public int Vehicle { get { return _vehicleId; } }

		public TrackingMccInterface()
		{
		}

		/// <summary>
		/// Encodes the segments to the linehaul protocol for sending to mcc
		/// </summary>
		/// <param name="segments">The segments to be sent to mcc</param>
		public void SendMessageToMcc(List<SegmentLayer> segments, MCCPacketType packetType)
		{
			// encode segments to TrackingLayer
			DeviceLayer dl = new DeviceLayer
					{
						Type = 2,
						UnitId = _unitKey.UnitId,
						Hardware = _unitKey.Hardware,
						SerialNumber = _unitKey.SerialNumber,
						StandardDeviceFlag = true,
						Segments = segments
					};

			// The packet goes out only through the owner's handler, so nothing is sent until the
			// owner subscribes; with no subscriber this call throws.
			OnSendMessageToMcc(dl.GetBytes(), _channel, packetType, false);
		}

		#region IMccInterface Members

		public int Channel
		{
			get
			{
				return _channel;
			}
			set
			{
				_channel = value;
			}
		}

		public InterfaceType InterfaceType
		{
			get
			{
				return InterfaceType.Tracking;
			}
		}

		public bool ReceiveOldProtocolPacketsOnDefaultChannel
		{
			get
			{
				return false;
			}
		}

		#pragma warning disable 0067
		/// <summary>
		/// Event to pass back to the owner that there is a message to send 
		/// </summary>
		public event SendMessageToMcc OnSendMessageToMcc;

		/// <summary>
		/// Event to pass back a packet for the owner to process.
		/// </summary>
		public event MccPacketDelegate OnPacketReceived;
		#pragma warning restore 0067

		/// <summary>
		/// Sets the responseTimer used for managing channels and timeout of responses
		/// </summary>
		public void SetResponseTimer(ResponseTimer timer)
		{

		}

		/// <summary>
		/// Updates the fleet id and vehicle id - with the ids come from the mcc ids. So the meaning may have changed.
		/// </summary>
		/// <param name="fleetId">new fleet id</param>
		/// <param name="vehicleId">new vehicle/unit id</param>
		public void UpdateFleetAndVehicle(int fleetId, int vehicleId, UnitKey unitKey, bool unitFirstInitialised)
		{
			// All three values are replaced together, so Fleet and Vehicle always match the unit
			// key used for the next send.
			_fleetId = fleetId;
			_vehicleId = vehicleId;
			_unitKey = unitKey;
		}

		/// <summary>
		/// MCC has confirmed it received our packet
		/// </summary>
		/// <param name="packet">The packet that was received by mcc</param>
		/// <returns>true if packet is valid for this protocol</returns>
		public bool AcknowledgeReceived(IMccPacket packet)
		{
		  return true;
		}

		public bool PayloadRetryFail(IMccPacket packet)
		{
		  return true;
		}

	    public bool IsKeepAlive(IMccPacket packet)
	    {
	        return false;
	    }

		/// <summary>
		/// Parses the packet sent by MCC
		/// </summary>
		/// <param name="payloadData">raw data received</param>
		/// <returns>returns if packet is valid for the protocol and is interpreted correctly.</returns>
		public bool ParseDataPacket(byte[] payloadData)
		{
			// We should never receive a packet back
			DeviceLayer dl = new DeviceLayer();
			// Decoding runs even though no segment type is handled, so every segment that arrives
			// is logged as unknown and the packet is still reported as valid.
			dl.Decode(payloadData);

			foreach (SegmentLayer sl in dl.Segments)
			{
				switch (sl.Type)
				{
					default:
						_log.ErrorFormat("Tracking Interface received unknown segment {0}", sl.Type);
						break;
				}
			}

			return true;
		}

		#endregion

		#region IProvider Members

		/// <summary>
		/// Description of IProvider
		/// </summary>
		public string Description
		{
			get { return "MCC interface for Tracking"; }
		}

		/// <summary>
		/// Initialise IProvider
		/// </summary>
		/// <param name="name"></param>
		/// <param name="configSection"></param>
		public void Initialise( string name, IConfigSection configSection)
		{
			_name = name;
			// Channel 6 is used when the config section has no Channel entry.
			_channel = configSection["Channel", 6];
		}

		/// <summary>
		/// Name of IProvider
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
		#region IVersion Members

		public string VersionNumber
		{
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
			// This is the creation time of the assembly file on the device, not a build stamp, so
			// it can change when the app is reinstalled.
			get { return new System.IO.FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
		}

		#endregion
	}
}
