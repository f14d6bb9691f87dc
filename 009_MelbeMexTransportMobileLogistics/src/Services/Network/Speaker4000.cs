/*
 * Plays sound clips over TCP to a configured endpoint and keeps an alert volume per profile.
 * Initialise sets the endpoint. Run then resolves the reachability service, the NEC link and the
 * status and phone models, and loads the stored volume, which also sends it to the device.
 * PlaySound queues clips and starts a single background thread that drains the queue. That thread
 * opens a connection per clip, waits for the device's reply bytes, and drops clips while a call is
 * active. The connection is closed when reachability reports a disconnect, after each clip, and on
 * Dispose.
 */
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    public class Speaker4000 : IService, IRunnable
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Speaker4000));
        private string _name = "Speaker";
        private ProviderCollection _providers = new ProviderCollection();
        private INECComs _nec;
        private SpeakerData _speakerData;
        private IPEndPoint _endPoint;
        private IReachabilityService _reachabilityService;
        private TcpClient _tcpClient;
        /// <summary>
        /// Shared by PlaySound and PlayThread. A lock on this queue guards enqueueing, dequeueing,
        /// and starting and stopping the play thread.
        /// </summary>
        private Queue<byte[]> _playQueue = new Queue<byte[]>();
        /// <summary>
        /// The volume scale runs from 0 to 19 in steps of 1. PlaySound treats 0 as silence.
        /// </summary>
        public int MinVolumeLevel => MinimumVolumeIndex;
        public int MaxVolumeLevel => MaximumVolumeIndex;
        public int VolumeChange => 1;

        /// <summary>
        /// The getter returns the stored value, not one read from the device. Both accessors need
        /// _speakerData to be loaded first, which LoadSpeakerData does during Run.
        /// </summary>
        public int Volume
        {
            get => _speakerData.CurrentAlertVolume;
            set
            {
                if (_nec != null)
                {
                    // The command is two bytes: the level command 43 followed by the mapped level
                    // byte.
                    MemoryStream output = new MemoryStream();
                    output.WriteByte(43); // Device Volume Level command

                    // Values outside 0–19 match no case and keep this default. For example,
                    // setting 25 sends STEP_10's byte while 25 is still stored and saved.
                    Volumes4000 volume = Volumes4000.STEP_10;

                    switch (value)
                    {
                        case 0:
                            volume = Volumes4000.OFF;
                            break;
                        case 1:
                            volume = Volumes4000.STEP_1;
                            break;
                        case 2:
                            volume = Volumes4000.STEP_2;
                            break;
                        case 3:
                            volume = Volumes4000.STEP_3;
                            break;
                        case 4:
                            volume = Volumes4000.STEP_4;
                            break;
                        case 5:
                            volume = Volumes4000.STEP_5;
                            break;
                        case 6:
                            volume = Volumes4000.STEP_6;
                            break;
                        case 7:
                            volume = Volumes4000.STEP_7;
                            break;
                        case 8:
                            volume = Volumes4000.STEP_8;
                            break;
                        case 9:
                            volume = Volumes4000.STEP_9;
                            break;
                        case 10:
                            volume = Volumes4000.STEP_10;
                            break;
                        case 11:
                            volume = Volumes4000.STEP_11;
                            break;
                        case 12:
                            volume = Volumes4000.STEP_12;
                            break;
                        case 13:
                            volume = Volumes4000.STEP_13;
                            break;
                        case 14:
                            volume = Volumes4000.STEP_14;
                            break;
                        case 15:
                            volume = Volumes4000.STEP_15;
                            break;
                        case 16:
                            volume = Volumes4000.STEP_16;
                            break;
                        case 17:
                            volume = Volumes4000.STEP_17;
                            break;
                        case 18:
                            volume = Volumes4000.STEP_18;
                            break;
                        case 19:
                            volume = Volumes4000.MAXIMUM;
                            break;
                    }

                    output.WriteByte((byte)volume);

                    // Nothing is sent when the NEC link is missing, but the value is still stored
                    // and saved below.
                    NECPacket packet = new NECPacket(MessageType.MDTMenuSelect, output.ToArray());
                    _nec.SendPacket(packet, 3);
                }

                _speakerData.CurrentAlertVolume = value;
                SaveSpeakerData();
            }
        }

        /// <summary>
        /// The byte sent to the device for each volume index from 0 to 19.
        /// </summary>
        private enum Volumes4000 : uint
        {
            OFF = 0x00,
            STEP_1 = 0x2F,
            STEP_2 = 0x31,
            STEP_3 = 0x33,
            STEP_4 = 0x35,
            STEP_5 = 0x38,
            STEP_6 = 0x3B,
            STEP_7 = 0x3E,
            STEP_8 = 0x41,
            STEP_9 = 0x44,
            STEP_10 = 0x47,
            STEP_11 = 0x49,
            STEP_12 = 0x4B,
            STEP_13 = 0x4D,
            STEP_14 = 0x4F,
            STEP_15 = 0x51,
            STEP_16 = 0x52,
            STEP_17 = 0x53,
            STEP_18 = 0x54,
            MAXIMUM = 0x55
        }

        private static int MinimumVolumeIndex = 0;
        private static int MaximumVolumeIndex = 19;

        public Speaker4000()
        {
        }
        #region IDisposable members

        /// <summary>
        /// After Dispose, _providers is null, so AddProvider or GetEnumerator throws.
        /// </summary>
        public void Dispose()
        {
            if (_providers != null)
            {
                foreach (IProvider provider in _providers)
                {
                    if (provider != null)
                    {
                        provider.Dispose();
                    }
                }
            }
            _providers = null;

            CloseComms();
        }
        #endregion

        #region ISpeakerProvider members implementation
        public void AddProvider(IProvider provider)
        {
            _providers.Add(provider);
        }

        public void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            // The setting must be "address:port". The connection itself is made later, by
            // OpenComms.
            string[] endPoint = configSection["TxIPEndpoint", "10.1.2.1:9002"].Split(':');
            _endPoint = new IPEndPoint(IPAddress.Parse(endPoint[0]), Int32.Parse(endPoint[1]));
        }

        public string Name => _name;

        /// <summary>
        /// The order matters. _nec must be set before LoadSpeakerData so that the loaded volume
        /// reaches the device. _statusModel is set only here, so PlaySound before Run throws.
        /// </summary>
        public void Run()
        {
            _reachabilityService = ServiceContainer.Resolve<IReachabilityService>();
            _reachabilityService.CurrentProfileConnectionChanged += ReachabilityServiceCurrentProfileConnectionChanged;

            _nec = ServicesList.Instance["NEC"] as INECComs;

            LoadSpeakerData();

            var models = ServicesList.Instance["Models"] as IModelList;
            _statusModel = models.GetModel("Status") as IStatusModel;
            _phoneModel = models.GetModel("Phone") as IPhoneModel;
        }

        #endregion

        #region IVersion members implementation

        public string VersionNumber => $"{MajorNumber}.{MinorNumber}";

        public int MajorNumber => GetType().Assembly.GetName().Version.Major;
        public int MinorNumber => GetType().Assembly.GetName().Version.Minor;

        public DateTime Date => new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime;

        #endregion

        public IEnumerator GetEnumerator()
        {
            return _providers.GetEnumerator();
        }

        public void PlaySound(byte[] sound)
        {
            // A volume of 0 drops the clip before the sound-disabled check. Empty or null clips
            // are ignored as well.
            if (sound == null || sound.Length == 0 || Volume == MinVolumeLevel)
            {
                return;
            }

            if (!_statusModel.IsSoundDisabled)
            {
                // The enqueue and the running-flag check share one lock, so only one play thread
                // exists. The thread clears the flag under this same lock when the queue is empty,
                // so a clip added at that moment starts a new thread instead of being stranded.
                lock (_playQueue)
                {
                    _playQueue.Enqueue(sound);
                    if (!_playThreadRunning)
                    {
                        _playThreadRunning = true;
                        new Thread(PlayThread) { Name = "Sound Play Thread" }.Start();
                    }
                }
            }
        }

        private void OpenComms()
        {
            // An existing client is reused. A failed Connect throws into PlayThread's handler, and
            // the clip is then discarded.
            if (_tcpClient == null)
            {
                _log.Info("Open new TCP client");
                _tcpClient = new TcpClient
                {
                    SendTimeout = 2000
                };
                _tcpClient.Connect(_endPoint);
                _tcpClient.NoDelay = true;
            }
        }

        private void CloseComms()
        {
            try
            {
                _log.Info("close TCP client");
                // When no client is open, Close throws, and the empty catch absorbs it. That makes
                // repeated calls harmless.
                _tcpClient.Close();
                _tcpClient?.Dispose();
                _tcpClient = null;
            }
            catch
            {
            }
        }
        private bool _playThreadRunning = false;
        private IStatusModel _statusModel;
        private IPhoneModel _phoneModel;
        /// <summary>
        /// Each clip is peeked, not dequeued, so it stays at the front while it plays and is
        /// removed only afterwards. The loop ends when it finds the queue empty.
        /// </summary>
        private void PlayThread()
        {
            bool stopped = false;
            try
            {
                _log.Info("Start thread to play sounds");
                while (_playThreadRunning)
                {
                    byte[] sound = null;
                    // Peek the front element of play queue if any
                    lock (_playQueue)
                    {
                        if (_playQueue.Count > 0)
                        {
                            sound = _playQueue.Peek();
                        }
                        else
                        {
                            // stopped tells the finally block that the flag was already cleared
                            // cleanly under the lock.
                            _playThreadRunning = false;
                            stopped = true;
                        }
                    }

                    // If there is something to play
                    if (sound != null)
                    {
                        try
                        {
                            bool onCall = false;
                            if (_phoneModel != null)
                                onCall = _phoneModel.IsOnCall;

                            // During a call the clip is not deferred. It is still dequeued below,
                            // so it is lost.
                            if (!onCall)
                            {
                                OpenComms();

                                if (_tcpClient.Connected)
                                {
                                    using (var lokiSound = _tcpClient.GetStream())
                                    {
                                        _log.Info("write sound to stream");

                                        lokiSound.Write(sound, 0, sound.Length);
                                        lokiSound.Flush();

                                        _log.Info("start wait stream");
                                        byte[] buf = new byte[1];
                                        // After writing, the thread waits up to 5 s for one byte.
                                        // If that byte is 1, it keeps reading single bytes, each
                                        // wait up to 20 s, until a wait times out, the stream
                                        // ends, or a 3 arrives. Any other first byte, or a
                                        // timeout, ends the wait at once.
                                        if (lokiSound.BeginRead(buf, 0, 1, null, null).AsyncWaitHandle.WaitOne(5000,
                                                    false)
                                                && buf[0] == 1)
                                        {
                                            IAsyncResult read;
                                            do
                                            {
                                                _log.Info("waiting again");
                                                read = lokiSound.BeginRead(buf, 0, 1, null, null);
                                            } while (read.AsyncWaitHandle
                                                            .WaitOne(
                                                                20000, false)
                                                     && lokiSound.EndRead(read) > 0
                                                     && buf[0] != 3);
                                        }

                                        _log.Info("finished playing sound");
                                    }
                                }
                                else
                                {
                                    _log.Info("Sound not playing as client not connected");
                                }

                                // The connection is closed after every clip, so the next clip
                                // opens a fresh one through OpenComms.
                                CloseComms();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is only logged. The clip is then dequeued like a played
                            // one, so a failing clip is not retried.
                            _log.Error(ex);
                        }

                        lock (_playQueue)
                        {
                            // remove front element of queue now we have played it
                            _playQueue.Dequeue();
                        }
                    }
                }
            }
            finally
            {
                // stopped is still false only when an exception left the loop. Clearing the flag
                // lets the next PlaySound start a new thread, and the clip at the front stays
                // queued for it.
                if (!stopped)
                {
                    CloseComms();
                    lock (_playQueue)
                    {
                        _playThreadRunning = false;
                    }
                }
            }
        }

        private void SaveSpeakerData()
        {
            // An Id above zero means the row already exists, so it is updated; otherwise a new row
            // is inserted. Neither async call is awaited.
            if (_speakerData.Id > 0)
            {
                var conn = Database.GetConnection();
                conn.UpdateAsync(_speakerData);
            }
            else
            {
                var conn = Database.GetConnection();
                conn.InsertAsync(_speakerData);
            }
        }
        /// <summary>
        /// Blocks until the query for the current profile finishes and uses the first matching row.
        /// Assigning through Volume both sends the level to the device and saves it. Without a row,
        /// a new record starts at volume 10.
        /// </summary>
        public void LoadSpeakerData()
        {
            int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
            var conn = Database.GetConnection();
            Task<List<SpeakerData>> task = conn.Table<SpeakerData>().Where(t => t.ProfileId == profileId).ToListAsync();
            task.Wait();
            if (task.Result.Count > 0)
            {
                _speakerData = task.Result[0];
                Volume = _speakerData.CurrentAlertVolume;
            }
            else
            {
                _speakerData = new SpeakerData { ProfileId = profileId };
                Volume = 10;
            }
        }
        /// <summary>
        /// Only a disconnect acts. After a reconnect, the next clip opens a connection through
        /// OpenComms.
        /// </summary>
        private void ReachabilityServiceCurrentProfileConnectionChanged(bool isConnected)
        {
            if (!isConnected)
            {
                CloseComms();
            }
        }
    }
}
