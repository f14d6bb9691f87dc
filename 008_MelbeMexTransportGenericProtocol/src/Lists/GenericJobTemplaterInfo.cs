/*
 * Holds a title list id and three requirement settings, and serializes them as a versioned,
 * length-prefixed block. Encode writes the fields into a temporary stream first so the body length
 * is known before the header is written. Decode reads the version and length, then the fields in
 * the same order, and then jumps past any bytes the length counts beyond those fields.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class GenericJobTemplaterInfo : IPacketEncode
	{
		private int _versionNumber = 1;
		private ListId _titleListId;
		private RefRequiredEnum _refRequired;
		private RefRequiredEnum _refIntRequired;
		private RefRequiredEnum _docketNumberRequired;

		public ListId TitleListId {
			get { return _titleListId; }
			set { _titleListId = value; }
		}
		public RefRequiredEnum RefRequired {
			get { return _refRequired; }
			set { _refRequired = value; }
		}
		public RefRequiredEnum RefIntRequired {
			get { return _refIntRequired; }
			set { _refIntRequired = value; }
		}
		public RefRequiredEnum DocketNumberRequired {
			get { return _docketNumberRequired; }
			set { _docketNumberRequired = value; }
		}
		
		public GenericJobTemplaterInfo()
		{
			// Every field starts with a value: the title id is built from (-1, -1) and all three
			// settings are Optional, so a fresh instance can be encoded without setting anything.
			_titleListId = new ListId(-1, -1);
			_refRequired = RefRequiredEnum.Optional;
			_refIntRequired = RefRequiredEnum.Optional;
			_docketNumberRequired = RefRequiredEnum.Optional;
		}

		public void Encode(System.IO.MemoryStream stream)
		{
			using (MemoryStream tmpStream = new MemoryStream())
			{
				_titleListId.Encode(tmpStream);
				// Each setting goes out as a single byte, so only the low eight bits of the enum
				// value are kept.
				tmpStream.WriteByte((byte) _refRequired);
				tmpStream.WriteByte((byte) _refIntRequired);
				tmpStream.WriteByte((byte) _docketNumberRequired);

				// The header is the version followed by the body length; the body is copied after
				// it.
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int) tmpStream.Length);

				BaseLayer.CopyStream(tmpStream, stream);
			}
		}

		public void Decode(byte[] data, ref int index)
		{
			// The version is read only to advance the index, because this layout has no
			// version-dependent fields.
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			_titleListId.Decode(data, ref index);
			this._refRequired = (RefRequiredEnum)data[index++];
			this._refIntRequired = (RefRequiredEnum)data[index++];
			this._docketNumberRequired = (RefRequiredEnum)data[index++];
			// If the length says 10 and the fields used 7 bytes, index moves 3 more so the next
			// reader starts after this block; a smaller length changes nothing.
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}
	}

}
