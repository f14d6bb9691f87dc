using System.Collections.Generic;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    /// <summary>
    /// The container a container job or leg action moves, and the cargo in it.
    /// Wire form: version, length, the text fields, weight in kg, POD required, a cargo flag and the cargo, then the count and text of the container refs.
    /// </summary>
    public class Container : IPacketEncode
    {
        private const int _versionNumber = 1;

        public string Release { get; set; } = string.Empty;
        public string Customer { get; set; } = string.Empty;
        public string Consignee { get; set; } = string.Empty;
        public string CustomerRef { get; set; } = string.Empty;
        public string IsoCode { get; set; } = string.Empty;
        public string TypeSize { get; set; } = string.Empty;
        public string MovementCode { get; set; } = string.Empty;
        public string SealNo { get; set; } = string.Empty;
        public string CargoType { get; set; } = string.Empty;
        public string ShipmentType { get; set; } = string.Empty;
        public string TimeSlot { get; set; } = string.Empty;
        public string Vessel { get; set; } = string.Empty;
        public string VesselId { get; set; } = string.Empty;
        public string Voyage { get; set; } = string.Empty;
        public string ShippingAgent { get; set; } = string.Empty;
        public int Weight { get; set; }
        public bool PodRequired { get; set; }
        public ContainerCargo Cargo { get; set; }
        public List<string> ContainerRefs { get; set; } = new List<string>();

        public void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            Release = BaseLayer.ReadString(data, ref index, 18);
            Customer = BaseLayer.ReadString(data, ref index, 18);
            Consignee = BaseLayer.ReadString(data, ref index, 18);
            CustomerRef = BaseLayer.ReadString(data, ref index, 18);
            IsoCode = BaseLayer.ReadString(data, ref index, 18);
            TypeSize = BaseLayer.ReadString(data, ref index, 18);
            MovementCode = BaseLayer.ReadString(data, ref index, 18);
            SealNo = BaseLayer.ReadString(data, ref index, 18);
            CargoType = BaseLayer.ReadString(data, ref index, 18);
            ShipmentType = BaseLayer.ReadString(data, ref index, 18);
            TimeSlot = BaseLayer.ReadString(data, ref index, 18);
            Vessel = BaseLayer.ReadString(data, ref index, 18);
            VesselId = BaseLayer.ReadString(data, ref index, 18);
            Voyage = BaseLayer.ReadString(data, ref index, 18);
            ShippingAgent = BaseLayer.ReadString(data, ref index, 18);
            Weight = BaseLayer.Read4ByteInteger(data, ref index);
            PodRequired = BaseLayer.ReadBool(data, ref index);
            Cargo = null;
            if (BaseLayer.ReadBool(data, ref index))
            {
                Cargo = new ContainerCargo();
                Cargo.Decode(data, ref index);
            }
            ContainerRefs = new List<string>();
            for (int n = BaseLayer.ReadMoreFlag(data, ref index); n > 0; n--)
                ContainerRefs.Add(BaseLayer.ReadString(data, ref index, 18));
            int parsedLength = index - start;
            if (length > parsedLength)
                index += (length - parsedLength);
        }

        public void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                BaseLayer.WriteString(payload, Release, 18);
                BaseLayer.WriteString(payload, Customer, 18);
                BaseLayer.WriteString(payload, Consignee, 18);
                BaseLayer.WriteString(payload, CustomerRef, 18);
                BaseLayer.WriteString(payload, IsoCode, 18);
                BaseLayer.WriteString(payload, TypeSize, 18);
                BaseLayer.WriteString(payload, MovementCode, 18);
                BaseLayer.WriteString(payload, SealNo, 18);
                BaseLayer.WriteString(payload, CargoType, 18);
                BaseLayer.WriteString(payload, ShipmentType, 18);
                BaseLayer.WriteString(payload, TimeSlot, 18);
                BaseLayer.WriteString(payload, Vessel, 18);
                BaseLayer.WriteString(payload, VesselId, 18);
                BaseLayer.WriteString(payload, Voyage, 18);
                BaseLayer.WriteString(payload, ShippingAgent, 18);
                BaseLayer.Write4ByteInteger(payload, Weight);
                BaseLayer.WriteBool(payload, PodRequired);
                BaseLayer.WriteBool(payload, Cargo != null);
                if (Cargo != null)
                    Cargo.Encode(payload);
                BaseLayer.WriteMoreFlag(payload, ContainerRefs.Count);
                foreach (string s in ContainerRefs)
                    BaseLayer.WriteString(payload, s, 18);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);
            }
        }
    }
}
