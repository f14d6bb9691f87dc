using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Job template list item, supports encoding, and decoding to the binary stream.
    /// Version 0: Default
    /// Version 2: Added List Ids
    /// Version 3: Set Job Page Field Ids
    /// Version 4: JobType Added, Pallet Job Extra Info
    /// Version 5: Added In The GenericJobTemplaterInfo
    /// </summary>
    public class JobTemplateItem : ListItem
    {
        /// <summary>
        /// Each version adds fields after the previous ones. Decode reads only those present in the
        /// sent version, and Encode is guarded the same way.
        /// </summary>
        private int _versionNumber = 5; // Current Job Template Item version number

        private int _jobTemplateId;
        private JobTypes _jobType;
        private List<ListId> _listIds;
        private List<int> _jobFieldIds;
        private PalletJobTemplateInfo _palletJobTemplateInfo;
        private GenericJobTemplaterInfo _genericInfo;
        
        #region Getters & Setters
        public int JobTemplateId
        {
            get { return _jobTemplateId; }
            set { _jobTemplateId = value; }
        }

        public JobTypes JobType
        {
            get { return _jobType; }
            set { _jobType = value; }
        }

        /// <summary>
        /// List Ids associated with this Job template.
        /// </summary>
        public List<ListId> ListIds
        {
            get { return _listIds; }
            set { _listIds = value; }
        }

        public List<int> JobFieldIds
        {
            get { return _jobFieldIds; }
            set { _jobFieldIds = value; }
        }

        public PalletJobTemplateInfo PalletJobTemplateInfo
        {
            get { return _palletJobTemplateInfo; }
            set { _palletJobTemplateInfo = value; }
        }

        public GenericJobTemplaterInfo GenericInfo
        {
            get { return _genericInfo; }
            set { _genericInfo = value; }
        }

	    #endregion

        //----------------------------------------------------------------------
        #region Contructors
        /// <summary>
        /// NO CONSTR PARAMS - USED BY FACTORY
        /// </summary>
        public JobTemplateItem():base()
        {
            // The lists and generic info start non-null because Decode clears and decodes into
            // these instances rather than creating new ones.
            _listIds = new List<ListId>();
            _jobFieldIds = new List<int>();
            _genericInfo = new GenericJobTemplaterInfo();
        }

        /// <summary>
        /// Job Template constructor
        /// </summary>
        /// <param name="id">Job Templates unique Id</param>
        /// <param name="name">Job Templates name</param>
        /// <param name="jobTemplate">Template layout ID</param>
        /// <param name="jobType">Job type associated with this binary.</param>
        public JobTemplateItem(int id, string name, int jobTemplate, JobTypes jobType)
            : base(id, name)
        {
            this.JobTemplateId = jobTemplate;
            this.JobType = jobType;
            _listIds = new List<ListId>();
            _jobFieldIds = new List<int>();
            _genericInfo = new GenericJobTemplaterInfo();
        }
        #endregion
    
        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into a JobTemplateItem object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            int versionNumber = BaseLayer.ReadMoreFlag(data, ref index); // Version number
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            base.Decode(data, ref index);

            this.JobTemplateId = BaseLayer.Read4ByteInteger(data, ref index);
            // The job type travels as a single byte.
            this.JobType = (JobTypes) data[index++];

            // Cleared so that decoding again does not append. An item below version 2 ends up with
            // both lists empty.
            _listIds.Clear();
            _jobFieldIds.Clear();

            if (versionNumber >= 2)
            {
                // The count is one byte, so at most 255 list ids fit on the wire.
                int numListIds = data[index++];
                for (int listIdCount = 0; listIdCount < numListIds; listIdCount++)
                {
                    ListId addressId = new ListId();
                    addressId.Decode(data, ref index);
                    _listIds.Add(addressId);

                    // From version 3 a 2-byte field id follows each list id, interleaved rather
                    // than sent as a separate list.
                    if (versionNumber >= 3)
                    {
                        _jobFieldIds.Add((int)BaseLayer.Read2ByteInteger(data, ref index));
                    }
                    else
                    {
                        // The placeholder -1 keeps _jobFieldIds the same length as _listIds for
                        // older items.
                        _jobFieldIds.Add(-1);
                    }

                }
            }

            // Reset first, so an item that carries no pallet block never keeps one from an earlier
            // decode.
            _palletJobTemplateInfo = null;
            if (versionNumber >= 4)
            {
                // The pallet block is present only for pallet jobs, so JobType must be decoded
                // before this point.
                if (this.JobType == JobTypes.Pallet)
                {
                    _palletJobTemplateInfo = new PalletJobTemplateInfo();
                    _palletJobTemplateInfo.Decode(data, ref index);
                }
            }

            if (versionNumber >= 5)
            {
                // Decoded into the existing instance. Below version 5 it keeps whatever it held.
                _genericInfo.Decode(data, ref index);
            }

            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding JobTemplateItem object into binary data
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Encode"/>
        public override void Encode(MemoryStream stream)
        {
            // Using a temporary memory stream so that we can buffer the bytes and determine
            // their length for the binary to decode.
            using (MemoryStream memStream = new MemoryStream())
            {
                // Standard encoding code
                base.Encode(memStream);

                BaseLayer.Write4ByteInteger(memStream, this.JobTemplateId);
                memStream.WriteByte((byte)JobType);

                if (_versionNumber >= 2)
                {
                    // The count is cast to byte and Decode reads one byte, so the list must stay
                    // within 255 entries.
                    memStream.WriteByte((byte)_listIds.Count);
                    for (int listIdCount = 0; listIdCount < _listIds.Count; listIdCount++)
                    {
                        _listIds[listIdCount].Encode(memStream);
                        if (_versionNumber >= 3)
                        {
                            // Indexed in step with _listIds, so JobFieldIds needs at least as many
                            // entries as ListIds.
                            BaseLayer.Write2ByteInteger(memStream, this._jobFieldIds[listIdCount]);
                        }
                    }
                }

                if (_versionNumber >= 4)
                {
                    // A null pallet info is written as a default instance, so the decoder still
                    // finds the block it expects for pallet jobs.
                    if (this.JobType == JobTypes.Pallet)
                    {
                        (_palletJobTemplateInfo ?? new PalletJobTemplateInfo()).Encode(memStream);
                    }
                }

                if (_versionNumber >= 5)
                {
                    // GenericInfo must not be null when encoding. The constructors set it, but the
                    // setter can replace it.
                    _genericInfo.Encode(memStream);
                }


                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
