using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics
{
	/// <summary>
	/// A circular area: a centre point and a radius in metres.
	/// Wire form: version, length, centre latitude, centre longitude, radius.
	/// </summary>
	public class Location : IPacketEncode
	{
		public class Point
		{
			public double Latitude { get; set; }
			public double Longitude { get; set; }
		}

		private const int _versionNumber = 1;
		private const double EarthRadiusMetres = 6371000.0;

		public Location() : this(0, 0, 0) { }

		public Location(double latitude, double longitude, int radius)
		{
			CentrePoint = new Point { Latitude = latitude, Longitude = longitude };
			Radius = radius;
		}

		public Point CentrePoint { get; set; }
		public int Radius { get; set; }

		/// <summary>
		/// True when the position is within Radius metres of the centre (great-circle distance).
		/// </summary>
		public bool IsInArea(double latitude, double longitude)
		{
			// This is the haversine formula on degrees converted to radians.
			double lat1 = CentrePoint.Latitude * Math.PI / 180, lat2 = latitude * Math.PI / 180;
			double dLat = lat2 - lat1, dLon = (longitude - CentrePoint.Longitude) * Math.PI / 180;
			double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
			// Min(1, ...) keeps rounding from pushing Asin's argument past 1. The edge counts as
			// inside: with the centre at (0,0) and radius 111200, the point (1,0) lies about
			// 111195 m away and is in the area.
			return 2 * EarthRadiusMetres * Math.Asin(Math.Min(1, Math.Sqrt(a))) <= Radius;
		}

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			CentrePoint = new Point { Latitude = BaseLayer.ReadCoordinate(data, ref index), Longitude = BaseLayer.ReadCoordinate(data, ref index) };
			Radius = BaseLayer.Read4ByteInteger(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				// CentrePoint must be non-null, because its setter accepts null.
				BaseLayer.WriteCoordinate(payload, CentrePoint.Latitude);
				BaseLayer.WriteCoordinate(payload, CentrePoint.Longitude);
				BaseLayer.Write4ByteInteger(payload, Radius);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
