using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace MelbeMex.Transport.GenericProtocol
{
	/// <summary>
	/// This class represent a communication layer that can encode to byte
	/// array and decode byte array to itself
	/// </summary>
	public class DeviceLayer : BaseLayer
	{
		// keep alive packet
		public static int KEEP_ALIVE_TYPE = 1;
		/// <summary>
		/// For keep-alive packets, start and acknowledge are told apart by the UnitId value, not by
		/// Type.
		/// </summary>
		public static int KEEP_ALIVE_START = 0;
		public static int KEEP_ALIVE_ACK = 1;

		private byte _deviceFlags;
		private int _unitId;
		private Int64 _serialNumber;
		private HardwareType _hardwareType;
		private IDeviceLayerEncrypter _encrypter;
		
		public int UnitId
		{
			get { return _unitId; }
			set { _unitId = value; }
		}

		public Int64 SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		public HardwareType Hardware
		{
			get { return _hardwareType; }
			set { _hardwareType = value; }
		}

		public bool StandardDeviceFlag
		{
			get { return IsDeviceFlagOn(DeviceFlags.Standard); }
			set { SetDeviceFlag(DeviceFlags.Standard, value); }
		}

		public bool Md5HashDeviceFlag
		{
			get { return IsDeviceFlagOn(DeviceFlags.Md5Hash); }
			set { SetDeviceFlag(DeviceFlags.Md5Hash, value); }
		}

		public bool EncryptedDataWithImeiKeyDeviceFlag
		{
			get { return IsDeviceFlagOn(DeviceFlags.EncryptedDataWithImeiKey); }
			set { SetDeviceFlag(DeviceFlags.EncryptedDataWithImeiKey, value); }
		}

		public IDeviceLayerEncrypter Encrypter
		{
			get { return _encrypter; }
			set { _encrypter = value; }
		}

		/// <summary>
		/// Get the segments contained in the data
		/// </summary>
		public virtual List<SegmentLayer> Segments
		{
			get
			{
				// Each read decodes Data again into a new list, so changes to the returned
				// segments are not kept unless they are assigned back.
				List<SegmentLayer> segments = new List<SegmentLayer>();

				byte[] payload = this.Data;
				if(payload == null)
					return segments;

				// if this is encrypted, we need to decrypt it
				if(this.EncryptedDataWithImeiKeyDeviceFlag)
				{
					if(_encrypter == null)
						throw new Exception("Data is encrypted, no IDeviceLayerEncrypter provided");
					// The decryption key is chosen by _unitId.
					payload = _encrypter.UnencryptData(_unitId, this.Data);
				}
				
				int index = 0;
				byte[] innerPayload = payload;
				while(index < payload.Length)
				{
					SegmentLayer segment = new SegmentLayer();
					// Decode returns the bytes it consumed. The remainder is copied to a fresh
					// array so that the next segment starts at index 0.
					index += segment.Decode(innerPayload);	// decode the segment
			
					// create another bit of data from the points containing the remainder of the packet
					innerPayload = new byte[payload.Length - index];
					Array.Copy(payload, index, innerPayload, 0, innerPayload.Length);

					// add the segment to the existing segments as we found one
					segments.Add(segment);
				}

				return segments;
			}

			set
			{
				// This check runs before anything is written, so Data is left unchanged when it
				// fails.
				if(this.EncryptedDataWithImeiKeyDeviceFlag && _encrypter == null)
					throw new Exception("Data is encrypted, no IDeviceLayerEncrypter provided");

				// write the segments to the byte array
				using (MemoryStream dataStream = new MemoryStream())
				{
					foreach (SegmentLayer segment in value)
					{
						// write the segment data to the main array
						byte[] buffer = segment.GetBytes();
						dataStream.Write(buffer, 0, buffer.Length);
					}

					// encrypt it
					if(this.EncryptedDataWithImeiKeyDeviceFlag)
						this.Data = _encrypter.EncryptData(_unitId, dataStream.ToArray());
					else
						this.Data = dataStream.ToArray();

					dataStream.Close();
				}
			}
		}


		/// <summary>
		/// Every device packet starts with byte 2, and new instances default to version 2.
		/// </summary>
		public DeviceLayer() : base(2)
		{
			this.Version = 2;
			_hardwareType = HardwareType.Unknown;
		}


		/// <summary>
		/// Turns itself into an byte array
		/// </summary>
		/// <returns>A byte array with all the information contained</returns>
		public override byte[] GetBytes()
		{
			// If this is a keep alive packet then we can use version 1 as it is more compact
			if (this.Type == KEEP_ALIVE_TYPE)
			{
				this.Version = 1;
			}
			else if (_hardwareType == HardwareType.Unknown && this.Version > 1)
				this.Version = 1;
			else if (_hardwareType != HardwareType.Unknown && this.Version == 1)
				this.Version = 2;

			byte[] packet;
			using (MemoryStream stream = new MemoryStream())
			{
				// write the header
				stream.WriteByte(this.StartOfPacket);						// Start of Packet Delimiter
				WriteMoreFlag(stream, this.Type);							// Type
				stream.WriteByte((byte)this.Version);						// Version
				// The length counts only Data. The MD5 hash and the checksum that follow are not
				// included.
				WriteMoreFlag(stream, this.Length);							// Length
				if (this.Version == 1)
					Write4ByteInteger(stream, _unitId);						// Unit ID
				else
				{
					WriteLong(stream, _serialNumber);						// Serial Number (same as Unit ID in Version 2)
					stream.WriteByte((byte)_hardwareType);					// Hardware Type
				}
				stream.WriteByte(_deviceFlags);								// Device Flags

				// write the data
				if(this.Data != null)
					stream.Write(this.Data, 0, this.Length);				// Packet Data

				// write a hash key of the data if the flag is on
				if(this.Md5HashDeviceFlag)
				{
					// write the Md5 hash
					byte[] md5Hash = CreateMd5Hash();
					stream.Write(md5Hash, 0, md5Hash.Length);
				}

				// CHECKSUM
				byte[] packetData = stream.ToArray();
				// The checksum covers every byte before it, including the start byte, and is
				// appended last.
				byte checksum = CalculateCheckSum(packetData, 0, packetData.Length);
				stream.WriteByte(checksum); 
				packet = stream.ToArray();
			}

			return packet;
		}


		/// <summary>s
		/// Converts the byte array to this object's data
		/// </summary>
		/// <param name="payload">The data to use to set this object's data from</param>
		public override int Decode(byte[] payload)
		{
			try
			{
				int startIndex = 0;

				// START OF PACKET
				if(payload[startIndex++] != this.StartOfPacket)
					throw new Exception("Segment start of packet is incorrect");
				
				// TYPE
				this.Type = ReadMoreFlag(payload, ref startIndex);
				
				// VERSION
				this.Version = payload[startIndex++];

				// LENGTH
				int dataLength = ReadMoreFlag(payload, ref startIndex);

				// UNIT ID
				if(this.Version <= 1)
				{
					_unitId = Read4ByteInteger(payload, ref startIndex);
					_serialNumber = default(Int64);
					_hardwareType = HardwareType.Unknown;
				}
				else
				{
					// Version 2 carries no unit id on the wire, so it is reset to 0.
					_unitId = 0;
					_serialNumber = ReadLong(payload, ref startIndex);
					_hardwareType = (HardwareType)payload[startIndex++];
				}

				// DEVICE FLAGS
				_deviceFlags = payload[startIndex++];

				// DATA
				if(payload.Length < startIndex + dataLength)
					throw new Exception(String.Format("packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}", 
						payload.Length, startIndex, dataLength));
				byte[] dataBits = new byte[dataLength];
				Array.Copy(payload, startIndex, dataBits, 0, dataLength);
				this.Data = dataBits;
				startIndex += dataLength;
			  
				// MD5 HASH
				if(this.Md5HashDeviceFlag)
				{
					// extract the key
					const int md5KeyLength = 16;
					if(payload.Length < startIndex + md5KeyLength)
						throw new Exception(String.Format("packet is not long enough. Packet Length = {0}, start of data {1}, data length {2}", 
							payload.Length, startIndex, md5KeyLength));
					byte[] md5Hash = new byte[md5KeyLength];
					Array.Copy(payload, startIndex, md5Hash, 0, md5KeyLength);

					// create the md5 hash
					byte[] hashCode = CreateMd5Hash();
					if(md5Hash.Length != hashCode.Length)
						throw new Exception("hash key's length different");
					for(int index=0;index<md5Hash.Length;++index)
					{
						if(md5Hash[index] != hashCode[index])
							throw new Exception("hash key is invalid");
					}
					startIndex += md5KeyLength;
				}

				// CHECKSUM
				byte checksum = this.CalculateCheckSum(payload, 0, startIndex);
				// The payload needs one byte beyond the data, or the optional hash, for the
				// checksum. Otherwise the read throws and is wrapped below.
				if(payload[startIndex] != checksum)
					throw new Exception(String.Format("Checksum failed. expected {0}, read {1}", checksum, payload[startIndex]));
				startIndex++;

				// return the number of bytes processed
				return startIndex;
			}
			catch(Exception ex)
			{
				// Every failure is rethrown with one message, and the cause is kept as the inner
				// exception.
				throw new Exception("Unable to read device layer", ex);
			}
		}

		/// <summary>
		/// Creates a key that uniquely identifies the unit from the unit id and hardware type
		/// </summary>
		public UnitKey CreateUnitKey()
		{
			return new UnitKey(this);
		}
		

		private bool IsDeviceFlagOn(DeviceFlags flag)
		{
			if((_deviceFlags & (byte)flag) != 0)
				return true;
			return false;
		}

		private void SetDeviceFlag(DeviceFlags flag, bool on)
		{
			if(on)
				_deviceFlags |= (byte)flag;
			else
				_deviceFlags &= (byte)~flag;
		}

		private byte[] CreateMd5Hash()
		{
			// create the md5 hash
			MD5 md5Form = new MD5CryptoServiceProvider();
			byte[] hash = md5Form.ComputeHash(this.Data);
			return hash;
		}

		/// <summary>
		/// Creates a default keep alive packet
		/// </summary>
		public static DeviceLayer CreateKeepAlivePacket()
		{
			// Hardware stays Unknown here, so GetBytes sends version 1 and the UnitId marker is
			// actually written.
			return new DeviceLayer() { Type = DeviceLayer.KEEP_ALIVE_TYPE, UnitId = DeviceLayer.KEEP_ALIVE_START };
		}

		public static DeviceLayer CreateKeepAliveAckPacket()
		{
			return new DeviceLayer() { Type = DeviceLayer.KEEP_ALIVE_TYPE, UnitId = DeviceLayer.KEEP_ALIVE_ACK };
		}
	}
}
