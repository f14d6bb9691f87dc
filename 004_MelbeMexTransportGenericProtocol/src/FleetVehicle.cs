using System;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Holds the fleet id and vehicle id as a key
	/// </summary>
	public struct FleetVehicle
	{
		public readonly int fleetId;
		public readonly int vehicleId;
		public FleetVehicle(int fleetId, int vehicleId)
		{
			this.fleetId = fleetId;
			this.vehicleId = vehicleId;
		}

		/// <summary>
		/// Uses the default struct Equals, which compares fleetId and vehicleId field by field.
		/// </summary>
		public static bool operator ==(FleetVehicle v1, FleetVehicle v2)
		{
			return v1.Equals(v2);
		}
		
		public static bool operator !=(FleetVehicle v1, FleetVehicle v2)
		{
			return !v1.Equals(v2);
		}
	}
}
