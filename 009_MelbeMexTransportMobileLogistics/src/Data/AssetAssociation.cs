/*
 * Records one asset association, dissociation or re-declaration event for a profile as a SQLite
 * row, with the asset ids, the slave fleet and vehicle ids, a name and the event time.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public class AssetAssociation
	{
		public enum AssociationType
		{
			Association, Dissociation, ReDeclare
		}

		[SQLite.AutoIncrement, SQLite.PrimaryKey]
		public int Id { get; set; }
		public int ProfileId { get; set; }
		public int AssetOnBoardId { get; set; }
		public int AssetUniqueKey { get; set; }
		public int SlaveFleetId { get; set; }
		public int SlaveVehicleId { get; set; }
		public string Name { get; set; }
		public DateTime Time { get; set; }
		public AssociationType Type { get; set; }
	}
}
