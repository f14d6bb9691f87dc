using System.IO;

using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using static MelbeMex.Transport.GenericProtocol.BaseLayer;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Trailer
{
    /// <summary>
    /// Defines a trailer job withour any parameters or actions
    /// </summary>
    public class TrailerJob : Job
    {
        private int _versionNumber = 1;

        private bool _autoComplete;

        /// <summary>
        /// If set to true the job is completed after all the legs are complete
        /// </summary>
        public bool AutoComplete 
        {
            get { return _autoComplete; }
            set
            {
                _autoComplete = value;
                // Setting this also sets the base flag that closes the job once every leg is done,
                // so the two flags stay the same.
                CompleteJobWhenAllLegsAreComplete = _autoComplete;
            }
        }

        /// <summary>
        /// Creates an empty job for decoding.
        /// </summary>
        public TrailerJob()
            : base()
        {
            JobType = JobTypes.Trailer;
            // The default is off until a decoded or assigned AutoComplete value turns it on.
            CompleteJobWhenAllLegsAreComplete = false;
        }

        public override void Decode(byte[] data, ref int index)
        {
            ///// If this version is larger the here will be the size of the the container
            int versionNumberToCheck = ReadMoreFlag(data, ref index);
            int headerByteSize = ReadMoreFlag(data, ref index);
            int start = index;

            base.Decode(data, ref index);
            // Uses the property, not the field, so the decoded value is also applied to
            // CompleteJobWhenAllLegsAreComplete.
            AutoComplete = ReadBool(data, ref index);

            int headerDecoded = index - start;
            if (headerByteSize > headerDecoded)
            {
                //// We have received a larger header then we know about so decode the remaining
                //// and skip over them
                index = index + (headerByteSize - headerDecoded);
            }

            // Checked after AutoComplete is set, because it decides whether the job closes itself.
            CheckJobStatus();
        }


        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                base.Encode(temp);

                // The field is written directly; Decode sets it back through the property.
                WriteBool(temp, _autoComplete);

                //// Always force the version number into the job body!
                WriteMoreFlag(stream, _versionNumber);
                WriteMoreFlag(stream, (int)temp.Length); //// this should never be greater than an unsigned short
                CopyStream(temp, stream);
            }
        }
    }
}
