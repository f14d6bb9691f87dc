/*
 * Holds one answered question: its id, text, type, answer text and optional photo. It can nest a
 * further set of answered questions, so the answers form a tree with CachedAnsweredQuestions.
 */
using System;
using System.Diagnostics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    [DebuggerDisplay("Question: {Question} Answer: {QuestionAnswer}")]
    public class CachedAnswer
    {
        public int QuestionId { get; set; }
        public string Question { get; set; }
        public QuestionTypes QuestionType { get; set; }
        public string QuestionAnswer { get; set; }
        public byte[] Photo { get; set; }
        // may contain extra/sub-questions requiring answers
        public CachedAnsweredQuestions ConditionalAnsweredQuestions { get; set; }
    }
}
