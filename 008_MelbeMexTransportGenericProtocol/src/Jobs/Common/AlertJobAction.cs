using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common
{
    /// <summary>
    /// When packets come off the device, the server can raise a "local alert" which is an alert
    /// that is sitting virtually on the device.  When this local alert gets triggered, it
    /// is capable of sending various information back to the server.  This information
    /// is then the job alert system's responsibility, which depends on the configuration
    /// that a client has attributed to the account / job profile
    /// </summary>
    public class AlertJobAction : JobAction
    {
        private JobStatus _triggerStatus;

        /// <summary>
        /// When a packet comes off the device with this triggered job status, will we
        /// activate this alert, starting the countdown
        /// </summary>
        public JobStatus TriggerStatus
        {
            get { return _triggerStatus; }
            set { _triggerStatus = value; }
        }

        private JobStatus _stopStatus;

        /// <summary>
        /// When a packet comes off the device with this triggered job status, will we
        /// cancel the alert.
        /// </summary>
        public JobStatus StopStatus
        {
            get { return _stopStatus; }
            set { _stopStatus = value; }
        }

        private int _timeLimit;
        /// <summary>
        /// How many seconds to wait since this alert has been triggered until we
        /// will sound the alarm bells
        /// </summary>
        public int TimeLimit
        {
            get { return _timeLimit; }
            set { _timeLimit = value; }
        }

        bool _repeat;
        /// <summary>
        /// Determines whether we should fire repeating alert(s).
        /// </summary>
        public bool Repeat
        {
            get { return _repeat; }
            set { _repeat = value; }
        }
        
        
        /// <summary>
        /// Version 2 added Repeat. Raise this when appending a field, and guard its read in Decode
        /// with the matching version.
        /// </summary>
        private int _versionNumber = 2;
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public AlertJobAction()
        {
            JobActionType = JobActionTypes.Alert;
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

            int startIndex = index;

            // base class
            base.Decode(data, ref index);

            // Each status takes a single byte, so JobStatus values must stay within 0 to 255 to
            // round-trip.
            _triggerStatus = (JobStatus)data[index++];
            _stopStatus = (JobStatus)data[index++];
            // TimeLimit is in seconds and takes four bytes.
            _timeLimit = BaseLayer.Read4ByteInteger(data, ref index);

            // Reset first so a version 1 body, which has no repeat byte, decodes as non-repeating
            // rather than keeping an earlier value.
            _repeat = false;
            
            if (packetVersion >= 2)
            {
                _repeat = BaseLayer.ReadBool(data, ref index);
            }

            // Calculate how many bytes we read
            int actualRead = index - startIndex;
            
            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                index += (structureSize - actualRead);
            }
        }

        /// <summary>
        /// Encode our packet
        /// </summary>
        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream localStream = new MemoryStream())
            {
                base.Encode(localStream);
                localStream.WriteByte((byte)_triggerStatus);
                localStream.WriteByte((byte)_stopStatus);
                BaseLayer.Write4ByteInteger(localStream, _timeLimit);
                // Always written because this writer sends version 2. An older reader skips it
                // using the size header.
                BaseLayer.WriteBool(localStream, _repeat);
                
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
