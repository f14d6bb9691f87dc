using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service
{
    /// <summary>
    /// A service task: the list of parts and the list of service job types to choose from.
    /// Wire form: version, length, the LegAction body, then PartsListId, ServiceJobTypeList, ServiceJobTypeId, PriorityList, PriorityId.
    /// </summary>
    public class ServiceLegAction : LegAction
    {
        private int _versionNumber = 1;

        public ListId PartsListId { get; set; } = new ListId();
        public ListId ServiceJobTypeList { get; set; } = new ListId();
        public int ServiceJobTypeId { get; set; }
        public ListId PriorityList { get; set; } = new ListId();
        public int PriorityId { get; set; }

        public ServiceLegAction()
        {
            LegActionType = LegActionTypes.Service;
        }

        public override void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index);
            int length = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;
            base.Decode(data, ref index);
            // PartsListId and ServiceJobTypeList decode into their existing instances, so they
            // must not be null. PriorityList is replaced by a fresh one.
            PartsListId.Decode(data, ref index);
            ServiceJobTypeList.Decode(data, ref index);
            ServiceJobTypeId = BaseLayer.Read4ByteInteger(data, ref index);
            PriorityList = new ListId();
            PriorityList.Decode(data, ref index);
            PriorityId = BaseLayer.Read4ByteInteger(data, ref index);
            int parsedLength = index - start;
            if (length > parsedLength)
                index += (length - parsedLength);
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                // The order must match Decode. A null PriorityList is written as a default ListId.
                // PartsListId and ServiceJobTypeList are encoded directly, so they must be set.
                base.Encode(payload);
                PartsListId.Encode(payload);
                ServiceJobTypeList.Encode(payload);
                BaseLayer.Write4ByteInteger(payload, ServiceJobTypeId);
                (PriorityList ?? new ListId()).Encode(payload);
                BaseLayer.Write4ByteInteger(payload, PriorityId);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);
            }
        }
    }
}
