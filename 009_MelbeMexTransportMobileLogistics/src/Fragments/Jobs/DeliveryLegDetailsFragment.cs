/*
 * Shows the selected leg of a ShellDeliveryJob as a table of rows and moves the leg through its
 * arrive, start and complete steps with a single action button. InitialiseFragment walks the leg's
 * actions to find the pickup, delivery, question-list and mass actions, their completed
 * counterparts, and the skip flags. UpdateGui calls UpdateActionText first, which picks the button
 * text from the leg status and the skip flags and sets which completion step is showing; the table
 * is then rebuilt to match. ActionClick chooses its branch by comparing the button text, so the
 * strings written in UpdateActionText and those tested there must stay identical. Item rows open
 * DeliveryItemsFragment, and total-weight edit icons open QuestionFragment.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using Android.Runtime;
using Android.Graphics;
using Android.Provider;
using System.Drawing;
using ImageView = Android.Widget.ImageView;
using Bitmap = Android.Graphics.Bitmap;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
	public class DeliveryLegDetailsFragment : Jobs.LegDetailsFragment
	{
		private static ILog _log = LogManager.GetLogger(typeof(Jobs.DeliveryLegDetailsFragment));

		// ViewModels

		protected readonly DeliveryItemsViewModel _deliveryItemsViewModel = ServiceContainer.Resolve<DeliveryItemsViewModel>();

		/// <summary>
		/// Arrive and depart times are formatted using this locality.
		/// </summary>
		private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

		/// <summary>
		/// Copied from the pickup or delivery action. When a leg has both, whichever is met later
		/// in InitialiseFragment's loop wins.
		/// </summary>
		private bool _skipArrive = false;
		private bool _skipStart = false;
		/// <summary>
		/// Written only by UpdateActionText and read by UpdateGui to decide between editable rows,
		/// read-only rows and the photo mode.
		/// </summary>
		private bool _showCompletePickup = false;
		private bool _showCompleteDelivery = false;


		// Actions and completed actions
		private ItemsLegAction _pickupAction = null;
		private ItemsLegAction _deliveryAction = null;
		private QuestionAction _pickupQuestionAction = null;
		private QuestionAction _deliveryQuestionAction = null;
		private LegAction _massAction = null;

		/// <summary>
		/// Each completed counterpart is looked up by the action's LegActionId. It stays null if
		/// none exists or if the result is not of the expected type.
		/// </summary>
		private ItemsCompletedLegAction _pickupCompletedAction = null;
		private ItemsCompletedLegAction _deliveryCompletedAction = null;
		private QuestionCompletedAction _pickupQuestionCompletedAction = null;
		private QuestionCompletedAction _deliveryQuestionCompletedAction = null;
		private MassCompletedLegAction _massCompletedAction = null;


        public override void OnResume()
        {
            base.OnResume();
        }
        


		protected override void UpdateGui()
		{
			base.UpdateGui();

			// The button text is worked out first because it sets the show-complete flags that the
			// rest of this method reads.
			UpdateActionText();

			// The table is rebuilt from scratch on every call.
			_table.RemoveAllViews();
            ShellDeliveryJob shellJob = _jobsViewModel.SelectedJob as ShellDeliveryJob; 
            // Add the baisc info
            ILeg selectedLeg = _jobsViewModel.SelectedLeg;
            
			AddTableRow("Description:", selectedLeg.Title);
			AddTableRow("Location:", selectedLeg.Location.Name);
			AddTableRow("Address:", selectedLeg.Location.Address);

			if (!string.IsNullOrEmpty(selectedLeg.Location.ContactName))
				AddTableRow("Contact:", selectedLeg.Location.ContactName);

			// DateTime.MinValue marks a time that has not been recorded, so no row is added for
			// it.
			if (!selectedLeg.Time.ArriveTime.Equals(DateTime.MinValue))
				AddTableRow("Arrive Time:", selectedLeg.Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

			if (!selectedLeg.Time.DepartTime.Equals(DateTime.MinValue))
				AddTableRow("Depart Time:", selectedLeg.Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

			if (!string.IsNullOrEmpty(selectedLeg.Notes))
				AddTableRow("Notes:", selectedLeg.Notes);

			
            // Add the pickup info
			if (_pickupAction != null)
			{
				// Each custom data entry becomes a row whose label is the key followed by a colon.
				foreach (var v in _pickupAction.CustomData.Keys)
				{
					AddTableRow(string.Format("{0}:", v), _pickupAction.CustomData[v]);
				}

				// When neither planned nor completed items exist, the row is a tappable button
				// only while pickup completion is showing and the job CanCreateActions. Otherwise
				// it is plain text that cannot be tapped.
				if (_pickupAction.Items.Count == 0 && _pickupCompletedAction.Items.Count == 0)
				{
					if (_showCompletePickup && shellJob.CanCreateActions)
						AddItemsTableRow("Pickup", "No Items specfied", true);
					else
						AddTableRow("Pickup", "No Items specfied");
				}
				else
				{
					AddItemsTableRow("Pickup", "Press for Details", true);
				}
                AddAssetsButton();

				// During the completion step the weight can be edited and the questions can be
				// answered. Once the leg is complete, the same information is shown read-only.
				if (_showCompletePickup)
				{

					// Total weight
					if (shellJob.TotalWeightRequired)
					{
						// TotalWeight is divided by 1000 and shown with at most three decimals, so
						// 12345 becomes "12.345 TN" and 1500 becomes "1.5 TN".
						float totalWeightTn = (_pickupCompletedAction.TotalWeight / 1000.0f);
						AddTotalWeightTableRow("Total Weight", String.Format("{0:0.###} TN", totalWeightTn), JobsViewModel.JobQuestions.PickupTotalWeight);
					}
					
                    

					// Questions
					if (_pickupQuestionAction != null)
					{
						AddQuestions(_pickupQuestionAction, _pickupQuestionCompletedAction, false);
					}

				}
				else if (_jobsViewModel.SelectedLeg.IsLegComplete)
				{

					if (shellJob.TotalWeightRequired)
					{
						float totalWeightTn = (_pickupCompletedAction.TotalWeight / 1000.0f);
                        AddTableRow("Total Weight", String.Format("{0:0.###} TN", totalWeightTn));
					}

					// Questions
					if (_pickupQuestionAction != null)
					{
						AddQuestions(_pickupQuestionAction, _pickupQuestionCompletedAction, true);
					}
				}

			}

            

			// Add the delivery info
			if (_deliveryAction != null)
			{
				// Delivery rows follow the same pattern as pickup, using the delivery actions and
				// the DeliveryTotalWeight question.
				foreach (var v in _deliveryAction.CustomData.Keys)
				{
					AddTableRow(string.Format("{0}:", v), _deliveryAction.CustomData[v]);
				}

				if (_deliveryAction.Items.Count == 0 && _deliveryCompletedAction.Items.Count == 0)
				{
					if (_showCompleteDelivery && shellJob.CanCreateActions)
						AddItemsTableRow("Deliver", "No Items specfied", false);
					else
						AddTableRow("Deliver", "No Items specfied");
				}
				else
				{
					AddItemsTableRow("Deliver", "Press for Details", false);
				}
                AddAssetsButton();
				if (_showCompleteDelivery)
				{
					// Total weight
					if (shellJob.TotalWeightRequired)
					{
						float totalWeightTn = (_deliveryCompletedAction.TotalWeight / 1000.0f);
						AddTotalWeightTableRow("Total Weight", String.Format("{0:0.###} TN", totalWeightTn), JobsViewModel.JobQuestions.DeliveryTotalWeight);
					}

					// Questions
					if (_deliveryQuestionAction != null)
					{
						AddQuestions(_deliveryQuestionAction, _deliveryQuestionCompletedAction, false);
					}
				}
				else if (_jobsViewModel.SelectedLeg.IsLegComplete)
				{
					if (shellJob.TotalWeightRequired)
					{
						float totalWeightTn = (_deliveryCompletedAction.TotalWeight / 1000.0f);
						AddTableRow("Total Weight", String.Format("{0:0.###} TN", totalWeightTn));
					}

					// Questions
					if (_deliveryQuestionAction != null)
					{
						AddQuestions(_deliveryQuestionAction, _deliveryQuestionCompletedAction, true);
					}
				}
			}

			if (_jobsViewModel.IsMassActionAvailable != JobsViewModel.MassRequired.No)
			{
				// We don't allow this button to be enabled when we are waiting for the arrive action to 
				// be complete :a) to show the user that this is a blocking operation
				// b) because we don't keep track of mass actions that are created for leg actions that 
				// don't yet exist 
				if (selectedLeg.Status == LegStatus.EnRoute || (selectedLeg.Status == LegStatus.Loading && _skipStart) || ((selectedLeg.Status == LegStatus.Changed || selectedLeg.Status == LegStatus.New) && (_skipStart && _skipArrive)))
				{
					AddMass(true);
				}
				else
				{
					AddMass(false);
				}
			}

			// Photos can be edited during a completion step, are read-only once the leg is
			// complete, and are hidden otherwise.
			if (_showCompleteDelivery || _showCompletePickup)
			{
				AddPhotos(true);
			}
			else if (selectedLeg.IsLegComplete)
			{
				AddPhotos(false);
			}
			else
			{
				HidePhotoPanel();
			}



			// Applied after the rows exist, because every row was just created with default fonts.
			_activity.SetTypefaceToSettings(_table);

		}



		protected override void UpdateActionText()
		{

			// A completed leg has no next step, so the button is removed and nothing else is
			// recalculated.
			if (_jobsViewModel.SelectedLeg.IsLegComplete)
			{
				_buttonsViewModel.RemoveButton(_actionButton);
				return;
			}

			string text = "";
			// Any other status, for example Arrived, leaves the text empty and the image set to
			// refresh.
			int image = Resource.Drawable.refresh;
			_showCompletePickup = false;
			_showCompleteDelivery = false;

			// Work out if we show the arrive, start or completed button
			switch (_jobsViewModel.SelectedLeg.Status)
			{
				case MelbeMex.Transport.GenericProtocol.Logistics.Jobs.LegStatus.New:
				case MelbeMex.Transport.GenericProtocol.Logistics.Jobs.LegStatus.Changed:

					text = "Arrive";
					image = Resource.Drawable.arrived_at_job;
					break;
				case MelbeMex.Transport.GenericProtocol.Logistics.Jobs.LegStatus.Loading:
					text = "Start";
					image = Resource.Drawable.job_en_route;
					break;
				case MelbeMex.Transport.GenericProtocol.Logistics.Jobs.LegStatus.EnRoute:
					text = "Complete";
					image = Resource.Drawable.completed_job;
					break;
			}

			// The skip checks run in this order so that a leg skipping both arrive and start moves
			// from Arrive through Start to Complete in one call.
			if (_skipArrive && text.Equals("Arrive"))
			{
				text = "Start";
				image = Resource.Drawable.job_en_route;
			}

			if (_skipStart && text.Equals("Start"))
			{
				text = "Complete";
				image = Resource.Drawable.completed_job;

			}

			// The complete button is either complete pickup or complete delivery
			if (text.Equals("Complete"))
			{
				// Pickup is completed before delivery. "Complete\nDelivery" is chosen once the
				// pickup action's status is Complete, or when the leg has no pickup action.
				if (_pickupAction != null && _pickupAction.Status != LegActionStatus.Complete)
				{
					text = "Complete\nPickup";
					_showCompletePickup = true;
				}
				else
				{
					text = "Complete\nDelivery";
					_showCompleteDelivery = true;
				}
			}

			_actionButton.Text = text;
			_actionButton.Image = image;

			_buttonsViewModel.AddButton(_actionButton);
		}

		protected override void ActionClick()
		{
			// Any exception is logged and its message is shown to the driver.
			try
			{
				ShellDeliveryJob job = _jobsViewModel.SelectedJob as ShellDeliveryJob;
				ILeg leg = _jobsViewModel.SelectedLeg;

				// Check if we can perform the leg at a network level
				string reason = string.Empty;
                // When the leg may not be performed, the reason is filled in through the ref
                // argument and shown, and nothing changes.
                if (!_jobsViewModel.JobsModel.CanStartLeg(leg, ref reason))
				{
					_activity.Message("", reason);
					return;
				}

                if (_actionButton.Text.Equals("Arrive"))
				{
					job.ArrivedAtLeg(_jobsViewModel.SelectedLeg, ArriveTypes.Manual);
					// When start is skipped, arriving moves straight to the Complete step, so the
					// whole table is rebuilt with mass, photos and editable rows. Otherwise only
					// the button needs updating.
					if (_skipStart)
						UpdateGui();
					else
						UpdateActionText();

					_activity.Message("ARRIVED", "You have arrived at the leg");

				}
				else if (_actionButton.Text.Equals("Start"))
				{
					// A skipped arrive is still recorded before the leg is started. The less-than
					// tests depend on LegStatus ordering Arrived before EnRoute.
					if (_skipArrive && leg.Status < LegStatus.Arrived)
					{
						job.ArrivedAtLeg(leg, ArriveTypes.Manual);
					}
					leg.Status = LegStatus.EnRoute;
					UpdateGui();
					_activity.Message("LEG STARTED", "The leg has been started");

				}
				else if (_actionButton.Text.Equals("Complete\nPickup"))
				{
					if (_skipArrive && leg.Status < LegStatus.Arrived)
					{
						job.ArrivedAtLeg(leg, ArriveTypes.Manual);
					}
					if (_skipStart && leg.Status < LegStatus.EnRoute)
					{
						leg.Status = LegStatus.EnRoute;
					}
					// Failed asset validation stops completion here, but any arrive or start
					// applied just above has already happened.
					if (!ValidateAssets())
					{
						return;
					}

					// Check if all questions are answered for pickup
					bool shouldComplete = true;
					// Questions are checked only when the question action refers to a list with an
					// id above zero.
					if (_pickupQuestionAction != null && _pickupQuestionAction.QuestionListId.Id > 0)
					{
						shouldComplete = CheckQuestionsAnswered();
					}

					// Check if all mass dec have been made 
					if (shouldComplete)
						shouldComplete = CheckMassAnswered();


					if (shouldComplete)
					{
						// With a delivery still to do, only the pickup is marked complete and the
						// job is saved. The rebuilt GUI then shows "Complete\nDelivery" because
						// the pickup status is now Complete.
						if (_deliveryAction != null)
						{
							_pickupAction.Status = LegActionStatus.Complete;
							job.SaveJob();
							UpdateGui();
						}
						else
						{
							// If there is no more actions for this leg then complete it
							// and pop the backstack
							_jobsViewModel.CompleteSelectedLeg();
							FragmentManager.PopBackStack("Legs", (PopBackStackFlags)0);
						}
					}
				}
				else if (_actionButton.Text.Equals("Complete\nDelivery"))
				{
					if (_skipArrive && leg.Status < LegStatus.Arrived)
					{
						job.ArrivedAtLeg(leg, ArriveTypes.Manual);
					}
					if (_skipStart && leg.Status < LegStatus.EnRoute)
					{
						leg.Status = LegStatus.EnRoute;
					}
					if (!ValidateAssets())
					{
						return;
					}

					// Check if all questions are answered for delivery
					bool shouldComplete = true;
					if (_deliveryQuestionAction != null && _deliveryQuestionAction.QuestionListId.Id > 0)
					{
						shouldComplete = CheckQuestionsAnswered();
					}

					// Check if all mass dec have been made 
					if (shouldComplete)
						shouldComplete = CheckMassAnswered();

					if (shouldComplete)
					{
						// Completing the delivery completes the whole leg and returns to the
						// "Legs" entry.
						_jobsViewModel.CompleteSelectedLeg();
						FragmentManager.PopBackStack("Legs", (PopBackStackFlags)0);
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex);
				_activity.Message("", ex.Message);
			}
		}

		protected override void InitialiseFragment()
		{

			// Every field is reset first so nothing carries over from a previously selected leg.
			_pickupAction = null;
			_deliveryAction = null;
			_pickupQuestionAction = null;
			_deliveryQuestionAction = null;
			_massAction = null;

			_pickupCompletedAction = null;
			_deliveryCompletedAction = null;
			_pickupQuestionCompletedAction = null;
			_deliveryQuestionCompletedAction = null;
			_massCompletedAction = null;

			_skipArrive = false;
			_skipStart = false;

			_showCompletePickup = false;
			_showCompleteDelivery = false;

			ILeg leg = _jobsViewModel.SelectedLeg;

			string title = "Job Details";

			foreach (ILegAction action in leg)
			{
				switch (action.LegActionType)
				{
					case LegActionTypes.Pickup:
						_pickupAction = action as ItemsLegAction;
						_pickupCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as ItemsCompletedLegAction;

						_skipArrive = _pickupAction.SkipArrive;
						_skipStart = _pickupAction.SkipStart;

						title = "Pickup Details";
						break;
					case LegActionTypes.Delivery:
						_deliveryAction = action as ItemsLegAction;
						_deliveryCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as ItemsCompletedLegAction;

						_skipArrive = _deliveryAction.SkipArrive;
						_skipStart = _deliveryAction.SkipStart;

						title = "Delivery Details";

						break;
					case LegActionTypes.QuestionList:

						// A question list belongs to the pickup or delivery action whose
						// LegActionNumber comes just before it. For example, a pickup numbered 3
						// claims a question list numbered 4. This relies on that action having
						// been met earlier in the loop.
						if (_pickupAction != null && _pickupAction.LegActionNumber + 1 == action.LegActionNumber)
						{
							_pickupQuestionAction = action as QuestionAction;
							_pickupQuestionCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as QuestionCompletedAction;
						}
						else if (_deliveryAction != null && _deliveryAction.LegActionNumber + 1 == action.LegActionNumber)
						{
							_deliveryQuestionAction = action as QuestionAction;
							_deliveryQuestionCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as QuestionCompletedAction;
						}

						break;
					case LegActionTypes.Mass:
						_massAction = action as LegAction;
						_massCompletedAction = leg.GetCompletedLegActionWithId(action.LegActionId) as MassCompletedLegAction;
						break;
					case LegActionTypes.RestBreak:
						break;
					case LegActionTypes.Assets:
						break;
				}
			}

			// The title follows the last pickup or delivery action seen, or stays "Job Details" if
			// there was none.
			_activity.ActionBar.Title = title;
		}
	

		private void AddTotalWeightTableRow(string label, string value, JobsViewModel.JobQuestions question)
		{
			TableRow spaceRow = new TableRow(_activity);

			TextView tvTotalWeight = new TextView(_activity);
			tvTotalWeight.Text = label;
			spaceRow.AddView(tvTotalWeight);

			TextView tvWeight = new TextView(_activity);
			tvWeight.Text = value;
			spaceRow.AddView(tvWeight);

			var ivEdit = new ImageView(_activity);
			// The icon is decoded and scaled to 50 by 50. Both bitmaps are kept in _images.
			Bitmap eBmp = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.questionEdit);
			Bitmap scaledEBmp = Bitmap.CreateScaledBitmap(eBmp, 50, 50, true);
			_images.Add(eBmp);
			_images.Add(scaledEBmp);
			ivEdit.SetImageBitmap(scaledEBmp);
			ivEdit.Tag = new Utilities.Holder<JobsViewModel.JobQuestions>(question);
			ivEdit.Click += (sender, e) =>
			{
				// The question comes from the icon's tag, so each weight row asks for its own
				// pickup or delivery weight.
				_jobsViewModel.AskSingleQuestion(((Utilities.Holder<JobsViewModel.JobQuestions>)ivEdit.Tag).Value);
				_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
			};
			spaceRow.AddView(ivEdit);
			_table.AddView(spaceRow);
		}

		private void AddItemsTableRow(string label, string value, bool isPickup)
		{
			TableRow spaceRow = new TableRow(_activity);

			TextView tvItemsLabel = new TextView(_activity);
			tvItemsLabel.Text = label;
			spaceRow.AddView(tvItemsLabel);

			Button btnDetails = new Button(_activity);
			btnDetails.Text = value;
			btnDetails.Click += (sender, e) =>
			{
				// The action fields are read when the button is tapped, not when the row is built,
				// so they reflect the latest InitialiseFragment.
				if (isPickup == true)
				{
					_deliveryItemsViewModel.Intialise(_pickupAction, _pickupCompletedAction);
				}
				else
				{
					_deliveryItemsViewModel.Intialise(_deliveryAction, _deliveryCompletedAction);
				}

				_activity.ReplaceContentFragment(new DeliveryItemsFragment(), "DeliveryItems");
			};
			spaceRow.AddView(btnDetails);
			_table.AddView(spaceRow);
		}

		private bool CheckQuestionsAnswered()
		{
			var questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
			// A null message means every question has been answered. Otherwise the message is
			// shown and completion is blocked.
			var msg = questionsViewModel.CheckAllQuestionsAnswered();
			if (msg != null)
			{
				_activity.Message("", msg);

				return false;
			}

			return true;
		}

		private bool CheckMassAnswered()
		{
			// Completion is blocked until the jobs view model reports that a mass declaration has
			// been made.
			if (_jobsViewModel.HasMassDecBeenMade == false)
			{
				_activity.Message("MASS DECLARATION", "Please complete a mass declaration");

				return false;
			}

			return true;
		}
	}
}
