using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    /// <summary>
    /// The cargo in a container. Wire form: version, length, the text fields, quantity, number of pallets.
    /// </summary>
    public class ContainerCargo : IPacketEncode
    {
        /// <summary>
        /// Written ahead of the length. Decode reads this version and does not check it.
        /// </summary>
        private const int _versionNumber = 1;

        public string ConsigneeName { get; set; } = string.Empty;
        public string ConsigneeCode { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
        public string Volume { get; set; } = string.Empty;
        public string Weight { get; set; } = string.Empty;
        public string ImoCode { get; set; } = string.Empty;
        public string UnCode { get; set; } = string.Empty;
        public string ConsignmentNo { get; set; } = string.Empty;
        public string BatchNo { get; set; } = string.Empty;
        public string PoNo { get; set; } = string.Empty;
        public string MasterHousebillNumber { get; set; } = string.Empty;
        public string HousebillNumber { get; set; } = string.Empty;
        public string MarksAndNumbers { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;
        public string ShipperInvNo { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public int NumberOfPallets { get; set; }

        public void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);
            // Byte count of the body. Any bytes past the fields read here are skipped at the end.
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            // Fifteen strings come in this fixed order, then Quantity and NumberOfPallets as
            // 4-byte integers. Encode must keep the same order.
            ConsigneeName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ConsigneeCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Units = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Volume = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            // Weight is carried as text here, unlike the integer Container.Weight.
            Weight = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ImoCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            UnCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ConsignmentNo = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            BatchNo = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            PoNo = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            MasterHousebillNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            HousebillNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            MarksAndNumbers = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Remarks = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ShipperInvNo = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Quantity = BaseLayer.Read4ByteInteger(data, ref index);
            NumberOfPallets = BaseLayer.Read4ByteInteger(data, ref index);
            int parsedLength = index - start;
            // Example: a length of 90 with 82 bytes parsed moves index on by 8, so the next item
            // starts at the right place.
            if (length > parsedLength)
                index += (length - parsedLength);
        }

        public void Encode(MemoryStream stream)
        {
            // Buffered first because the length prefix must hold the final body size.
            using (MemoryStream payload = new MemoryStream())
            {
                BaseLayer.WriteString(payload, ConsigneeName, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ConsigneeCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Units, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Volume, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Weight, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ImoCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, UnCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ConsignmentNo, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, BatchNo, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, PoNo, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, MasterHousebillNumber, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, HousebillNumber, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, MarksAndNumbers, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Remarks, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ShipperInvNo, BaseLayer.NO_MAX_LENGTH);
                // The integers go after all the strings. A new field belongs at the end so that
                // older readers can skip it by length.
                BaseLayer.Write4ByteInteger(payload, Quantity);
                BaseLayer.Write4ByteInteger(payload, NumberOfPallets);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);
            }
        }
    }
}
