using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin
{
    /// <summary>
    /// A collection of fields about a bin pickup
    /// </summary>
    public class BinPickupAction : LegAction
    {
        private string _material;

        /// <summary>
        /// The material type of the bin that is being picked up.
        /// </summary>
        public string Material
        {
            get { return _material; }
            set { _material = value; }
        }


        private int _estWeightKg;

        /// <summary>
        /// The estimated weight of the bin that is being picked up.
        /// </summary>
        public int EstWeightKg
        {
            get { return _estWeightKg; }
            set { _estWeightKg = value; }
        }


        private int _estQuantity;

        /// <summary>
        /// The estimated qty of the bin that is being picked up.
        /// </summary>
        public int EstQuantity
        {
            get { return _estQuantity; }
            set { _estQuantity = value; }
        }


        private string _vessel;

        /// <summary>
        /// The type of container that the bin that is being picked up is in.
        /// </summary>
        public string Vessel
        {
            get { return _vessel; }
            set { _vessel = value; }
        }


        private string _frequency;

        /// <summary>
        /// The service frequency of the bin that is being picked up.
        /// </summary>
        public string Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }
        
		bool _adhocLeg;

        /// <summary>
        /// Specifies as to whether this leg is adhoc.  Thus, if it's adhoc, we will be expecting it to be rescheduled on the following week.
        /// </summary>
        public bool IsAdhocLeg
        {
            get { return _adhocLeg; }
            set { _adhocLeg = value; }
        }

        int _maxVessels;

        /// <summary>
        /// When doing this pickup on site, owner of this leg expects to pickup this amount at most.
        /// </summary>
        public int MaxVessels
        {
            get { return _maxVessels; }
            set { _maxVessels = value; }
        }

        string _materialDescription;

        /// <summary>
        /// A short description of the material type being picked up on site.
        /// </summary>
        public string MaterialDescription
        {
            get { return _materialDescription; }
            set { _materialDescription = value; }
        }

		/// <summary>
		/// Version 2 added IsAdhocLeg. Version 3 added MaxVessels and MaterialDescription.
		/// </summary>
		int _versionNumber = 3;

        /// <summary>
        /// Default constructor
        /// </summary>
        public BinPickupAction()
        {
            LegActionType = LegActionTypes.BinPickup;
            _material = string.Empty;
            _vessel = string.Empty;
            _frequency = string.Empty;
            // int.MaxValue means the leg sets no limit on vessels.
            _maxVessels = int.MaxValue;
            _materialDescription = string.Empty;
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

            _material = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            // The weight is a whole number of kilograms, so fractions are not carried.
            _estWeightKg = BaseLayer.Read4ByteInteger(data, ref index);
            _estQuantity = BaseLayer.Read4ByteInteger(data, ref index);

            _vessel = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
            _frequency = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);

            // Reset so a version 1 body, which has no adhoc byte, decodes as not adhoc.
            _adhocLeg = false;
            
            if (packetVersion >= 2)
            {
                _adhocLeg = BaseLayer.ReadBool(data, ref index);
            }

            // Reset to the constructor defaults, so a body older than version 3 leaves no stale
            // values.
            _maxVessels = int.MaxValue;
            _materialDescription = string.Empty;

            if (packetVersion >= 3)
            {
                _maxVessels = BaseLayer.Read4ByteInteger(data, ref index);
                _materialDescription = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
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

                BaseLayer.WriteString(localStream, _material, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.Write4ByteInteger(localStream, _estWeightKg);
                BaseLayer.Write4ByteInteger(localStream, _estQuantity);

                BaseLayer.WriteString(localStream, _vessel, BaseLayer.NO_MAX_LENGTH);
                BaseLayer.WriteString(localStream, _frequency, BaseLayer.NO_MAX_LENGTH);

                // Each block is tied to the version that introduced it, matching the guards in
                // Decode.
                if (_versionNumber >= 2)
                {
                    BaseLayer.WriteBool(localStream, _adhocLeg);
                }

                if (_versionNumber >= 3)
                {
                    BaseLayer.Write4ByteInteger(localStream, _maxVessels);
                    BaseLayer.WriteString(localStream, _materialDescription, BaseLayer.NO_MAX_LENGTH);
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
