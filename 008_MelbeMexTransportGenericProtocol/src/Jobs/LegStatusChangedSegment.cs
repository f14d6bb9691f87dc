using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;
namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
    /// <summary>
    /// Tells the server that the status of a leg is being changed.
    /// </summary>
    public class LegStatusChangedSegment : SegmentLayer
    {
        private int _jobDispatchId;
        private int _legId;
        private LegStatus _legStatus;

        /// <summary>
        /// The unique job dispatch id for the leg in question.
        /// </summary>
        public int JobDispatchId
        {
            get { return _jobDispatchId; }
            set { _jobDispatchId = value; }
        }

        /// <summary>
        /// The unique leg id for the leg in question.
        /// </summary>
        public int LegId
        {
            get { return _legId; }
            set { _legId = value; }
        }

        /// <summary>
        /// Status of the leg.
        /// </summary>
        public LegStatus Status
        {
            get { return _legStatus; }
            set { _legStatus = value; }
        }

        /// <summary>
        /// Create segment.
        /// </summary>
        public LegStatusChangedSegment()
        {
            // The body layout is fixed at dispatch id, leg id and one status byte. Version 1 is
            // written but never checked on decode.
            Version = 1;
            Type = (int) LogisticsSegmentTypes.LegStatusChanged;
        }

        /// <summary>
        /// Create segment from existing segment layer.
        /// </summary>
        /// <param name="segment"></param>
        public LegStatusChangedSegment(SegmentLayer segment)
        {
            // Wrapping a generic segment of another type is rejected before any data is decoded.
            if (segment.Type != (int) LogisticsSegmentTypes.LegStatusChanged)
            {
                throw new Exception(String.Format("Can only create a segment of type {0}, not {1}",
                    LogisticsSegmentTypes.LegStatusChanged,
                    segment.Type));
            };

            Version = segment.Version;
            Type = (int) LogisticsSegmentTypes.LegStatusChanged;
            // The payload is taken from the given segment and parsed right away. A payload shorter
            // than 9 bytes makes the reads go past its end.
            Data = segment.Data;

            DecodeData();
        }

        /// <summary>
        /// Encode the segment into a byte buffer.
        /// </summary>
        /// <returns>Byte array containing the segment.</returns>
        public override byte[] GetBytes()
        {


            using (MemoryStream ms = new MemoryStream())
            {
                BaseLayer.Write4ByteInteger(ms, _jobDispatchId);
                BaseLayer.Write4ByteInteger(ms, _legId);
                ms.WriteByte((byte)_legStatus);

                // Data is rebuilt from the current fields on every call, so the base class frames
                // the latest values.
                Data = ms.ToArray();
                ms.Close();
                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            int index = base.Decode(payload);

            // Fields are refreshed from the payload the base layer just extracted, and the base's
            // index is returned unchanged.
            DecodeData();

            return index;
        }

        private void DecodeData()
        {
            // Reading starts at offset 0 of Data: a 4-byte dispatch id, a 4-byte leg id, then a
            // status byte, 9 bytes in all.
            int index = 0;
            _jobDispatchId = BaseLayer.Read4ByteInteger(Data, ref index);
            _legId = BaseLayer.Read4ByteInteger(Data, ref index);
            _legStatus = (LegStatus) Data[index++];
        }
    }
}
