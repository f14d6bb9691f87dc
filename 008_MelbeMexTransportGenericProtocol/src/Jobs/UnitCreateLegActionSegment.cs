using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A leg action the driver created, with its results when complete.
	/// </summary>
	public class UnitCreateLegActionSegment : SegmentLayer
	{
		public UnitCreateLegActionSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.UnitCreateLegAction;
		}

		public UnitCreateLegActionSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.UnitCreateLegAction)
		{
		}

		public int DispatchId { get; set; }
		public ILegAction LegAction { get; set; }
		public ICompetedAction CompletedLegAction { get; set; }
		public int Odometer { get; set; }
		public int TotalFuel { get; set; }
		/// <summary>
		/// The leg-action class of each leg action type, as a leg decodes them.
		/// </summary>
		public static ILegAction CreateLegAction(LegActionTypes type)
		{
			switch (type)
			{
				case LegActionTypes.PalletPickup: return new PalletsPickupAction();
				case LegActionTypes.PalletDelivery: return new PalletsDeliveryAction();
				case LegActionTypes.PalletQuestions: return new PalletsQuestionAction();
				case LegActionTypes.Questions:
				case LegActionTypes.OutOfSequence: return new QuestionAction(type);
				case LegActionTypes.BinPickup: return new BinPickupAction();
				case LegActionTypes.Recovery: return new RecoveryLegAction();
				case LegActionTypes.PassengerStop: return new PassengerStopLegAction();
				case LegActionTypes.Pickup:
				case LegActionTypes.Deliver: return new ItemsLegAction() { LegActionType = type };
				case LegActionTypes.AddTrailer:
				case LegActionTypes.DropTrailer: return new TrailerLegAction() { LegActionType = type };
				case LegActionTypes.Service: return new ServiceLegAction();
				case LegActionTypes.Alert: return new AlertLegAction();
				case LegActionTypes.Container: return new ContainerLegAction();
				case LegActionTypes.ConcreteLoad:
				case LegActionTypes.ConcretePour: return new ProductLegAction();
				case LegActionTypes.AddAsset:
				case LegActionTypes.DropAsset: return new TrackableAssetLegAction() { LegActionType = type };
				default: return new LegAction() { LegActionType = type };
			}
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, DispatchId);
			ms.WriteByte((byte)LegAction.LegActionType);
			LegAction.Encode(ms);
			WriteBool(ms, CompletedLegAction != null);
			if (CompletedLegAction != null)
			{
				ms.WriteByte((byte)CompletedLegAction.LegActionType);
				CompletedLegAction.Encode(ms);
			}
			Write4ByteInteger(ms, Odometer);
			Write4ByteInteger(ms, TotalFuel);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			DispatchId = Read4ByteInteger(d, ref i);
			LegAction = CreateLegAction((LegActionTypes)d[i++]);
			LegAction.Decode(d, ref i);
			CompletedLegAction = null;
			if (ReadBool(d, ref i))
			{
				CompletedLegAction = JobLegActionCompletedSegment.CreateCompletedAction((LegActionTypes)d[i++]);
				CompletedLegAction.Decode(d, ref i);
			}
			Odometer = Read4ByteInteger(d, ref i);
			TotalFuel = Read4ByteInteger(d, ref i);
		}
	}
}
