using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Listener
{
	/// <summary>
	/// The last GPS fix of a status report: its time, its age in seconds (DeviceTimer), position, altitude,
	/// heading, and the speed and peak speed in knots.
	/// </summary>
	public class GpsSegment : SegmentLayer
	{
		public GpsSegment()
		{
			Version = 1;
			Type = (int)ListenerSegmentTypes.Gps;
		}

		public GpsSegment(SegmentLayer segment) : base(segment, (int)ListenerSegmentTypes.Gps)
		{
		}

		public DateTime GpsTime { get; set; }
		public int DeviceTimer { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public int Altitude { get; set; }
		public int Heading { get; set; }
		public float Speed { get; set; }
		public float MaxSpeed { get; set; }

		protected override bool EncodeFields(MemoryStream ms)
		{
			WriteDateTime(ms, GpsTime);
			Write4ByteInteger(ms, DeviceTimer);
			WriteCoordinate(ms, Latitude);
			WriteCoordinate(ms, Longitude);
			Write4ByteInteger(ms, Altitude);
			Write2ByteInteger(ms, Heading);
			WriteFloat(ms, Speed);
			WriteFloat(ms, MaxSpeed);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			GpsTime = ReadDateTime(d, ref i);
			DeviceTimer = Read4ByteInteger(d, ref i);
			Latitude = ReadCoordinate(d, ref i);
			Longitude = ReadCoordinate(d, ref i);
			Altitude = Read4ByteInteger(d, ref i);
			Heading = Read2ByteInteger(d, ref i);
			Speed = ReadFloat(d, ref i);
			MaxSpeed = ReadFloat(d, ref i);
		}
	}
}
