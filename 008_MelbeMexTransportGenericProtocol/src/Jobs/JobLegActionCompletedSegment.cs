using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg action the driver completed, with its results.
	/// </summary>
	public class JobLegActionCompletedSegment : SegmentLayer
	{
		public JobLegActionCompletedSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.JobLegActionComplete;
		}

		public JobLegActionCompletedSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.JobLegActionComplete)
		{
		}

		public int JobDispatchId { get; set; }
		public int LegId { get; set; }
		public ICompetedAction CompletedAction { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		/// <summary>
		/// The completed-action class of each leg action type, as a leg decodes them.
		/// </summary>
		public static ICompetedAction CreateCompletedAction(LegActionTypes type)
		{
			switch (type)
			{
				case LegActionTypes.PalletPickup: return new PalletsPickupCompletedAction();
				case LegActionTypes.PalletDelivery: return new PalletsDeliveryCompletedAction();
				case LegActionTypes.PalletQuestions: return new PalletsQuestionCompletedAction();
				case LegActionTypes.Questions:
				case LegActionTypes.OutOfSequence: return new QuestionCompletedAction(type);
				case LegActionTypes.BinPickup: return new BinPickupCompletedAction();
				case LegActionTypes.BinPickupDrop: return new BinDropCompletedAction();
				case LegActionTypes.BinTransferStation: return new BinTransferStationCompletedAction();
				case LegActionTypes.TagLocation: return new TagLocationCompletedAction();
				case LegActionTypes.Recovery: return new RecoveryCompletedLegAction();
				case LegActionTypes.PassengerStop: return new PassengerStopCompletedLegAction();
				case LegActionTypes.Pickup:
				case LegActionTypes.Deliver: return new ItemsCompletedLegAction() { LegActionType = type };
				case LegActionTypes.Service: return new ServiceCompletedLegAction();
				case LegActionTypes.Mass: return new MassCompletedLegAction();
				case LegActionTypes.Photo: return new PhotoCompletedLegAction();
				case LegActionTypes.Ticket: return new TicketCompletedLegAction();
				case LegActionTypes.ConcreteLoad:
				case LegActionTypes.ConcretePour: return new ProductsCompletedLegAction();
				case LegActionTypes.PalletTransfer: return new PalletTransferCompletedAction();
				case LegActionTypes.AddAsset:
				case LegActionTypes.DropAsset: return new TrackableAssetCompletedLegAction() { LegActionType = type };
				default: return new CompletedAction() { LegActionType = type };
			}
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, JobDispatchId);
			Write4ByteInteger(ms, LegId);
			ms.WriteByte((byte)CompletedAction.LegActionType);
			CompletedAction.Encode(ms);
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			JobDispatchId = Read4ByteInteger(d, ref i);
			LegId = Read4ByteInteger(d, ref i);
			CompletedAction = JobLegActionCompletedSegment.CreateCompletedAction((LegActionTypes)d[i++]);
			CompletedAction.Decode(d, ref i);
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
