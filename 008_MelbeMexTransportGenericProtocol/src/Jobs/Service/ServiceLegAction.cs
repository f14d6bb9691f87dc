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
            using (MemoryStream m = new MemoryStream())
            {
                base.Encode(m);
                PartsListId.Encode(m);
                ServiceJobTypeList.Encode(m);
                BaseLayer.Write4ByteInteger(m, ServiceJobTypeId);
                (PriorityList ?? new ListId()).Encode(m);
                BaseLayer.Write4ByteInteger(m, PriorityId);

                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)m.Length);
                BaseLayer.CopyStream(m, stream);
            }
        }
    }
}
