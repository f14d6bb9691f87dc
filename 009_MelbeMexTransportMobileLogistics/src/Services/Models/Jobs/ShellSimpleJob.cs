/*
 * Tracks the question list named by the first action of a job's first leg, when that action is a
 * QuestionAction. GetLists clears the stored id and list, looks the list up through FindList with
 * ListAdded as the handler for added lists, and then raises OnQuestionListsUpdated. ListAdded
 * stores a matching QuestionList when one is delivered and raises the event again. IsListUsed
 * reports whether a given list id is this job's question list.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs
{
    public class ShellSimpleJob : ShellJob
    {
        public delegate void QuestionListUpdated(ShellSimpleJob job);

        static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ShellSimpleJob));

        ListId _questionsId;
        QuestionList _questions;

        public QuestionList Questions { get { return _questions; } }

        public event QuestionListUpdated OnQuestionListsUpdated;

        public ShellSimpleJob() 
        {
            // The id (-1, -1) stands for no question list, so IsListUsed and ListAdded only match
            // once GetLists has recorded a real id.
            _questionsId = new ListId(-1, -1);
        }

        public ShellSimpleJob(IJob job) : base(job)
        {
            _questionsId = new ListId(-1, -1);
        }

        public override void GetLists()
        {
            _questionsId = new ListId(-1, -1);
            _questions = null;

            if (Job.LegsCount > 0 && 
                Job[0].ActionsCount > 0)
            {
                var action = Job[0][0] as QuestionAction;
                // Only ids above zero count; an id of zero or less leaves the job without a
                // question list.
                if (action != null &&
                    action.QuestionListId.Id > 0)
                {
                    _questionsId = action.QuestionListId;

                    // The cast gives null when the found list is not a QuestionList, and the id
                    // stays recorded so ListAdded can still accept it.
                    _questions = FindList(_questionsId, ListAdded) as QuestionList;
                }
            }

            // Raised even when nothing was found, so subscribers also see the list reset to null.
            SafeQuestionListsUpdated();
        }

        #region ListHelper
        public override void IsListUsed(ListId listId, ref bool isBeingUsed)
        {
            // A flag that is already true is never cleared; it is only set when the id matches.
            if (isBeingUsed) return;

            if (_questionsId.Equals(listId))
            {
                isBeingUsed = true;
                return;
            }
        }
        #endregion

        #region IJob private methods

        void ListAdded(IList list)
        {
            QuestionList questionList = list as QuestionList;
            // Lists of another type, or with an id other than the one GetLists recorded, are
            // ignored.
            if (questionList != null && _questionsId.Equals(list.Id))
            {
                _log.DebugFormat("list {0}, {1} added is simple jobs {2} question list", list.Id.Id, list.Id.Version, Job.DispatchId);

                _questions = questionList;

                SafeQuestionListsUpdated();
            }
        }

        void SafeQuestionListsUpdated()
        {
            // Skips raising when there are no subscribers, avoiding a call on a null delegate.
            if (OnQuestionListsUpdated != null) OnQuestionListsUpdated(this);
        }
        #endregion
    }
}
