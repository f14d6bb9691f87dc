namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Extension to DeviceLayer which encapsulates some more data which is useful
	/// in the server elements of the overall application
	/// </summary>
	public class DeviceLayerExtended : DeviceLayer
	{
		/// <summary>
		/// This value is not part of the encoded packet; GetBytes and Decode ignore it.
		/// </summary>
		private long _enqueueTimeTicks;

		public DeviceLayerExtended()
		{}

		public long EnqueueTimeTicks
		{
			get { return _enqueueTimeTicks; }
			set { _enqueueTimeTicks = value; }
		}
	}
}
