using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Concrete
{
    /// <summary>
    /// Concrete job
    /// </summary>
    public class ConcreteJob : Job
    {
        private int _onSiteTime;
        /// <summary>
        /// The customer time variance from the start of the job to the start of the concrete job
        /// </summary>
        public int OnSiteTime
        {
            get { return _onSiteTime; }
            set { _onSiteTime = value; }
        }

		int _versionNumber = 1;


        /// <summary>
        /// Default constructor
        /// </summary>
        public ConcreteJob()
        {
            JobType = JobTypes.Concrete;
            // A concrete job is treated as complete once every leg is complete.
            CompleteJobWhenAllLegsAreComplete = true;
        }


        /// <summary>
        /// Decode the contents
        /// </summary>
        public override void Decode(byte[] data, ref int index)
        {
            // read version
            int packetVersion = BaseLayer.ReadMoreFlag(data, ref index);

            // read our structure size
            int structureSize = BaseLayer.ReadMoreFlag(data, ref index);

            // The byte count starts after the headers, because the written size covers only the
            // body.
            int startIndex = index;

            // base class
            base.Decode(data, ref index);

            // Two bytes on the wire, so OnSiteTime only round-trips if it fits what
            // Write2ByteInteger can hold.
            _onSiteTime = BaseLayer.Read2ByteInteger(data, ref index);

            // Calculate how many bytes we read
            int actualRead = index - startIndex;
            
            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                index += (structureSize - actualRead);
            }

            // Run only after index has moved past this whole job, so the status check sees every
            // decoded field, including those from the base class.
            CheckJobStatus();            
        }

        /// <summary>
        /// Encode our packet
        /// </summary>
        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream localStream = new MemoryStream())
            {
                base.Encode(localStream);

                BaseLayer.Write2ByteInteger(localStream, _onSiteTime);

                // Write the version of the packet
                BaseLayer.WriteMoreFlag(stream, _versionNumber);

                // Write in our size.
                // When we get decoded, if we've got extra bytes we want to know about
                // them, so we skip over them correctly!                    
                BaseLayer.WriteMoreFlag(stream, (int)localStream.Length);

                BaseLayer.CopyStream(localStream, stream);
            }
        }                
    }
}
