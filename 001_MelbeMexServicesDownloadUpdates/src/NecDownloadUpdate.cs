using System;
using System.IO;
using System.Threading;
using System.Xml;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Loader;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;

namespace MelbeMex.Services.DownloadUpdates
{
    /// <summary>
    /// Installs the saved file by sending it over the NEC link in ID_CONFIG_SET packets. Packets go
    /// one at a time, and each waits until it is sent or fails.
    /// </summary>
    public class NecDownloadUpdate : AbstractDownloadUpdateProvider
    {
        private static ILog _log = LogManager.GetLogger(typeof(NecDownloadUpdate));

        private INECComs _necComms;
        private IEventFactory _eventFactory;
        private IResetEvent _uploadPacketSentEvent;
        private IResetEvent _uploadPacketFailEvent;
        

        private bool _failedPacket = false;
        private bool _sentPacket = false;
        private bool _shutdownThreads = false;

        private readonly int DEFAULT_BUFFER_SIZE = 1024;

        private int _bufferSize = 0;

        public override void StartInstall()
        {
            State = DownloadUpdateState.InstallingFile;
            _necComms = ServicesList.Instance["NEC"] as INECComs;

            // The events and the two listener threads are created once, on the first install, and
            // reused by later installs.
            if (_uploadPacketFailEvent == null)
            {
                _uploadPacketFailEvent = _eventFactory.CreateAutoResetEvent(false);
                _uploadPacketSentEvent = _eventFactory.CreateAutoResetEvent(false);

                new Thread(SentPacketThread).Start();
                new Thread(FailedPacketThread).Start();
            }


            // The install runs off the caller's thread. State stays InstallingFile until it
            // finishes.
            new Thread(InstallFileThread).Start();
        }

        public override string Description
        {
            get { return "DownloadUpdater for NEC files"; }
        }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
            // BufferSize sets the bytes per packet and defaults to 1024.
            _eventFactory = (IEventFactory)configSection.CreateInstance("EventFactoryType");
            _bufferSize = configSection["BufferSize", DEFAULT_BUFFER_SIZE];

        }

        public override void Configure(object context, Config config, string path, XmlNode configNode)
        {
            base.Configure(context, config, path, configNode);
            if (configNode != null)
            {
                // StartInstall needs an event factory, from this node or from Initialise.
                XmlNode evNode = configNode.SelectSingleNode("EventFactory");
                if (evNode == null)
                {
                    if (_log.IsWarnEnabled)
                        _log.Warn("No config node available for NEC Event Factory");
                }
                else
                {
                    Loader loader = new Loader();
                    _eventFactory = (IEventFactory)loader.Create(context, evNode);
                }
                XmlNode node = configNode.Attributes.GetNamedItem("BufferSize");
                if (node != null && node.Value != String.Empty)
                {
                    // A non-numeric BufferSize throws FormatException.
                    _bufferSize = int.Parse(node.Value);
                }
                else
                {
                    _bufferSize = DEFAULT_BUFFER_SIZE;
                }
            }
        }

        public override void Dispose()
        {
            // Signals both events so the listener threads wake, see the flag and exit.
            _shutdownThreads = true;
            if (_uploadPacketFailEvent != null)
            {
                _uploadPacketFailEvent.Set();
                _uploadPacketSentEvent.Set();
            }
        }



        private void InstallFileThread()
        {
            try
            {
                if (!File.Exists(CurrentVersion.Path))
                {
                    throw new Exception(String.Format("Installation File {0} does not exist.", CurrentVersion.Path));
                }

                ID_CONFIG_SET setPacket = new ID_CONFIG_SET(_bufferSize);
                setPacket.ModuleId = ID_CONFIG_SET.ModuleID.NEC_DSP;
                setPacket.Version = 1;

                ActivationDateTime dateTime = new ActivationDateTime();
                dateTime.Trigger = ActivationTrigger.Immediately;
                setPacket.ActivationDateTime = dateTime;
 
                Stream streamFile = null; 
                try
                {
                    streamFile = new FileStream(CurrentVersion.Path, FileMode.Open , FileAccess.Read, FileShare.Read);
                    byte[] bytes = new byte[streamFile.Length];

                    _log.InfoFormat("read:File {0} length {1}", CurrentVersion.Path, streamFile.Length);
                    // The whole file is read into memory, and every packet is cut from this one
                    // array.
                    streamFile.Read(bytes, 0, (int)streamFile.Length);
                    setPacket.Data = bytes;

                    streamFile.Close();
                }
                catch (Exception e)
                {
                    _log.ErrorFormat("Error reading file {0}", e.Message);      
      
                    if (streamFile != null)
                        streamFile.Close();

                    // The finally below still returns State to Nothing.
                    return;
                }

                float percentageComplete = 0;
                // Each sent packet adds an equal share, so 4 packets report 25, 50, 75 and 100.
                float incrementorValue = 100f / setPacket.PacketCount;
                setPacket.PacketNumber = 1;
                while (setPacket.PacketNumber <= setPacket.PacketCount)
                {
                    MessageType packetType = MessageType.ID_CONFIG_SET;
                    NECPacket packet = new NECPacket(packetType, setPacket.ToByte());
                    packet.Priority = 3;
                    packet.SentEvent = _uploadPacketSentEvent;
                    packet.TxFailEvent = _uploadPacketFailEvent;
                    // Cleared before each send so that only this packet's outcome ends the wait
                    // below.
                    _failedPacket = false;
                    _sentPacket = false;
                    _necComms.SendPacket(packet, 10);

                    // Polled every 200 ms. The listener threads set these flags from the packet's
                    // events.
                    while (!_sentPacket && !_failedPacket)
                        Thread.Sleep(200);

                    if (_failedPacket == true)
                    {
                        // One failed packet ends the install; nothing is resent.
                        throw new Exception(string.Format("upload of packet number {0} failed", setPacket.PacketNumber));    
                    }

                    percentageComplete += incrementorValue;
                    FireInstallProgressEvent((int)percentageComplete, string.Empty);
                    setPacket.PacketNumber++;
                }
                FireInstallCompleteEvent();
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Install Update failed {0}", e.Message);
                FireInstallErrorEvent(e.Message);
            }
            finally
            {
                // Runs on success, on failure and when the file is missing, so a new header is
                // accepted afterwards.
                State = DownloadUpdateState.Nothing;
            }

        }




        /// <summary>
        /// Turns each fail signal into the flag the install loop polls, until Dispose sets the
        /// shutdown flag.
        /// </summary>
        private void FailedPacketThread()
        {
            while (!_shutdownThreads)
            {
                _uploadPacketFailEvent.WaitOne();
                _log.Info("FailedThread: waitone returned, upload timed out");

                _failedPacket = true;
            }
        }

        private void SentPacketThread()
        {
            while (!_shutdownThreads)
            {
                _uploadPacketSentEvent.WaitOne();
                _sentPacket = true;
            }
        }



    }
}
