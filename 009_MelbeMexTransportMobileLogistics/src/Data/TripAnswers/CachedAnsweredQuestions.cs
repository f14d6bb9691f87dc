/*
 * Groups the answers given for one version of a question list, with optional signature bytes.
 */
using System;
using System.Collections.Generic;

namespace MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers
{
    [Serializable]
    public class CachedAnsweredQuestions
    {
        public int QuestionListId { get; set; }
        public int QuestionListVersion { get; set; }
        public List<CachedAnswer> Answers { get; set; }
        public byte[] Signature { get; set; }
    }
}
