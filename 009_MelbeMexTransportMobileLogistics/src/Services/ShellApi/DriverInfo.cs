/*
 * Holds driver login details in two forms. DriverInfo is a read-only value filled once through its
 * constructor. DriverInfoPacket is a mutable type 0x09 segment that writes driver id, login id,
 * PIN, last login time and name into Data and parses them back. The two share the same fields, but
 * nothing in either converts one into the other.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	/// <summary>
	/// Every field is set only in the constructor and exposed through getters alone, so an instance
	/// never changes after creation.
	/// </summary>
	public class DriverInfo : IDriverInfo
	{
		private int               _driverId;
		private int               _loginId;
		private int               _pinNumber;
		private DateTime          _lastLogin;
		private string            _driverName;

		public DriverInfo(int driverId, int loginId, int pinNumber, DateTime lastLogin, string DriverName)
		{
			_driverId = driverId;
			_loginId = loginId;
			_pinNumber = pinNumber;
			_lastLogin = lastLogin;
			_driverName = DriverName;
		}

		public int DriverId
		{
			get { return _driverId; }
		}

		public int LoginId
		{
			get { return _loginId; }
		}

		public int PinNumber
		{
			get { return _pinNumber; }
		}

		public DateTime LastLogin
		{
			get { return _lastLogin; }
		}

		public string DriverName
		{
			get { return _driverName; }
		}
	}

	public class DriverInfoPacket : SegmentLayer
	{
		private int               _driverId;
		private int               _loginId;
		private int               _pinNumber;
		private DateTime          _lastLogin;
		private string            _driverName;

		public int DriverId
		{
			get { return _driverId; }
			set { _driverId = value; }
		}

		public int LoginId
		{
			get { return _loginId; }
			set { _loginId = value; }
		}

		public int PinNumber
		{
			get { return _pinNumber; }
			set { _pinNumber = value; }
		}

		public DateTime LastLogin
		{
			get { return _lastLogin; }
			set { _lastLogin = value; }
		}

		public string DriverName
		{
			get { return _driverName; }
			set { _driverName = value; }
		}

		public DriverInfoPacket()
		{
			Version = 1;
			Type    = 0x09;
			_driverName = string.Empty;
		}

		/// <summary>
		/// Accepts only type 0x09 segments and decodes the payload straight away, so the properties
		/// are filled when the constructor returns.
		/// </summary>
		public DriverInfoPacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x09)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiResponseTypes.DriverInfo, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x09;
			_driverName = string.Empty;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			// The using block disposes the stream, so Data is copied out with ToArray inside the
			// block, before disposal.
			using(var dataStream = new MemoryStream())
			{
				Write4ByteInteger(dataStream, _driverId);
				Write4ByteInteger(dataStream, _loginId);
				Write4ByteInteger(dataStream, _pinNumber);
				// The last-login time sits between the integers and the name; DecodeData calls
				// ReadMSDateTime at the same point so the name is read from the right offset.
				DateTimeEncoder.WriteMSDateTime(dataStream, _lastLogin);
				WriteString(dataStream, _driverName, 18);
				Data = dataStream.ToArray();
			}
			return base.GetBytes();
		}

		public override int Decode(byte[] payload)
		{
			var count = base.Decode(payload);

			DecodeData();
			return count;
		}

		/// <summary>
		/// Mirrors GetBytes field for field, starting from offset zero.
		/// </summary>
		private void DecodeData()
		{
			var payloadIndex = 0;
			_driverId = Read4ByteInteger(Data, ref payloadIndex);
			_loginId = Read4ByteInteger(Data, ref payloadIndex);
			_pinNumber = Read4ByteInteger(Data, ref payloadIndex);
			_lastLogin = DateTimeEncoder.ReadMSDateTime(Data, ref payloadIndex);
			_driverName = ReadString(Data, ref payloadIndex, 18);
		}
	}
}
