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
        /// <summary>
        /// Sent before the length. Decode reads this version and drops it.
        /// </summary>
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
            // Length of the body that follows. It is used at the end to skip fields this version
            // does not know.
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            // The fifteen strings are read in the exact order Encode writes them. Moving one
            // shifts every later field.
            Release = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Customer = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Consignee = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            CustomerRef = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            IsoCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            TypeSize = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            MovementCode = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            SealNo = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            CargoType = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ShipmentType = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            TimeSlot = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Vessel = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            VesselId = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            Voyage = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            ShippingAgent = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            // Weight is a 4-byte integer here, unlike ContainerCargo.Weight, which is text.
            Weight = BaseLayer.Read4ByteInteger(data, ref index);
            PodRequired = BaseLayer.ReadBool(data, ref index);
            // Reset so a reused instance does not keep cargo from an earlier decode when the flag
            // says there is none.
            Cargo = null;
            if (BaseLayer.ReadBool(data, ref index))
            {
                Cargo = new ContainerCargo();
                Cargo.Decode(data, ref index);
            }
            // A new list each time. The count comes first as a MoreFlag value, then that many
            // strings, and a count of 0 leaves the list empty.
            ContainerRefs = new List<string>();
            for (int n = BaseLayer.ReadMoreFlag(data, ref index); n > 0; n--)
                ContainerRefs.Add(BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH));
            int parsedLength = index - start;
            // Example: a length of 200 with 190 bytes parsed skips 10 bytes. If more was parsed
            // than the length, index stays where parsing ended.
            if (length > parsedLength)
                index += (length - parsedLength);
        }

        public void Encode(MemoryStream stream)
        {
            // The body is buffered so its byte count can be written ahead of it.
            using (MemoryStream payload = new MemoryStream())
            {
                BaseLayer.WriteString(payload, Release, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Customer, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Consignee, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, CustomerRef, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, IsoCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, TypeSize, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, MovementCode, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, SealNo, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, CargoType, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ShipmentType, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, TimeSlot, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Vessel, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, VesselId, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, Voyage, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(payload, ShippingAgent, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.Write4ByteInteger(payload, Weight);
                BaseLayer.WriteBool(payload, PodRequired);
                // Presence flag before the cargo. A null Cargo is sent as false alone and decodes
                // back to null.
                BaseLayer.WriteBool(payload, Cargo != null);
                if (Cargo != null)
                    Cargo.Encode(payload);
                // This count must match the number of strings written after it.
                BaseLayer.WriteMoreFlag(payload, ContainerRefs.Count);
                foreach (string s in ContainerRefs)
                    BaseLayer.WriteString(payload, s, BaseLayer.NO_MAX_LENGTH);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);
            }
        }
    }
}
