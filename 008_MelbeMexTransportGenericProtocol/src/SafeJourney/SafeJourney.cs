/*
 * Serialises safe journey declarations, event acknowledgements and plan addresses to and from byte
 * payloads. To write, each segment class builds its body in a MemoryStream, stores it in Data and
 * returns base.GetBytes. To read, after base.Decode or when wrapped around an existing
 * SegmentLayer, it parses Data from offset zero in DecodeData. The declaration writes fixed
 * fields, then counted trailer asset and task lists, then a bit mask saying which optional
 * addresses and answers follow. SafeJourneyPlanAddress is one such nested item: it prefixes its
 * fields with a version and a byte length so a reader can step past bytes it does not parse.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney
{
	/// <summary>
	/// Body layout, in order: SjpId, the amend flag byte, non-driving work, driving, long rest and
	/// short rest minutes, start time and distance. Then come trailer assets, tasks, the
	/// optional-part mask and the parts it marks. GetBytes and DecodeData must keep this order in
	/// step, because neither side carries field tags.
	/// </summary>
	public class SafeJourneyDeclarationSegment : SegmentLayer
	{
		public const LogisticsSegmentTypes SegmentType = LogisticsSegmentTypes.SafeJourneyDeclaration;
		private int _sjpId;
		/// <summary>
		/// Held as an enum but written and read as one byte, so the values used must fit in 0 to
		/// 255.
		/// </summary>
		private SafeJourneyAmendFlag _amendFlag;
		/// <summary>
		/// The five addresses and _answers are optional. Null means absent, sets no bit in the mask
		/// written by GetBytes and costs no body bytes.
		/// </summary>
		private SafeJourneyPlanAddress _consignor;
		private SafeJourneyPlanAddress _consignee;
		private SafeJourneyPlanAddress _contractor;
		private SafeJourneyPlanAddress _pickupAddress;
		private SafeJourneyPlanAddress _deliveryAddress;
		private short _nonDrivingWorkMins;
		private int _drivingMins;
		private short _longRestMins;
		private short _shortRestMins;
		private DateTime _start;
		private int _distanceMetres;
		private Lists.AnsweredQuestions _answers;
		
		/// <summary>
		/// Starts empty so GetBytes can take Count on a freshly built segment. DecodeData replaces
		/// it with a new list rather than adding to it.
		/// </summary>
		private List<SafeJourneyTrailerAssets> _trailerAssets = new List<SafeJourneyTrailerAssets>();
		private List<SafeJourneyTask> _tasks = new List<SafeJourneyTask>();

		/// <summary>
		/// New declarations start at version 1 with the declaration type already set, ready for
		/// GetBytes.
		/// </summary>
		public SafeJourneyDeclarationSegment ()
		{
			this.Version			= 1;
			this.Type				= (byte)LogisticsSegmentTypes.SafeJourneyDeclaration;
		}
		/// <summary>
		/// Wraps a generic segment already read from the wire. It rejects any other type with an
		/// exception before touching fields, copies Version and Data, and parses the body at once,
		/// so a malformed body throws here rather than later.
		/// </summary>
		public SafeJourneyDeclarationSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)LogisticsSegmentTypes.SafeJourneyDeclaration)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SafeJourneyDeclaration, segment.Type));

			this.Version			= segment.Version;
			this.Type				= (byte)LogisticsSegmentTypes.SafeJourneyDeclaration;
			this.Data				= segment.Data;

			DecodeData ();
		}
		
		public int SjpId
		{
			get { return _sjpId; }
			set { _sjpId = value; }
		}
		public List<SafeJourneyTrailerAssets> TrailerAssets
		{
			get { return _trailerAssets; }
			set { _trailerAssets = value; }
		}
		public short NonDrivingWorkMins
		{
			get { return _nonDrivingWorkMins; }
			set { _nonDrivingWorkMins = value; }
		}
		public int DrivingMins
		{
			get { return _drivingMins; }
			set { _drivingMins = value; }
		}
		public short LongRestMins
		{
			get { return _longRestMins; }
			set { _longRestMins = value; }
		}
		public short ShortRestMins
		{
			get { return _shortRestMins; }
			set { _shortRestMins = value; }
		}
		public DateTime Start
		{
			get { return _start; }
			set { _start = value; }
		}
		public int DistanceMetres
		{
			get { return _distanceMetres; }
			set { _distanceMetres = value; }
		}
		public SafeJourneyPlanAddress Consignor
		{
			get { return _consignor; }
			set { _consignor = value; }
		} 
		public SafeJourneyPlanAddress Consignee
		{
			get { return _consignee; }
			set { _consignee = value; }
		} 
		public SafeJourneyPlanAddress Contractor
		{
			get { return _contractor; }
			set { _contractor = value; }
		} 
		public SafeJourneyPlanAddress PickupAddress
		{
			get { return _pickupAddress; }
			set { _pickupAddress = value; }
		} 
		public SafeJourneyPlanAddress DeliveryAddress
		{
			get { return _deliveryAddress; }
			set { _deliveryAddress = value; }
		}
		public SafeJourneyAmendFlag AmendFlag
		{
			get { return _amendFlag; }
			set { _amendFlag = value; }
		} 
		public List<SafeJourneyTask> Tasks
		{
			get { return _tasks; }
			set { _tasks = value; }
		}
		public Lists.AnsweredQuestions Answers
		{
			get { return _answers; }
			set { _answers = value; }
		}

		public override byte[] GetBytes()
		{
			using (MemoryStream writer = new MemoryStream())
			{
				// Fixed-width fields come first in a set order that DecodeData reads back position
				// by position; inserting a field on one side only shifts everything after it.
				BaseLayer.Write4ByteInteger(writer, this._sjpId);
				writer.WriteByte((byte)this._amendFlag);
				BaseLayer.Write2ByteInteger(writer, this._nonDrivingWorkMins);
				BaseLayer.Write4ByteInteger(writer, this._drivingMins);
				BaseLayer.Write2ByteInteger(writer, this._longRestMins);
				BaseLayer.Write2ByteInteger(writer, this._shortRestMins);
				BaseLayer.WriteDateTime(writer, this._start);
				BaseLayer.Write4ByteInteger(writer, this._distanceMetres);
				// The count goes ahead of the items so the reader knows how many items to decode.
				// An empty list writes just the count zero.
				BaseLayer.WriteMoreFlag(writer, this._trailerAssets.Count);
				foreach (SafeJourneyTrailerAssets item in _trailerAssets)
					item.Encode(writer);
				// Write tasks
				BaseLayer.WriteMoreFlag(writer, this._tasks.Count);
				// Tasks follow the trailer assets directly, with their own count.
				foreach (SafeJourneyTask item in _tasks)
					item.Encode(writer);
				// Write flags for items
				int flags = (this._consignor != null ? (int)0x01 : 0) |
							(this._consignee != null ? (int)0x02 : 0) |
							(this._contractor != null ? (int)0x04 : 0) |
							(this._pickupAddress != null ? (int)0x08 : 0) |
							(this._deliveryAddress != null ? (int)0x10 : 0) |
							(this._answers != null ? 0x20 : 0);

				BaseLayer.WriteMoreFlag(writer, flags);
				// Parts follow in bit order, consignor first and answers last, which is the order
				// DecodeData tests the bits; reordering either side misreads every later part.
				if (this._consignor != null)
					this._consignor.Encode(writer);
				if (this._consignee != null)
					this._consignee.Encode(writer);
				if (this._contractor != null)
					this._contractor.Encode(writer);
				if (this._pickupAddress != null)
					this._pickupAddress.Encode(writer);
				if (this._deliveryAddress != null)
					this._deliveryAddress.Encode(writer);
                if (this._answers != null)
                    this._answers.Encode(writer);
                // The finished body is kept in Data, and the result of base.GetBytes is what the
                // caller receives.
                this.Data		= writer.ToArray();
				writer.Close();
				return base.GetBytes();
			}
		}
		public override int Decode(byte[] payload)
		{
			// The index returned to the caller comes from base.Decode; DecodeData then parses
			// this.Data with its own index starting at zero.
			int index			= base.Decode (payload);
			//
			DecodeData();
			//
			return index;
		}
		private void DecodeData ()
		{
			try
			{
				int index						=   0;
				// Offsets are tracked in a local index starting at zero, so Data must begin with
				// the declaration body itself.
				this._sjpId                     =   BaseLayer.Read4ByteInteger(this.Data, ref index);
				// One byte read straight from Data, matching the single WriteByte in GetBytes;
				// index is advanced by one by hand.
				this._amendFlag					=	(SafeJourneyAmendFlag)this.Data[index++];
				this._nonDrivingWorkMins		=	(short)BaseLayer.Read2ByteInteger(this.Data, ref index);
				this._drivingMins				=	BaseLayer.Read4ByteInteger(this.Data, ref index);
				this._longRestMins				=	(short)BaseLayer.Read2ByteInteger(this.Data, ref index);
				this._shortRestMins				=	(short)BaseLayer.Read2ByteInteger(this.Data, ref index);
				this._start						=	BaseLayer.ReadDateTime(this.Data, ref index);
				this._distanceMetres			=	BaseLayer.Read4ByteInteger(this.Data, ref index);
				int count						=   BaseLayer.ReadMoreFlag(this.Data, ref index);
				// A fresh list is built and swapped in, so decoding the same object twice does not
				// append to items from an earlier decode.
				List<SafeJourneyTrailerAssets> trailerAssets = new List<SafeJourneyTrailerAssets>();
				for (int i = 0; i < count; i++)
				{
					SafeJourneyTrailerAssets tempData = new SafeJourneyTrailerAssets();
					tempData.Decode(this.Data,ref index);
					trailerAssets.Add(tempData);
				}
				this._trailerAssets = trailerAssets;
				// Read tasks
				count						=   BaseLayer.ReadMoreFlag(this.Data, ref index);
				List<SafeJourneyTask> newlist = new List<SafeJourneyTask>();
				for (int i = 0; i < count; i++)
				{
					SafeJourneyTask tempData = new SafeJourneyTask();
					tempData.Decode(this.Data,ref index);
					newlist.Add(tempData);
				}
				this._tasks = newlist;
				// Worked case: a mask of 0x11 decodes a consignor and the delivery address, and
				// sets consignee, contractor, pickup address and answers to null. A clear bit
				// always resets its field, so no stale part from a previous decode remains.
				int flags						=  	BaseLayer.ReadMoreFlag(this.Data, ref index);
				if ((flags & 0x01) != 0)
				{
					this._consignor					=	new SafeJourneyPlanAddress();
					this._consignor.Decode(this.Data, ref index);
				}
				else
					this._consignor				=	null;
				if ((flags & 0x02) != 0)
				{
					this._consignee						=	new SafeJourneyPlanAddress();
					this._consignee.Decode(this.Data, ref index);
				}
				else
					this._consignee				=	null;
				if ((flags & 0x04) != 0)
				{
					this._contractor				=	new SafeJourneyPlanAddress();
					this._contractor.Decode(this.Data, ref index);
				}
				else
					this._contractor			=	null;
				if ((flags & 0x08) != 0)
				{
					this._pickupAddress				=	new SafeJourneyPlanAddress();
					this._pickupAddress.Decode(this.Data, ref index);
				}
				else
					this._pickupAddress				=	null;
				if ((flags & 0x10) != 0)
				{
					this._deliveryAddress			=	new SafeJourneyPlanAddress();
					this._deliveryAddress.Decode(this.Data, ref index);
				}
				else
					this._deliveryAddress			=	null;
                if ((flags & 0x20) != 0)
                {
                    this._answers = new MelbeMex.Transport.GenericProtocol.Logistics.Lists.AnsweredQuestions();
                    this._answers.Decode(this.Data, ref index);
                }
                else
                    this._answers = null;
            }
			catch (Exception ex)
			{
				// Any read failure is printed to the console and then rethrown, so callers still
				// receive the original exception.
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
				throw;
			}
		}
	}

	/// <summary>
	/// Acknowledgement whose body is only EventBaseId, written with Write4ByteInteger and read back
	/// from offset zero.
	/// </summary>
	public class SafeJourneyEventAckSegment : SegmentLayer
	{
		private int _eventBaseId;
		public int EventBaseId
		{
			get { return _eventBaseId; }
			set { _eventBaseId = value; }
		}
		public SafeJourneyEventAckSegment ()	
		{
			this.Version			= 1;
			this.Type				= (byte)LogisticsSegmentTypes.SafeJourneyEventAck;
		}
		/// <summary>
		/// Same wrap-and-decode pattern as the declaration: a type mismatch throws before Version
		/// or Data are copied.
		/// </summary>
		public SafeJourneyEventAckSegment (SegmentLayer segment)
		{
			if (segment.Type != (int)LogisticsSegmentTypes.SafeJourneyEventAck)
				throw new Exception(String.Format ("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SafeJourneyEventAck, segment.Type));

			this.Version			= segment.Version;
			this.Type				= (byte)LogisticsSegmentTypes.SafeJourneyEventAck;
			this.Data				= segment.Data;

			DecodeData ();
		}
		public override byte[] GetBytes()
		{
			using (MemoryStream writer = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(writer, this._eventBaseId);

				this.Data		= writer.ToArray();
				writer.Close();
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
			int index						= 0;
			// Only this first integer is read; any further bytes in Data are not looked at.
			_eventBaseId = BaseLayer.Read4ByteInteger(Data, ref index);
		}
	}

    /// <summary>
    /// Contains address details for a Safe Journey Plan address (consignor, consignee, contractor, pickup address, delivery address).
    /// </summary>
    public class SafeJourneyPlanAddress : IPacketEncode
    {
        /// <summary>
        /// Written as the version prefix of every encoded address. Decode reads a version but does
        /// not compare it with this value.
        /// </summary>
        private const int _versionNumber = 1;
        private string _name;
        private string _street;
        private string _suburb;
        private string _state;
        private string _postcode;
        private double _latitude;
        private double _longitude;

        /// <summary>
        /// The address longitude in decimal degrees.
        /// </summary>
        public double Longitude
        {
            get
            {
                return _longitude;
            }
            set
            {
                _longitude = value;
            }
        }

        /// <summary>
        /// The address latitude in decimal degrees.
        /// </summary>
        public double Latitude
        {
            get
            {
                return _latitude;
            }
            set
            {
                _latitude = value;
            }
        }

        /// <summary>
        /// The address postcode.
        /// </summary>
        public string Postcode
        {
            get
            {
                return _postcode;
            }
            set
            {
                _postcode = value;
            }
        }

        /// <summary>
        /// The address state.
        /// </summary>
        public string State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        /// <summary>
        /// The address suburb.
        /// </summary>
        public string Suburb
        {
            get
            {
                return _suburb;
            }
            set
            {
                _suburb = value;
            }
        }

        /// <summary>
        /// The address street.
        /// </summary>
        public string Street
        {
            get
            {
                return _street;
            }
            set
            {
                _street = value;
            }
        }

        /// <summary>
        /// Alpha name of the location
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        #region IPacketEncoder Members

        /// <summary>
        /// Decodes the data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="index">The index.</param>
        public void Decode(byte[] data, ref int index)
        {
            // Version number - read, but not used
            MelbeMex.Transport.GenericProtocol.BaseLayer.ReadMoreFlag(data, ref index);
            // Length of this segment
            int length = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadMoreFlag(data, ref index);
            // start marks where the field bytes begin, so the bytes consumed can be compared with
            // the declared length afterwards.
            int start = index;

            // Decode data starts...
            this._name = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(data, ref index, (byte)18);
            this._street = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(data, ref index, (byte)18);
            this._suburb = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(data, ref index, (byte)18);
            this._state = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(data, ref index, (byte)18);
            this._postcode = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadString(data, ref index, (byte)18);
            // The coordinates follow the five strings, which all use the same 18 argument as in
            // Encode; both sides must agree on these for the length check below to line up.
            this._latitude = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadCoordinate(data, ref index);
            this._longitude = MelbeMex.Transport.GenericProtocol.BaseLayer.ReadCoordinate(data, ref index);

            // Ignore the rest of the segment
            int count = index - start;
            // Steps past bytes beyond the fields read here. For example, length 50 with 42
            // consumed moves index on by 8, so the next item starts at the right place. When
            // length is not greater than count, index stays where the reads ended.
            if (length > count)
            {
                index += (length - count);
            }
        }

        /// <summary>
        /// Encodes the data to a stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public void Encode(MemoryStream stream)
        {
            // Write data to temp stream to get the length
            using (MemoryStream tempStream = new MemoryStream())
            {
                // Fields go to a temporary stream first because their total length has to be
                // written before them.
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(tempStream, this._name, (byte)18);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(tempStream, this._street, (byte)18);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(tempStream, this._suburb, (byte)18);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(tempStream, this._state, (byte)18);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteString(tempStream, this._postcode, (byte)18);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteCoordinate(tempStream, this._latitude);
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteCoordinate(tempStream, this._longitude);
                // Write the data
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteMoreFlag(stream, _versionNumber);
                // Output is version, body length, then body. A 30-byte body yields the version 1,
                // the length 30, and the 30 bytes copied by CopyStream.
                MelbeMex.Transport.GenericProtocol.BaseLayer.WriteMoreFlag(stream, (int)tempStream.Length);
                MelbeMex.Transport.GenericProtocol.BaseLayer.CopyStream(tempStream, stream);
            }
        }
        #endregion IPacketEncoder Members
    }
}
