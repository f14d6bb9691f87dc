using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bin;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Container
{
    /// <summary>
    /// A collection of fields about a container
    /// </summary>
    public class ContainerLegAction : LegAction
    {
        private Container _containerInfo;
        /// <summary>
        /// The container being picked up or dropped off.
        /// </summary>
        public Container ContainerInfo
        {
            get { return _containerInfo; }
            set { _containerInfo = value; }
        }


		int _versionNumber = 1;


        /// <summary>
        /// Default constructor
        /// </summary>
        public ContainerLegAction()
        {
            LegActionType = LegActionTypes.Container;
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

            // The byte count starts here, after the version and size headers, because the size
            // written by Encode covers only the body.
            int startIndex = index;

            // base class
            base.Decode(data, ref index);


            // A leading bool says whether a container follows. False restores ContainerInfo as
            // null, not as an empty Container.
            if (BaseLayer.ReadBool(data, ref index))
            {
                _containerInfo = new Container();
                _containerInfo.Decode(data, ref index);
            }
            else
            {
                _containerInfo = null;
            }
            
            // Calculate how many bytes we read
            int actualRead = index - startIndex;

            // Based on a provided size, we need to skip an bytes that are in the packet
            // that we don't know about!
            if (structureSize > actualRead)
            {
                // A newer writer may append fields this reader does not know. Skipping to the
                // declared size leaves index at the start of the next item.
                index += (structureSize - actualRead);
            }
        }

        /// <summary>
        /// Encodes the container leg action.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public override void Encode(MemoryStream stream)
        {
            // The body is built in its own stream first so its length is known before the size
            // header is written ahead of it.
            using (MemoryStream localStream = new MemoryStream())
            {
                base.Encode(localStream);

                // Null is sent as a false flag with no container bytes, so Decode can restore
                // null.
                if (_containerInfo != null)
                {
                    BaseLayer.WriteBool(localStream, true);
                    _containerInfo.Encode(localStream);
                }
                else
                {
                    BaseLayer.WriteBool(localStream, false);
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
