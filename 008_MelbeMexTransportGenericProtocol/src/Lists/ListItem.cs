/*
 * Basic list entry with an id, name, external reference and unique key, serialized as a versioned,
 * length-prefixed block. Subclasses override Encode and Decode, call the base version first, and
 * nest this whole block inside their own. Decode branches on the version found in the data, so
 * blocks that lack the later fields still parse. CompareTo orders items by name.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class ListItem : IListItem, IPacketEncode, IComparable<IListItem>
	{
		/// <summary>
		/// Encode always writes version 3 with all four fields. Decode accepts any version and
		/// reads only the fields that version carries.
		/// </summary>
		private const int BLOB_LISTITEM_VERSION = 3;
		private int _versionNumber = BLOB_LISTITEM_VERSION;
		private int _itemId;
		private string _name;
		private string _externalRef;
		private int _uniqueKey;

		public ListItem() { }

		public ListItem(int id, string name) {
			_itemId = id;
			_name = name;
		}
		
		public ListItem(int id, string name, string externalRef) {
			_itemId = id;
			_name = name;
			_externalRef = externalRef;
		}

		public ListItem(int id, string name, string externalRef, int uniqueKey)
		{
			_itemId = id;
			_name = name;
			_externalRef = externalRef;
			_uniqueKey = uniqueKey;
		}
		
		public int ItemId
		{
			get { return _itemId; }
			set { _itemId = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string ExternalRef
		{
			get { return _externalRef; }
			set { _externalRef = value; }
		}

		public int UniqueKey
		{
			get { return _uniqueKey; }
			set { _uniqueKey = value; }
		}
		
		public virtual void Decode(byte[] data, ref int index)
		{
			int version = BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			this._itemId = BaseLayer.Read4ByteInteger(data, ref index);
			this._name = BaseLayer.ReadString(data, ref index, 18);
			// The external reference is cleared so that version 1 data does not keep a value from
			// an earlier decode.
			this._externalRef = null;
			// Version 1 carries only id and name, version 2 adds the external reference, and
			// version 3 adds the unique key.
			if (version >= 2)
			{
				this._externalRef = BaseLayer.ReadString(data, ref index, 18);
			}
			if (version >= 3)
			{
				this._uniqueKey = BaseLayer.Read4ByteInteger(data, ref index);
			}
			// Any bytes left in the declared length, for example fields from a newer version, are
			// skipped.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}


		/// <summary>
		/// Virtual so that subclasses can wrap this block. The body is buffered so its length can
		/// be written before it.
		/// </summary>
		public virtual void Encode(System.IO.MemoryStream stream)
		{
			using (MemoryStream tmpStream = new MemoryStream())
			{
				BaseLayer.Write4ByteInteger(tmpStream, _itemId);
				BaseLayer.WriteString(tmpStream, _name, 18);
				BaseLayer.WriteString(tmpStream, _externalRef, 18);
				BaseLayer.Write4ByteInteger(tmpStream, _uniqueKey);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int) tmpStream.Length);
				BaseLayer.CopyStream(tmpStream, stream);
			}
		}

		/// <summary>
		/// Only Name is compared, so two items with different ids but the same name compare as
		/// equal.
		/// </summary>
		public int CompareTo(IListItem other)
		{
			return Name.CompareTo(other.Name);
		}

	}


}
