using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelbeMex.Sys.IO.Network
{
    /// <summary>
    /// Receives on a bound UdpClient on its own thread once started: each datagram goes to Received, each
    /// receive failure or handler exception to Error, and receiving goes on. Dispose stops it and closes the
    /// client.
    /// </summary>
    public class UdpMonitor : IDisposable
    {
        /// <summary>
        /// Holds the client passed in; Dispose closes it, so a caller should not close or reuse it
        /// separately.
        /// </summary>
        private UdpClient _client;
        private Thread _thread;
        private volatile bool _disposed;

        public event EventHandler<ReceiveArgs> Received;
        public event EventHandler<ErrorArgs> Error;

        public UdpMonitor(UdpClient client)
        {
            _client = client;
        }

        public void Start()
        {
            // A second call does nothing, so one monitor runs at most one receive thread.
            if (_thread != null)
                return;
            _thread = new Thread(ReceiveLoop);
            _thread.IsBackground = true;
            _thread.Name = "UdpMonitor " + _client.Client.LocalEndPoint;
            _thread.Start();
        }

        public void Dispose()
        {
            // Set before Close so the loop, woken by the failing Receive, sees the flag and
            // returns instead of raising Error.
            _disposed = true;
            _client.Close();
        }

        private void ReceiveLoop()
        {
            while (!_disposed)
            {
                byte[] data;
                // A fresh endpoint each pass; Receive overwrites it with the sender's address.
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    data = _client.Receive(ref remote);
                }
                catch (Exception ex)
                {
                    // After Dispose the blocked Receive fails; that failure ends the loop and is
                    // not reported.
                    if (_disposed || ex is ObjectDisposedException)
                        return;
                    OnError("UDP receive failed", ex);
                    continue;
                }

                try
                {
                    // Copied to a local so an unsubscribe on another thread between the check and
                    // the call cannot leave a null delegate.
                    EventHandler<ReceiveArgs> handler = Received;
                    if (handler != null)
                        handler(this, new ReceiveArgs(remote, data));
                }
                catch (Exception ex)
                {
                    OnError("UDP receive handler failed", ex);
                }
            }
        }

        private void OnError(string message, Exception ex)
        {
            EventHandler<ErrorArgs> handler = Error;
            if (handler != null)
                handler(this, new ErrorArgs(message, ex));
        }
    }
}
