namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// What happens between the vehicle and an asset; sent as one byte.
	/// </summary>
	public enum AssociationTypes : byte
	{
		Association = 0,
		Disassociation = 1,
		Redeclared = 2,
		Begin = 3,
		End = 4,
		PickupLeg = 5,
	}
}
