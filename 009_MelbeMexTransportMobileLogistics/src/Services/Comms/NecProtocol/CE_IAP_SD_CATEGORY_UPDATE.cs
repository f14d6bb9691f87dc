/*
 * Carries a table of vehicle categories behind two identifying strings; each entry has a code, a
 * description and a three-byte axle mask. Parse reads the strings, a one-byte count and that many
 * entries into a collection keyed by category code, replacing any earlier collection. ToStream
 * writes the same fields in the same order after the base packet fields. Nothing on the wire marks
 * where an entry ends, so the description and mask layouts must match on both sides.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_IAP_SD_CATEGORY_UPDATE : BaseStructData
        {
        #region Vehicle category axles data

        /// <summary>
        /// Immutable entry. The mask array is stored as passed, so later changes to the caller's
        /// array show up in this entry.
        /// </summary>
        [Serializable]
        public class VehicleCategoryAxles
            {
            private readonly int _categoryCode;
            private readonly string _categoryDescription;
            private readonly byte[] _axleMask;

            public VehicleCategoryAxles(int categoryCode, string categoryDescription, byte[] axleMask)
                {
                _categoryCode = categoryCode;
                _categoryDescription = categoryDescription;
                _axleMask = axleMask;
                }

            public int CategoryCode
                {
                get { return _categoryCode; }
                }

            public string CategoryDescription
                {
                get { return _categoryDescription; }
                }

            public byte[] AxleMask
                {
                get { return _axleMask; }
                }

            public override string ToString()
                {
                return string.Format("CategoryCode: {0}, CategoryDescription: {1}, AxleMask: {2}", _categoryCode, _categoryDescription, _axleMask);
                }
            }

        /// <summary>
        /// Lets entries be looked up by category code. Adding a second entry with the same code
        /// throws ArgumentException.
        /// </summary>
        public class VehicleCategoryAxlesCollection : KeyedCollection<int, VehicleCategoryAxles>
            {
            protected override int GetKeyForItem(VehicleCategoryAxles item)
                {
                return item.CategoryCode;
                }
            }

        #endregion

        private string _IVUID;
        private string _specVersion;
        private VehicleCategoryAxlesCollection _validVehicleCategoryAxles;
        private ILog _log = log4net.LogManager.GetLogger(typeof(CE_IAP_SD_CATEGORY_UPDATE));

        public CE_IAP_SD_CATEGORY_UPDATE()
            : base(CEPrivateMessageType.CE_IAP_SD_CATEGORY_UPDATE)
            {
            }

        protected CE_IAP_SD_CATEGORY_UPDATE(CEPrivateMessageType messageType)
            : base(messageType)
            {
            }

        public override void Parse(byte[] data, ref int byteIndex)
            {
            _log.Debug("parse base class");
            base.Parse(data, ref byteIndex);
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _IVUID, 12);
            _log.DebugFormat("parse IVUID = {0}", _IVUID);
            ReadBigEndianFixedLengthString(data, ref byteIndex, ref _specVersion, 4);
            _log.DebugFormat("parse specVersion = {0}", _specVersion);
            byte validVehicleCategoryAxlesCount = 0;
            ReadBigEndian(data, ref byteIndex, ref validVehicleCategoryAxlesCount);
            _log.DebugFormat("parse category count = {0}", validVehicleCategoryAxlesCount);
            _validVehicleCategoryAxles = new VehicleCategoryAxlesCollection();
            // A count of 0 leaves an empty collection, not null, and ToStream then writes a count
            // of 0.
            for (int i = 1; i <= validVehicleCategoryAxlesCount; i++)
                {
                _log.DebugFormat("parse category = {0}", i);
                byte categoryCode = 0;
                ReadBigEndian(data, ref byteIndex, ref categoryCode);
                _log.DebugFormat("parse categoryCode = {0}", categoryCode);
                string categoryDescription = "";
                // The 41 and 10 must stay the same as in ToStream, or the entry layout will not
                // line up.
                ReadBigEndianMaxLengthString(data, ref byteIndex, ref categoryDescription, 41, 10);
                _log.DebugFormat("parse categoryDesc = {0}", categoryDescription);
                // Exactly three mask bytes are read per entry. Masks written by ToStream must
                // therefore be three bytes long to parse back.
                byte[] mask = new byte[3];
                ReadBigEndian(data, ref byteIndex, ref mask);
                _log.DebugFormat("parse mask = {0}", mask);
                var validVehicleCategoryAxle = new VehicleCategoryAxles(categoryCode, categoryDescription, mask);
                // A repeated category code in the data throws here, which ends the parse part way
                // through.
                _validVehicleCategoryAxles.Add(validVehicleCategoryAxle);
                }
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            WriteBigEndianFixedLengthString(stream, _IVUID, 13, 32);
            WriteBigEndianFixedLengthString(stream, _specVersion, 5, 32);
            // A null table is sent as a zero count with no entries. Parse reads that back as an
            // empty collection.
            if (_validVehicleCategoryAxles == null)
                {
                WriteBigEndian(stream, Convert.ToByte(0));
                }
            else
                {
                // The count is one byte, so only its low 8 bits go out. 256 entries would be
                // announced as 0, while all 256 entries still follow.
                WriteBigEndian(stream, Convert.ToByte(_validVehicleCategoryAxles.Count & 0xFF));
                foreach (VehicleCategoryAxles axle in _validVehicleCategoryAxles)
                    {
                    // Codes are cut to one byte, so code 300 is sent as 44 and reads back as 44.
                    WriteBigEndian(stream, Convert.ToByte(axle.CategoryCode & 0xFF));
                    WriteBigEndianMaxLengthString(stream, axle.CategoryDescription, 41, 10);
                    // The mask array is written whole, whatever its length.
                    WriteBigEndian(stream, axle.AxleMask);
                    }
                }
            }

        public override string ToString()
            {
            string axleString = "";
            if (_validVehicleCategoryAxles != null)
                {
                foreach (VehicleCategoryAxles axle in _validVehicleCategoryAxles)
                    {
                    axleString += axle.ToString() + ",";
                    }
                if (_validVehicleCategoryAxles.Count > 0)
                    {
                    // Removes the trailing separator left by the loop above.
                    axleString = axleString.TrimEnd(',');
                    }
                }
            return string.Format("IVUID: {0}, SpecVersion: {1}, ValidVehicleCategoryAxles: {2}", _IVUID, _specVersion, axleString);
            }

        public string IVUID
            {
            get { return _IVUID; }
            set { _IVUID = value; }
            }

        public string SpecVersion
            {
            get { return _specVersion; }
            set { _specVersion = value; }
            }

        public VehicleCategoryAxlesCollection ValidVehicleCategoryAxles
            {
            get
                {
                return _validVehicleCategoryAxles;
                }
            set
                {
                _validVehicleCategoryAxles = value;
                }
            }
        }
    }
