using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.DefectReport
{
	/// <summary>
	/// A question with its answer as text for display, as the base sends it with a defect or incident.
	/// Wire form: version, length, question, question type, answer lines, photos.
	/// </summary>
	public class DisplayAnswer : IPacketEncode
	{
		private const int _versionNumber = 1;

		private string _question = string.Empty;
		public string Question { get { return _question; } set { _question = value; } }

		private QuestionTypes _questionType;
		public QuestionTypes QuestionType { get { return _questionType; } set { _questionType = value; } }

		private string[] _answer = new string[0];
		/// <summary>
		/// A null array is stored as an empty one, so Encode can always write its count.
		/// </summary>
		public string[] Answer { get { return _answer; } set { _answer = value ?? new string[0]; } }

		private List<byte[]> _photos = new List<byte[]>();
		public List<byte[]> Photos { get { return _photos; } set { _photos = value ?? new List<byte[]>(); } }

		public void Decode(byte[] data, ref int index)
		{
			// The version number is read and not checked.
			BaseLayer.ReadMoreFlag(data, ref index);
			// Byte count of everything after it; used below to skip fields this reader does not
			// know.
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			_question = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			// The question type is a single byte.
			_questionType = (QuestionTypes)data[index++];
			_answer = new string[BaseLayer.ReadMoreFlag(data, ref index)];
			for (int i = 0; i < _answer.Length; i++)
				_answer[i] = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
			int photos = BaseLayer.ReadMoreFlag(data, ref index);
			_photos = new List<byte[]>();
			for (int i = 0; i < photos; i++)
			{
				// Each photo is a MoreFlag length followed by that many raw bytes.
				byte[] photo = new byte[BaseLayer.ReadMoreFlag(data, ref index)];
				Array.Copy(data, index, photo, 0, photo.Length);
				index += photo.Length;
				_photos.Add(photo);
			}
			int parsedLength = index - start;
			// Skips unread bytes so the next item starts at the right place; a length shorter than
			// what was parsed leaves the index where parsing ended.
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public void Encode(MemoryStream stream)
		{
			// The body is built separately first because its byte length must precede it on the
			// wire.
			using (MemoryStream payload = new MemoryStream())
			{
				BaseLayer.WriteString(payload, _question, BaseLayer.MessageForwardStringOptions);
				payload.WriteByte((byte)_questionType);
				BaseLayer.WriteMoreFlag(payload, _answer.Length);
				foreach (string line in _answer)
					BaseLayer.WriteString(payload, line, BaseLayer.MessageForwardStringOptions);
				BaseLayer.WriteMoreFlag(payload, _photos.Count);
				foreach (byte[] photo in _photos)
				{
					BaseLayer.WriteMoreFlag(payload, photo.Length);
					payload.Write(photo, 0, photo.Length);
				}

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}
