/*
 * Adds an id and an image byte array to a completed leg action. After the base CompletedAction
 * fields, the body holds a 4-byte id, a 2-byte image length and the raw image bytes, framed by the
 * usual version and length header.
 */
using System;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery
{
    public class PhotoCompletedLegAction : CompletedAction
    {
        private int _id;
        public int Id
        {
            get
            {
                return _id;
            }

            set
            {
                _id = value;
            }
        }

        private byte[] _image;
        public byte[] Image
        {
            get
            {
                return _image;
            }

            set
            {
                _image = value;
            }
        }

        private int _versionNumber = 1;

        public PhotoCompletedLegAction()
            : base()
        {
            LegActionType = LegActionTypes.Photo;
        }

        public override void Decode(byte[] data, ref int index)
        {
            // The version is read only to move past it; every version is decoded the same way.
            BaseLayer.ReadMoreFlag(data, ref index);
            int msgLen = BaseLayer.ReadMoreFlag(data, ref index);
            int i = index;

            base.Decode(data, ref index);

            _id = BaseLayer.Read4ByteInteger(data, ref index);
            int imageLen = BaseLayer.Read2ByteInteger(data, ref index);

            // A length of 0 gives an empty array, so a null image written by Encode comes back as
            // an empty one.
            _image = new byte[imageLen];
            Array.Copy(data, index, _image, 0, imageLen);
            // Moves past the copied bytes; for example, a 3-byte image advances index by 3.
            index += imageLen;

            int readLen = index - i;
            // Skips any body bytes after the image, so index ends where msgLen says the record
            // ends.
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

                BaseLayer.Write4ByteInteger(communicationsStream, _id);
                // Null and empty images are both written as a length of 0 with no image bytes
                // following.
                if (_image != null)
                {
                    BaseLayer.Write2ByteInteger(communicationsStream, _image.Length);
                    if (_image.Length > 0)
                    {
                        communicationsStream.Write(_image, 0, _image.Length);
                    }
                }
                else
                {
                    BaseLayer.Write2ByteInteger(communicationsStream, 0);
                }

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // version number
                BaseLayer.WriteMoreFlag(stream, (int)communicationsStream.Length);
                BaseLayer.CopyStream(communicationsStream, stream);
            }
        }
    }
}
