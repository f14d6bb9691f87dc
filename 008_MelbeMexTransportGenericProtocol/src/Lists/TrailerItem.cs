using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// A trailer: a list item with the serial number (ESN) of its tracking unit.
	/// </summary>
	public class TrailerItem : ListItem
	{
		private byte[] _esn = new byte[0];

		public TrailerItem() { }

		public TrailerItem(int id, string name, byte[] esn) : base(id, name)
		{
			Esn = esn;
		}

		public byte[] Esn
		{
			get { return _esn; }
			set { _esn = value ?? new byte[0]; }
		}

		public override void Decode(byte[] data, ref int index)
		{
			base.Decode(data, ref index);
			_esn = new byte[BaseLayer.ReadMoreFlag(data, ref index)];
			Array.Copy(data, index, _esn, 0, _esn.Length);
			index += _esn.Length;
		}

		public override void Encode(MemoryStream stream)
		{
			base.Encode(stream);
			BaseLayer.WriteMoreFlag(stream, _esn.Length);
			stream.Write(_esn, 0, _esn.Length);
		}
	}
}
