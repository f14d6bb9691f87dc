using System;
using System.Linq;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using Xunit;

namespace MelbeMex.Tests.GenericProtocol
{
	public class ListAndPlanTests
	{
		/// <summary>
		/// Round-trips a segment through its own bytes, so each test checks what survives encoding
		/// rather than the object it built.
		/// </summary>
		static SegmentLayer Wire(SegmentLayer segment)
		{
			var read = new SegmentLayer();
			read.Decode(segment.GetBytes());
			return read;
		}

		[Fact]
		public void SentListsKeepTheirClassAndItems()
		{
			var poi = new PoiList { Id = new ListId(35, 4), CategoryListId = new ListId(34, 2), CategoryListItemId = 6, CategoryListItemUniqueKey = 66 };
			poi.ListItems.Add(new PoiListItem(1, "Mine gate", "Rd 1", "", -31.5, 115.75, 200, "slow"));
			var back = new SendListSegment(Wire(new SendListSegment { DefaultList = true, OwnerId = 9, List = poi }));
			Assert.True(back.DefaultList);
			Assert.Equal(9, back.OwnerId);
			var list = Assert.IsType<PoiList>(back.List);
			// Asserting on object arrays compares the boxed values, so each expected number must
			// have the same type as the property it is checked against.
			Assert.Equal(new object[] { 35, 4, 34, 6, 66 }, new object[] { list.Id.Id, list.Id.Version, list.CategoryListId.Id, list.CategoryListItemId, list.CategoryListItemUniqueKey });
			var item = Assert.IsType<PoiListItem>(list.Single());
			Assert.Equal(new object[] { "Mine gate", "slow", 200 }, new object[] { item.Name, item.Description, item.Location.Radius });
			Assert.Equal(-31.5, item.Location.CentrePoint.Latitude, 4);

			var mass = new List(ListTypes.MassScheme) { Id = new ListId(31, 1) };
			var scheme = new MassSchemeItem { ItemId = 3, Name = "B-double", State = "WA", Scheme = "GML", TotalLimit = 62500 };
			// A rear limit of -1 must come back as -1, so negative limits have to survive the
			// encoding.
			scheme.VehicleSections.Add(new MassVehicleSection { SectionType = MassVehicleSectionTypes.RIGID_1_2, FrontAxleWeightLimit = 6000, RearAxleWeightLimit = -1 });
			mass.ListItems.Add(scheme);
			var s = Assert.IsType<MassSchemeItem>(new SendListSegment(Wire(new SendListSegment { List = mass })).List.Single());
			// MassVehicleSectionTypes.RIGID_1_2 is expected to be 4 on the wire. Reordering that
			// enum breaks this check.
			Assert.Equal("WA|GML|B-double|62500|4|6000|-1", string.Join("|", s.State, s.Scheme, s.Name, s.TotalLimit,
				(int)s.VehicleSections[0].SectionType, s.VehicleSections[0].FrontAxleWeightLimit, s.VehicleSections[0].RearAxleWeightLimit));
			// A SendListSegment cannot be built from a segment of another type. The constructor
			// throws rather than reading foreign bytes.
			Assert.Throws<Exception>(() => new SendListSegment(new RequestListSegment()));
		}

		[Fact]
		public void SafeJourneyPlanKeepsItsPartsAndLeavesOutTheMissingOnes()
		{
			var plan = new SafeJourneyPlanSegment { Id = 77, EventId = 501, Status = SafeJourneyStatus.New, AmendFlag = SafeJourneyAmendFlag.Trailers | SafeJourneyAmendFlag.Tasks,
				NonDrivingWorkMinsEstimate = 30, DrivingMinsEstimate = 600, LongRestMinsEstimate = 420, ShortRestMinsEstimate = 15,
				StartEstimate = new DateTime(2024, 3, 4, 5, 0, 0), DistanceMetresEstimate = 812000, Comments = "night run",
				Consignee = new SafeJourneyPlanAddress { Name = "Depot", Latitude = -20.25, Longitude = 118.5 }, StartQuestionListId = new ListId(12, 3) };
			plan.Drivers.AddRange(new[] { 42, 43 });
			plan.TrailerAssets.Add(new SafeJourneyTrailerAssets { Type = SafeJourneyTrailerAssets.TrailerType.FleetTrailer, FleetID = 5, VehicleID = 900, Name = "T1", VehicleTypeDescription = "Flat", DefectTemplateListId = 40 });
			plan.Tasks.Add(new SafeJourneyTask { Sequence = 1, Description = "Load", AddressAdHocId = 8 });
			var back = new SafeJourneyPlanSegment(Wire(plan));

			Assert.Equal(new object[] { 77, 501, SafeJourneyStatus.New, SafeJourneyAmendFlag.Trailers | SafeJourneyAmendFlag.Tasks, 42, 43 },
				new object[] { back.Id, back.EventId, back.Status, back.AmendFlag, back.Drivers[0], back.Drivers[1] });
			// The rest and non-driving estimates are shorts, so their expected values are cast to
			// short for the boxed comparison.
			Assert.Equal(new object[] { (short)30, 600, (short)420, (short)15, new DateTime(2024, 3, 4, 5, 0, 0), 812000, "night run" },
				new object[] { back.NonDrivingWorkMinsEstimate, back.DrivingMinsEstimate, back.LongRestMinsEstimate, back.ShortRestMinsEstimate, back.StartEstimate, back.DistanceMetresEstimate, back.Comments });
			var trailer = back.TrailerAssets.Single();
			// DefectTemplateUniqueKey was never set and must come back null, not as a default
			// value.
			Assert.Equal(new object[] { 900, "T1", "Flat", null, 40 }, new object[] { trailer.VehicleID, trailer.Name, trailer.VehicleTypeDescription, trailer.DefectTemplateUniqueKey, trailer.DefectTemplateListId });
			Assert.Equal(8, back.Tasks.Single().AddressAdHocId);
			Assert.Equal("Depot", back.Consignee.Name);
			// Only Consignee and StartQuestionListId were set. The other addresses and
			// EndQuestionListId must decode as null, not as empty objects.
			Assert.Equal(new object[] { null, null, null, null, 12, 3, null },
				new object[] { back.Consignor, back.Contractor, back.PickupAddress, back.DeliveryAddress, back.StartQuestionListId.Id, back.StartQuestionListId.Version, back.EndQuestionListId });

			var status = new SafeJourneyPlanSimpleEventBaseSegment(Wire(new SafeJourneyPlanSimpleEventBaseSegment { EventBaseId = 9, SjpId = 77, EventType = SafeJourneyEventType.Cancelled }));
			Assert.Equal(new object[] { 9, 77, SafeJourneyEventType.Cancelled }, new object[] { status.EventBaseId, status.SjpId, status.EventType });
		}
	}
}
