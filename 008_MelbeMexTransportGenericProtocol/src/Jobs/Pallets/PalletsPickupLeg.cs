using System.IO;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets
{
	/// <summary>
	/// A pickup leg of a pallet job. Wire form: version, length, Leg, auto complete, skip start.
	/// </summary>
	public class PalletsPickupLeg : Leg
	{
		private int _versionNumber = 1;
		private bool _autoComplete;

		public PalletsPickupLeg()
		{
			LegType = LegTypes.Pickup;
			CompleteLegWhenAllActionsAreComplete = false;
		}

		/// <summary>
		/// If set the leg completes once all its actions are complete.
		/// </summary>
		public bool AutoComplete
		{
			get { return _autoComplete; }
			set { _autoComplete = value; CompleteLegWhenAllActionsAreComplete = value; }
		}

		/// <summary>
		/// The driver goes straight to the leg's actions without starting it.
		/// </summary>
		public bool SkipStart { get; set; }

		public override void Decode(byte[] data, ref int index)
		{
			ReadMoreFlag(data, ref index);
			int length = ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			AutoComplete = ReadBool(data, ref index);
			SkipStart = ReadBool(data, ref index);
			DecodeMore(data, ref index);
			if (length > index - start)
				index += length - (index - start);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				WriteBool(payload, _autoComplete);
				WriteBool(payload, SkipStart);
				EncodeMore(payload);

				WriteMoreFlag(stream, _versionNumber);
				WriteMoreFlag(stream, (int)payload.Length);
				CopyStream(payload, stream);
			}
		}

		/// <summary>
		/// Fields a subclass adds after these.
		/// </summary>
		protected virtual void DecodeMore(byte[] data, ref int index)
		{
		}

		protected virtual void EncodeMore(MemoryStream stream)
		{
		}
	}
}
