/*
 * Records the outcome of a trackable asset leg: whether it completed successfully (a value that
 * may be unset), whether the driver created it, an optional inspection and an association. After
 * the base CompletedAction fields, the body holds a nullable bool, a bool, and a presence flag
 * followed by the inspection. The association comes last and only when the success value is true.
 * The success value therefore also marks whether the association is present, so Decode and Encode
 * must apply the same test. The usual version and length header frames the body.
 */
using System;

using MelbeMex.Transport.GenericProtocol.Logistics;

using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
    public class TrackableAssetCompletedLegAction : CompletedAction
    {
        /// <summary>
        /// If null, then there is no association set.
        /// 
        /// If true, then the Association is set.
        /// If false, then the association is not set.
        /// </summary>
        private Nullable<bool> _completedSuccessfully;
        public Nullable<bool> CompletedSuccessfully
        {
            get
            {
                return _completedSuccessfully;
            }

            set
            {
                _completedSuccessfully = value;
            }
        }

        private bool _driverCreated;
        public bool DriverCreated
        {
            get
            {
                return _driverCreated;
            }

            set
            {
                _driverCreated = value;
            }
        }

        private Inspection _inspection;
        public Inspection Inspection
        {
            get
            {
                return _inspection;
            }

            set
            {
                _inspection = value;
            }
        }

        private Association _association;
        public Association Association
        {
            get
            {
                return _association;
            }

            set
            {
                _association = value;
            }
        }

        private int _versionNumber = 1;

        public TrackableAssetCompletedLegAction()
            : base()
        {
        }

        public override void Decode(byte[] data, ref int index)
        {
            // The version is read to advance index and then ignored, as only version 1 is handled.
            BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            int i = index;

            base.Decode(data, ref index);

            // The success value is read with ReadNullableBool, matching WriteNullableBool in
            // Encode, so an unset value survives the round trip.
            _completedSuccessfully = BaseLayer.ReadNullableBool(data, ref index);
            _driverCreated = BaseLayer.ReadBool(data, ref index);

            // This flag tells whether an Inspection follows; false leaves Inspection null.
            if (BaseLayer.ReadBool(data, ref index))
            {
                _inspection = new Inspection();
                _inspection.Decode(data, ref index);
            }
            else
            {
                _inspection = null;
            }

            // No separate flag precedes the association. It is read only when the success value is
            // present and true, which is exactly when Encode writes it; for null or false, nothing
            // is read here.
            if (_completedSuccessfully.HasValue && _completedSuccessfully.Value)
            {
                _association = new Association();
                _association.Decode(data, ref index);
            }

            int readLen = index - i;
            // Skips unread trailing body bytes, so index always ends at the record's declared end.
            if (msgLen > readLen)
            {
                index += (msgLen - readLen);
            }
        }

        public override void Encode(System.IO.MemoryStream stream)
        {
            using (var communicationsStream = new System.IO.MemoryStream())
            {
                base.Encode(communicationsStream);

                BaseLayer.WriteNullableBool(communicationsStream, _completedSuccessfully);
                BaseLayer.WriteBool(communicationsStream, _driverCreated);

                // A presence flag is written before the inspection so that Decode knows whether to
                // create and decode one.
                if (_inspection != null)
                {
                    BaseLayer.WriteBool(communicationsStream, true);
                    _inspection.Encode(communicationsStream);
                }
                else
                {
                    BaseLayer.WriteBool(communicationsStream, false);
                }

                // This test must match the one in Decode, because the reader relies on it, rather
                // than on a presence flag, to know whether an association follows.
                if (_completedSuccessfully.HasValue && _completedSuccessfully.Value)
                {
                    _association.Encode(communicationsStream);
                }

                BaseLayer.WriteMoreFlag(stream, this._versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
