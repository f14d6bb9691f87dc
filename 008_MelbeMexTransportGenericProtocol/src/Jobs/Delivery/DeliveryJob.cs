using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
	/// <summary>
	/// A delivery job: pickup and delivery legs whose customers, questions and items come from the lists below.
	/// Wire form: version, length, Job, the flags, the mass declaration setting, then the list ids.
	/// </summary>
	public class DeliveryJob : Job
	{
		private int _versionNumber = 1;
		private bool _autoComplete;

		public DeliveryJob()
		{
			JobType = JobTypes.Delivery;
			// Starts false to match _autoComplete, which defaults to false.
			CompleteJobWhenAllLegsAreComplete = false;
		}

		/// <summary>
		/// If set the job completes once all its legs are complete.
		/// </summary>
		public bool AutoComplete
		{
			get { return _autoComplete; }
			// Keeps the base flag in step. Setting AutoComplete, including from Decode, decides
			// whether the job completes once its legs do.
			set { _autoComplete = value; CompleteJobWhenAllLegsAreComplete = value; }
		}
		public bool DriverCanCreateLegs { get; set; }
		public bool DriverCanCreateActions { get; set; }
		public bool DriverAdhocItems { get; set; }
		public bool TotalWeightRequired { get; set; }
		public bool TrackableAssetLegActionsEnabled { get; set; }
		public bool InspectAssetOnDrop { get; set; }
		public bool InspectAssetOnPickup { get; set; }
		public MassDeclarationRequired MassDecRequired { get; set; }
		public ListId ItemsListId { get; set; } = new ListId();
		public ListId PickupCustomersListId { get; set; } = new ListId();
		public ListId PickupQuestionsId { get; set; } = new ListId();
		public ListId DeliveryCustomersListId { get; set; } = new ListId();
		public ListId DeliveryQuestionsId { get; set; } = new ListId();
		public ListId DelayQuestionsId { get; set; } = new ListId();
		public ListId RejectQuestionsId { get; set; } = new ListId();

		/// <summary>
		/// The array order is the wire order for both Encode and Decode. A new list has to be
		/// appended here, not inserted.
		/// </summary>
		private ListId[] Lists()
		{
			return new[] { ItemsListId, PickupCustomersListId, PickupQuestionsId, DeliveryCustomersListId, DeliveryQuestionsId,
				DelayQuestionsId, RejectQuestionsId };
		}

		public override void Decode(byte[] data, ref int index)
		{
			// The version is read and ignored.
			ReadMoreFlag(data, ref index);
			int length = ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			AutoComplete = ReadBool(data, ref index);
			DriverCanCreateLegs = ReadBool(data, ref index);
			DriverCanCreateActions = ReadBool(data, ref index);
			DriverAdhocItems = ReadBool(data, ref index);
			TotalWeightRequired = ReadBool(data, ref index);
			TrackableAssetLegActionsEnabled = ReadBool(data, ref index);
			InspectAssetOnDrop = ReadBool(data, ref index);
			InspectAssetOnPickup = ReadBool(data, ref index);
			// One byte on the wire, so MassDeclarationRequired values must fit 0 to 255.
			MassDecRequired = (MassDeclarationRequired)data[index++];
			foreach (ListId listId in Lists())
				listId.Decode(data, ref index);
			// Skips any trailing bytes a newer writer appended after the list ids.
			if (length > index - start)
				index += length - (index - start);
			// Runs after every field and the skip, so the status check sees the fully decoded job.
			CheckJobStatus();
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// Written from the backing field and read back through AutoComplete, which also
				// sets the base flag.
				WriteBool(payload, _autoComplete);
				WriteBool(payload, DriverCanCreateLegs);
				WriteBool(payload, DriverCanCreateActions);
				WriteBool(payload, DriverAdhocItems);
				WriteBool(payload, TotalWeightRequired);
				WriteBool(payload, TrackableAssetLegActionsEnabled);
				WriteBool(payload, InspectAssetOnDrop);
				WriteBool(payload, InspectAssetOnPickup);
				payload.WriteByte((byte)MassDecRequired);
				foreach (ListId listId in Lists())
					listId.Encode(payload);

				WriteMoreFlag(stream, _versionNumber);
				WriteMoreFlag(stream, (int)payload.Length);
				CopyStream(payload, stream);
			}
		}
	}
}
