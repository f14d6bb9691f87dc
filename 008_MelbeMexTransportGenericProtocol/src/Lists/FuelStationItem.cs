namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A fuel station of the FuelStations list; its wire form is that of AddressItem.
	/// </summary>
	public class FuelStationItem : AddressItem
	{
	}
}
