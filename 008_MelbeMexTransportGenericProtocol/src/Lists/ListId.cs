using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// Identifies one version of a list: the list id and its version (-1 asks for the latest).
	/// Wire form: id and version, 4 bytes each.
	/// </summary>
	public class ListId : IPacketEncode
	{
		private int _id;
		private int _version;

		public ListId() : this(-1, -1) { }

		public ListId(ListId listId) : this(listId._id, listId._version) { }

		/// <summary>
		/// The list with the given id, at whatever version the unit holds (-1).
		/// </summary>
		public ListId(int id) : this(id, -1) { }

		public ListId(int id, int version)
		{
			_id = id;
			_version = version;
		}

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public int Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public void Decode(byte[] data, ref int index)
		{
			_id = BaseLayer.Read4ByteInteger(data, ref index);
			_version = BaseLayer.Read4ByteInteger(data, ref index);
		}

		public void Encode(MemoryStream stream)
		{
			BaseLayer.Write4ByteInteger(stream, _id);
			BaseLayer.Write4ByteInteger(stream, _version);
		}

		public override bool Equals(object obj)
		{
			ListId other = obj as ListId;
			return other != null && other._id == _id && other._version == _version;
		}

		public override int GetHashCode()
		{
			return (_id * 397) ^ _version;
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}", _id, _version);
		}
	}
}
