using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A pallet job: pickup and delivery legs whose customers, questions and items come from the lists below, with
	/// the pallet transfer (client, vendors, accounts) settings. Its Pickup and Delivery legs decode as pallet legs.
	/// Wire form: version, length, Job, the flags, the strings and ints, then the list ids.
	/// </summary>
	public class PalletsJob : Job
	{
		private int _versionNumber = 1;
		private bool _autoComplete;

		public PalletsJob()
		{
			JobType = JobTypes.Pallets;
			// This starts false to match _autoComplete; the AutoComplete setter keeps the two in
			// step afterwards.
			CompleteJobWhenAllLegsAreComplete = false;
			LoadType = string.Empty;
		}

		/// <summary>
		/// If set the job completes once all its legs are complete.
		/// </summary>
		public bool AutoComplete
		{
			get { return _autoComplete; }
			// Encode writes _autoComplete. A change made straight to
			// CompleteJobWhenAllLegsAreComplete leaves _autoComplete as it was, so that change is
			// not sent.
			set { _autoComplete = value; CompleteJobWhenAllLegsAreComplete = value; }
		}
		public bool ShowTimes { get; set; }
		public bool CreateRejectItemsLeg { get; set; }
		public bool DriverCanCreateLegs { get; set; }
		public bool DriverAdhocItems { get; set; }
		public bool PalletTransferUsed { get; set; }
		public bool TrackableAssetLegActionsEnabled { get; set; }
		public bool InspectAssetOnDrop { get; set; }
		public bool InspectAssetOnPickup { get; set; }
		public string LoadType { get; set; }
		public int PalletTransferClientListId { get; set; }
		public int PalletTransferClientUniqueKey { get; set; }
		public ListId ItemsListId { get; set; } = new ListId();
		public ListId EmptyItemsListId { get; set; } = new ListId();
		public ListId EmptyItemsQuestionListId { get; set; } = new ListId();
		public ListId PickupCustomersListId { get; set; } = new ListId();
		public ListId PickupQuestionsId { get; set; } = new ListId();
		public ListId DeliveryCustomersListId { get; set; } = new ListId();
		public ListId DeliveryQuestionsId { get; set; } = new ListId();
		public ListId RejectReasonListId { get; set; } = new ListId();
		public ListId OutOfSequenceListId { get; set; } = new ListId();
		public ListId PalletTransferCustomerListId { get; set; } = new ListId();
		public ListId PalletTransferVendorsListId { get; set; } = new ListId();
		public ListId PalletTransferAccountIdsListId { get; set; } = new ListId();

		/// <summary>
		/// Pickup and Delivery legs decode as pallet legs; every other leg type is created by the
		/// base job.
		/// </summary>
		protected override ILeg CreateJobLeg(LegTypes legType)
		{
			switch (legType)
			{
				case LegTypes.Pickup: return new PalletsPickupLeg();
				case LegTypes.Delivery: return new PalletsDeliveryLeg();
				default: return base.CreateJobLeg(legType);
			}
		}

		/// <summary>
		/// This array order is the wire order for both Decode and Encode. Reordering or inserting
		/// entries shifts every later list id, so new ones belong at the end.
		/// </summary>
		private ListId[] Lists()
		{
			return new[] { ItemsListId, EmptyItemsListId, EmptyItemsQuestionListId, PickupCustomersListId, PickupQuestionsId,
				DeliveryCustomersListId, DeliveryQuestionsId, RejectReasonListId, OutOfSequenceListId,
				PalletTransferCustomerListId, PalletTransferVendorsListId, PalletTransferAccountIdsListId };
		}

		public override void Decode(byte[] data, ref int index)
		{
			ReadMoreFlag(data, ref index);
			int length = ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// This goes through the property so CompleteJobWhenAllLegsAreComplete follows the
			// decoded value.
			AutoComplete = ReadBool(data, ref index);
			ShowTimes = ReadBool(data, ref index);
			CreateRejectItemsLeg = ReadBool(data, ref index);
			DriverCanCreateLegs = ReadBool(data, ref index);
			DriverAdhocItems = ReadBool(data, ref index);
			PalletTransferUsed = ReadBool(data, ref index);
			TrackableAssetLegActionsEnabled = ReadBool(data, ref index);
			InspectAssetOnDrop = ReadBool(data, ref index);
			InspectAssetOnPickup = ReadBool(data, ref index);
			LoadType = ReadString(data, ref index, NO_MAX_LENGTH);
			PalletTransferClientListId = Read4ByteInteger(data, ref index);
			PalletTransferClientUniqueKey = Read4ByteInteger(data, ref index);
			// Each ListId is decoded in place into the instance the property holds, so none of
			// these properties may be null.
			foreach (ListId listId in Lists())
				listId.Decode(data, ref index);
			if (length > index - start)
				index += length - (index - start);
			// CheckJobStatus runs only after every field, AutoComplete included, has been decoded.
			CheckJobStatus();
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				WriteBool(payload, _autoComplete);
				WriteBool(payload, ShowTimes);
				WriteBool(payload, CreateRejectItemsLeg);
				WriteBool(payload, DriverCanCreateLegs);
				WriteBool(payload, DriverAdhocItems);
				WriteBool(payload, PalletTransferUsed);
				WriteBool(payload, TrackableAssetLegActionsEnabled);
				WriteBool(payload, InspectAssetOnDrop);
				WriteBool(payload, InspectAssetOnPickup);
				WriteString(payload, LoadType, NO_MAX_LENGTH);
				Write4ByteInteger(payload, PalletTransferClientListId);
				Write4ByteInteger(payload, PalletTransferClientUniqueKey);
				foreach (ListId listId in Lists())
					listId.Encode(payload);

				WriteMoreFlag(stream, _versionNumber);
				WriteMoreFlag(stream, (int)payload.Length);
				CopyStream(payload, stream);
			}
		}
	}
}
