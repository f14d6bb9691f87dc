using System;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>Assets on board (A1) and the mass screen's axle answers (V5), seen at the MCC end and in the models.</summary>
	[Collection("ServicesList")]
	public class AssetAndMassTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;

		public AssetAndMassTests()
		{
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
		}

		[Fact]
		public void AnAssetTakenOffTheVehicleGoesToTheMccAsADisassociation()
		{
			var assets = _app.Model<TrackableAssetsModel>("TrackableAssets");
			var asset = new AssetOnBoard { AssetListId = 13601, AssetUniqueId = 13602, Name = "Trailer T-36", StartTime = DateTime.UtcNow };
			assets.StartAssociation(asset, true).Wait();
			var sent = _peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.EndAssociation);
			assets.EndAssociation(asset, true).Wait();
			var end = new EndAssociationSegment(sent());
			Assert.Equal(13602, end.AssetUniqueId);
			Assert.Equal(AssociationTypes.Disassociation, end.AssociationType);
		}

		[Theory]
		[InlineData("")]
		[InlineData(".")]
		public void AnAxleWeightAnswerWithNoNumberLeavesTheAxleGroupAsItWas(string answer)
		{
			var mass = ServiceContainer.Resolve<MassManagementViewModel>();
			var q = ServiceContainer.Resolve<QuestionsViewModel>();
			var section = new VehicleSection { MassFirstGroupScales = 8.5m };
			mass.AskAxleWeight(true, section);
			q.CurrentQuestionAnswered.Answer = new Answer(q.CurrentQuestionAnswered.Question.ItemId, answer);
			q.NextButtonPressed();
			Assert.False(section.FirstGroupManualDeclare);
			Assert.Equal(8.5m, section.MassFirstGroup);
		}
	}
}
