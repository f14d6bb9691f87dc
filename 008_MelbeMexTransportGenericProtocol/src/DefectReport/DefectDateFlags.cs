using System;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// Bits of the mask in a DefectItem that tell which optional dates and ids follow.
	/// </summary>
	[Flags]
	public enum DefectDateFlags
	{
		HasExpireTime = 0x01,
		HasRepaireTime = 0x02,
		HasAssetID = 0x04,
		HasFleetID = 0x08,
		HasVehicleID = 0x10,
	}
}
