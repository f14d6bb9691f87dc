/*
 * Holds the answers given against one question list, plus a signature image, and converts them to
 * and from the binary wire format. Encode buffers the list id, the answer count, each answer and
 * the length-prefixed signature in a scratch stream. It then writes a version number and the body
 * length ahead of that body. Decode reads the same layout back and uses the length to skip any
 * trailing bytes it does not understand. EncodeSignatures is meant to run before Encode; it
 * compresses this signature and, recursively, those of conditional answer sets. The remaining
 * members keep the answer list keyed by question id, where several answers may share an id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
    /// <summary>
    /// Version 0 = Default
    /// </summary>
    public class AnsweredQuestions : IPacketEncode
    {
        private ListId _questionListId;
        private byte[] _signature;
        private List<Answer> _answers;
        /// <summary>
        /// Written as the header of every Encode; Decode reads the incoming version but discards
        /// it, so the body layout does not depend on it.
        /// </summary>
        private int _versionNumber = 1;
        
        /// <summary>
        /// Starts with an empty list id, an empty answer list and a zero-length signature, so
        /// Encode and Decode can be called straight away.
        /// </summary>
        public AnsweredQuestions()
        {
            _questionListId = new MelbeMex.Transport.GenericProtocol.Logistics.Lists.ListId();
            _answers = new List<Answer>();
            _signature = new byte[0];
        }

        /// <summary>
        /// Deep copy: the list id, every answer and the signature bytes are duplicated, so changing
        /// the copy leaves the source untouched. A null source signature becomes an empty array,
        /// while a null list id or answer list stays null here.
        /// </summary>
        public AnsweredQuestions(AnsweredQuestions answers)
        {
            if (answers._questionListId != null)
            {
                _questionListId = new ListId(answers._questionListId);
            }

            if (answers._answers != null)
            {
                _answers = new List<Answer>();
                foreach(Answer answer in answers._answers)
                {
                    _answers.Add(new Answer(answer));
                }
            }

            if (answers._signature != null)
            {
                _signature = new byte[answers._signature.Length];
                Array.Copy(answers._signature, this._signature, answers._signature.Length);
            }
            else
            {
                _signature = new byte[0];
            }
        }

        public ListId QuestionListId
        {
            get { return _questionListId; }
            set { _questionListId = value; }
        }

        public byte[] Signature
        {
            get { return _signature; }
            set { _signature = value; }
        }

        public List<Answer> Answers
        {
            get { return _answers; }
            set { _answers = value; }
        }

        public void Decode(byte[] data, ref int index)
        {
            BaseLayer.ReadMoreFlag(data, ref index); // Version number - Leave this off until we actually have a reason to use it
            int payloadLength = BaseLayer.ReadMoreFlag(data, ref index);
            // Bytes consumed are measured from this point, so the header itself does not count
            // against payloadLength.
            int originalIndex = index; // Get the index AFTER we have read in the version number and data length

            _questionListId.Decode(data, ref index);

            int numberOfAnswers = BaseLayer.Read2ByteInteger(data, ref index);
            // Decoding replaces the current answers rather than appending to them.
            _answers.Clear();
            for (int i = 0; i < numberOfAnswers; i++)
            {
                Answer answer = new Answer();
                answer.Decode(data, ref index);
                _answers.Add(answer);
            }

            // The same variable is reused here to hold the signature's byte count, which follows
            // the answers as a 2-byte length and then the raw bytes.
            numberOfAnswers = BaseLayer.Read2ByteInteger(data, ref index);
            _signature = new byte[numberOfAnswers];
            Array.Copy(data, index, this._signature, 0, numberOfAnswers);
            index += numberOfAnswers;

            // Skips bytes that a newer encoder may have appended, so the caller's index lands on
            // the next record. For example, with payloadLength 10 and 7 bytes consumed, the index
            // moves on by 3. If more was consumed than declared, nothing is adjusted.
            if (payloadLength > (index - originalIndex)) // If we have not decoded in the entire payload, increment our index by the difference
            {
                index += ((int)payloadLength - (index - originalIndex));
            }
        }

        /// <summary>
        /// The body is built in a scratch stream first because its length must be written before
        /// it.
        /// </summary>
        public void Encode(MemoryStream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                _questionListId.Encode(memory);

                BaseLayer.Write2ByteInteger(memory, _answers.Count);
                foreach (Answer answer in _answers)
                {
                    answer.Encode(memory);
                }

                // A null signature is written as length 0, so it decodes back as an empty array.
                if (_signature != null)
                {
                    BaseLayer.Write2ByteInteger(memory, _signature.Length);
                    if (_signature.Length > 0)
                    {
                        memory.Write(this._signature, 0, this._signature.Length);
                    }
                }
                else
                {
                    BaseLayer.Write2ByteInteger(memory, 0);
                }

                // Header order is version, then body length, then body, matching what Decode
                // reads.
                BaseLayer.WriteMoreFlag(stream, _versionNumber); // Write out the version number

                BaseLayer.WriteMoreFlag(stream, (int)memory.Length); // Write out the payload length

                BaseLayer.CopyStream(memory, stream); // Write out the data
            }
        }

        /// <summary>
        /// Readies the signature image of this set and of each conditional set for sending: the signature is
        /// GZip-compressed, since the wire gives it a 2-byte length. One already compressed is left as it is.
        /// </summary>
        public void EncodeSignatures()
        {
            // 0x1F 0x8B is the GZip header, so a signature that already starts with it is not
            // compressed twice. A one-byte signature cannot carry the header and is always
            // compressed.
            if (_signature != null && _signature.Length > 0 && !(_signature.Length > 1 && _signature[0] == 0x1F && _signature[1] == 0x8B))
            {
                using (MemoryStream memory = new MemoryStream())
                {
                    // The inner using disposes the GZipStream before ToArray, which flushes the
                    // final compressed block and trailer. Passing true keeps the memory stream
                    // open for that read.
                    using (var zip = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionMode.Compress, true))
                        zip.Write(_signature, 0, _signature.Length);
                    _signature = memory.ToArray();
                }
            }
            // Conditional answer sets carry signatures of their own, so the call recurses into
            // every answer that has one.
            if (_answers != null)
                foreach (Answer answer in _answers)
                    if (answer.ConditionalAnsweredQuestions != null)
                        answer.ConditionalAnsweredQuestions.EncodeSignatures();
        }

        public void ClearAnswers()
        {
            _answers.Clear();
            // The signature becomes null, not empty; Encode writes length 0 for it.
            _signature = null;
        }

        /// <summary>
        /// Matches are collected into a separate list first, because removing from _answers while
        /// enumerating it would throw.
        /// </summary>
        public void ClearAnswer(int questionId)
        {
            List<Answer> multiAnswers = GetMultiAnswers(questionId);
            foreach (Answer answer in multiAnswers)
            {
                _answers.Remove(answer);
            }
        }

        /// <summary>
        /// Replaces every answer for the question while keeping the position of the first one. With
        /// [q1, q5a, q2, q5b], setting q5 takes index 1, removes both q5 entries to give [q1, q2],
        /// then inserts to give [q1, q5, q2]. A question with no answer yet is appended at the end.
        /// </summary>
        public void SetAnswer(Answer answer)
        {
            Answer storedAnswer = GetAnswer(answer.QuestionId);
            if (storedAnswer != null)
            {
                int index = _answers.IndexOf(storedAnswer);
                ClearAnswer(answer.QuestionId);
                _answers.Insert(index, answer);
            }
            else
            {
                _answers.Add(answer);
            }
        }

        /// <summary>
        /// No duplicate check, so several answers can share one question id.
        /// </summary>
        public void AddMultiAnswer(Answer answer)
        {
            _answers.Add(answer);
        }

        /// <summary>
        /// Returns the first answer with a matching id, or null when there is none.
        /// </summary>
        public Answer GetAnswer(int questionId)
        {
            foreach (Answer answer in _answers)
            {
                if (answer.QuestionId == questionId)
                {
                    return answer;
                }
            }
            return null;
        }

        public List<Answer> GetMultiAnswers(int questionId)
        {
            List<Answer> multiChoiceAnswers = new List<Answer>();

            foreach (Answer answer in _answers)
            {
                if (answer.QuestionId == questionId)
                {
                    multiChoiceAnswers.Add(answer);
                }
            }

            return multiChoiceAnswers;
        }

        /// <summary>
        /// Removes only the first entry that List.Remove treats as equal to the given answer.
        /// </summary>
        public void RemoveMultiAnswer(Answer answer)
        {
            _answers.Remove(answer);
        }
    }
}
