using System;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// Identifies a unit: by unit id (version 1 packets, hardware unknown) or by serial number and hardware type.
	/// </summary>
	public class UnitKey
	{
		private readonly int _unitId;
		private readonly long _serialNumber;
		private readonly HardwareType _hardware;

		public UnitKey(int unitId)
		{
			_unitId = unitId;
			_hardware = HardwareType.Unknown;
		}

		/// <summary>
		/// Keeps the serial number even for HardwareType.Unknown, while ToString then shows the
		/// unit id, 0.
		/// </summary>
		public UnitKey(long serialNumber, HardwareType hardware)
		{
			_serialNumber = serialNumber;
			_hardware = hardware;
		}

		public UnitKey(DeviceLayer packet) : this(packet.UnitId, packet.SerialNumber, packet.Hardware)
		{
		}

		public UnitKey(IMccPacket packet) : this(packet.UnitId, packet.SerialNumber, packet.Hardware)
		{
		}

		private UnitKey(int unitId, long serialNumber, HardwareType hardware)
		{
			// Only one of unit id and serial number is kept, chosen by hardware type, so keys from
			// the same unit compare equal whatever the other field holds.
			if (hardware == HardwareType.Unknown)
				_unitId = unitId;
			else
				_serialNumber = serialNumber;
			_hardware = hardware;
		}

		public int UnitId
		{
			get { return _unitId; }
		}

		public long SerialNumber
		{
			get { return _serialNumber; }
		}

		public HardwareType Hardware
		{
			get { return _hardware; }
		}

		public override bool Equals(object obj)
		{
			UnitKey other = obj as UnitKey;
			return !ReferenceEquals(other, null) && other._unitId == _unitId && other._serialNumber == _serialNumber && other._hardware == _hardware;
		}

		public override int GetHashCode()
		{
			// Uses every field Equals compares, so equal keys always give equal hash codes.
			return _unitId ^ _serialNumber.GetHashCode() ^ ((int)_hardware << 24);
		}

		public static bool operator ==(UnitKey k1, UnitKey k2)
		{
			// Two nulls are equal; a null and a key never are.
			return ReferenceEquals(k1, null) ? ReferenceEquals(k2, null) : k1.Equals(k2);
		}

		public static bool operator !=(UnitKey k1, UnitKey k2)
		{
			return !(k1 == k2);
		}

		public override string ToString()
		{
			if (_hardware == HardwareType.Unknown)
				return _unitId.ToString();
			return String.Format("{0}:{1}", _serialNumber, _hardware);
		}
	}
}
