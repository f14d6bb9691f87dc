using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    /// <summary>
    /// The cargo in a container. Wire form: version, length, the text fields, quantity, number of pallets.
    /// </summary>
    public class ContainerCargo : IPacketEncode
    {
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
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            ConsigneeName = BaseLayer.ReadString(data, ref index, 18);
            ConsigneeCode = BaseLayer.ReadString(data, ref index, 18);
            Units = BaseLayer.ReadString(data, ref index, 18);
            Volume = BaseLayer.ReadString(data, ref index, 18);
            Weight = BaseLayer.ReadString(data, ref index, 18);
            ImoCode = BaseLayer.ReadString(data, ref index, 18);
            UnCode = BaseLayer.ReadString(data, ref index, 18);
            ConsignmentNo = BaseLayer.ReadString(data, ref index, 18);
            BatchNo = BaseLayer.ReadString(data, ref index, 18);
            PoNo = BaseLayer.ReadString(data, ref index, 18);
            MasterHousebillNumber = BaseLayer.ReadString(data, ref index, 18);
            HousebillNumber = BaseLayer.ReadString(data, ref index, 18);
            MarksAndNumbers = BaseLayer.ReadString(data, ref index, 18);
            Remarks = BaseLayer.ReadString(data, ref index, 18);
            ShipperInvNo = BaseLayer.ReadString(data, ref index, 18);
            Quantity = BaseLayer.Read4ByteInteger(data, ref index);
            NumberOfPallets = BaseLayer.Read4ByteInteger(data, ref index);
            int parsedLength = index - start;
            if (length > parsedLength)
                index += (length - parsedLength);
        }

        public void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                BaseLayer.WriteString(payload, ConsigneeName, 18);
                BaseLayer.WriteString(payload, ConsigneeCode, 18);
                BaseLayer.WriteString(payload, Units, 18);
                BaseLayer.WriteString(payload, Volume, 18);
                BaseLayer.WriteString(payload, Weight, 18);
                BaseLayer.WriteString(payload, ImoCode, 18);
                BaseLayer.WriteString(payload, UnCode, 18);
                BaseLayer.WriteString(payload, ConsignmentNo, 18);
                BaseLayer.WriteString(payload, BatchNo, 18);
                BaseLayer.WriteString(payload, PoNo, 18);
                BaseLayer.WriteString(payload, MasterHousebillNumber, 18);
                BaseLayer.WriteString(payload, HousebillNumber, 18);
                BaseLayer.WriteString(payload, MarksAndNumbers, 18);
                BaseLayer.WriteString(payload, Remarks, 18);
                BaseLayer.WriteString(payload, ShipperInvNo, 18);
                BaseLayer.Write4ByteInteger(payload, Quantity);
                BaseLayer.Write4ByteInteger(payload, NumberOfPallets);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);
            }
        }
    }
}
