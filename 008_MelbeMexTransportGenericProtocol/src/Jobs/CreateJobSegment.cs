using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Concrete;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Recovery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// A new or replaced job from the base. OriginalDispatchId is the id the unit gave a job it created, or JOB_WAS_NOT_CREATED_ON_UNIT.
	/// </summary>
	public class CreateJobSegment : SegmentLayer
	{
		public CreateJobSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.CreateJob;
			OriginalDispatchId = JOB_WAS_NOT_CREATED_ON_UNIT;
		}

		public CreateJobSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.CreateJob)
		{
		}

		public int AllocationId { get; set; }
		public int OriginalDispatchId { get; set; }
		public IJob Job { get; set; }
		/// <summary>
		/// No job's id: the base's ids are positive and the unit's count down from -1.
		/// </summary>
		public const int JOB_WAS_NOT_CREATED_ON_UNIT = 0;

		/// <summary>
		/// The job class that decodes a job of the given type; a plain Job for the others.
		/// </summary>
		public static IJob CreateJob(JobTypes jobType)
		{
			switch (jobType)
			{
				case JobTypes.Bin: return new BinJob();
				case JobTypes.Container:
				case JobTypes.ContainerPickup:
				case JobTypes.MultiWindowPickupContainer: return new ContainerJob(jobType);
				case JobTypes.Bus: return new BusJob();
				case JobTypes.Concrete: return new ConcreteJob();
				case JobTypes.Trailer: return new TrailerJob();
				case JobTypes.Pallets: return new PalletsJob();
				case JobTypes.Passenger: return new PassengerJob();
				case JobTypes.Delivery: return new DeliveryJob();
				case JobTypes.Service: return new ServiceJob();
				case JobTypes.Recovery: return new RecoveryJob();
				default: return new Job() { JobType = jobType };
			}
		}

		protected override bool EncodeFields(MemoryStream ms)
		{
			Write4ByteInteger(ms, AllocationId);
			Write4ByteInteger(ms, OriginalDispatchId);
			ms.WriteByte((byte)Job.JobType);
			Job.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			AllocationId = Read4ByteInteger(d, ref i);
			OriginalDispatchId = Read4ByteInteger(d, ref i);
			Job = CreateJob((JobTypes)d[i++]);
			Job.Decode(d, ref i);
		}
	}
}
