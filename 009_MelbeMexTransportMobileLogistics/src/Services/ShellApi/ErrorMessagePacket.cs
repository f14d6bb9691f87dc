/*
 * Error response segment type 0x00 that carries the command it refers to and a message string. The
 * command is written first as a more-flag integer, then the message, and DecodeData restores both
 * from Data in that order.
 */
using System;
using System.IO;
using System.Text;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.ShellApi
{
	public class ErrorMessagePacket : SegmentLayer
	{
		private int _command;
		private string _message;

		public int Command
		{
			get { return _command; }
			set { _command = value; }
		}

		public string Message
		{
			get { return _message; }
			set { _message = value; }
		}

		public ErrorMessagePacket()
		{
			Version = 1;
			Type    = 0x00;
			_message = string.Empty;
		}

		/// <summary>
		/// Throws unless the segment Type is 0x00; the message defaults to empty before decoding
		/// replaces it.
		/// </summary>
		public ErrorMessagePacket(SegmentLayer segment) 
		{
			if(segment.Type != 0x00)
			{
				throw new Exception(string.Format("Can only create a segment of type {0}, not {1}",  ShellApiResponseTypes.ErrorMessage, segment.Type));
			}

			Version = segment.Version;
			Type    = 0x00;
			_message = string.Empty;
			Data    = segment.Data;
			DecodeData();
		}

		public override byte[] GetBytes()
		{
			var dataStream = new MemoryStream();
			// Command is written as a plain int with no enum cast, and it is read back the same
			// way.
			WriteMoreFlag(dataStream, _command);
			WriteString(dataStream, _message, 18);

			Data = dataStream.ToArray();
			dataStream.Close();
			return base.GetBytes();
		}

		public override int Decode(byte[] payload)
		{
			var count = base.Decode(payload);

			DecodeData();
			return count;
		}

		private void DecodeData()
		{
			var payloadIndex = 0;
			_command = ReadMoreFlag(Data, ref payloadIndex);
			_message = ReadString(Data, ref payloadIndex, 18);
		}
	}
}
