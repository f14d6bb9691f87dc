using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using SQLite;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// Asset declared on board for a profile. A SlaveFleetId or SlaveVehicleId of -1 means no slave
	/// vehicle.
	/// </summary>
	public class AssetOnBoard
	{
		[PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		public int ProfileId { get; set; }
		public int AssetId { get; set; }
		public int AssetUniqueId { get; set; }
		// A trackable list has a ListItem which references the AssetList and therefore AssetListId isnt necessary except for re-declare
		// BUT A standard DeclareOnBoard that has to fallback to retrieve the list where asset belongs to in order to get the defects
		public int AssetListId { get; set; }
		public string Name { get; set; }
		public DateTime StartTime { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }
		public int? DefectTemplateUniqueKey { get; set; }

		/// <summary>
		/// Not persisted, so it is null after loading from the database.
		/// </summary>
		[Ignore]
		public MelbeMex.Transport.GenericProtocol.Logistics.Lists.IListItem ListItem { get; set; }

		public AssetOnBoard()
		{
			SlaveFleetId = -1;
			SlaveVehicleId = -1;
		}

		public AssetOnBoard(MelbeMex.Transport.GenericProtocol.Logistics.Lists.TrackableAssetListItem item, int listId, int? defectListUniqueKey)
		{
			ListItem = item;
			AssetId = item.ItemId;
			AssetListId = listId;
			AssetUniqueId = item.UniqueKey;
			Name = item.Name;
			StartTime = DateTime.UtcNow;
			SlaveFleetId = -1;
			SlaveVehicleId = -1;
			// The item's own defect template wins over the list-level one.
			DefectTemplateUniqueKey = item.DefectTemplateUniqueKey.HasValue ? item.DefectTemplateUniqueKey : defectListUniqueKey;
		}

		/// <summary>
		/// A trailer carries no list asset, so the asset ids are 0.
		/// </summary>
		public AssetOnBoard(FleetTrailer trailer)
		{
			ListItem = null;
			AssetId = 0;
			AssetListId = 0;
			AssetUniqueId = 0;
			Name = trailer.Name;
			StartTime = DateTime.UtcNow;
			SlaveFleetId = trailer.FleetID;
			SlaveVehicleId = trailer.VehicleID;
			DefectTemplateUniqueKey = trailer.DefectTemplateUniqueKey != null ? trailer.DefectTemplateUniqueKey : null;
		}

		/// <summary>
		/// Matches on AssetUniqueId only, so all trailer entries (id 0) compare equal to each
		/// other.
		/// </summary>
		public bool Equals(AssetOnBoard other)
		{
			if (other != null && AssetUniqueId == other.AssetUniqueId)
				return true;
			return false;
		}
	}
}
