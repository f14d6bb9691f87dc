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
            using (MemoryStream m = new MemoryStream())
            {
                BaseLayer.WriteString(m, ConsigneeName, 18);
                BaseLayer.WriteString(m, ConsigneeCode, 18);
                BaseLayer.WriteString(m, Units, 18);
                BaseLayer.WriteString(m, Volume, 18);
                BaseLayer.WriteString(m, Weight, 18);
                BaseLayer.WriteString(m, ImoCode, 18);
                BaseLayer.WriteString(m, UnCode, 18);
                BaseLayer.WriteString(m, ConsignmentNo, 18);
                BaseLayer.WriteString(m, BatchNo, 18);
                BaseLayer.WriteString(m, PoNo, 18);
                BaseLayer.WriteString(m, MasterHousebillNumber, 18);
                BaseLayer.WriteString(m, HousebillNumber, 18);
                BaseLayer.WriteString(m, MarksAndNumbers, 18);
                BaseLayer.WriteString(m, Remarks, 18);
                BaseLayer.WriteString(m, ShipperInvNo, 18);
                BaseLayer.Write4ByteInteger(m, Quantity);
                BaseLayer.Write4ByteInteger(m, NumberOfPallets);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }
}
