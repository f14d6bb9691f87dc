using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using Xunit;

namespace MelbeMex.Tests.GenericProtocol
{
	public class ProtocolTests
	{
		static byte[] Packet()
		{
			// Md5HashDeviceFlag is set so that the "md5" case in DamagedPacketIsRefused has
			// something to damage.
			var dev = new DeviceLayer { Type = (int)ProtocolCommand.SendMesg, SerialNumber = 123456789012L, Hardware = HardwareType.Swift, Md5HashDeviceFlag = true };
			var created = new SendCreatedLegIdSegment { JobDispatchId = 7, OriginalLegId = -1, LegId = 70 };
			// The key -5 checks that negative keys in LegActionIds survive the encoding.
			created.LegActionIds.Add(-5, 500);
			dev.Segments = new List<SegmentLayer> { new LogoutSegment { Odometer = 1000, Serial = "S1", PalletsCount = 3 }, created };
			return dev.GetBytes();
		}

		[Fact]
		public void DeviceLayerCarriesSegmentsBothWays()
		{
			byte[] bytes = Packet();
			var dev = new DeviceLayer();
			// Decode returns the number of bytes consumed. It must equal the packet length, so
			// nothing is left over.
			Assert.Equal(bytes.Length, dev.Decode(bytes));
			Assert.Equal(new UnitKey(123456789012L, HardwareType.Swift), dev.CreateUnitKey());
			// UnitKey is compared by value, so a different serial must compare unequal.
			Assert.True(new UnitKey(5) != dev.CreateUnitKey());

			List<SegmentLayer> segments = dev.Segments;
			Assert.Equal(2, segments.Count);
			var logout = new LogoutSegment(segments[0]);
			Assert.Equal(1000, logout.Odometer);
			Assert.Equal("S1", logout.Serial);
			var created = new SendCreatedLegIdSegment(segments[1]);
			Assert.Equal(70, created.LegId);
			Assert.Equal(500, created.LegActionIds[-5]);
			// Reading a segment as the wrong type throws.
			Assert.Throws<Exception>(() => new LogoutSegment(segments[1]));

			var parser = new DeviceLayerPacketParser();
			// Starting at Error means the assert passes only if the final byte returned
			// PacketReady.
			DeviceLayerPacketParser.AddByteResult result = DeviceLayerPacketParser.AddByteResult.Error;
			foreach (byte b in bytes)
				result = parser.AddByte(b);
			Assert.Equal(DeviceLayerPacketParser.AddByteResult.PacketReady, result);
		}

		[Theory]
		[InlineData("checksum")]
		[InlineData("md5")]
		[InlineData("short")]
		[InlineData("segment")]
		public void DamagedPacketIsRefused(string damage)
		{
			byte[] bytes = Packet();
			if (damage == "checksum") bytes[bytes.Length - 1]++;
			if (damage == "md5") bytes[bytes.Length - 2]++;
			if (damage == "short") Array.Resize(ref bytes, bytes.Length - 20);
			if (damage == "segment")
			{
				// A hand-made six-byte segment that starts with START_OF_SEGMENT must be refused.
				Assert.Throws<Exception>(() => new SegmentLayer().Decode(new byte[] { SegmentLayer.START_OF_SEGMENT, 5, 1, 9, 1, 2 }));
				return;
			}
			Assert.Throws<Exception>(() => new DeviceLayer().Decode(bytes));
		}

		[Fact]
		public void SegmentParserSkipsNoiseAndReadsASegment()
		{
			var parser = new SegmentLayerPacketParser();
			// A byte before any segment start is reported as InvalidPacket and does not spoil the
			// segment that follows.
			Assert.Equal(SegmentLayerPacketParser.AddByteResult.InvalidPacket, parser.AddByte(0x55));
			byte[] bytes = new LogoutSegment { Odometer = 42, Serial = "X" }.GetBytes();
			var results = new List<SegmentLayerPacketParser.AddByteResult>();
			foreach (byte b in bytes)
				results.Add(parser.AddByte(b));
			Assert.Equal(SegmentLayerPacketParser.AddByteResult.PacketComplete, results[bytes.Length - 1]);
			// PacketComplete must come on the final byte only, never earlier.
			Assert.DoesNotContain(SegmentLayerPacketParser.AddByteResult.PacketComplete, results.GetRange(0, bytes.Length - 1));
			Assert.Equal(42, new LogoutSegment(parser.LastPacket).Odometer);
		}

		static Job SampleJob()
		{
			var job = new Job { DispatchId = 7, Title = "Delivery", DocketNumber = "D1", Status = JobStatus.Started };
			var leg = new Leg { DispatchId = 7, LegId = 70, LegNumber = 1, Title = "Depot" };
			leg.Location.Name = "Depot";
			leg.Location.Latitude = -37.5;
			leg.Time.ArriveTime = new DateTime(2024, 5, 6, 7, 8, 9);
			leg.AddLegAction(new QuestionAction { LegId = 70, LegActionId = 700, QuestionListId = new ListId(3, 4) });
			var answers = new AnsweredQuestions { QuestionListId = new ListId(3, 4) };
			answers.SetAnswer(new Answer(1, "Y"));
			leg.CompletedActions.Add(new QuestionCompletedAction(701, answers));
			job.AddLeg(leg);
			job.AddLeg(new StopLeg { DispatchId = 7, LegId = 71, LegNumber = 2 });
			job.AddJobAction(new QuestionsJobAction(JobActionTypes.Start) { JobActionId = 9, Status = JobActionStatus.Complete });
			job.CompletedJobActions.Add(new EditDocketNumberJobCompletedAction(10, "D0", "D1"));
			return job;
		}

		[Fact]
		public void JobWithLegsAndActionsRoundTrips()
		{
			var stream = new MemoryStream();
			SampleJob().Encode(stream);
			var job = new Job();
			int index = 0;
			job.Decode(stream.ToArray(), ref index);

			// The index must end at the stream length, so the job consumed exactly what it
			// encoded.
			Assert.Equal((int)stream.Length, index);
			Assert.Equal("D1", job.DocketNumber);
			Assert.Equal(2, job.LegsCount);
			ILeg leg = job.GetLegWithId(70);
			Assert.Equal("Depot", leg.Location.Name);
			Assert.Equal(-37.5, leg.Location.Latitude, 5);
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), leg.Time.ArriveTime);
			Assert.Equal(new ListId(3, 4), ((QuestionAction)leg.GetLegActionWithId(700)).QuestionListId);
			var completed = (QuestionCompletedAction)leg.GetCompletedLegActionWithId(701);
			Assert.Equal("Y", completed.AnsweredQuestions.GetAnswer(1).QuestionAnswer);
			Assert.IsType<StopLeg>(job.GetLegWithId(71));
			Assert.Equal(JobActionStatus.Complete, job.GetJobActionWithId(9).Status);
			Assert.Equal("D0", ((EditDocketNumberJobCompletedAction)job.GetCompletedJobActionWithId(10)).OldDocketNumber);
		}

		[Fact]
		public void JobStatusFollowsItsLegs()
		{
			Job job = SampleJob();
			var changes = new List<JobStatus>();
			job.OnJobStatusChanged += j => changes.Add(j.Status);
			ILeg first = job.GetLegWithId(70), second = job.GetLegWithId(71);

			first.Status = LegStatus.AtSite;
			first.Status = LegStatus.LeftSite;
			second.Status = LegStatus.AtSite;
			job.DeleteLeg(71);

			// Each status change is reported once: AtSite gives AtLeg, LeftSite gives OnRoute, and
			// the second leg at site gives AtLeg again. Deleting that last open leg completes the
			// job.
			Assert.Equal(new List<JobStatus> { JobStatus.AtLeg, JobStatus.OnRoute, JobStatus.AtLeg, JobStatus.Complete }, changes);
		}

		[Fact]
		public void LegAreaIsACircleOfItsRadius()
		{
			// The 0.003 degrees of latitude to the test point is about 333 m at roughly 111 km per
			// degree, which is beyond the 200 radius.
			var location = new LegLocation { Latitude = -37.8150, Longitude = 144.9633, Radius = 200 };
			Assert.False(location.Location.IsInArea(-37.8120, 144.9633)); // about 330 m north of the centre
		}

		[Fact]
		public void ListDecodesItemsOfItsType()
		{
			var list = new List(ListTypes.Customers) { Id = new ListId(12, 2) };
			list.ListItems.Add(new AddressItem(1, "Acme", "1 Main St", "", -33.9, 151.2, 50));
			var stream = new MemoryStream();
			list.Encode(stream);
			var decoded = new List();
			int index = 0;
			decoded.Decode(stream.ToArray(), ref index);

			Assert.Equal(new ListId(12, 2), decoded.Id);
			// The indexer finds items by item id. The only item has id 1, so a positional index of
			// 1 would be past the end.
			var item = Assert.IsType<AddressItem>(decoded[1]);
			Assert.Equal("1 Main St", item.Address);
			Assert.Equal(50, item.Radius);
		}
	}
}
