using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// An address the driver added to his address book.
	/// </summary>
	public class AddAddressSegment : SegmentLayer
	{
		public AddAddressSegment()
		{
			Version = 1;
			Type = (int)LogisticsSegmentTypes.AddressNew;
		}

		public AddAddressSegment(SegmentLayer segment) : base(segment, (int)LogisticsSegmentTypes.AddressNew)
		{
		}

		private AddressItem _addressItem = new AddressItem();
		/// <summary>
		/// A null is stored as an empty item, so EncodeFields always has something to write.
		/// </summary>
		public AddressItem AddressItem { get { return _addressItem; } set { _addressItem = value ?? new AddressItem(); } }

		protected override bool EncodeFields(MemoryStream ms)
		{
			AddressItem.Encode(ms);
			return true;
		}

		protected override void DecodeFields(byte[] d, ref int i)
		{
			// The whole segment body is one AddressItem, decoded into the existing instance.
			AddressItem.Decode(d, ref i);
		}
	}
}
