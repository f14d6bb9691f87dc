using System;
using System.IO;
using System.Diagnostics;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 1: Original
    /// </summary>
    [DebuggerDisplay("Action: {Action} Id: {ItemId} Name: {Name} Phone: {PhoneNumber}")]
    public class EditPhoneItem : PhoneItem
    {
        #region Constants

        private int _versionNumber = 1;
        
        #endregion
        
        #region Public variables

        #region Enums
        /// <summary>
        /// Sent as a single byte. Add and Edit are aliases for Insert and Update, so they travel as
        /// 1 and 2 and decode back under those values.
        /// </summary>
        public enum PhoneEditAction : byte
        {
            None = 0,
            Insert = 1,
            Update = 2,
            Delete = 3,
            Add = Insert,
            Edit = Update,
        }
        #endregion

        #region Getters & Setters

        public PhoneEditAction Action
        {
            get { return _action; }
            set { _action = value; }
        }

        #endregion

        #endregion

        #region Private Variables

        private PhoneEditAction _action;

        #endregion

        #region Constructors
        
        public EditPhoneItem(): base()
        {
            // Empty
        }

        /// <summary>
        /// Copies the PhoneItem fields one by one. Any field of PhoneItem not listed here keeps its
        /// default.
        /// </summary>
        public EditPhoneItem(PhoneEditAction action, PhoneItem item)
            : base()
        {
            this.Action = action;
            this.ItemId = item.ItemId;
            this.Name = item.Name;
            this.PhoneNumber = item.PhoneNumber;
            this.ExternalRef = item.ExternalRef;
            this.UniqueKey = item.UniqueKey;
        }

        #endregion

        #region IPacketEncode Members

        /// <summary>
        /// Decoding binary data into an object
        /// </summary>
        /// <see cref="MelbeMex.Transport.GenericProtocol.IPacketEncode.Decode"/>
        public override void Decode(byte[] data, ref int index)
        {
            // The version is ignored on read; the layout is always base fields followed by the
            // action byte.
            BaseLayer.ReadMoreFlag(data, ref index); // Version number - Leave this off until we actually have a reason to use it
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            /** Decode Code **/
            base.Decode(data, ref index);

            // The byte is cast without a range check, so a value outside the enum is kept as it
            // is.
            _action = (PhoneEditAction)data[index++];

            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// Encoding object into binary data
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

                /** PUT THE NEXT BIT OF CODE HERE **/
                memStream.WriteByte((byte)_action);
                /** END OF NEXT BIT OF CODE **/

                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                // The body length lets an older reader skip fields added after the action byte.
                BaseLayer.WriteMoreFlag(stream, (int)memStream.Length); // Write out the payload length

                BaseLayer.CopyStream(memStream, stream); // Write out the data
            }
        }

        #endregion
    }
}
