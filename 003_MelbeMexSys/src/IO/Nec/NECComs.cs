using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.IO.Serial;
using MelbeMex.Sys.Threading;

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// The NEC serial protocol over an ISerialIO, the same at both ends of the link.
	/// Frame: SOH, length of the payload (2 bytes, high first), control (0 data, 1 ack), sequence, message type,
	/// payload, a 1-byte sum of every byte before it, EOT. Each data frame is acknowledged by a frame with the
	/// same sequence and type and no payload. Sending is stop-and-wait from a queue ordered by Priority: a frame
	/// is sent again when no ack comes within RetryTimeout, up to its retries; then it fails and the link counts
	/// as interrupted until a valid frame arrives. A frame received again (same sequence and type, within two
	/// retry timeouts of the last copy) is acknowledged but not delivered twice. Bytes that do not make a valid
	/// frame are skipped up to the next SOH.
	/// </summary>
	public class NECComs : INECComs
	{
		public const byte SOH = 0x01;
		public const byte EOT = 0x04;
		public const byte CONTROL_DATA = 0x00;
		public const byte CONTROL_ACK = 0x01;
		public const int HEADER_LENGTH = 6;
		public const int MAX_PAYLOAD = 4096;

		private static readonly ILog _log = LogManager.GetLogger(typeof(NECComs));

		private ISerialIO _serialIO;
		private IResetEvent _queueEvent;
		private IResetEvent _ackEvent;
		private readonly object _lock = new object();
		private readonly object _txLock = new object();
		private List<KeyValuePair<NECPacket, int>> _queue = new List<KeyValuePair<NECPacket, int>>();
		private List<byte> _rxBuffer = new List<byte>();
		private DateTime _lastRxBytes = DateTime.MinValue;
		private CommsCounters _counters = new CommsCounters();
		private Thread _sendThread;
		private volatile bool _disposed;

		private NECPacket _awaitingAck;
		private byte _nextSequence = 1;
		private int _lastRxSequence = -1;
		private MessageType _lastRxType;
		private DateTime _lastRxDataTime;

		public NECComs(ISerialIO serialIO, IEventFactory eventFactory)
		{
			if (serialIO == null)
				throw new ArgumentNullException("serialIO");
			if (eventFactory == null)
				eventFactory = new EventFactory();

			_serialIO = serialIO;
			_queueEvent = eventFactory.CreateAutoResetEvent(false);
			_ackEvent = eventFactory.CreateAutoResetEvent(false);
			RetryTimeout = 5000;
		}

		#region INECComs

		public event PacketHandler PacketReceived;
		public event PacketHandler AckPacketReceived;
		public event CommsPacketSentOrReceived OnPacketSentOrRecieved;
		public event CommsDelegate OnCommsInterrupted;
		public event CommsDelegate OnCommsReconnected;

		public int RetryTimeout { get; set; }

		public bool HasCommsReceivedData { get; private set; }

		public bool IsCommsInterrupted { get; private set; }

		public DateTime LastPacketSent { get; private set; }

		public DateTime LastPacketReceived { get; private set; }

		public CommsCounters Counters
		{
			get { lock (_lock) return _counters.Clone(); }
		}

		/// <summary>
		/// Starts receiving and sending; packets queued before are sent then.
		/// </summary>
		public void Start()
		{
			lock (_lock)
			{
				if (_sendThread != null || _disposed)
					return;
				_serialIO.RxHandler = SerialRx;
				_serialIO.ErrorHandler = SerialError;
				_sendThread = new Thread(SendLoop);
				_sendThread.IsBackground = true;
				_sendThread.Name = "NECComs send";
				_sendThread.Start();
			}
		}

		/// <summary>
		/// Queues the packet; it goes out with up to retries more tries. Returns the packet.
		/// </summary>
		public NECPacket SendPacket(NECPacket necPacket, int retries)
		{
			if (necPacket.Payload.Length > MAX_PAYLOAD)
				throw new ArgumentException(String.Format("NEC payload of {0} bytes is over {1}", necPacket.Payload.Length, MAX_PAYLOAD));

			lock (_lock)
			{
				if (!_disposed)
				{
					int index = _queue.FindIndex(entry => entry.Key.Priority > necPacket.Priority);
					_queue.Insert(index < 0 ? _queue.Count : index, new KeyValuePair<NECPacket, int>(necPacket, Math.Max(retries, 0)));
					_queueEvent.Set();
					return necPacket;
				}
			}
			Fail(necPacket);
			return necPacket;
		}

		/// <summary>
		/// Stops the link; packets not yet acknowledged fail.
		/// </summary>
		public void Dispose()
		{
			List<KeyValuePair<NECPacket, int>> pending;
			lock (_lock)
			{
				if (_disposed)
					return;
				_disposed = true;
				pending = _queue;
				_queue = new List<KeyValuePair<NECPacket, int>>();
			}
			_serialIO.RxHandler = null;
			_serialIO.ErrorHandler = null;
			_queueEvent.Set();
			_ackEvent.Set();
			foreach (KeyValuePair<NECPacket, int> entry in pending)
				Fail(entry.Key);
		}

		#endregion

		#region Framing

		/// <summary>
		/// The frame for one packet.
		/// </summary>
		public static byte[] BuildFrame(byte control, byte sequence, MessageType messageType, byte[] payload)
		{
			byte[] frame = new byte[HEADER_LENGTH + payload.Length + 2];
			frame[0] = SOH;
			frame[1] = (byte)(payload.Length >> 8);
			frame[2] = (byte)payload.Length;
			frame[3] = control;
			frame[4] = sequence;
			frame[5] = (byte)messageType;
			Array.Copy(payload, 0, frame, HEADER_LENGTH, payload.Length);
			frame[frame.Length - 2] = Sum(frame, frame.Length - 2);
			frame[frame.Length - 1] = EOT;
			return frame;
		}

		private static byte Sum(IList<byte> bytes, int count)
		{
			byte sum = 0;
			for (int i = 0; i < count; i++)
				sum += bytes[i];
			return sum;
		}

		private void SerialRx(ISerialIO sender, byte[] data)
		{
			List<byte[]> frames = new List<byte[]>();
			lock (_lock)
			{
				// A partial frame left over from before a long pause is dropped rather than completed with new bytes.
				if (_rxBuffer.Count > 0 && (DateTime.UtcNow - _lastRxBytes).TotalMilliseconds > RetryTimeout)
				{
					_counters.FramingErrors++;
					_rxBuffer.Clear();
				}
				_lastRxBytes = DateTime.UtcNow;
				_rxBuffer.AddRange(data);

				while (_rxBuffer.Count > 0)
				{
					int start = _rxBuffer.IndexOf(SOH);
					if (start < 0)
					{
						_counters.FramingErrors++;
						_rxBuffer.Clear();
						break;
					}
					if (start > 0)
					{
						_counters.FramingErrors++;
						_rxBuffer.RemoveRange(0, start);
					}
					if (_rxBuffer.Count < HEADER_LENGTH)
						break;

					int length = (_rxBuffer[1] << 8) | _rxBuffer[2];
					if (length > MAX_PAYLOAD || _rxBuffer[3] > CONTROL_ACK)
					{
						_counters.FramingErrors++;
						_rxBuffer.RemoveAt(0);
						continue;
					}
					int frameLength = HEADER_LENGTH + length + 2;
					if (_rxBuffer.Count < frameLength)
						break;

					if (_rxBuffer[frameLength - 1] != EOT)
					{
						_counters.FramingErrors++;
						_rxBuffer.RemoveAt(0);
						continue;
					}
					if (_rxBuffer[frameLength - 2] != Sum(_rxBuffer, frameLength - 2))
					{
						_counters.ChecksumErrors++;
						_rxBuffer.RemoveAt(0);
						continue;
					}
					frames.Add(_rxBuffer.GetRange(0, frameLength).ToArray());
					_rxBuffer.RemoveRange(0, frameLength);
				}
			}

			foreach (byte[] frame in frames)
			{
				try
				{
					FrameReceived(frame);
				}
				catch (Exception ex)
				{
					_log.Error("Error handling a received NEC packet", ex);
				}
			}
		}

		private void FrameReceived(byte[] frame)
		{
			byte control = frame[3];
			byte sequence = frame[4];
			MessageType messageType = (MessageType)frame[5];
			byte[] payload = new byte[frame.Length - HEADER_LENGTH - 2];
			Array.Copy(frame, HEADER_LENGTH, payload, 0, payload.Length);

			LastPacketReceived = DateTime.UtcNow;
			HasCommsReceivedData = true;
			if (IsCommsInterrupted)
			{
				IsCommsInterrupted = false;
				Raise(OnCommsReconnected);
			}

			if (control == CONTROL_ACK)
			{
				lock (_lock)
				{
					_counters.AcksReceived++;
					if (_awaitingAck != null && _awaitingAck.Sequence == sequence && _awaitingAck.MessageType == messageType)
						_ackEvent.Set();
				}
				return;
			}

			bool duplicate;
			lock (_lock)
			{
				_counters.PacketsReceived++;
				DateTime now = DateTime.UtcNow;
				duplicate = sequence == _lastRxSequence && messageType == _lastRxType && (now - _lastRxDataTime).TotalMilliseconds <= 2 * RetryTimeout;
				if (duplicate)
					_counters.DuplicatesReceived++;
				_lastRxSequence = sequence;
				_lastRxType = messageType;
				_lastRxDataTime = now;
				_counters.AcksSent++;
			}
			Transmit(BuildFrame(CONTROL_ACK, sequence, messageType, new byte[0]));

			if (OnPacketSentOrRecieved != null)
				OnPacketSentOrRecieved(false);
			if (duplicate)
				return;

			NECPacket packet = new NECPacket(messageType, payload);
			packet.Sequence = sequence;
			bool handled = false;
			PacketHandler handler = PacketReceived;
			if (handler != null)
				handler(packet, ref handled);
		}

		private void SerialError(ISerialIO sender, Exception ex)
		{
			_log.Error("NEC serial link error", ex);
			SetInterrupted();
		}

		#endregion

		#region Sending

		private void SendLoop()
		{
			while (!_disposed)
			{
				KeyValuePair<NECPacket, int> entry;
				lock (_lock)
				{
					if (_queue.Count == 0)
						entry = new KeyValuePair<NECPacket, int>(null, 0);
					else
					{
						entry = _queue[0];
						_queue.RemoveAt(0);
						entry.Key.Sequence = _nextSequence;
						_nextSequence = (byte)(_nextSequence == 255 ? 1 : _nextSequence + 1);
						_awaitingAck = entry.Key;
						_ackEvent.Reset();
					}
				}
				if (entry.Key == null)
				{
					_queueEvent.WaitOne(1000);
					continue;
				}

				try
				{
					SendWithRetries(entry.Key, entry.Value);
				}
				catch (Exception ex)
				{
					_log.Error("Error sending a NEC packet", ex);
				}
				finally
				{
					lock (_lock)
						_awaitingAck = null;
				}
			}
		}

		private void SendWithRetries(NECPacket packet, int retries)
		{
			byte[] frame = BuildFrame(CONTROL_DATA, packet.Sequence, packet.MessageType, packet.Payload);
			for (int attempt = 0; attempt <= retries && !_disposed; attempt++)
			{
				lock (_lock)
				{
					if (attempt > 0)
						_counters.Retries++;
					_counters.PacketsSent++;
				}
				Transmit(frame);
				LastPacketSent = DateTime.UtcNow;
				if (OnPacketSentOrRecieved != null)
					OnPacketSentOrRecieved(true);

				if (_ackEvent.WaitOne(RetryTimeout) && !_disposed)
				{
					bool handled = false;
					PacketHandler handler = AckPacketReceived;
					if (handler != null)
						handler(packet, ref handled);
					if (packet.SentEvent != null)
						packet.SentEvent.Set();
					return;
				}
			}

			lock (_lock)
				_counters.SendFailures++;
			_log.WarnFormat("NEC packet {0} seq {1} was not acknowledged", packet.MessageType, packet.Sequence);
			if (!_disposed)
				SetInterrupted();
			Fail(packet);
		}

		private void Transmit(byte[] frame)
		{
			lock (_txLock)
				_serialIO.TxBytes(frame);
		}

		private static void Fail(NECPacket packet)
		{
			if (packet.TxFailEvent != null)
				packet.TxFailEvent.Set();
		}

		private void SetInterrupted()
		{
			if (!IsCommsInterrupted)
			{
				IsCommsInterrupted = true;
				Raise(OnCommsInterrupted);
			}
		}

		private static void Raise(CommsDelegate handler)
		{
			if (handler != null)
				handler();
		}

		#endregion
	}
}
