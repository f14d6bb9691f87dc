using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
	/// <summary>
	/// A passenger job: stops from the stop list, passengers from the passenger lists, and how the driver's own
	/// stops are made. Wire form: version, length, Job, flags, radius and distance (metres), stop list, passenger lists.
	/// </summary>
	public class PassengerJob : Job
	{
		private int _versionNumber = 1;

		public PassengerJob()
		{
			JobType = JobTypes.Passenger;
			PassengerStopListId = new ListId();
			PassengerLists = new List<PassengerListItem>();
		}

		public bool CreateManualStops { get; set; }
		public bool PassengerManifestJob { get; set; }
		/// <summary>The arrival radius of the stops in metres.</summary>
		public int DefaultRadiusForStop { get; set; }
		/// <summary>The least distance between two stops in metres.</summary>
		public int MinDistanceBetweenStops { get; set; }
		public ListId PassengerStopListId { get; set; }
		public List<PassengerListItem> PassengerLists { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			ReadMoreFlag(data, ref index);
			int length = ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			CreateManualStops = ReadBool(data, ref index);
			PassengerManifestJob = ReadBool(data, ref index);
			DefaultRadiusForStop = Read4ByteInteger(data, ref index);
			MinDistanceBetweenStops = Read4ByteInteger(data, ref index);
			PassengerStopListId = new ListId();
			PassengerStopListId.Decode(data, ref index);
			PassengerLists = new List<PassengerListItem>();
			int count = ReadMoreFlag(data, ref index);
			for (int i = 0; i < count; i++)
			{
				PassengerListItem item = new PassengerListItem();
				item.Decode(data, ref index);
				PassengerLists.Add(item);
			}
			if (length > index - start)
				index += length - (index - start);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				WriteBool(payload, CreateManualStops);
				WriteBool(payload, PassengerManifestJob);
				Write4ByteInteger(payload, DefaultRadiusForStop);
				Write4ByteInteger(payload, MinDistanceBetweenStops);
				PassengerStopListId.Encode(payload);
				WriteMoreFlag(payload, PassengerLists.Count);
				foreach (PassengerListItem item in PassengerLists)
					item.Encode(payload);

				WriteMoreFlag(stream, _versionNumber);
				WriteMoreFlag(stream, (int)payload.Length);
				CopyStream(payload, stream);
			}
		}
	}
}
