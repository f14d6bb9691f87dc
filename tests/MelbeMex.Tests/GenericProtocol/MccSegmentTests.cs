using System;
using System.Collections.Generic;
using System.Linq;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Message;
using Xunit;

namespace MelbeMex.Tests.GenericProtocol
{
	public class MccSegmentTests
	{
		/// <summary>
		/// One fixed unit, so every packet can be checked against the same UnitKey.
		/// </summary>
		static readonly UnitKey Unit = new UnitKey(123456789012L, HardwareType.SwiftPal);

		// segment -> DeviceLayer -> MccLayer -> bytes -> MccPackets -> DeviceLayer -> the segment after the header
		static SegmentLayer ThroughMcc(SegmentLayer segment)
		{
			var dev = new DeviceLayer { Type = (int)ProtocolCommand.SendMesg, SerialNumber = Unit.SerialNumber, Hardware = Unit.Hardware, StandardDeviceFlag = true };
			// The logistics header goes first and the segment under test second, which is why
			// index 1 is returned below.
			dev.Segments = new List<SegmentLayer> { new LogisticsHeaderSegment(), segment };
			var mcc = new MccLayer { Channel = 5, Type = (int)MccPacketType.MCC_INTERNODE_DATA, Data = dev.GetBytes(), SerialNumber = Unit.SerialNumber, Hardware = Unit.Hardware, SequenceNumber = 300 };
			// Decoding starts from raw bytes, so the packet type read from them decides which
			// class comes back; the MccLayer cast below relies on that.
			IMccPacket packet = MccPackets.DecodeMccPacket(mcc.ToByteArray);
			Assert.Equal(MccPacketType.MCC_INTERNODE_DATA, packet.PacketType);
			Assert.Equal(Unit, packet.CreateUnitKey());
			// One unsplit packet is numbered 1 of 1.
			Assert.Equal(new object[] { 5, 300, 1, 1 }, new object[] { packet.Channel, packet.SequenceNumber, packet.PacketNumber, packet.PacketTotal });
			List<SegmentLayer> segments = ((MccLayer)packet).DeviceLayer.Segments;
			Assert.Equal(2, segments.Count);
			return segments[1];
		}

		[Fact]
		public void LoginAndItsResponseGoBothWays()
		{
			var login = new LoginSegment { DriverId = 42, Pin = 1234, Serial = "S9", TerminalLogin = true, FuelTypes = new ListId(8, 2), WinCEShell = new VersionInfo(3, 1) };
			var back = new LoginSegment(ThroughMcc(login));
			Assert.Equal(new object[] { 42, 1234, "S9", true, 8, 2, 3, 1 }, new object[] { back.DriverId, back.Pin, back.Serial, back.TerminalLogin, back.FuelTypes.Id, back.FuelTypes.Version, back.WinCEShell.Major, back.WinCEShell.Minor });
			// PreTripTemplate was never set and reads back with Id -1.
			Assert.Equal(-1, back.PreTripTemplate.Id);

			var response = new SendLoginResponseSegment { LoginResult = SendLoginResponseSegment.ELoginResult.Success, DriverId = 42, DriverName = "Ann", WebServiceUrl = "u:p@host",
				ShellConfigVersion = new VersionInfo(-1, -1), ThirdPartyLoginInfo = new SendLoginResponseSegment.ThirdPartyLogin { FatigueWorkType = FatigueWorkType.Rest, LoginTime = new DateTime(2024, 5, 6, 7, 8, 9) } };
			response.Talon3rdPartyApps.Add(new Talon3rdPartyAppVersionInfo { PackageName = "app", VersionCode = 7, VersionName = "1.2" });
			var r = new SendLoginResponseSegment(ThroughMcc(response));
			Assert.Equal(SendLoginResponseSegment.ELoginResult.Success, r.LoginResult);
			Assert.Equal("Ann|u:p@host|-1|app|7", string.Join("|", r.DriverName, r.WebServiceUrl, r.ShellConfigVersion.Minor, r.Talon3rdPartyApps.Single().PackageName, r.Talon3rdPartyApps[0].VersionCode));
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), r.ThirdPartyLoginInfo.LoginTime);
			// A login segment cannot be read as a login response; the constructor throws.
			Assert.Throws<Exception>(() => new SendLoginResponseSegment(login));
		}

		[Fact]
		public void JobFromTheBaseKeepsItsClassAndLegs()
		{
			var job = new BusJob { DispatchId = 7, Title = "Run" };
			job.AddLeg(new StopLeg { DispatchId = 7, LegId = 71, LegNumber = 1 });
			job.AddLeg(new Leg { DispatchId = 7, LegId = 72, LegNumber = 2, Title = "Depot" });
			var created = new CreateJobSegment(ThroughMcc(new CreateJobSegment { AllocationId = 11, Job = job }));
			Assert.Equal(11, created.AllocationId);
			// OriginalDispatchId was not set, so it decodes to JOB_WAS_NOT_CREATED_ON_UNIT.
			Assert.Equal(CreateJobSegment.JOB_WAS_NOT_CREATED_ON_UNIT, created.OriginalDispatchId);
			Assert.IsType<BusJob>(created.Job);
			// Each leg keeps its class: the StopLeg comes back as a StopLeg and the plain Leg as a
			// Leg.
			Assert.IsType<StopLeg>(created.Job.GetLegWithId(71));
			Assert.Equal("Depot", created.Job.GetLegWithId(72).Title);

			var legs = new AddLegsSegment(ThroughMcc(new AddLegsSegment { AllocationId = 12, Legs = { new StopLeg { DispatchId = 7, LegId = 73 } } }));
			Assert.IsType<StopLeg>(legs.Legs.Single());
			var deleted = new DeleteLegsSegment(ThroughMcc(new DeleteLegsSegment { DispatchId = 7, LegIds = { 71, 73 } }));
			Assert.Equal(new[] { 71, 73 }, deleted.LegIds);
		}

		[Fact]
		public void MessageToTheUnitKeepsPlaceAndExpiry()
		{
			var sent = new SendMessageToUnitSegment { MessageId = 5, Message = "Call base", ReplyRequired = true, Latitude = -37.8, Longitude = 144.9, ExpiryDate = new DateTime(2030, 1, 2, 3, 4, 5) };
			var m = new SendMessageToUnitSegment(ThroughMcc(sent));
			// SjpId was not set and reads back as 0.
			Assert.Equal(new object[] { 5, "Call base", true, new DateTime(2030, 1, 2, 3, 4, 5), 0 }, new object[] { m.MessageId, m.Message, m.ReplyRequired, m.ExpiryDate, m.SjpId });
			// Coordinates are compared to 5 decimals rather than exactly.
			Assert.Equal(-37.8, m.Latitude, 5);
			Assert.Equal(144.9, m.Longitude, 5);
			Assert.Equal(5, new MessageReceivedSegment(ThroughMcc(new MessageReceivedSegment { MessageId = 5 })).MessageId);
		}

		[Fact]
		public void SplitPacketIsReformedInAnyOrderAndRefusedWhenAPartIsMissing()
		{
			byte[] data = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
			var mcc = new MccLayer { Channel = 1, Type = (int)MccPacketType.MCC_INTERNODE_DATA, Data = data, SerialNumber = 9, Hardware = HardwareType.SwiftPal };
			// 2000 payload bytes with at most 700 bytes per encoded packet, headers included, give
			// 3 parts.
			MccLayer[] parts = MccLayer.SplitMccPacket(mcc, 700);
			Assert.Equal(3, parts.Length);
			Assert.All(parts, p => Assert.True(p.ToByteArray.Length <= 700));
			// The parts are decoded in reverse, showing that reforming does not depend on arrival
			// order.
			MccLayer[] received = Enumerable.Reverse(parts).Select(p => (MccLayer)MccPackets.DecodeMccPacket(p.ToByteArray)).ToArray();
			Assert.Equal(new[] { 3, 3, 3 }, received.Select(p => p.PacketTotal));
			Assert.Equal(data, MccLayer.ReformMccPacket(received).Payload);
			// With the middle part missing, reforming must throw rather than return a short
			// payload.
			Assert.ThrowsAny<Exception>(() => MccLayer.ReformMccPacket(new[] { received[0], received[2] }));
		}

		[Fact]
		public void AckCarriesUnitAndSequenceAndDamageIsRefused()
		{
			IMccPacket ack = MccPackets.DecodeMccPacket(MccPackets.CreateMccAckPacket(3, Unit, 77).ToByteArray);
			Assert.Equal(MccPacketType.MCC_INTERNODE_ACK, ack.PacketType);
			Assert.Equal(Unit, ack.CreateUnitKey());
			Assert.Equal(77, ack.SequenceNumber);
			Assert.Equal(3, ack.Channel);
			byte[] bytes = new MccLayer { Type = (int)MccPacketType.MCC_INTERNODE_DATA, Data = new byte[] { 1, 2, 3 } }.ToByteArray;
			// Changing one byte near the end must make decoding throw.
			bytes[bytes.Length - 2]++;
			Assert.ThrowsAny<Exception>(() => MccPackets.DecodeMccPacket(bytes));
			// A packet cut off after its start and type bytes is refused.
			Assert.ThrowsAny<Exception>(() => MccPackets.DecodeMccPacket(new byte[] { MccLayer.START_OF_PACKET, (byte)MccPacketType.MCC_INTERNODE_DATA }));
		}
	}
}
