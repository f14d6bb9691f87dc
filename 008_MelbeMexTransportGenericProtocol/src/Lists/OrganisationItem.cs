/*
 * Extends AddressItem with a list of person list ids. The block wraps the complete AddressItem
 * block: its own version and length header, then the base encoding, then a 2-byte count and each
 * ListId. Decode reads them in the same order and skips any extra bytes the length covers.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{


	public class OrganisationItem : AddressItem
	{
		private int _versionNumber = 1;
		private List<ListId> _personLists;

		public List<ListId> PersonList {
			get { return _personLists; }
			set { _personLists = value; }
		}

		public OrganisationItem() : base() {
			_personLists = new List<ListId>();
		}

		/// <summary>
		/// The caller's list is stored by reference, so later changes through either reference are
		/// shared.
		/// </summary>
		public OrganisationItem(int id, string name, string address, string note, double latitude, double longitude, int radius, List<ListId> personList) :
			base(id, name, address, note, latitude, longitude, radius) {
			_personLists = personList;
		}


		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag (data, ref index);
			int length = BaseLayer.ReadMoreFlag (data, ref index);
			int start = index;
			// The base Decode reads the whole AddressItem block, including that block's own
			// header.
			base.Decode (data, ref index);
			{
				int count = BaseLayer.Read2ByteInteger (data, ref index);
				for (int a = 0; a < count; a++) {
					ListId tmp = new ListId();
					tmp.Decode (data, ref index);
					_personLists.Add (tmp);
				}
			}
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(System.IO.MemoryStream stream)
		{
			using (System.IO.MemoryStream tmpStream = new MemoryStream())
			{	
				// The base block is written into the temporary stream, so the outer length counts
				// it together with the person ids.
				base.Encode(tmpStream);
				BaseLayer.Write2ByteInteger(tmpStream, _personLists.Count);
				foreach (ListId id in _personLists) {
					id.Encode(tmpStream);
				}

				BaseLayer.WriteMoreFlag(stream, _versionNumber); 
				BaseLayer.WriteMoreFlag(stream, (int)tmpStream.Length); 

				BaseLayer.CopyStream(tmpStream, stream);
			}
		}
	}

}
