/*
 * Drives the screen where a driver starts, ends and back-dates breaks and non-driving work, on top
 * of a fatigue model taken from the shared logistics view model. The model is attached when
 * logistics state becomes Running and detached on NotRunning, and its events, like every change
 * made here, end in raising UpdateUIRequired. Break start time is stepped by minutes or hours and
 * clamped between GetMinimumTime and the current time, then handed to the model by BreakType. A
 * question flow runs alongside: AskQuestion consumes QuestionType and shows one question,
 * QuestionAnswered sets the next type, and the retrospective path ends in a start/end time form.
 * Edits to that form are clamped in QuestionsPropertyChanged and sent by DeclareRetroBreak, which
 * needs SetupQuestion to have subscribed first.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Fatigue;
using Android.Content;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using System.Linq;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class FatigueBreakViewModel : ViewModelBase
	{
		/// <summary>
		/// Set only through InitialiseFatigueModel and null while logistics is not running, which
		/// is why most members below fall back when it is missing.
		/// </summary>
		public FatigueModel FatigueModel { get; private set;}
		private readonly LogisticsViewModel _logisticsViewModel;
		/// <summary>
		/// Each value doubles as the QuestionItem id, so QuestionAnswered can cast the answer's id
		/// back to this enum; None means no question is pending.
		/// </summary>
		public enum FatigueBreakQuestions { None = 0, EndWhenNotComplete = 1,
												EndWhenMinimumNotComplete = 2, 
												EndWhenRequiredContinuousBreakNotComplete = 3,
												RetroBreakPeriod = 4,
												RetroBreakType = 5,
											    RetroBreakStartEndTime = 6};
		
		/// <summary>
		/// Answers and QuestionList hold the two-field start/end time form built by
		/// ResetAnswerValues; answers are stored as UTC strings and parsed back to local time.
		/// </summary>
		public AnsweredQuestions Answers { get; private set; }	
		public QuestionList QuestionList { get; private set; }	
		/// <summary>
		/// Options of the single list question currently shown; AskQuestion clears and rebuilds it
		/// on every call so stale options never carry over.
		/// </summary>
		public QuestionList StandaloneList { get; private set; }	


			/// <summary>
		/// Q Type when process completed or next button pressed
		/// </summary>
		public FatigueBreakQuestions QuestionType { get; set; }
		
		/// <summary>
		/// False when no model is attached; StartBreak does nothing while this is true.
		/// </summary>
		public bool IsVehicleAboveStartBreakSpeedLimit
		{
			get
			{
				if (FatigueModel == null) return false;
				return FatigueModel.IsVehicleAboveStartBreakSpeedLimit;
			}
		}

		/// <summary>
		/// Raised after start time, break state or model events change what the screen should show;
		/// checked for null before each raise since it may have no subscribers.
		/// </summary>
		public event Action UpdateUIRequired;

		/// <summary>
		/// Without a model the getter returns the current time and writes are dropped, so the
		/// stepping methods leave nothing stored.
		/// </summary>
		public DateTime BreakStartTime 
		{ 
			get 
			{ 
				if (FatigueModel == null) return DateTime.Now; 
				return FatigueModel.StartTime; 
			}
			set 
			{
				if (FatigueModel != null)
				{
					FatigueModel.StartTime = value;						
				}
			}
		}

		public bool DefaultStartBreakFromNow
		{
			get 
			{ 
				return ((FatigueModel != null) && FatigueModel.DefaultStartBreakFromNow);
			}
		}

		public DateTime VehicleStopTime
		{
			// Falls back to the current time when there is no model or the model has no recorded
			// stop time.
			get { return (FatigueModel == null || FatigueModel.VehicleStopTime == null)?(DateTime)DateTime.Now:(DateTime)FatigueModel.VehicleStopTime; }
			set
			{
				if (FatigueModel != null)
				{
					FatigueModel.VehicleStopTime = value;
				}
			}
		}

		/// <summary>
		/// Chooses between SetOnBreak and SetOnNonDrivingWork and changes the lower bound in
		/// GetMinimumTime; copied from the model on attach and overwritten when a driver still on
		/// break is reported.
		/// </summary>
		public BreakType BreakType { get; set; }
		
		/// <summary>
		/// When set, this is the earliest start allowed for non-driving work.
		/// </summary>
		public DateTime? LastNonDrivingWorkDeclared { get; set; }
		
		public int? RequiredBreakLength 
		{ 
			get 
			{ 
				if (FatigueModel == null) return null; 
				return FatigueModel.RequiredBreakLength; 
			}
		}
		public bool? RequiredBreakContinuous 
		{ 
			get 
			{ 
				if (FatigueModel == null) return null; 
				return FatigueModel.RequiredBreakContinuous; 
			}
		}
		public DateTime? RequiredBreakDue 
		{ 
			get 
			{ 
				if (FatigueModel == null) return null; 
				return FatigueModel.RequiredBreakDue; 
			}
		}
	    public int? MinimumBreakLength
        {
	        get
	        {
	            if (FatigueModel != null)
	            {
                    return FatigueModel.MinimumBreakLength;
	            }
	            return null;
	        }
	    }


	    /// <summary>
	    /// Counts as complete when there is no requirement (length null or zero, or no due time).
	    /// With fatigue enabled it is complete once elapsed minutes reach the required length, or
	    /// while the due time is still ahead. Example: length 30, start 10:00, now 10:20: 20 &lt;
	    /// 30, but if due is 11:00 the result is true; with due 10:15 it is false. A requirement
	    /// with fatigue disabled gives false.
	    /// </summary>
	    public bool IsBreakCompleted
		{
			get 
			{
                if (RequiredBreakLength != null && RequiredBreakLength != 0 && RequiredBreakDue != null)
				{
					if (FatigueModel.FatigueEnabled)
					{
						double totalMinutes = (DateTime.Now - BreakStartTime).TotalMinutes;
					
						if (totalMinutes >= RequiredBreakLength) return true;

						if (DateTime.Now < RequiredBreakDue) return true;

						return false;
					}
					else
					{
						return false;
					}
				}
				return true;
			}
		}

        public bool FatigueEnabled
        {
            get { return FatigueModel != null && FatigueModel.FatigueEnabled; }
        }

		/// <summary>
		/// A minimum of zero means there is no minimum, so it is complete. Otherwise, with fatigue
		/// enabled, elapsed minutes are compared to the minimum: minimum 15, start 10:00, now 10:14
		/// gives false. With fatigue disabled the result is false.
		/// </summary>
		public bool IsMinimumBreakComplete
		{
			get 
			{
				if (FatigueModel.MinimumBreakLength != 0)
				{
					if (FatigueModel.FatigueEnabled)
					{
						TimeSpan ts = DateTime.Now - BreakStartTime;
						return (ts.TotalMinutes >= MinimumBreakLength);
					}
					else
					{
						return false;
					}
				}

				return true;
			}
		}
		/// <summary>
		/// Only a continuous requirement with a non-zero length can make this false, and that
		/// happens while elapsed minutes are below the length; FatigueEnabled is not consulted
		/// here.
		/// </summary>
		public bool IsRequiredContinuousBreakComplete
		{
			get 
			{
				if (RequiredBreakContinuous == true)
				{
					if (RequiredBreakLength != null && RequiredBreakLength != 0)
					{
						double totalMinutes = (DateTime.Now - BreakStartTime).TotalMinutes;
					
						if (totalMinutes < (double)RequiredBreakLength) return false;

						return true;
					}
				}
				return true;
			}
		}

		public bool IsOnBreak
		{
			get 
			{ 
				if (FatigueModel == null) return false; 
				return FatigueModel.IsOnBreak;
			}
		}

		public bool IsOnVehicleUsageRest
		{
			get 
			{ 
				if (FatigueModel == null) return false; 
				return FatigueModel.IsOnVehicleUsageRest;
			}
		}

		/// <summary>
		/// Grades the minutes left until the required break is due: below 0 is Breach, under 10 is
		/// Warning, under 60 is Notice, otherwise None. Example: due 10:45, now 10:00 leaves 45
		/// minutes, which gives Notice. With fatigue disabled or no due time the state is None.
		/// </summary>
		public FatigueState FatigueState
		{
			get 
			{
				if (FatigueModel != null && FatigueModel.FatigueEnabled)
				{
					if (RequiredBreakDue != null)
					{
						TimeSpan timeUntilDue = RequiredBreakDue.Value - DateTime.Now;
						if (timeUntilDue.TotalMinutes < 0) return FatigueState.Breach;
						if (timeUntilDue.TotalMinutes < 10) return FatigueState.Warning;
						if (timeUntilDue.TotalMinutes < 60) return FatigueState.Notice;
						return FatigueState.None;
					}
				}
				return FatigueState.None;
			}
		}

		

		/// <summary>
		/// Subscribes before checking state so later Running/NotRunning changes are caught; if
		/// logistics is already running the model is attached now. The "as" cast yields null for
		/// any other model type, leaving the view model detached.
		/// </summary>
		public FatigueBreakViewModel()
		{		
			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

			if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
			{
				_log.Debug("initialise Fatigue model");
				InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);					
			}
		}

		public void RequiredBreakDurationComplete()
		{
			if (FatigueModel != null) FatigueModel.RequiredBreakDurationComplete();
		}

		/// <summary>
		/// Steps of zero or less become one minute. The time moves only while it is before now and
		/// is clamped at now, so it never lies in the future: start 10:58:30, now 10:59, step 1
		/// gives 10:59:30, which is clamped to 10:59. The UI event is raised even when nothing
		/// moved.
		/// </summary>
		public void MinuteUp(int minutes = 1)
		{
			if (minutes < 1) minutes = 1;

			DateTime now = DateTime.Now;
			if (BreakStartTime < now)
			{
				BreakStartTime = BreakStartTime.AddMinutes(minutes);

				if (BreakStartTime > now)
				{
					BreakStartTime = now;
				}
			}

			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}	
		}

		/// <summary>
		/// Moves back only while above the lower bound from GetMinimumTime and clamps to it; unlike
		/// MinuteUp, the UI event is raised only when a move happened.
		/// </summary>
		public void MinuteDown(int minutes = 1)
		{
			if (minutes < 1) minutes = 1;
			DateTime minimumTime = GetMinimumTime();
			if (minimumTime < BreakStartTime)
			{
				BreakStartTime = BreakStartTime.AddMinutes(minutes*-1);

				if (BreakStartTime < minimumTime)
				{
					BreakStartTime = minimumTime;
				}
				
				if (UpdateUIRequired != null)
				{
					UpdateUIRequired();
				}	
			}

		}

		/// <summary>
		/// Same as MinuteUp with a one-hour step: start 9:30 with now 10:00 gives 10:30, which is
		/// clamped to 10:00.
		/// </summary>
		public void HourUp()
		{
			DateTime now = DateTime.Now;
			if (BreakStartTime < now)
			{
				BreakStartTime = BreakStartTime.AddHours(1);

				if (BreakStartTime > now)
				{
					BreakStartTime = now;
				}
			}

			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}	
		}

		/// <summary>
		/// One-hour step back, clamped to GetMinimumTime; raises the UI event whether or not the
		/// time moved.
		/// </summary>
		public void HourDown()
		{
			DateTime minimumTime = GetMinimumTime();

			if (minimumTime < BreakStartTime)
			{
				BreakStartTime = BreakStartTime.AddHours(-1);

				if (BreakStartTime < minimumTime)
				{
					BreakStartTime = minimumTime;
				}
			}

			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}	
		}

		/// <summary>
		/// Earliest start the driver may pick. With fatigue disabled it is the vehicle stop time
		/// for every break type. For non-driving work it is the last declared work time, else one
		/// day before driver login, else one day before now; for any other type it is the vehicle
		/// stop time, which is now when unknown.
		/// </summary>
		private DateTime GetMinimumTime()
		{
			if (!FatigueModel.FatigueEnabled)
			{
				return VehicleStopTime;
			}

			DateTime minimumTime;
			if (BreakType == BreakType.NonDrivingWork)
			{
			    if (LastNonDrivingWorkDeclared != null)
                    minimumTime = LastNonDrivingWorkDeclared.Value;
                else if (FatigueModel.DriverLoginTime != null)
                    minimumTime = FatigueModel.DriverLoginTime.Value.AddDays(-1);
                else
                    minimumTime = DateTime.Now.AddDays(-1);
			}
			else
			{
				minimumTime = VehicleStopTime;
			}
            return minimumTime;
		}

		/// <summary>
		/// Passes the chosen start time to the model according to BreakType; other break types send
		/// nothing but still refresh the UI.
		/// </summary>
		public void StartBreak()
		{
			if (IsVehicleAboveStartBreakSpeedLimit) return;

			if (FatigueModel != null)
			{
				switch (BreakType)
				{
					case BreakType.Break:
						FatigueModel.SetOnBreak(true, BreakStartTime);
						break;
					
					case BreakType.NonDrivingWork:
						FatigueModel.SetOnNonDrivingWork(true, BreakStartTime);
						break;
				}

				if (UpdateUIRequired != null)
				{
					UpdateUIRequired();
				}
			}
		}

		public void EndBreak()
		{
			if (FatigueModel != null)
			{
                // Both are reset before the model call so the next break's default and lower bound
                // (GetMinimumTime for Break) start from this end moment, one second ahead of now.
                VehicleStopTime = DateTime.Now.AddSeconds(1);
                BreakStartTime = VehicleStopTime;

				// The end is reported with the current time, not BreakStartTime.
				switch (BreakType)
				{
					case BreakType.Break:
						FatigueModel.SetOnBreak(false, DateTime.Now);
						break;
					
					case BreakType.NonDrivingWork:
						FatigueModel.SetOnNonDrivingWork(false, DateTime.Now);
						break;
				}
								
				if (UpdateUIRequired != null)
				{
					UpdateUIRequired();
				}
			}
		}

		/// <summary>
		/// Reads and clears QuestionType so a pending question is shown once; QuestionAnswered may
		/// set the next type, and showing it needs another call to this method.
		/// </summary>
		public void AskQuestion()
		{
			// Locality controls how dates in question text and list items are formatted.
			var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

			FatigueBreakQuestions type = QuestionType;
			QuestionType = FatigueBreakQuestions.None;
			bool disableNextButton = false;
		
			QuestionItem question = null;
			StandaloneList = null;
			string title = null;
		
			switch (type)
			{
				case FatigueBreakQuestions.EndWhenNotComplete:
					question = new QuestionItem((int) type,
						@"Please turn the vehicle off immediately.  You have not rested for the required time.  If you drive the vehicle, you are in breach of fatigue laws.  Do you wish to stop the break?",
						QuestionTypes.Option);
					title = "Drive Fatigued";
					break;

				case FatigueBreakQuestions.EndWhenMinimumNotComplete:
					// The wording depends on whether work or a break is being stopped; the minimum
					// length is shown through the model's long break text.
					string followingText = BreakType == BreakType.NonDrivingWork
                                           ? "The minimum work period allowed is {0}. If you stop work now, this work period may not be recorded. Do you wish to stop work?"
                                           : "The minimum break allowed is {0}. If you stop break now, this break may not be recorded. Do you wish to stop break?";

					question = new QuestionItem((int)type, String.Format(followingText,
					FatigueModel.GetBreakTextLong((int)MinimumBreakLength)), QuestionTypes.Option);
					title = (BreakType == BreakType.NonDrivingWork)?"Stop Work":"Stop Break?";
					break;

				case FatigueBreakQuestions.EndWhenRequiredContinuousBreakNotComplete:
					string nextBreakDueText;
					// A due time today shows only hour and minute; any other day includes the
					// date.
					if (RequiredBreakDue.Value.Date == DateTime.Today)
					{
						 nextBreakDueText = RequiredBreakDue.Value.ToLocalString(locality, DateTimeFormatType.HourMinute);
					}
					else
					{
						 nextBreakDueText = RequiredBreakDue.Value.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute);
					}
						
					string followingText2 = String.Format("Your next break is {0} continuous break. If you stop break now, you will still need to start {0} continuous break by {1}. Do you wish to stop break?",
						FatigueModel.GetBreakTextLong((int)RequiredBreakLength),
						nextBreakDueText);    
	
					question = new QuestionItem((int)type, followingText2, QuestionTypes.Option);
					title = "Stop Break?";
					break;

				case FatigueBreakQuestions.RetroBreakPeriod:
					// The snapshot is kept so the selected id can later be found in the same list
					// the driver saw; an empty snapshot shows an empty list with Next disabled.
					_selectedStationaryPeriodIDList = FatigueModel.CurrentStationaryPeriods.ToList();
					title = "Stationary Period";
					if (_selectedStationaryPeriodIDList == null || _selectedStationaryPeriodIDList.Count == 0)
					{
						disableNextButton = true;
						question = new QuestionItem((int)type, "No stationary period", QuestionTypes.List);
						StandaloneList = new QuestionList();
					}
					else
					{	
						question = new QuestionItem((int)type, "Select stationary period", QuestionTypes.List);
						StandaloneList = new QuestionList();
						// Each item's id is the period id; a period still open shows "Now" as its
						// end.
						StandaloneList.ListItems.AddRange(_selectedStationaryPeriodIDList.Select(p => new ListItem()
						{
							ItemId = p.Id,
							Name = string.Format("{0} - {1}", 
							                     p.StartTime.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute),
							                     p.EndTime != null ? p.EndTime.Value.ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute) : "Now")
						}));
					}
					break;

				case FatigueBreakQuestions.RetroBreakType:
					question = new QuestionItem((int)type, "Select break type", QuestionTypes.List);
					StandaloneList = new QuestionList();
					// Item ids are the numeric BreakType values, which QuestionAnswered parses
					// back into a BreakType.
					StandaloneList.ListItems.Add(new ListItem() { ItemId = (int)(BreakType.NonDrivingWork), Name = "Retro Non Driving Work"});					
                    StandaloneList.ListItems.Add(new ListItem() { ItemId = (int)BreakType.Break, Name = "Retro Break"});
                    StandaloneList.ListItems.Add(new ListItem() { ItemId = (int)BreakType.Drive, Name = "Driving" });					
                    title = "Retrospective Break Type";
					break;

				// Nothing is asked here; the time form was already loaded by ResetAnswerValues
				// when this type was set.
				case FatigueBreakQuestions.RetroBreakStartEndTime:
					break;
			}

			if (question != null)
			{
				// The answer comes back through QuestionAnswered with the enum value as its
				// question id.
				var questionTag = new QuestionTag(question, null, 1)
				{
					QuestionTitle = title,
					StandaloneQuestionList = StandaloneList,
					DisableNextButton = disableNextButton
				};

				ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(questionTag, QuestionAnswered);
			}
		}

		/// <summary>
		/// A new answer set is tied to the current QuestionList id; with no list the answers are
		/// cleared to null.
		/// </summary>
		private void ResetAnswers()
		{
			if (QuestionList != null)
			{
				Answers = new AnsweredQuestions();
				Answers.QuestionListId = QuestionList.Id;
			}
			else
			{
				Answers = null; 
			}
		}

		/// <summary>
		/// Detaches handlers from the old model before swapping, so a re-attach never doubles
		/// subscriptions or leaves handlers on a detached model. A new model supplies BreakType,
		/// then OnFatigueModelUpdate validates the start time and refreshes the UI.
		/// </summary>
		private void InitialiseFatigueModel(FatigueModel model)
		{
			if (FatigueModel != null)
			{
				FatigueModel.OnDriverBreaksUpdated -= FatigueModel_OnDriverBreaksUpdated;
				FatigueModel.OnVehicleStationaryChanged -= FatigueModel_OnVehicleStationaryChanged;
				FatigueModel.OnStopBreak -= OnFatigueModelUpdate;
				FatigueModel.OnNewDriverStillOnBreak -= FatigueModel_OnNewDriverStillOnBreak;
			}

			FatigueModel = model;

			if (FatigueModel != null)
			{
				FatigueModel.OnDriverBreaksUpdated += FatigueModel_OnDriverBreaksUpdated;
				FatigueModel.OnVehicleStationaryChanged += FatigueModel_OnVehicleStationaryChanged;
				FatigueModel.OnStopBreak += OnFatigueModelUpdate;
				FatigueModel.OnNewDriverStillOnBreak += FatigueModel_OnNewDriverStillOnBreak;

				BreakType = FatigueModel.FatigueBreakType;
				OnFatigueModelUpdate();
			}
		}


		/// <summary>
		/// A report with no break type leaves the current BreakType unchanged.
		/// </summary>
		void FatigueModel_OnNewDriverStillOnBreak(FatigueDriverOnBreak driverOnBreak)
		{
			if (driverOnBreak.BreakType != null)
			{
				BreakType = driverOnBreak.BreakType.Value;
			}
		}

		private void FatigueModel_OnVehicleStationaryChanged()
		{
			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}
		}

		private void FatigueModel_OnDriverBreaksUpdated(List<DriverBreak> breaks)
		{
			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}
		}


		/// <summary>
		/// Only CurrentLogisticsState matters: Running attaches the current model (re-attaching if
		/// already attached), NotRunning detaches, and any other state leaves things as they are.
		/// </summary>
		void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			_log.DebugFormat("prop changed event {0}", args.PropertyName);

			if (args.PropertyName.Equals("CurrentLogisticsState"))
			{
				if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				{
					_log.Debug("initialise Fatigue model");
					InitialiseFatigueModel(_logisticsViewModel.Logistics.FatigueModel as FatigueModel);					
				}
				else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotRunning)
				{
					_log.Debug("initialise Fatigue model to null");
					InitialiseFatigueModel(null);					
				}
			}
		}

		private void OnFatigueModelUpdate()
		{
			ValidateStartTime();

			if (UpdateUIRequired != null)
			{
				UpdateUIRequired();
			}
		}

		/// <summary>
		/// Applies only before a break has started and when the type is Break; it clamps the start
		/// into the range from GetMinimumTime to now and raises the UI event when it changed.
		/// Example: vehicle stopped at 10:05 with start 10:00 gives 10:05.
		/// </summary>
		internal void ValidateStartTime()
		{
			if (!IsOnBreak && BreakType == BreakType.Break)
			{
				//validate the start time on a driver break job
				DateTime minimumTime = this.GetMinimumTime();
				DateTime maximumTime = DateTime.Now;
				if (BreakStartTime < minimumTime)
				{
					BreakStartTime = minimumTime;
					if (UpdateUIRequired != null)
					{
						UpdateUIRequired();
					}
				}
				else if (BreakStartTime > maximumTime)
				{
					BreakStartTime = maximumTime;
					if (UpdateUIRequired != null)
					{
						UpdateUIRequired();
					}
				}
			}
		}

		#region I retro
		/// <summary>
		/// The duration texts take three zero-padded fields, so 1, 5, 9 renders as "01:05:09"; the
		/// no-GPS variants take a single start time.
		/// </summary>
		public const string FINISH_BREAK_TEXT = "You have been on break for {0:D2}:{1:D2}:{2:D2}";
		public const string FINISH_BREAK_TEXT_NO_GPS = "You started break on {0}";
		public const string FINISH_WORK_TEXT = "You have been on non driving work for {0:D2}:{1:D2}:{2:D2}";
		public const string FINISH_WORK_TEXT_NO_GPS = "You started non driving work on {0}";
		/// <summary>
		/// State of the retrospective flow kept between answers; CurrentStartTime and
		/// CurrentEndTime are local times that the answers round-trip as UTC strings.
		/// </summary>
		private int _selectedStationaryPeriodID = 0;
        private List<FatigueStationaryPeriod> _selectedStationaryPeriodIDList = null;
		private FatigueStationaryPeriod _selectedStationaryPeriod = null;
		private int _selectedBreakTypeID = 0;
		private BreakType _selectedBreakType = BreakType.Break;
		private DateTime CurrentStartTime;
		private DateTime CurrentEndTime;
		#endregion
		/// <summary>
		/// For the three end-break questions, "Y" ends the break, updates the status bar and sends
		/// a break-end event through the "Mcc" comms service; any other answer keeps the break
		/// running.
		/// </summary>
		private void QuestionAnswered(Answer a)
		{
			switch ((FatigueBreakViewModel.FatigueBreakQuestions)a.QuestionId)
			{
				case FatigueBreakQuestions.EndWhenNotComplete:
				case FatigueBreakQuestions.EndWhenMinimumNotComplete:
				case FatigueBreakQuestions.EndWhenRequiredContinuousBreakNotComplete:
					if (a.QuestionAnswer.Equals("Y"))
					{
						EndBreak();
						ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Break Ended", true);
						((MelbeMex.Sys.Services.ServicesList.Instance["Mcc"])as Services.Comms.InterfaceCommsService).DataHandler.SendBreakEvent(BreakEventType.BreakEnd);						
					}

					QuestionType = FatigueBreakQuestions.None;
					break;
				
				case FatigueBreakQuestions.RetroBreakPeriod:
					// Only a positive numeric id is accepted; it is looked up in the snapshot
					// taken in AskQuestion. An open period ends now, an end before the start is
					// raised to the start, and seconds are dropped, so 10:04:37 becomes 10:04:00.
					if ((!String.IsNullOrWhiteSpace(a.QuestionAnswer)) && int.TryParse(a.QuestionAnswer, out _selectedStationaryPeriodID) && _selectedStationaryPeriodID > 0)
					{
							_selectedStationaryPeriod = _selectedStationaryPeriodIDList.Find(n => n.Id == _selectedStationaryPeriodID);
                                DateTime startTime = _selectedStationaryPeriod.StartTime;
                                DateTime endTime = _selectedStationaryPeriod.EndTime ?? DateTime.Now;
								if (endTime < startTime) endTime = startTime;
								
								CurrentStartTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, 0);
								CurrentEndTime = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, 0);

								// Reloads the time form with these values before the start/end
								// step is set.
								ResetAnswerValues();

								QuestionType = FatigueBreakQuestions.RetroBreakStartEndTime;
					}
					else
					{
							_selectedStationaryPeriodID = 0;
							_selectedStationaryPeriod = null;
					}
					break;
				
				// A Drive answer skips period selection and defaults to the last 15 minutes,
				// truncated to whole minutes; other types go on to choose a stationary period. A
				// non-numeric answer leaves QuestionType at None.
				case FatigueBreakQuestions.RetroBreakType:
					if ((!String.IsNullOrWhiteSpace(a.QuestionAnswer)) && int.TryParse(a.QuestionAnswer, out _selectedBreakTypeID))
					{
                        _selectedBreakType = (BreakType)(byte)_selectedBreakTypeID;
						if(_selectedBreakType == BreakType.Drive)
						{
							_selectedStationaryPeriodID = 0;
							_selectedStationaryPeriod = null;
							
							DateTime startTime = DateTime.Now.AddMinutes(-15.0);
							DateTime endTime = DateTime.Now;
							
							CurrentStartTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, startTime.Minute, 0);
							CurrentEndTime = new DateTime(endTime.Year, endTime.Month, endTime.Day, endTime.Hour, endTime.Minute, 0);

							ResetAnswerValues();
							QuestionType = FatigueBreakQuestions.RetroBreakStartEndTime;
						}
						else
						{
							QuestionType = FatigueBreakQuestions.RetroBreakPeriod;			
						}
					}
					break;
			}
		}

		/// <summary>
		/// Must run before the retrospective flow so form edits and save reach this view model; the
		/// subscription is removed on save or cancel.
		/// </summary>
		public void SetupQuestion()
		{
			QuestionType = FatigueBreakQuestions.None;
			ResetAnswerValues();
			ServiceContainer.Resolve<QuestionsViewModel>().PropertyChanged += QuestionsPropertyChanged;
		}

		/// <summary>
		/// Builds a two-date form with ids 1 (start) and 2 (end), seeds the answers from the
		/// current times as UTC strings and loads it into the shared QuestionsViewModel. The save
		/// label follows the selected type, defaulting to the break label.
		/// </summary>
		private void ResetAnswerValues()
		{
			QuestionList list = new QuestionList();
			list.ListItems.Add(new QuestionItem(1, "Start Time", QuestionTypes.Date));			
			list.ListItems.Add(new QuestionItem(2, "End Time", QuestionTypes.Date));
			QuestionList = list;
			ResetAnswers();
			Answers.ClearAnswers();
			Answers.Answers.Add(new Answer(1, CurrentStartTime.ToUniversalTime().ToString()));
			Answers.Answers.Add(new Answer(2, CurrentEndTime.ToUniversalTime().ToString()));
            Answers.QuestionListId = list.Id;
            var model = ServiceContainer.Resolve<QuestionsViewModel>();
            model.InitialiseNewQuestions(QuestionList, Answers, true, false, true);
            model.QuestionTitle = "Select Start End Time";

			switch (_selectedBreakType)
			{
				case BreakType.NonDrivingWork:
					model.SaveButtonName = "Send\nRetro Work";
					break;

				case BreakType.Drive:
					model.SaveButtonName = "Send\nRetro Driving";
					break;
				
				default:
					model.SaveButtonName = "Send\nRetro Break";
					break;
			}
			
		}
		
		/// <summary>
		/// On each edit the answers are parsed back to local time and clamped, then written back.
		/// Drive may not start more than 24 hours ago or end after now. Otherwise the start may not
		/// precede the stationary start (for non-driving work, 24 hours before it), and start and
		/// end may not pass the stationary end. Example: period 10:00–11:00 with 09:30–11:20
		/// becomes 10:00–11:00.
		/// </summary>
		private void QuestionsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			var model = ServiceContainer.Resolve<QuestionsViewModel>();
			if (args.PropertyName.Equals("QuestionChanged"))
			{
                DateTime startTime1 = DateTime.Parse(Answers.Answers[0].QuestionAnswer);
                DateTime endTime1 = DateTime.Parse(Answers.Answers[1].QuestionAnswer);
                DateTime startTime = startTime1.ToLocalTime();
                DateTime endTime = endTime1.ToLocalTime();

				// The end is lifted to the start before the other limits are applied.
				if (startTime > endTime)
                    endTime = startTime;

				if (_selectedBreakType == BreakType.Drive)
				{
					if (startTime < DateTime.Now.AddHours(-24)) startTime = DateTime.Now.AddHours(-24);	
					if (endTime > DateTime.Now) endTime = DateTime.Now;	
				}
				else
				{				
					// The period is looked up again so its minute-truncated bounds can be compared
					// with the edited times.
					_selectedStationaryPeriod = _selectedStationaryPeriodIDList.Find(n => n.Id == _selectedStationaryPeriodID);				
					DateTime selectedStationaryStartTime = _selectedStationaryPeriod.StartTime;
				    selectedStationaryStartTime = new DateTime(selectedStationaryStartTime.Year, selectedStationaryStartTime.Month, selectedStationaryStartTime.Day, selectedStationaryStartTime.Hour,
				                                              selectedStationaryStartTime.Minute, 0);
                    DateTime selectedStationaryEndTime = _selectedStationaryPeriod.EndTime ?? DateTime.Now;
				    selectedStationaryEndTime = new DateTime(selectedStationaryEndTime.Year, selectedStationaryEndTime.Month, selectedStationaryEndTime.Day, selectedStationaryEndTime.Hour,
				                                              selectedStationaryEndTime.Minute, 0);

					if (_selectedBreakType == BreakType.NonDrivingWork)
					{
                        if (startTime < selectedStationaryStartTime.AddHours(-24))
							startTime = selectedStationaryStartTime.AddHours(-24);
					}
					else
					{
						if (startTime < selectedStationaryStartTime)
							startTime = selectedStationaryStartTime;
					}
					
					if (startTime > selectedStationaryEndTime) startTime = selectedStationaryEndTime;
					
					if (endTime > selectedStationaryEndTime) endTime = selectedStationaryEndTime;					
				}

				CurrentStartTime = startTime;
				CurrentEndTime = endTime;
				Answers.Answers[0].QuestionAnswer = CurrentStartTime.ToUniversalTime().ToString();
				Answers.Answers[1].QuestionAnswer = CurrentEndTime.ToUniversalTime().ToString();				
			}
			else if (args.PropertyName.Equals("SavePressed"))
			{
				// Unsubscribing first means later property changes from the shared model no longer
				// reach this flow.
				model.PropertyChanged -= QuestionsPropertyChanged;
				DeclareRetroBreak(_selectedBreakType);
			}
			else if (args.PropertyName.Equals("CancelQuestionsPressed"))
			{
				model.PropertyChanged -= QuestionsPropertyChanged;
			}
			else if (args.PropertyName.Equals("NonWizardQuestionFinished"))
			{
				// Takes both answers when present; otherwise the form is rebuilt from the current
				// times.
				if ((Answers.Answers.Count == 2) && !String.IsNullOrWhiteSpace(Answers.Answers[0].QuestionAnswer) && !String.IsNullOrWhiteSpace(Answers.Answers[1].QuestionAnswer))
				{
					CurrentStartTime = DateTime.Parse(Answers.Answers[0].QuestionAnswer).ToLocalTime();
					CurrentEndTime = DateTime.Parse(Answers.Answers[1].QuestionAnswer).ToLocalTime();
				}
				else
				{
					ResetAnswerValues();
				}
			}
		}
		
		/// <summary>
		/// A reversed range is collapsed to zero length before it is sent. The selected stationary
		/// period is marked sent and saved once; a Drive declaration has no period, so nothing is
		/// marked.
		/// </summary>
		private void DeclareRetroBreak(BreakType type)
		{
			if (CurrentEndTime < CurrentStartTime)
				CurrentEndTime = CurrentStartTime;
			
			FatigueModel.UpdateRetroBreakTimeOnInterface(CurrentStartTime, CurrentEndTime, type);
			
			if (_selectedStationaryPeriod != null && !_selectedStationaryPeriod.Sent)
			{
				_selectedStationaryPeriod.Sent = true;
				_selectedStationaryPeriod.Save();
			}
		}
		#region log
		/// <summary>
		/// One logger shared by all instances.
		/// </summary>
		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(FatigueBreakViewModel));
		#endregion
	}
}
