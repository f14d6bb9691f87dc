/*
 * Holds a remote IPEndPoint together with a byte array; both are set in the constructor, and the
 * array reference is stored and returned as given.
 */
using System.Net;

namespace MelbeMex.Sys.IO.Network
{
    public class ReceiveArgs
    {
        byte[] _data;
        IPEndPoint _endPoint;

        public ReceiveArgs(IPEndPoint endPoint, byte[] data)
        {
            _endPoint = endPoint;
            _data = data;
        }

        public IPEndPoint EndPoint
        {
            get { return _endPoint; }
        }

        public byte[] Data
        {
            get { return _data; }
        }
    }
}
