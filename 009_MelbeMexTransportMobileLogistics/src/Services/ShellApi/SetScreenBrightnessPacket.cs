/*
 * Carries a screen brightness level as a one-byte payload on a ShellApi segment of type
 * SetScreenBrightness. The Brightness setter clamps every assignment into the 1 to 10 range.
 * Decoded values pass through that setter too. A packet whose Brightness was never set still holds
 * the field's default of 0, because only the setter clamps.
 */
using System;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
    public class SetScreenBrightnessPacket : SegmentLayer
    {
        /// <summary>
        /// These are the inclusive bounds enforced by the Brightness setter, and
        /// ShellApiService.ConvertBrightness assumes the same 1 to 10 scale.
        /// </summary>
        public static readonly int BRIGHTNESS_MIN_VALUE = 1;
        public static readonly int BRIGHTNESS_MAX_VALUE = 10;

        private int _brightness;

        public int Brightness
        {
            get { return _brightness; }
            // Out-of-range values are clamped, not rejected: for example, 0 becomes 1 and 15
            // becomes 10.
            set 
            {
                if (value < BRIGHTNESS_MIN_VALUE)
                {
                    _brightness = BRIGHTNESS_MIN_VALUE;
                }
                else if (value > BRIGHTNESS_MAX_VALUE)
                {
                    _brightness = BRIGHTNESS_MAX_VALUE;
                }
                else
                {
                    _brightness = value;
                }
            }
        }

        public SetScreenBrightnessPacket()
        {
            Version = 1;
            Type = (int)ShellApiCommandTypes.SetScreenBrightness;
        }

        public SetScreenBrightnessPacket(SegmentLayer segment)
        {
            if (segment.Type != (int)ShellApiCommandTypes.SetScreenBrightness)
            {
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", ShellApiCommandTypes.SetScreenBrightness, segment.Type));
            }
            Version = segment.Version;
            Type = (int)ShellApiCommandTypes.SetScreenBrightness;
            Data = segment.Data;
            DecodeData();
        }

        /// <summary>
        /// Implementors should override this method to write their input data into
        /// byte array prior to sending. The result will be placed in the Data/Payload
        /// </summary>
        public override byte[] GetBytes()
        {
            using (var strm = new MemoryStream())
            {
                // A single byte is enough because a set value lies between 1 and 10.
                strm.WriteByte((byte) Brightness);

                Data = strm.ToArray();
            }
            return base.GetBytes();
        }

        /// <summary>
        /// Implementors should override this to decode output data from sys
        /// </summary>
        public override int Decode(byte[] payload)
        {
            int retValue = base.Decode(payload);
            DecodeData();
            return retValue;
        }

        private void DecodeData()
        {
            // Only the first payload byte is read. It goes through the setter, so a byte above 10
            // is clamped to 10, and an empty Data makes the indexer throw.
            Brightness = Data[0];
        }
    }
}
