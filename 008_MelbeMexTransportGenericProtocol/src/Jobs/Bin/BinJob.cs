using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
    /// <summary>
    /// Defines a Bin Job
    /// </summary>
    public class BinJob : Job
    {
        PrepopulateActualWeightFlag _prepopulateActualWeight;

        /// <summary>
        /// When recording Weighbridge tickets, should we prepopulate the actual weight
        /// from the target weight automatically
        /// </summary>
        public PrepopulateActualWeightFlag PrepopulateActualWeight
        {
            get { return _prepopulateActualWeight; }
            set { _prepopulateActualWeight = value; }
        }

        float _weighbridgeTolerance;

        /// <summary>
        /// What kg tolerance to check against when comparing target and actual weights for bin tipping
        /// </summary>
        public float WeighbridgeTolerance
        {
            get { return _weighbridgeTolerance; }
            set { _weighbridgeTolerance = value; }
        }

        bool _isToleranceAnError;

        /// <summary>
        /// Is the difference between the target and actual weight an error for acceptance
        /// </summary>
        public bool IsToleranceAnError
        {
            get { return _isToleranceAnError; }
            set { _isToleranceAnError = value; }
        }


        ListId _transferStationGroupId;

        /// <summary>
        /// Used to determine which stations to display for disposals, based on what bins are on the truck.
        /// </summary>
        public ListId TransferStationGroupId
        {
            get { return _transferStationGroupId; }
            set { _transferStationGroupId = value; }
        }

        int _preferredTransferStationId;

        /// <summary>
        /// Preferred transfer station id
        /// </summary>
        public int PreferredTransferStationId
        {
            get { return _preferredTransferStationId; }
            set { _preferredTransferStationId = value; }
        }

        ListId _tagLocationListId;
        
        /// <summary>
        /// The list id based on the reference list that is to be used for when a bin is tagned and released.
        /// </summary>
        public ListId TagLocationListId
        {
            get { return _tagLocationListId; }
            set { _tagLocationListId = value; }
        }
        

        ListId _futileListId;

        /// <summary>
        /// The list id of the futile reason codes
        /// </summary>
        public ListId FutileListId
        {
            get { return _futileListId; }
            set { _futileListId = value; }
        }

        ListId _missedListId;

        /// <summary>
        /// The list id of the missed bin reasons
        /// </summary>
        public ListId MissedListId
        {
            get { return _missedListId; }
            set { _missedListId = value; }
        }

        ListId _miscellaneousListId;

        /// <summary>
        /// The list id of the reasons for doing work outside of a bin visit
        /// </summary>
        public ListId MiscellaneousListId
        {
            get { return _miscellaneousListId; }
            set { _miscellaneousListId = value; }
        }
		/// <summary>
		/// Version 2 added the futile, missed and miscellaneous list ids. Version 3 added MaxHours.
		/// </summary>
		int _versionNumber = 3;

        float _maxHours;
        /// <summary>
        /// Maximum hours that the job ought to take
        /// </summary>
        public float MaxHours
        {
            get { return _maxHours; }
            set { _maxHours = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public BinJob()
        {
            JobType = JobTypes.Bin;
            _transferStationGroupId = new ListId();
            _tagLocationListId = new ListId();
            _futileListId = new ListId();
            _missedListId = new ListId();
            _miscellaneousListId = new ListId();
            // float.MaxValue stands for no maximum having been given.
            _maxHours = float.MaxValue;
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

            // The flag takes one byte, so PrepopulateActualWeightFlag values must stay within 0 to
            // 255.
            _prepopulateActualWeight = (PrepopulateActualWeightFlag)data[index++];

            int unitedAmount = BaseLayer.Read4ByteInteger(data, ref index);
            // The tolerance travels as a whole number of hundredths. For example, 1250 decodes as
            // 12.5 kg.
            _weighbridgeTolerance = (((float)unitedAmount / 100f));

            _isToleranceAnError = BaseLayer.ReadBool(data, ref index);

            _transferStationGroupId.Decode(data, ref index);
            _preferredTransferStationId = BaseLayer.Read4ByteInteger(data, ref index);
            _tagLocationListId.Decode(data, ref index);

            // Fresh ids are created so that a version 1 body leaves these as new empty ids rather
            // than values from an earlier decode.
            _futileListId = new ListId();
            _missedListId = new ListId();
            _miscellaneousListId = new ListId();
            
            if(packetVersion >= 2)
            {
                _futileListId.Decode(data, ref index);
                _missedListId.Decode(data, ref index);
                _miscellaneousListId.Decode(data, ref index);
            }

            // Without a version 3 field, MaxHours falls back to the no-maximum default.
            _maxHours = float.MaxValue;
            
            if(packetVersion >= 3)
            {
                int unitedTime = BaseLayer.Read4ByteInteger(data, ref index);

                // Hundredths of an hour. For example, 750 decodes as 7.5 hours.
                _maxHours = (((float)unitedTime / 100f));
            }
            
            // Calculate how many bytes we read
            int actualRead = index - startIndex;

            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                index += (structureSize - actualRead);
            }
            
            // Run only after index has moved past this whole job, so the status check sees every
            // decoded field.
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
                localStream.WriteByte((byte)_prepopulateActualWeight);

                // The cast truncates toward zero. For example, 12.345 kg is sent as 1234 and
                // decodes as 12.34.
                int unitedAmount = (int)(_weighbridgeTolerance * 100f);
                BaseLayer.Write4ByteInteger(localStream, unitedAmount);

                BaseLayer.WriteBool(localStream, _isToleranceAnError);
                _transferStationGroupId.Encode(localStream);
                BaseLayer.Write4ByteInteger(localStream, _preferredTransferStationId);
                _tagLocationListId.Encode(localStream);
                
                // Each block is tied to the version that introduced it, matching the guards in
                // Decode.
                if(_versionNumber >= 2)
                {
                    _futileListId.Encode(localStream);
                    _missedListId.Encode(localStream);
                    _miscellaneousListId.Encode(localStream);
                }
                
                if(_versionNumber >= 3)
                {
                    // For example, 7.5 hours is sent as 750.
                    // Values beyond the int range, such as the no-maximum default, are sent as int.MaxValue.
                    float scaledHours = _maxHours * 100f;
                    int unitedHours = scaledHours >= int.MaxValue ? int.MaxValue : (int)scaledHours;
                    BaseLayer.Write4ByteInteger(localStream, unitedHours);
                }
                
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
