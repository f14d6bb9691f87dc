using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport
{
	/// <summary>
	/// An incident with its logs, and the asset (unique key) or the fleet and vehicle it concerns.
	/// Wire form: version, length, id, status, type, report time, incident time, description, driver,
	/// asset unique key, fleet, vehicle (each a presence byte and the value), log count, logs.
	/// </summary>
	public class IncidentItem : IPacketEncode
	{
		private const int _versionNumber = 1;

		public int IncidentID { get; set; }
		public IncidentStatus Status { get; set; }
		public string IncidentType { get; set; }
		public DateTime ReportTime { get; set; }
		public DateTime IncidentTime { get; set; }
		public string Description { get; set; }
		public int DriverID { get; set; }
		public int? AssetUniqueKey { get; set; }
		public int? SlaveFleetId { get; set; }
		public int? SlaveVehicleId { get; set; }
		private List<IncidentLog> _logs = new List<IncidentLog>();
		/// <summary>
		/// A null list is stored as an empty one, so Encode can always write its count.
		/// </summary>
		public List<IncidentLog> Logs { get { return _logs; } set { _logs = value ?? new List<IncidentLog>(); } }

		public void Decode(byte[] data, ref int index)
		{
			// The version number is read and not checked.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			IncidentID = BaseLayer.Read4ByteInteger(data, ref index);
			// The status is one byte, cast without a range check.
			Status = (IncidentStatus)data[index++];
			IncidentType = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			ReportTime = BaseLayer.ReadDateTime(data, ref index);
			IncidentTime = BaseLayer.ReadDateTime(data, ref index);
			Description = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			DriverID = BaseLayer.Read4ByteInteger(data, ref index);
			// Each of the three is a presence byte then the value; an absent one reads back as
			// null.
			AssetUniqueKey = BaseLayer.Read4ByteNullableInteger(data, ref index);
			SlaveFleetId = BaseLayer.Read4ByteNullableInteger(data, ref index);
			SlaveVehicleId = BaseLayer.Read4ByteNullableInteger(data, ref index);
			// Logs go into a local list and are assigned only once all are read, so a failure
			// partway leaves the old Logs in place, though the fields above are already
			// overwritten.
			List<IncidentLog> logs = new List<IncidentLog>();
			for (int n = BaseLayer.ReadMoreFlag(data, ref index); n > 0; n--)
			{
				IncidentLog log = new IncidentLog();
				log.Decode(data, ref index);
				logs.Add(log);
			}
			_logs = logs;
			int parsedLength = index - start;
			// Bytes past the known fields are skipped so the next item starts at the right place;
			// a shorter length leaves the index where parsing ended.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			// The body is built separately first because its byte length must precede it on the
			// wire.
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(payload, IncidentID);
				// Statuses above 255 keep only their low 8 bits.
				payload.WriteByte((byte)Status);
				BaseLayer.WriteString(payload, IncidentType, BaseLayer.MessageForwardStringOptions);
				BaseLayer.WriteDateTime(payload, ReportTime);
				BaseLayer.WriteDateTime(payload, IncidentTime);
				BaseLayer.WriteString(payload, Description, BaseLayer.MessageForwardStringOptions);
				BaseLayer.Write4ByteInteger(payload, DriverID);
				BaseLayer.Write4ByteNullableInteger(payload, AssetUniqueKey);
				BaseLayer.Write4ByteNullableInteger(payload, SlaveFleetId);
				BaseLayer.Write4ByteNullableInteger(payload, SlaveVehicleId);
				BaseLayer.WriteMoreFlag(payload, _logs.Count);
				foreach (IncidentLog log in _logs)
					log.Encode(payload);

				// Version and length go before the body, matching the two MoreFlag reads at the
				// start of Decode.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
