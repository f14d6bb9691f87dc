using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using Xunit;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class JobFlowTests
	{
		readonly AppSession _app = AppSession.Get();

		void FromMcc(SegmentLayer seg)
		{
			Assert.True(_app.Handler.ParseDataPacket(new DeviceLayer { Segments = new List<SegmentLayer> { seg } }.GetBytes()));
		}

		[Fact]
		public void JobFromMccIsKeptAndStored()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			IJob job = CreateJobSegment.CreateJob(JobTypes.Simple);
			job.DispatchId = 7001;
			job.Title = "Pallets to Northside";
			job.AddLeg(new Leg { LegId = 7002, DispatchId = 7001, LegNumber = 1, LegType = LegTypes.Pickup, Title = "Depot" });
			FromMcc(new CreateJobSegment { AllocationId = 1, Job = job });

			ShellJob shell = jobs.FindJob(7001);
			Assert.Equal("Pallets to Northside", shell.Job.Title);
			IJob stored = CreateJobSegment.CreateJob(JobTypes.Simple);
			int index = 0;
			((IPacketEncode)stored).Decode(Database.GetConnection(CancellationToken.None).Table<JobData>().ToListAsync().Result.Last(d => d.JobTypeInt == (int)JobTypes.Simple).Data, ref index);
			Assert.Equal(7001, stored.DispatchId);
		}

		[Fact]
		public void DriverMessageFromMccIsKeptAndStored()
		{
			var jobs = _app.Model<JobsModel>("Jobs");
			FromMcc(new SendMessageToUnitSegment { MessageId = 8001, Message = "Call base", ReplyRequired = true, Name = "Base", Address = "", PhoneNumber = "", ExpiryDate = DateTime.MinValue });

			Assert.Equal("Call base", jobs.Messages.Single(m => m.MessageId == 8001).Message);
			Assert.True(SpinWait.SpinUntil(() => Database.GetConnection(CancellationToken.None).Table<DriverMessage>().Where(d => d.MessageId == 8001).CountAsync().Result == 1, 3000));
		}
	}
}
