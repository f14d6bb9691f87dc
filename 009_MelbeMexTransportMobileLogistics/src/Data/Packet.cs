using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	/// <summary>
	/// This class holds the packets which are exchanged between the server and the device
	/// </summary>
	public class Packet
	{
        [PrimaryKey, AutoIncrement]
	    public int Id { get; set; }

	    public int ProfileId { get; set; }

	    public int PacketType { get; set; }
        public int Channel { get; set; }
        public byte[] Data { get; set; }

		#region Constructors
	    /// <summary>
	    /// SQLite-net needs a parameterless constructor to build rows read from the table.
	    /// </summary>
	    public Packet() {}

	    public Packet(byte[] data, int channel, int packetType, int profileId)
		{
			Data = data;
			Channel = channel;
			PacketType = packetType;
			// Id stays 0 so the AutoIncrement key is assigned when the row is inserted.
			Id = 0;
		    ProfileId = profileId;
		}

		#endregion
	}
}
