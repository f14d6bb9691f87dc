/*
 * Adds a total mass to a completed leg action. It uses the same version and body length header as
 * the other leg actions, with the base CompletedAction fields first and the 4-byte mass after
 * them.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
    public class MassCompletedLegAction : CompletedAction
    {
        private int _totalMass;
        public int TotalMass
        {
            get
            {
                return _totalMass;
            }

            set
            {
                _totalMass = value;
            }
        }

        private int _versionNumber = 1;

        public MassCompletedLegAction()
            : base()
        {
            LegActionType = LegActionTypes.Mass;
        }

        public override void Decode(byte[] data, ref int index)
        {
            // Only version 1 exists here, so the version is read just to advance index and is then
            // discarded.
            BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            int i = index;

            base.Decode(data, ref index);

            _totalMass = BaseLayer.Read4ByteInteger(data, ref index);

            int readLen = index - i;
            // Body bytes past the mass, such as fields from a later version, are skipped so that
            // index ends at the record's declared end.
            if (msgLen > readLen)
            {
                index += (msgLen - readLen);
            }
        }

        public override void Encode(MemoryStream stream)
        {
            using (MemoryStream communicationsStream = new MemoryStream())
            {
                base.Encode(communicationsStream);

                BaseLayer.Write4ByteInteger(communicationsStream, _totalMass);

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
