/*
 * Drives a bus job in the mobile logistics app. It tracks the logistics state's status, jobs and
 * print models, and follows the jobs model's current ShellBusJob through its stop, passenger,
 * stop-selection and address events, which it turns into property-change notifications. Adding a
 * passenger is a chain of steps. StartAddPassenger asks for a ticket type, or skips straight to
 * the fare when there is no ticket list. Each answer adds to Tickets and records the next step in
 * QuestionToAsk without asking it. TransactionComplete then writes the collected tickets to the
 * job as passengers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Bus;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
	public class BusJobViewModel : ViewModelBase
	{
		private LogisticsViewModel _logisticsViewModel;
		private JobsModel _jobsModel;
		private IStatusModel _statusModel;
		private ShellBusJob _busJob;
		private ShellBusJob _currentJob;
		private IListItem _selectedTicketType;
		private BusPrintModel _busPrintModel;

		#region Questions

		public enum BusJobQuestions
		{
			None = -1,
			StopName = 0,
			StopAddress = 1,
			SelectTicketType = 2,
			SelectFare = 3,
			SelectStop = 4,
			TransactionSummary = 5
		};

		/// <summary>
		/// Only records the next step of the add-passenger chain. None means no step is pending,
		/// and CurrentStopChanged cancels the open question when it isn't None.
		/// </summary>
		public BusJobQuestions QuestionToAsk { get; set; }

		public ShellBusJob BusJob
		{
			get { return _busJob; }
			set
			{
				_busJob = value;
				ShowLegWhichIsNotCurrentLeg = null;
			}
		}

		/// <summary>
		/// Null means the current stop is the leg shown. Assigning BusJob resets it.
		/// </summary>
		public ILeg ShowLegWhichIsNotCurrentLeg { get; set; }

		public string Currency
		{
			get
			{
				if (_statusModel != null)
				{
					return CurrencyLabel.GetCurrencyLabel(_statusModel.CurrencySetting);
				}
				// Falls back to dollars when no status model is loaded, that is whenever the state
				// is not Running.
				return CurrencyLabel.GetCurrencyLabel(Services.Models.Currency.Dollar);
			}
		}

		public List<Ticket> Tickets = new List<Ticket>();

		/// <summary>
		/// This getter has a side effect. When no job is current, it makes BusJob the current job
		/// and returns true. Otherwise it is true only if the current job has BusJob's DispatchId.
		/// It needs _jobsModel and BusJob set.
		/// </summary>
		private bool CheckIfCurrentJob
		{
			get
			{
				if (_jobsModel.CurrentJob == null)
				{
					_jobsModel.CurrentJob = BusJob;
					return true;
				}
				if (_jobsModel.CurrentJob.Job.DispatchId == BusJob.Job.DispatchId)
				{
					return true;
				}
				return false;
			}
		}

		public decimal NewTicketTotal
		{
			get
			{
				// With fares 2.50 ×1 and 4.00 ×2 the total is 2.50 + 8.00 = 10.50.
				return Tickets.Sum(t => t.SubTotal);
			}
		}

		public BusPrintModel PrintModel { get { return _busPrintModel; } }

		#endregion --- Questions

		public BusJobViewModel()
		{
			QuestionToAsk = BusJobQuestions.None;

			_logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
			_logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
			InitialiseModel();
		}

		#region Questions

		public void AskSingleQuestion(BusJobQuestions jobQuestionType)
		{
			// QuestionToAsk is cleared before any new question, so a stale pending step is not
			// left behind.
			QuestionToAsk = BusJobQuestions.None;

			QuestionItem questionToAsk = null;
			string questionTitle = null;
			QuestionList questionList = null;
			bool isHideDecimalPoint = false;

			switch (jobQuestionType)
			{
				case BusJobQuestions.StopName:
					questionTitle = "Stop Name";
					questionToAsk = new QuestionItem((int)jobQuestionType, "What is the stop's name?", QuestionTypes.FreeText);
					break;

				case BusJobQuestions.StopAddress:
					questionTitle = "Stop Address";
					questionToAsk = new QuestionItem((int)jobQuestionType, "What is the stop's address?", QuestionTypes.FreeText);
					break;

				case BusJobQuestions.SelectTicketType:
					if(BusJob.TicketsList != null)
					{
						questionTitle = "Add Passenger";
						questionToAsk = new QuestionItem((int) jobQuestionType, "Please select the ticket type?",
							QuestionTypes.List);

						questionList = new QuestionList();
						questionList.ListItems.AddRange(BusJob.TicketsList.ListItems);
					}
					else
					{
						// With no ticket list the fare is recorded as type -1 "Unknown", because
						// _selectedTicketType is cleared before going on to the fare.
						_selectedTicketType = null;
						AskSingleQuestion(BusJobQuestions.SelectFare);
					}
					break;

				case BusJobQuestions.SelectFare:
					questionTitle = "Add Passenger";
					questionToAsk = new QuestionItem((int)jobQuestionType, "Please enter the fare?", QuestionTypes.IntegersOnly);
					isHideDecimalPoint = false;
					break;

				case BusJobQuestions.SelectStop:
					questionTitle = "Select Stop";
					questionToAsk = new QuestionItem((int)jobQuestionType, "Please select a stop to add new passengers to?", QuestionTypes.List);

					questionList = new QuestionList();

					foreach (ILeg leg in BusJob.Job)
					{
						// The leg id is the list item id; the SelectStop answer parses it back to
						// find the leg.
						questionList.ListItems.Add(new ListItem(leg.LegId, $"{leg.Location.Name}\n{leg.Location.Address}"));
					}
					break;
			}

			if (questionToAsk != null)
			{
				var questionTag = new QuestionTag(questionToAsk)
				{
					QuestionTitle = questionTitle,
					StandaloneQuestionList = questionList,
					HideDecimalPoint = isHideDecimalPoint
				};

				var qvm = ServiceContainer.Resolve<QuestionsViewModel>();
				qvm.AnswerSingleQuestion(questionTag, SingleQuestionAnswered);
			}
		}

		public bool Arrived()
		{
			if (CheckIfCurrentJob)
			{
				if (ShowLegWhichIsNotCurrentLeg != null)
				{
					// The shown leg is captured first because CurrentStopChanged sets the property
					// to null if CompleteCurrentStop raises OnCurrentStopChanged.
					ILeg shownLeg = ShowLegWhichIsNotCurrentLeg;
					BusJob.CompleteCurrentStop();
					BusJob.ManualArriveAtLeg(shownLeg);
				}
				else
				{
					BusJob.ManualArriveAtLeg(BusJob.CurrentStop);
				}
				return true;
			}
			return false;
		}

		public void StartAddPassenger()
		{
			if (CheckIfCurrentJob)
			{
				// When the job can create stops, a new stop is made at the last GPS fix unless
				// that fix already lies within an existing stop's area. Without GPS it throws
				// instead.
				if (BusJob.CanCreateStops)
				{
					if (_logisticsViewModel.Logistics.Gps != null)
					{
						GpsLocation gpsLocation = _logisticsViewModel.Logistics.Gps.LastLocation;
						if (!BusJob.IsWithinStopsArea(gpsLocation))
						{
							BusJob.CreateNewStop(gpsLocation);
						}
					}
					else
					{
						throw new Exception("Can't create new stop without GPS");
					}
				}
				// Tickets from an earlier, unfinished add are dropped before the ticket-type
				// question starts a new one.
				Tickets.Clear();
				AskSingleQuestion(BusJobQuestions.SelectTicketType);
				return;
			}
			throw new Exception("Can't add passenger");
		}

		public void ShowLeg(ILeg leg)
		{
			if (BusJob != null)
			{
				// Showing the current stop again clears the field, keeping null as the only way to
				// mean "current stop".
				if (BusJob.CurrentStop == null || BusJob.CurrentStop.LegId != leg.LegId)
				{
					ShowLegWhichIsNotCurrentLeg = leg;
				}
				else
				{
					ShowLegWhichIsNotCurrentLeg = null;
				}
			}
		}

		public void TransactionComplete()
		{
			foreach (var add in Tickets)
			{
				// Each ticket becomes Quantity separate passengers. For example, quantity 3 at
				// fare 2.50 gives three AddManualPassenger calls with 2.5f.
				for (var i = add.Quantity; i > 0; i--)
				{
					BusJob.AddManualPassenger(add.TicketTypeID, (float)add.Fare);
				}
			}
			Tickets.Clear();
		}

		public void PrintPayinSlip()
		{
			// _busPrintModel is null unless the state is Running, so calling this at any other
			// time throws NullReferenceException.
			_busPrintModel.Print();
		}

		#endregion

		private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			if (args.PropertyName.Equals("CurrentLogisticsState"))
			{
				if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
				{
					InitialiseModel();
				}
				else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Ended)
				{
					// InitialiseModel reads the state itself, so on Ended it clears the models
					// rather than loading them.
					InitialiseModel();
				}
			}
		}

		private void InitialiseModel()
		{
			// Old handlers are detached before the models are replaced, so repeated state changes
			// don't stack subscriptions.
			if (_jobsModel != null)
			{
				_jobsModel.OnCurrentJobChanged -= CurrentJobChanged;
			}

			if (_busPrintModel != null)
			{
				_busPrintModel.OnModelUpdated -= BusPrintModel_OnModelUpdated;
			}

			if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
			{
				_statusModel = _logisticsViewModel.Logistics.StatusModel;
				_jobsModel = _logisticsViewModel.Logistics.JobsModel as JobsModel;
				_busPrintModel = _logisticsViewModel.Logistics.BusPrintModel;
			}
			else
			{
				_statusModel = null;
				_jobsModel = null;
				_busPrintModel = null;
			}

			if (_jobsModel != null)
			{
				_jobsModel.OnCurrentJobChanged += CurrentJobChanged;
				// Called once immediately so BusJob matches whatever job is already current.
				CurrentJobChanged(_jobsModel);
			}

			if (_busPrintModel != null)
			{
				_busPrintModel.OnModelUpdated += BusPrintModel_OnModelUpdated;
			}
		}

		private void BusPrintModel_OnModelUpdated(BusPrintModel model)
		{
			OnPropertyChanged("BusPrintModelUpdated");
		}

		private void CurrentJobChanged(JobsModel jobsModel)
		{
			if (_currentJob != null)
			{
				_currentJob.OnCurrentStopChanged -= CurrentStopChanged;
				_currentJob.OnDriverSelectStop -= DriverSelectStop;
				_currentJob.OnPassengerAdded -= PassengerAdded;
				_currentJob.OnAddressLookupFinished -= AddressLookupFinished;
			}

			// If the new current job is not a ShellBusJob, _currentJob becomes null and BusJob
			// keeps its previous value.
			_currentJob = jobsModel.CurrentJob as ShellBusJob;

			if (_currentJob != null)
			{
				_currentJob.OnCurrentStopChanged += CurrentStopChanged;
				_currentJob.OnDriverSelectStop += DriverSelectStop;
				_currentJob.OnPassengerAdded += PassengerAdded;
				_currentJob.OnAddressLookupFinished += AddressLookupFinished;

				BusJob = _currentJob;
			}
		}

		private void SingleQuestionAnswered(Answer a)
		{
			var showLeg = ShowLegWhichIsNotCurrentLeg;

			if (showLeg == null)
			{
				// Answers apply to the leg the user is viewing, which is the current stop when no
				// other leg is shown.
				showLeg = BusJob.CurrentStop;
			}
			switch ((BusJobQuestions)a.QuestionId)
			{
				case BusJobQuestions.StopName:
					showLeg.Title = a.QuestionAnswer;
					showLeg.Location.Name = a.QuestionAnswer;
					BusJob.SaveUpdatedLegInfo(showLeg);
					break;

				case BusJobQuestions.StopAddress:
					showLeg.Location.Address = a.QuestionAnswer;
					BusJob.SaveUpdatedLegInfo(showLeg);
					break;

				case BusJobQuestions.SelectTicketType:
					// The answer is the chosen item's id as text; int.Parse throws on non-numeric
					// text, and Find returns null when no item matches.
					_selectedTicketType = BusJob.TicketsList.ListItems.Find(x => x.ItemId == int.Parse(a.QuestionAnswer));
					QuestionToAsk = BusJobQuestions.SelectFare;
					break;

				case BusJobQuestions.SelectFare:
					// decimal.Parse reads the keypad's point with the invariant culture and throws
					// on empty or non-numeric input.
					var fare = decimal.Parse(a.QuestionAnswer, System.Globalization.CultureInfo.InvariantCulture);
					if (_selectedTicketType == null)
					{
						Tickets.Add(new Ticket(-1, fare, "Unknown"));
					}
					else
					{
						Tickets.Add(new Ticket(_selectedTicketType.ItemId, fare, _selectedTicketType.Name));
					}

					QuestionToAsk = BusJobQuestions.TransactionSummary;
					break;

				case BusJobQuestions.SelectStop:
					var legId = int.Parse(a.QuestionAnswer);
					// The foreach casts each leg to StopLeg, so a leg of another type throws
					// InvalidCastException.
					foreach (StopLeg leg in BusJob)
					{
						if (leg.LegId == legId)
						{
							BusJob.DriverSelectedLeg(leg);
							break;
						}
					}
					break;
			}
		}

		#region Job Events

		private void CurrentStopChanged(ShellBusJob job)
		{
			// Events from a different job only switch BusJob over to it. The view update below
			// happens only when the event concerns the job already shown.
			if (BusJob == null || BusJob.Job.DispatchId != _currentJob.Job.DispatchId)
			{
				BusJob = _currentJob;
			}
			else
			{
				ShowLegWhichIsNotCurrentLeg = null;
				if (QuestionToAsk != BusJobQuestions.None)
				{
					var qvm = ServiceContainer.Resolve<QuestionsViewModel>();
					qvm.CancelQuestionButtonPressed();
					QuestionToAsk = BusJobQuestions.None;
				}
				OnPropertyChanged("StopChanged");
			}
		}

		private void PassengerAdded(ShellBusJob job, TicketTypes ticketType, string ticketIdRef, float fare)
		{
			if (BusJob == null || BusJob.Job.DispatchId != _currentJob.Job.DispatchId)
			{
				BusJob = _currentJob;
			}
			else
			{
				ShowLegWhichIsNotCurrentLeg = null;
				OnPropertyChanged("PassengerAdded");
			}
		}

		private void DriverSelectStop(ShellBusJob job)
		{
			if (BusJob == null || BusJob.Job.DispatchId != _currentJob.Job.DispatchId)
			{
				BusJob = _currentJob;
			}
		}

		private void AddressLookupFinished(ILeg leg)
		{
			// Only raises AddressUpdated for the leg on screen: the explicitly shown leg, or the
			// current stop when none is shown.
			if ((ShowLegWhichIsNotCurrentLeg != null && ShowLegWhichIsNotCurrentLeg.LegId == leg.LegId) ||
				(ShowLegWhichIsNotCurrentLeg == null && _currentJob.CurrentStop != null && leg.LegId == _currentJob.CurrentStop.LegId))
			{
				OnPropertyChanged("AddressUpdated");
			}
		}

		#endregion --- Job Events
	}
}
