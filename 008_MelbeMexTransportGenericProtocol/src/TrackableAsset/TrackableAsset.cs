/*
 * Encodes and decodes segments that record links between tracked assets, vehicles and fleets.
 * AssociationSyncItem is the core record: a bit mask states which nullable or string fields are
 * present. The item is wrapped in a version and a byte length so readers can skip trailing data.
 * AssociationSyncSegment carries two counted lists of these items, added and removed.
 * AssociationWarningSegment has a fixed layout, while StartAssociationSegment and
 * EndAssociationSegment hand their whole body to an Association object and pick its decoder by
 * segment version.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset
{
	/// <summary>
	/// One association change. Nullable ints and strings are optional and take no body bytes when
	/// absent; AssociationId, AssociationType and AssociationTime are written every time.
	/// </summary>
	public class AssociationSyncItem : MelbeMex.Transport.GenericProtocol.IPacketEncode
	{
		private int _associationId;
		private Nullable<int> _terminalCreationId;
		private AssociationTypes _associationType;
		private Nullable<int> _assetUniqueKey;
		private Nullable<int> _assetListId;
		private string _assetName;
		private Nullable<int> _slaveFleetId;
		private Nullable<int> _slaveVehicleId;
		private Nullable<int> _masterFleetId;
		private Nullable<int> _masterVehicleId;
		private string _userName;
		private string _driverName;
		private DateTime _associationTime;
		/// <summary>
		/// Sent as the version prefix by Encode; Decode reads the prefix but never checks it
		/// against this value.
		/// </summary>
		private int _versionNumber = 2;		
		private string _masterVehicleName;
		/// <summary>
		/// Carried only as bit 2048 of the header mask and has no bytes of its own in the body.
		/// </summary>
		private bool _isLocationAssociation;


		public int AssociationId
		{
			get { return _associationId; }
			set { _associationId = value; }
		}
		public Nullable<int> TerminalCreationId
		{
			get { return _terminalCreationId; }
			set { _terminalCreationId = value; }
		}
		public AssociationTypes AssociationType
		{
			get { return _associationType; }
			set { _associationType = value; }
		}
		public Nullable<int> AssetUniqueKey
		{
			get { return _assetUniqueKey; }
			set { _assetUniqueKey = value; }
		}
		public Nullable<int> AssetListId
		{
			get { return _assetListId; }
			set { _assetListId = value; }
		}
		public string AssetName
		{
			get { return _assetName; }
			set { _assetName = value; }
		}
		public Nullable<int> SlaveFleetId
		{
			get { return _slaveFleetId; }
			set { _slaveFleetId = value; }
		}
		public Nullable<int> SlaveVehicleId
		{
			get { return _slaveVehicleId; }
			set { _slaveVehicleId = value; }
		}
		public Nullable<int> MasterFleetId
		{
			get { return _masterFleetId; }
			set { _masterFleetId = value; }
		}
		public Nullable<int> MasterVehicleId
		{
			get { return _masterVehicleId; }
			set { _masterVehicleId = value; }
		}
		public string UserName
		{
			get { return _userName; }
			set { _userName = value; }
		}
		public string DriverName
		{
			get { return _driverName; }
			set { _driverName = value; }
		}
		public DateTime AssociationTime
		{
			get { return _associationTime; }
			set { _associationTime = value; }
		}
		public string MasterVehicleName
		{
			get { return _masterVehicleName; }
			set { _masterVehicleName = value; }
		}
		public bool IsLocationAssociation
		{
			get { return _isLocationAssociation; }
			set { _isLocationAssociation = value; }
		}
	
		public AssociationSyncItem()
		{
		}

		#region IPacketEncoder Members

		public void Decode(byte[] data, ref int index)
		{
			// The version is consumed and discarded, so every item is parsed with the same field
			// layout whatever version it claims.
			BaseLayer.ReadMoreFlag(data, ref index);										// Version number - read, but not used
			int length		= BaseLayer.ReadMoreFlag(data, ref index);						// Length of this segment
			// start lets the method measure how far DecodeData moved the index.
			int start		= index;
			//
			DecodeData(data, ref index);
			// If the declared length exceeds the bytes read, the rest is skipped. For length 40
			// and count 33 the index moves on by 7, keeping later items in a list aligned.
			int count		= index - start;
			//
			if (length > count)
				index		+= (length - count);
		}
		public void Encode(MemoryStream stream)
		{
			BaseLayer.WriteMoreFlag(stream, _versionNumber);
			//
			byte[] bytes = this.GetBytes();
			BaseLayer.WriteMoreFlag(stream, bytes.Length);									// Length of data below - makes versioning easier later
			stream.Write(bytes, 0, bytes.Length);
		}
		
		private byte[] GetBytes()
		{
			using (MemoryStream writer = new MemoryStream())
			{
				// One bit per optional field. Example: a terminal creation id, a user name and a
				// location association give 1 | 256 | 2048 = 2305. The body then holds the
				// association id, terminal creation id, type byte, user name and time, in that
				// order.
				int header = (_terminalCreationId.HasValue ? 1 : 0) |
							 (_assetUniqueKey.HasValue ? 2 : 0) |
							 (_assetListId.HasValue ? 4 : 0) |
							 (_assetName != null ? 8 : 0) |
							 (_slaveFleetId.HasValue ? 16 : 0) |
							 (_slaveVehicleId.HasValue ? 32 : 0) |
							 (_masterFleetId.HasValue ? 64 : 0) |
							 (_masterVehicleId.HasValue ? 128 : 0) |
							 (_userName != null ? 256 : 0) |
							 (_driverName != null ? 512 : 0) |
							 (_masterVehicleName != null ? 1024 : 0) |
							 (_isLocationAssociation ? 2048 : 0);
					
				BaseLayer.WriteMoreFlag(writer, header);

				// Always present, ahead of every optional field, and not covered by the header
				// mask.
				BaseLayer.Write4ByteInteger(writer, _associationId);

				if (_terminalCreationId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _terminalCreationId.Value);
				// The type is one byte placed between the terminal creation id and the asset
				// unique key, so its values must fit in a byte.
				writer.WriteByte((byte)_associationType);
				if (_assetUniqueKey.HasValue)
					BaseLayer.Write4ByteInteger(writer, _assetUniqueKey.Value);
				if (_assetListId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _assetListId.Value);
				// Strings here use the WriteString overload without the 18 argument, unlike the
				// address and warning fields; DecodeData reads them with the matching ReadString
				// overload.
				if (_assetName != null)
					BaseLayer.WriteString(writer, _assetName);
				if (_slaveFleetId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _slaveFleetId.Value);
				if (_slaveVehicleId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _slaveVehicleId.Value);
				if (_masterFleetId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _masterFleetId.Value);
				if (_masterVehicleId.HasValue)
					BaseLayer.Write4ByteInteger(writer, _masterVehicleId.Value);
				if (_userName != null)
					BaseLayer.WriteString(writer, _userName);
				if (_driverName != null)
					BaseLayer.WriteString(writer, _driverName);
				// The time is written whatever the mask says and sits between the driver name and
				// the master vehicle name, so it has no header bit.
				BaseLayer.WriteDateTime(writer, _associationTime);
				if (_masterVehicleName != null)
					BaseLayer.WriteString(writer, _masterVehicleName);
				return writer.ToArray();
			}
		}
		private void DecodeData(byte[] data, ref int index)
		{
			// Fields are read in the exact order GetBytes wrote them, testing the same bits. A
			// clear bit sets the field to null, so no value survives from an earlier decode of
			// this object.
			int header = BaseLayer.ReadMoreFlag(data, ref index);
			_associationId = BaseLayer.Read4ByteInteger(data, ref index);
			if ((header & (int)0x01) != 0)
				_terminalCreationId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_terminalCreationId = null;
			_associationType = (AssociationTypes)data[index++];
			if ((header & (int)0x02) != 0)
				_assetUniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_assetUniqueKey = null;
			if ((header & (int)0x04) != 0)
				_assetListId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_assetListId = null;
			if ((header & (int)0x08) != 0)
				_assetName = BaseLayer.ReadString(data, ref index);
			else
				_assetName = null;
			if ((header & (int)0x10) != 0)
				_slaveFleetId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_slaveFleetId = null;
			if ((header & (int)0x20) != 0)
				_slaveVehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_slaveVehicleId = null;
			if ((header & (int)0x40) != 0)
				_masterFleetId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_masterFleetId = null;
			if ((header & (int)0x80) != 0)
				_masterVehicleId = BaseLayer.Read4ByteInteger(data, ref index);
			else
				_masterVehicleId = null;
			if ((header & (int)0x100) != 0)
				_userName = BaseLayer.ReadString(data, ref index);
			else
				_userName = null;
			if ((header & (int)0x200) != 0)
				_driverName = BaseLayer.ReadString(data, ref index);
			else
				_driverName = null;
			_associationTime = BaseLayer.ReadDateTime(data, ref index);
			if ((header & (int)0x400) != 0)
				_masterVehicleName = BaseLayer.ReadString(data, ref index);
			else
				_masterVehicleName = null;
			// Set purely from the header bit; no body bytes are read for it.
			_isLocationAssociation = (header & (int)0x800) != 0;
		}
		#endregion IPacketEncoder Members
	}

	/// <summary>
	/// The body is the added list and then the removed list, each as a count followed by that many
	/// encoded items.
	/// </summary>
	public class AssociationSyncSegment : SegmentLayer
	{
		public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.AssociationSync;
		private List<AssociationSyncItem> _addedAssociations = new List<AssociationSyncItem>();
		private List<AssociationSyncItem> _removedAssociations = new List<AssociationSyncItem>();

		public AssociationSyncSegment ()	
		{
			this.Version			= 1;
			this.Type				= (byte)SegmentType;
		}
		public AssociationSyncSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)SegmentType)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type));

			this.Version			= segment.Version;
			this.Type				= (byte)SegmentType;
			this.Data				= segment.Data;

			DecodeData ();
		}
		
		public List<AssociationSyncItem> AddedAssociations 
		{ 
			get { return _addedAssociations; } 
			set 
			{ 
				// Null is refused because GetBytes reads Count on both lists.
				if (value == null)
					throw new ArgumentNullException("value");
				_addedAssociations = value; 
			} 
		}
		public List<AssociationSyncItem> RemovedAssociations 
		{ 
			get { return _removedAssociations; } 
			set 
			{ 
				if (value == null)
					throw new ArgumentNullException("value");
				_removedAssociations = value; 
			} 
		}
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// An empty list still writes a count of zero, so the reader can find where the
				// removed list begins.
				BaseLayer.WriteMoreFlag(stream, _addedAssociations.Count);
				foreach (AssociationSyncItem item in _addedAssociations)
					item.Encode(stream);

				BaseLayer.WriteMoreFlag(stream, _removedAssociations.Count);
				foreach (AssociationSyncItem item in _removedAssociations)
					item.Encode(stream);

				this.Data		= stream.ToArray();
				return base.GetBytes();
			}
		}

		public override int Decode(byte[] payload)
		{
			int index			= base.Decode (payload);
			//
			DecodeData();
			//
			return index;
		}
		
		private void DecodeData ()
		{
			int index			= 0;
			int count			= BaseLayer.ReadMoreFlag(this.Data, ref index);

			// New lists replace the old ones, so decoding does not mix in earlier items. Each
			// item's own length prefix keeps index aligned even when an item carries extra bytes.
			this._addedAssociations = new List<AssociationSyncItem>();
			for (int i = 0; i < count; i++)
			{
				AssociationSyncItem item = new AssociationSyncItem();
				item.Decode(this.Data, ref index);

				this._addedAssociations.Add(item);
			}
			
			count				= BaseLayer.ReadMoreFlag(this.Data, ref index);

			this._removedAssociations = new List<AssociationSyncItem>();
			for (int i = 0; i < count; i++)
			{
				AssociationSyncItem item = new AssociationSyncItem();
				item.Decode(this.Data, ref index);

				this._removedAssociations.Add(item);
			}
		}
	}

	/// <summary>
	/// Fixed layout: terminal creation id, vehicle id and fleet id, then the vehicle name with the
	/// 18 argument, read back in the same order with no mask.
	/// </summary>
	public class AssociationWarningSegment : SegmentLayer
	{
		public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.AssociationWarning;
		private int _terminalCreationId;
		private int _vehicleId;
		private int _fleetId;
		private string _vehicleName;

		public int TerminalCreationId
		{
			get { return _terminalCreationId; }
			set { _terminalCreationId = value; }
		}
		public int VehicleId
		{
			get { return _vehicleId; }
			set { _vehicleId = value; }
		}
		public int FleetId
		{
			get { return _fleetId; }
			set { _fleetId = value; }
		}
		public string VehicleName
		{
			get { return _vehicleName; }
			set { _vehicleName = value; }
		} 

		public AssociationWarningSegment ()	
		{
			this.Version			= 1;
			this.Type				= (byte)SegmentType;
		}
		public AssociationWarningSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)SegmentType)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", SegmentType, segment.Type));

			this.Version			= segment.Version;
			this.Type				= (byte)SegmentType;
			this.Data				= segment.Data;

			DecodeData ();
		}
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(stream, this._terminalCreationId);
				BaseLayer.Write4ByteInteger(stream, this._vehicleId);
                BaseLayer.Write4ByteInteger(stream, this._fleetId);
                BaseLayer.WriteString(stream, this._vehicleName, (byte)18);

				this.Data		= stream.ToArray();
				stream.Close();
				return base.GetBytes();
			}
		}

		public override int Decode(byte[] payload)
		{
			int index			= base.Decode (payload);
			//
			DecodeData();
			//
			return index;
		}
		private void DecodeData ()
		{
			int index			= 0;
			this._terminalCreationId    = BaseLayer.Read4ByteInteger(this.Data, ref index);
			this._vehicleId				= BaseLayer.Read4ByteInteger(this.Data, ref index);
			this._fleetId				= BaseLayer.Read4ByteInteger(this.Data, ref index);
            this._vehicleName           = BaseLayer.ReadString(this.Data, ref index, (byte)18);
		}
	}

	/// <summary>
	/// Wrapper whose body is entirely an Association; the three forwarding properties need
	/// Association to be non-null.
	/// </summary>
	public class EndAssociationSegment : SegmentLayer
	{
		private Association _association;

		public int AssetUniqueId
		{
			get { return _association.AssetUniqueId; }
			set { _association.AssetUniqueId = value; }
		}
		public int AssetListId
		{
			get { return _association.AssetListId; }
			set { _association.AssetListId = value; }
		}
		public AssociationTypes AssociationType
		{
			get { return _association.AssociationType; }
			set { _association.AssociationType = value; }
		}
		public Association Association
		{
			get { return _association; }
			set { _association = value; }
		}


		public EndAssociationSegment ()	
		{
			// New segments are version 2, so the body written by Association.Encode matches the
			// branch DecodeData takes for version 2 and up.
			this.Version			= 2;
			this.Type				= (byte)LogisticsSegmentTypes.EndAssociation;
			this._association		= new Association();
		}
		public EndAssociationSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)LogisticsSegmentTypes.EndAssociation)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.EndAssociation, segment.Type));

			// Version is copied from the wrapped segment because DecodeData uses it to choose how
			// the body is parsed.
			this.Version			= segment.Version;
			this.Type				= (byte)LogisticsSegmentTypes.EndAssociation;
			this.Data				= segment.Data;

			DecodeData ();
		}
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				this._association.Encode(stream);

				this.Data		= stream.ToArray();
				return base.GetBytes();
			}
		}

		public override int Decode(byte[] payload)
		{
			int index			= base.Decode (payload);
			//
			DecodeData();
			//
			return index;
		}
		
		private void DecodeData ()
		{
			int index			= 0;
			this._association	= new Association();
			// Version picks the decoder: 1 or lower uses DecodeHeaderData, 2 or higher uses
			// Decode. Together the two tests cover every value, so exactly one runs.
			if (this.Version <= 1)
				this._association.DecodeHeaderData (this.Data, ref index);
			else if (this.Version >= 2)
				this._association.Decode (this.Data, ref index);
		}
	}

	/// <summary>
	/// Same shape as EndAssociationSegment, differing only in segment type; the version handling
	/// and forwarding properties behave the same way.
	/// </summary>
	public class StartAssociationSegment : SegmentLayer
	{
		private Association _association;

		public int AssetUniqueId
		{
			get { return _association.AssetUniqueId; }
			set { _association.AssetUniqueId = value; }
		}
		public int AssetListId
		{
			get { return _association.AssetListId; }
			set { _association.AssetListId = value; }
		}
		public AssociationTypes AssociationType
		{
			get { return _association.AssociationType; }
			set { _association.AssociationType = value; }
		}
		public Association Association
		{
			get { return _association; }
			set { _association = value; }
		}


		public StartAssociationSegment ()	
		{
			this.Version			= 2;
			this.Type				= (byte)LogisticsSegmentTypes.StartAssociation;
			this._association		= new Association();
		}
		public StartAssociationSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)LogisticsSegmentTypes.StartAssociation)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.StartAssociation, segment.Type));

			this.Version			= segment.Version;
			this.Type				= (byte)LogisticsSegmentTypes.StartAssociation;
			this.Data				= segment.Data;

			DecodeData ();
		}
		public override byte[] GetBytes()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				this._association.Encode(stream);

				this.Data		= stream.ToArray();
				return base.GetBytes();
			}
		}

		public override int Decode(byte[] payload)
		{
			int index			= base.Decode (payload);
			//
			DecodeData();
			//
			return index;
		}
		
		private void DecodeData ()
		{
			int index			= 0;
			this._association	= new Association();
			// As in EndAssociationSegment, the Version copied from the wrapped segment selects the
			// Association decoder.
			if (this.Version <= 1)
				this._association.DecodeHeaderData (this.Data, ref index);
			else if (this.Version >= 2)
				this._association.Decode (this.Data, ref index);
		}
	}
}
