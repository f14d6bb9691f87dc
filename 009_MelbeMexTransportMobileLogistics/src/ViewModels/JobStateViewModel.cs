/*
 * Shows the running logistics session's job states and lets the user change the current one
 * through a single-choice question. The view model keeps a JobStateModel, which it binds when
 * LogisticsViewModel reports Running and releases on NotRunning. When the user picks a state, that
 * state is written back to the model by its list position. The model's change event is passed on
 * to this class's own OnJobStateChanged.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class JobStateViewModel : ViewModelBase
    {
        /// <summary>
        /// The numeric value of Change, 0, is the question id that comes back with the answer.
        /// </summary>
        public enum JobStateQuestions
        {
            Change
        }

		readonly LogisticsViewModel _logisticsViewModel;
                  
		public event CurrentJobStateChanged OnJobStateChanged;
		JobStateModel _jobStateModel;

		/// <summary>
		/// JobStates and CurrentState read the model directly, so they need logistics to be
		/// Running. Until then _jobStateModel is null.
		/// </summary>
		public List<JobState> JobStates { get { return _jobStateModel.JobStates; } }

		public JobState CurrentState
		{
			get { return _jobStateModel.CurrentState; } 
			set { _jobStateModel.CurrentState = value; }
		}

        public JobStateViewModel()
        {
			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

			// The model is only bound here when logistics is already running. Otherwise it is
			// bound later, when the PropertyChanged handler sees the state change.
			if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
			{
				_jobStateModel = _logisticsViewModel.Logistics.JobStateModel as JobStateModel;
				InitialiseModel(_logisticsViewModel.Logistics.JobStateModel as JobStateModel);
			} 
        }

		/// <summary>
		/// Finds the current state by comparing names and returns its position. With states A, B
		/// and C and current B, it returns 1. If no name matches, the loop ends on the last index,
		/// 2. An empty list gives -1.
		/// </summary>
		public int GetCurrentStateIndex()
		{
			var index = -1;
            
			foreach(var st in _jobStateModel.JobStates)
			{
				index++;

				if(st.Name == _jobStateModel.CurrentState.Name)
				{
					break;
				}
			}

			return index;
		}

		public void AskSingleQuestion(JobStateQuestions questionType)
		{
			QuestionItem question = null;
			string title = null;
			string questionText = null;
			OnAdditionalValidationRequired onAdditionalValidation = null;
			QuestionList questionList = null;
			var hideDecimalPoint = false;


			if (questionType == JobStateQuestions.Change)
			{
				title = "NEW JOB STATE";
				questionText = "Please choose the new Job State";
				// The question id comes from the enum value, so SingleQuestionAnswered can tell
				// which question was answered.
				question = new QuestionItem((int)questionType, questionText, QuestionTypes.TYPE_LIST_CHOICE_SINGLE);
				questionList = GetJobStates();
			}

			if (question != null)
			{
				var tag = new QuestionTag(question) {QuestionTitle = title};
				tag.AdditionalValidationRequired = onAdditionalValidation;
				tag.StandaloneQuestionList = questionList;
				tag.HideDecimalPoint = hideDecimalPoint;

				var questionViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
				questionViewModel.AnswerSingleQuestion(tag, SingleQuestionAnswered);
			}
		}

		void SingleQuestionAnswered(Answer answer)
		{
			var answerType = (JobStateQuestions)answer.QuestionId;

			if (answerType == JobStateQuestions.Change)
			{
                // The answer is parsed as the list position that GetJobStates used as the ListItem
                // id. Setting CurrentState passes the chosen state on to the model.
                int chosenStateIndex = int.Parse(answer.QuestionAnswer);
                this.CurrentState = _jobStateModel.JobStates[chosenStateIndex];
			}
		}

		QuestionList GetJobStates()
		{
			var jobStateList = new QuestionList();

			try
			{
				// Ids run from 0 in list order, so they match the indexes into
				// _jobStateModel.JobStates.
				var index = 0;

				foreach(var state in _jobStateModel.JobStates)
				{
					jobStateList.ListItems.Add(new ListItem(index, state.Name));
					index++;
				}

				return jobStateList;
			}
			catch
			{
				return jobStateList;
			}
		}

		void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			// Only CurrentLogisticsState changes are handled, and states other than Running and
			// NotRunning leave the binding unchanged.
			if (args.PropertyName.Equals("CurrentLogisticsState")) {
				if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				{
					this.InitialiseModel(_logisticsViewModel.Logistics.JobStateModel as JobStateModel);
				}
				else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotRunning)
				{		
					this.InitialiseModel(null);
				}
			}
		}

        void InitialiseModel(JobStateModel model)
        {
            // The old model is unhooked first, so it no longer raises this view model's event.
            // Passing the same model twice therefore leaves a single subscription.
            if (_jobStateModel != null)
            {
                _jobStateModel.OnJobStateChanged -= Model_OnJobStateChanged;
            }

            _jobStateModel = model;

            if (_jobStateModel != null)
            {
                _jobStateModel.OnJobStateChanged += Model_OnJobStateChanged;
            }
        }

        void Model_OnJobStateChanged(JobState currentState)
        {
            if (OnJobStateChanged != null)
            {
                // The model's current state is forwarded, not the argument the event passed in.
                OnJobStateChanged(_jobStateModel.CurrentState);
            }
        }
  	}
}
