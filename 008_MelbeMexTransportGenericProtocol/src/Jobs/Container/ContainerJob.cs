/*
 * Represents a container job that extends the base Job with a group id, a container count,
 * optional container details and an editable flag. The constructor picks the completion rule from
 * the job type: bulk jobs do not complete when their legs do, and other types do. Decode and
 * Encode mirror each other. Each uses a version number and body length header, then the base Job
 * fields, then this class's fields, with a presence flag before the optional Container. After
 * decoding, CheckJobStatus runs on the fully populated job.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    public class ContainerJob : Job
    {
        private string _groupId;
        public string GroupId
        {
            get
            {
                return _groupId;
            }

            set
            {
                _groupId = value;
            }
        }

        private int _containerCount;
        public int ContainerCount
        {
            get
            {
                return _containerCount;
            }

            set
            {
                _containerCount = value;
            }
        }

        private Container _containerInfo;
        public Container ContainerInfo
        {
            get
            {
                return _containerInfo;
            }

            set
            {
                _containerInfo = value;
            }
        }

        private bool _editable;
        public bool Editable
        {
            get
            {
                return _editable;
            }

            set
            {
                _editable = value;
            }
        }
        
        /// <summary>
        /// Version that Encode writes; version 2 adds the trailing editable flag, which Decode
        /// reads only when the incoming version is at least 2.
        /// </summary>
        private int _versionNumber = 2;

        public ContainerJob(JobTypes jobType)
        {
            JobType = jobType;

            if(JobType == JobTypes.ContainerBulk)
            {
                // Bulk Jobs do not want to complete until the job is cancelled/terminated
                CompleteJobWhenAllLegsAreComplete = false;
            }
            else
            {
                // Sorting/Containers will wait until all legs are complete before the job is complete
                CompleteJobWhenAllLegsAreComplete = true;
            }
        }

        public override void Decode(byte[] data, ref int index)
        {
            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            // Start of the body, used later to count how many body bytes were consumed.
            int i = index;

            base.Decode(data, ref index);

            // The group id is read with a length argument of 18, matching the 18 that Encode
            // passes to WriteString.
            _groupId = BaseLayer.ReadString(data, ref index, 18);
            _containerCount = BaseLayer.Read4ByteInteger(data, ref index);
            // A true flag means a Container follows in the data; false leaves ContainerInfo null,
            // matching the flag Encode writes.
            if (BaseLayer.ReadBool(data, ref index))
            {
                _containerInfo = new Container();
                _containerInfo.Decode(data, ref index);
            }
            else
            {
                _containerInfo = null;
            }
            // Editable defaults to false, so a version 1 message, which lacks the flag, decodes as
            // not editable.
            _editable = false;

            if (versionNumber >= 2)
            {
                _editable = BaseLayer.ReadBool(data, ref index);
            }

            int readLen = index - i;
            // Skips any body bytes beyond what was read, so the next record starts at the right
            // place. For example, msgLen 40 with 35 bytes read advances index by 5.
            if (msgLen > readLen)
            {
                index += (msgLen - readLen);
            }

            // Runs only after index has passed this record, so the status check sees every decoded
            // field.
            CheckJobStatus();
        }

        public override void Encode(System.IO.MemoryStream stream)
        {
            using (System.IO.MemoryStream communicationsStream = new System.IO.MemoryStream())
            {
                base.Encode(communicationsStream);

                BaseLayer.WriteString(communicationsStream, _groupId, 18);
                BaseLayer.Write4ByteInteger(communicationsStream, _containerCount);
                if (_containerInfo != null)
                {
                    BaseLayer.WriteBool(communicationsStream, true);
                    _containerInfo.Encode(communicationsStream);
                }
                else
                {
                    BaseLayer.WriteBool(communicationsStream, false);
                }

                BaseLayer.WriteBool(communicationsStream, _editable);

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
