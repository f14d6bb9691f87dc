/*
 * Carries an alert leg action: a trigger status, a stop status, a time limit and a repeat flag,
 * framed by a version number and a body length. Decode reads that header, lets the base LegAction
 * read its shared fields, then reads this class's fields in the order Encode writes them, and
 * finally skips any unread body bytes. Encode builds the body in a scratch stream first so that
 * its length can be written ahead of it.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    public class AlertLegAction : LegAction
    {
        private LegStatus _triggerStatus;
        public LegStatus TriggerStatus
        {
            get
            {
                return _triggerStatus;
            }

            set
            {
                _triggerStatus = value;
            }
        }

        private LegStatus _stopStatus;
        public LegStatus StopStatus
        {
            get
            {
                return _stopStatus;
            }

            set
            {
                _stopStatus = value;
            }
        }

        private int _timeLimit;
        public int TimeLimit
        {
            get
            {
                return _timeLimit;
            }

            set
            {
                _timeLimit = value;
            }
        }

        private bool _repeat;
        public bool Repeat
        {
            get
            {
                return _repeat;
            }

            set
            {
                _repeat = value;
            }
        }

        /// <summary>
        /// Version that Encode writes; at version 2 the body ends with the repeat flag, which
        /// Decode reads only when the incoming version is 2 or more.
        /// </summary>
        private int _versionNumber = 2;

        public AlertLegAction()
            : base()
        {
            LegActionType = LegActionTypes.Alert;
        }

        public override void Decode(byte[] data, ref int index)
        {
            var versionNumber = BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            // Marks where the body starts, so the bytes consumed can be compared with msgLen
            // afterwards.
            int i = index;

            base.Decode(data, ref index);

            _triggerStatus = (LegStatus)data[index++];
            _stopStatus = (LegStatus)data[index++];
            _timeLimit = BaseLayer.Read4ByteInteger(data, ref index);
            // Repeat defaults to false, so a version 1 message, which carries no such byte,
            // decodes as non-repeating.
            _repeat = false;

            if (versionNumber >= 2)
            {
                _repeat = BaseLayer.ReadBool(data, ref index);
            }

            int readLen = index - i;
            // Skips body bytes this reader does not know about. For example, msgLen 12 with 10
            // bytes read moves index on by 2. If msgLen is not larger, nothing is skipped.
            if (msgLen > readLen)
            {
                index += (msgLen - readLen);
            }
        }

        public override void Encode(System.IO.MemoryStream stream)
        {
            // The body goes to a separate stream because its length has to be written before it
            // and is only known once the body is complete.
            using (System.IO.MemoryStream communicationsStream =
                new System.IO.MemoryStream())
            {
                base.Encode(communicationsStream);
                communicationsStream.WriteByte((byte)_triggerStatus);
                communicationsStream.WriteByte((byte)_stopStatus);
                BaseLayer.Write4ByteInteger(communicationsStream, _timeLimit);
                BaseLayer.WriteBool(communicationsStream, _repeat);

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
