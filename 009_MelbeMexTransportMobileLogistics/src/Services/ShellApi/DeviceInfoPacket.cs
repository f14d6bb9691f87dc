/*
 * Segment type 0x01 carrying fleet id, vehicle id and serial number. GetBytes writes the two
 * integers and then the string into Data, and the base class builds the final bytes. Decode and
 * the segment constructor parse Data in the same order.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class DeviceInfoPacket : SegmentLayer
	{
		private int               _fleetId;
		private int               _vehicleId;
		private string            _serialNumber;

		public int FleetId
		{
			get { return _fleetId; }
			set { _fleetId = value; }
		}

		public int VehicleId
		{
			get { return _vehicleId; }
			set { _vehicleId = value; }
		}

		public string SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		public DeviceInfoPacket()
		{
			Version = 1;
			Type    = 0x01;
			_serialNumber = string.Empty;
		}

		/// <summary>
		/// Accepts only type 0x01 segments; any other raises an exception that names the expected
		/// DeviceInfo response type.
		/// </summary>
		public DeviceInfoPacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x01)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiResponseTypes.DeviceInfo, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x01;
			_serialNumber = string.Empty;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			// The integers come before the string, and DecodeData moves payloadIndex through them
			// in this same order.
			Write4ByteInteger(dataStream, _fleetId);
			Write4ByteInteger(dataStream, _vehicleId);
			WriteString(dataStream, _serialNumber, 18);

			Data = dataStream.ToArray();
			dataStream.Close();
			return base.GetBytes();
		}

		public override int Decode(byte[] payload)
		{
			var count = base.Decode(payload);

			DecodeData();
			return count;
		}

		private void DecodeData()
		{
			var payloadIndex = 0;
			// payloadIndex is passed by ref, so each read resumes where the previous one stopped.
			_fleetId = Read4ByteInteger(Data, ref payloadIndex);
			_vehicleId = Read4ByteInteger(Data, ref payloadIndex);
			_serialNumber = ReadString(Data, ref payloadIndex, 18);
		}
	}
}
