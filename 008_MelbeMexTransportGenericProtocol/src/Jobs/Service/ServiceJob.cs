using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Service
{
    /// <summary>
    /// A service job: the parts lists the base dispatched and the ones the driver may pick parts from.
    /// Wire form: version, length, Job, then each list of list ids (count, ids).
    /// </summary>
    public class ServiceJob : Job
    {
        private int _versionNumber = 1;

        public ServiceJob()
        {
            JobType = JobTypes.Service;
        }

        /// <summary>
        /// Both lists are get-only, so the instances are never replaced; Decode clears and refills
        /// them.
        /// </summary>
        public List<ListId> PartsListForDispatch { get; } = new List<ListId>();
        public List<ListId> PartsListForDriver { get; } = new List<ListId>();

        public override void Decode(byte[] data, ref int index)
        {
            ReadMoreFlag(data, ref index);
            int length = ReadMoreFlag(data, ref index);
            int start = index;
            base.Decode(data, ref index);
            // The dispatch lists come first, then the driver lists; each is a count followed by
            // that many list ids.
            foreach (List<ListId> lists in new[] { PartsListForDispatch, PartsListForDriver })
            {
                // Clearing first keeps a reused object from appending to lists it already holds.
                lists.Clear();
                int count = ReadMoreFlag(data, ref index);
                for (int i = 0; i < count; i++)
                {
                    ListId listId = new ListId();
                    listId.Decode(data, ref index);
                    lists.Add(listId);
                }
            }
            if (length > index - start)
                index += length - (index - start);
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                base.Encode(payload);
                foreach (List<ListId> lists in new[] { PartsListForDispatch, PartsListForDriver })
                {
                    // An empty list is written as a count of 0 with nothing after it.
                    WriteMoreFlag(payload, lists.Count);
                    foreach (ListId listId in lists)
                        listId.Encode(payload);
                }

                WriteMoreFlag(stream, _versionNumber);
                WriteMoreFlag(stream, (int)payload.Length);
                CopyStream(payload, stream);
            }
        }
    }
}
