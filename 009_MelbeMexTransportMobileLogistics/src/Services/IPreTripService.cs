/*
 * A contract for one set of trip questions, used for both pre-trip and post-trip. It holds the
 * question list, the driver's answers, a trip template with item answers, and cached template
 * answers, and SendAnswers submits them. Incorrect answers reuse the QuestionsAnswered delegate,
 * while QuestionsChanged passes whether the change is for pre-trip.
 */
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
    public delegate void QuestionsAnswered();
    public delegate void QuestionsChanged(bool isPreTrip);

    public interface IPreTripService
    {
        event QuestionsAnswered OnQuestionsAnswered;
        event QuestionsAnswered OnQuestionAnsweredIncorrectly;
        event QuestionsChanged OnQuestionsChanged;
        bool IsPreTrip { get; }
        bool IsPreTripQuestions { get; }
        QuestionList Questions { get; }
        AnsweredQuestions Answers { get; }
        void QuestionsAnsweredIncorrectly();
        void SendAnswers();
        List TripTemplate { get; }
        List<TripTemplateItemAnswer> TripTemplateAnswers { get; }
        List<CachedTripTemplateAnswer> CachedTripAnswers { get; }
        void ResetAnswers();
    }

}
