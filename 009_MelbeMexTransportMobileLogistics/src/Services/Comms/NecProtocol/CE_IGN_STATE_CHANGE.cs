/*
 * Carries an ignition on or off flag as one byte after the base packet fields.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
    {
    public class CE_IGN_STATE_CHANGE: BaseStructData
        {
        public enum IgnitionState
            {
            Off = 0,
            On = 1
            }

        private IgnitionState _ignition;

        public CE_IGN_STATE_CHANGE()
            : base(CEPrivateMessageType.CE_IGN_STATE_CHANGE)
            {
            }

        protected CE_IGN_STATE_CHANGE(CEPrivateMessageType messageType)
           : base(messageType)
            {
            }

        public IgnitionState Ignition
            {
            get { return _ignition; }
            set { _ignition = value; }
            }

        public override void Parse(byte[] data, ref int byteIndex)
            {
            base.Parse(data, ref byteIndex);
            byte ignitionState = 0;
            ReadBigEndian(data, ref byteIndex, ref ignitionState);
            // Enum.Parse on the byte's decimal text accepts any number. A byte of 2 therefore
            // yields an IgnitionState of 2 rather than an exception.
            _ignition = (IgnitionState) Enum.Parse(typeof(IgnitionState), ignitionState.ToString(), true);
            }

        public override void ToStream(Stream stream)
            {
            base.ToStream(stream);
            // Sends the enum's numeric value. A value above 255 would make Convert.ToByte throw
            // OverflowException.
            WriteBigEndian(stream, Convert.ToByte(_ignition));
            }
        }
    }
