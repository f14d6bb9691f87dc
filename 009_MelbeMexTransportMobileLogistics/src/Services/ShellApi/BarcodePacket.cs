/*
 * Wraps segment type 0x0B, which carries one barcode summary string. GetBytes writes the string
 * into Data and then lets the base class frame it, while Decode or the segment constructor reads
 * it back out of Data.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class BarcodePacket : SegmentLayer
	{
		private string _barcodeSummary;

		public string BarCodeSummary
		{
			get { return _barcodeSummary; }
			set { _barcodeSummary = value; }
		}

		public BarcodePacket()
		{
			Version = 1;
			Type    = 0x0B;
		}

		/// <summary>
		/// Rejects any segment whose Type is not 0x0B, then copies version and data and decodes the
		/// summary at once.
		/// </summary>
		public BarcodePacket(SegmentLayer segment)
		{
			if (segment.Type != 0x0B)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.RegisterBarcodeEvent, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x0B;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			// The same 18 argument is passed to ReadString in DecodeData; changing one without the
			// other breaks round-tripping.
			WriteString(dataStream, _barcodeSummary, 18);

			Data = dataStream.ToArray();
			dataStream.Close();
			return base.GetBytes();
		}

		public override int Decode(byte[] payload)
		{
			var count = base.Decode(payload);

			DecodeData();
			return count;
		}

		private void DecodeData()
		{
			var payloadIndex = 0;
			_barcodeSummary = ReadString(Data, ref payloadIndex, 18);
		}
	}
}
