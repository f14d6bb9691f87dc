using System.Linq;
using System.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;
using DefectLog = MelbeMex.Transport.Mobile.Logistics.Data.DefectReport.DefectLog;

namespace MelbeMex.Tests.App
{
	/// <summary>Defects found in inspections while the base has not yet acknowledged them (the MCC peer acks none).</summary>
	[Collection("ServicesList")]
	public class DefectReportTests
	{
		readonly AppSession _app = AppSession.Get();
		readonly MccPeer _peer;
		readonly DefectReportModel _model;

		public DefectReportTests()
		{
			// Each test starts from a logged-in MCC link.
			MccPeer.LoggedIn(_app);
			_peer = MccPeer.Get(_app);
			_model = _app.Model<DefectReportModel>("DefectReport");
		}

		/// <summary>Saves an inspection of the asset that finds one new defect, as the inspection screen does; returns its table Id.</summary>
		int Inspect(int assetUniqueId, string comment)
		{
			// A Failed result with a NewDefect makes the save create one defect. Its UnitCreatedId
			// is read back after the save.
			var item = new InspectionDisplayItem { InspectionResults = InspectionResults.Failed, NewDefect = new UnitCreatedDefect { Comment = comment } };
			var inspection = new InspectionDisplay { SelectedAsset = new AssetOnBoard { AssetUniqueId = assetUniqueId, Name = "Trailer " + assetUniqueId } };
			inspection.InspectedItems.Add(item);
			_model.SaveDefectsFromInspection(inspection, false);
			return item.NewDefect.UnitCreatedId;
		}

		[Fact]
		public void DefectsAwaitingTheirAckStayListedWhenTheBasesDefectListArrives()
		{
			// The asset ids differ in every test because all tests share one database file.
			Inspect(9101, "Air leak on 9101");
			Inspect(9102, "Lights out on 9102");

			_peer.SendHandled(_app, new DefectsSegment { DefectItems = { new DefectItem { DefectID = 9701, DefectTypeName = "Tyres", Description = "Worn tyre" } } }, MCCPacketType.Defects);

			// Waits both for the base's defect and for every defect's Logs to be loaded. DefectId
			// 0 then marks the unit-created defects that have no ack yet.
			Assert.True(SpinWait.SpinUntil(() => _model.Defects.ToList().Any(d => d.DefectId == 9701) && _model.Defects.ToList().All(d => d.Logs != null), 5000), "the base's defect not loaded");
			Assert.Single(Assert.Single(_model.Defects.ToList(), d => d.Description == "Air leak on 9101" && d.DefectId == 0).Logs);
			Assert.Single(Assert.Single(_model.Defects.ToList(), d => d.Description == "Lights out on 9102" && d.DefectId == 0).Logs);
		}

		[Fact]
		public void RemovingAnAssetKeepsTheLogOfAnotherAssetsDefectAwaitingItsAck()
		{
			int removed = Inspect(9103, "Air leak on 9103");
			int kept = Inspect(9104, "Lights out on 9104");
			var conn = Database.GetConnection();

			// The removal is asynchronous, so the assert below polls the table for up to 5 s.
			_model.RemoveDefectsForAsset(9103, 0);

			Assert.True(SpinWait.SpinUntil(() => conn.Table<DefectLog>().Where(l => l.DefectTableId == removed).CountAsync().Result == 0, 5000), "the removed asset's defect log stays");
			Assert.Equal(1, conn.Table<DefectLog>().Where(l => l.DefectTableId == kept).CountAsync().Result);
		}
	}
}
