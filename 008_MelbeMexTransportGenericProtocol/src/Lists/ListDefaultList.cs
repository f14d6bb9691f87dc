/*
 * Pairs a one-byte type with a list of ListId values. Encode writes the version, then the type
 * byte, a 2-byte count and each id in order. No body length is written, so Decode reads the
 * version, type, count and ids and has no trailing bytes to skip.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class ListDefaultList : IPacketEncode
	{
		private int _versionNumber = 1;
		private ListFleetDefaultsMultiTypes _type;
		private List<ListId> _lists;

		public ListDefaultList() { 
			// The parameterless constructor defaults the type to RuleSets.
			_type = ListFleetDefaultsMultiTypes.RuleSets;
			_lists = new List<ListId>();
		}

		public ListDefaultList(ListFleetDefaultsMultiTypes type)
		{
			_type = type;
			_lists = new List<ListId>();
		}

		public ListFleetDefaultsMultiTypes Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public List<ListId> Lists {
			get { return _lists;}
			set { _lists = value;}
		}

		public void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			_type = (ListFleetDefaultsMultiTypes) data[index++];
			// Clearing first makes decoding into a reused instance replace its ids instead of
			// appending to them.
			_lists.Clear();
			{
				int count = BaseLayer.Read2ByteInteger(data, ref index);
				for (int a = 0; a < count; a++) {
					ListId tmp = new ListId();
					tmp.Decode(data, ref index);
					_lists.Add(tmp);
				}
			}
		}

		public void Encode(System.IO.MemoryStream stream)
		{
			using (System.IO.MemoryStream tmpStream = new MemoryStream())
			{
				tmpStream.WriteByte((byte) _type);
				// The count comes before the ids so Decode knows how many ListId blocks to read.
				BaseLayer.Write2ByteInteger (tmpStream, _lists.Count);
				foreach (ListId id in _lists) {
					id.Encode (tmpStream);
				}

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.CopyStream(tmpStream, stream);
			}		
		}
	}
}
