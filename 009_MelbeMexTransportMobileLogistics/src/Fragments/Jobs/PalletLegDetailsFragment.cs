/*
 * Shows the details of the selected pallet pickup or delivery leg and drives its Arrive, Start,
 * Complete and Transfer steps. InitialiseFragment must run first: it sorts the leg's actions into
 * pickup, delivery and question fields, and it derives the skip-start, items, exchange and
 * total-weight values that UpdateGui and UpdateActionText then read. ActionClick chooses what to
 * do from the action button's current text, so the text set in UpdateActionText must match the
 * strings compared there. Completing a leg passes through other fragments, and the
 * ConfirmFullDelivery answer comes back through the view model's question event, which is
 * subscribed while the fragment is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class PalletLegDetailsFragment : LegDetailsFragment
    {

        /// <summary>
        /// Holds the pickup-items screen type, the exchange flag and the out-of-sequence and
        /// delay-reason answers that this fragment sets before it opens the pallet screens.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(PalletLegDetailsFragment));
        protected readonly PalletItemsViewModel _palletItemsViewModel =
            ServiceContainer.Resolve<PalletItemsViewModel>();

        /// <summary>
        /// Left null when the leg has no action of that type; UpdateGui and ActionClick test for
        /// null to decide whether a pickup or delivery section exists.
        /// </summary>
        private List<PalletsPickupAction> _pickupActions;
        private List<PalletsDeliveryAction> _deliveryActions;
        private PalletsQuestionAction _questionAction;
        /// <summary>
        /// Copied from the leg's SkipStart; when set, the Start step is folded into Complete.
        /// </summary>
        private bool _skipStart;
        private bool _hasItems;
        private bool _hasExchange;
        /// <summary>
        /// Total weight of the pickup actions, or of the delivery actions when there are no
        /// pickups.
        /// </summary>
        private int _weightKg;
        protected override void UpdateGui()
        {
            base.UpdateGui();

            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            UpdateActionText();

            // The table is rebuilt from scratch on every refresh, so rows are never duplicated.
            _table.RemoveAllViews();

            // Add required fields
            var job = _jobsViewModel.SelectedJob as ShellPalletJob;
            var leg = _jobsViewModel.SelectedLeg;

            AddTableRow("Description:", leg.Title);
            AddTableRow("Location:", leg.Location.Name);
            AddTableRow("Address:", leg.Location.Address);
            if (!string.IsNullOrEmpty(leg.Location.ContactName))
            {
                AddTableRow("Contact:", leg.Location.ContactName);
            }

            if (((PalletsJob)job.Job).ShowTimes)
            {
                // DateTime.MinValue marks a time that has not been recorded, so that row is left
                // out.
                if (!leg.Time.ArriveTime.Equals(DateTime.MinValue))
                {
                    AddTableRow("Arrive Time:", leg.Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
                }
                if (!leg.Time.DepartTime.Equals(DateTime.MinValue))
                {
                    AddTableRow("Depart Time:", leg.Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
                }
            }

            // The window bounds are minute counts, and a negative value means it is not set; for
            // example 510 and 600 display as "08:30 to 10:00".
            if (leg.Time.DeliveryWindowStart >= 0 && leg.Time.DeliveryWindowEnd >= 0)
            {
                var deliveryWindow = string.Format("{0} to {1}", TimeSpan.FromMinutes(leg.Time.DeliveryWindowStart).ToString("hh\\:mm"),
                    TimeSpan.FromMinutes(leg.Time.DeliveryWindowEnd).ToString("hh\\:mm"));
                AddTableRow("Delivery Window:", deliveryWindow);
            }

            if (!string.IsNullOrEmpty(leg.Notes))
            {
                AddTableRow("Notes:", leg.Notes);
            }

            // A leg with items gets a button that opens the pallet item list, and a leg without
            // items gets a plain text row.
            if (_pickupActions != null)
            {
                if (_hasItems)
                {
                    AddItemsTableRow("Pickup", "Press for Details", false);
                }
                else
                {
                    AddTableRow("Pickup", "No Items specfied");
                }
            }

            if (_deliveryActions != null)
            {
                if (_hasItems)
                {
                    AddItemsTableRow("Delivery", "Press for Details", false);
                }
                else
                {
                    AddTableRow("Delivery", "No Items specfied");
                }

                // A delivery that also carries exchange pallets gets an extra Pickup row, whose
                // button opens the item list in exchange mode.
                if (_hasExchange)
                {
                    AddItemsTableRow("Pickup", "Press for Details", true);
                }
            }

            AddAssetsButton();

            // Loads over 5000 kg are shown in tonnes with up to three decimals, so 7250 shows as
            // "7.25 TN" and exactly 5000 shows as "5000 Kg".
            if (_weightKg > 5000)
            {
                float weightTn = _weightKg / (float)1000;
                AddTableRow("Total Weight", string.Format("{0:0.###} TN", weightTn));
            }
            else
            {
                AddTableRow("Total Weight", string.Format("{0} Kg", _weightKg));
            }

            HidePhotoPanel();
            _activity.SetTypefaceToSettings(_table);
        }

        protected override void UpdateActionText()
        {
            // A completed leg offers a button only when a Transfer action has been completed on
            // it, and that button opens the transfer summary. Otherwise the button is removed.
            if (_jobsViewModel.SelectedLeg.IsLegComplete)
            {
                var isTransferCompleted = _jobsViewModel.SelectedLeg.CompletedActions.FirstOrDefault(c => c.LegActionType == LegActionTypes.Transfer) != null;

                if (isTransferCompleted)
                {
                    _actionButton.Text = "Transfer";
                    _actionButton.Image = -1;
                    _buttonsViewModel.AddButton(_actionButton);
                }
                else
                {
                    _buttonsViewModel.RemoveButton(_actionButton);
                }
            }
            else
            {
                var actionText = string.Empty;
                var actionImageId = Resource.Drawable.refresh;
                switch (_jobsViewModel.SelectedLeg.Status)
                {
                    case LegStatus.NotArrived:
                    case LegStatus.Waiting:
                        actionText = "Arrive";
                        actionImageId = Resource.Drawable.arrived_at_job;
                        break;
                    case LegStatus.Loading:
                        actionText = "Start";
                        actionImageId = Resource.Drawable.job_en_route;
                        break;
                    case LegStatus.Started:
                    case LegStatus.Ended:
                        actionText = "Complete";
                        actionImageId = Resource.Drawable.completed_job;
                        break;
                }

                // With skip start, the Loading status skips straight to Complete. ActionClick then
                // moves the leg to Started before it completes it.
                if (_skipStart && actionText.Equals("Start"))
                {
                    actionText = "Complete";
                    actionImageId = Resource.Drawable.completed_job;
                }
                _actionButton.Text = actionText;
                _actionButton.Image = actionImageId;
                _buttonsViewModel.AddButton(_actionButton);
            }
        }

        protected override void ActionClick()
        {
            try
            {
                var job = _jobsViewModel.SelectedJob as ShellPalletJob;
                var leg = _jobsViewModel.SelectedLeg;

                string errorMsg = string.Empty;

                // This check runs before every action, Transfer included; when it fails, the
                // message it returns is shown and nothing changes.
                if (!_jobsViewModel.JobsModel.CanStartLeg(leg, ref errorMsg)
                )
                {
                    _activity.Message("", errorMsg);
                    return;
                }

                if (_actionButton.Text.Equals("Arrive"))
                {
                    job.ArrivedAtLeg(_jobsViewModel.SelectedLeg, ArriveTypes.Manual);
                    UpdateActionText();
                    _activity.Message("ARRIVED", "You have arrived at the leg");
                }
                else if (_actionButton.Text.Equals("Start"))
                {
                    // A leg started out of sequence first needs answers to the job's
                    // out-of-sequence question list, so the view model gets an empty answer set
                    // for that list before the question fragment opens.
                    if (job.IsLegOutOfSequence(leg))
                    {
                        _palletItemsViewModel.OutOfSequenceAnswers = new AnsweredQuestions();
                        _palletItemsViewModel.OutOfSequenceAnswers.QuestionListId = job.OutOfSequenceListId;
                        _activity.ReplaceContentFragment(new LegOutOfSequenceFragment(), "legOutOfSequence");
                    }
                    else
                    {
                        leg.Status = LegStatus.Started;
                        UpdateActionText();
                        _activity.Message("LEG STARTED", "The leg has been started");
                    }
                }
                else if (_actionButton.Text.Equals("Complete"))
                {
                    // Status values are compared by order, so any status before Started is raised
                    // to Started here when the start step was skipped.
                    if (_skipStart && leg.Status < LegStatus.Started)
                    {
                        leg.Status = LegStatus.Started;
                    }

                    if (!ValidateAssets())
                    {
                        return;
                    }

                    // Only the first pickup action's status is checked: if it is not complete, the
                    // driver must enter the pickup items first.
                    if (_pickupActions != null && _pickupActions[0].Status != LegActionStatus.Complete)
                    {
                        _palletItemsViewModel.PickupItemsScreenType = PickupItemsScreen.Pickup;
                        _activity.ReplaceContentFragment(new PickupPalletItemFragment(), "PickupPalletItem");
                    }
                    else
                    {
                        var l = _jobsViewModel.SelectedLeg as PalletsDeliveryLeg;
                        // A leg that returns rejected items completes immediately and goes back,
                        // with no delay-reason or full-delivery questions.
                        if (l != null && l.IsReturnRejectedItemsLeg)
                        {
                            _jobsViewModel.CompleteSelectedLeg();
                            FragmentManager.PopBackStack();
                            return;
                        }

                        // A needed delay reason is asked for before the full-delivery question,
                        // using the jobs model's delay-reason list.
                        if (_jobsViewModel.RequiresDelayReason)
                        {
                            _palletItemsViewModel.DelayReasonAnswers = new AnsweredQuestions();
                            _palletItemsViewModel.DelayReasonAnswers.QuestionListId =
                                _jobsViewModel.JobsModel.DelayReasons.Id;
                            _activity.ReplaceContentFragment(new PalletDelayReasonFragment(), "PalletDelayReasonFragment");
                            return;
                        }

                        // The answer comes back through ViewModel_OnQuestionAnswered, which opens
                        // the summary or the reject screen.
                        _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmFullDelivery);
                        _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    }
                }
                else if (_actionButton.Text.Equals("Transfer"))
                {
                    _activity.ReplaceContentFragment(new PalletTransferCompleteFragment(), "PalletTransfer");
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception);
                _activity.Message("", exception.Message);
            }
        }

        protected override void InitialiseFragment()
        {
            // The state is reset because the same fragment instance may be initialised again for a
            // different leg.
            _pickupActions = null;
            _deliveryActions = null;
            _questionAction = null;
            _skipStart = false;
            _hasItems = false;
            _hasExchange = false;
            _weightKg = 0;

            var leg = _jobsViewModel.SelectedLeg;
            if (leg.LegType == LegTypes.PalletsPickup)
            {
                _skipStart = ((PalletsPickupLeg)leg).SkipStart;
            }
            else if (leg.LegType == LegTypes.PalletsDelivery)
            {
                _skipStart = ((PalletsDeliveryLeg)leg).SkipStart;
            }

            var title = "Job Details";

            // The title follows the last pickup or delivery action found, so a leg that holds both
            // is titled by whichever comes last.
            foreach (ILegAction legAction in leg)
            {
                switch (legAction.LegActionType)
                {
                    case LegActionTypes.PalletsPickup:
                        if (_pickupActions == null) _pickupActions = new List<PalletsPickupAction>();
                        _pickupActions.Add(legAction as PalletsPickupAction);
                        title = "Pickup Details";
                        break;
                    case LegActionTypes.PalletsDelivery:
                        if (_deliveryActions == null)
                            _deliveryActions = new List<PalletsDeliveryAction>();
                        _deliveryActions.Add(legAction as PalletsDeliveryAction);
                        title = "Delivery Details";
                        break;
                    case LegActionTypes.PalletsQuestion:
                        _questionAction = legAction as PalletsQuestionAction;
                        break;
                }
            }

            _weightKg = 0;

            // Pickup actions take precedence: delivery actions add to the weight and the exchange
            // flag only when the leg has no pickup actions.
            if (_pickupActions != null)
            {
                foreach (var action in _pickupActions)
                {
                    if (action.Pallets.Count > 0)
                    {
                        _hasItems = true;
                    }
                    _weightKg += action.TotalWeightKg;
                }
            }
            else if (_deliveryActions != null)
            {
                foreach (var action in _deliveryActions)
                {
                    if (action.Pallets.Count > 0)
                    {
                        _hasItems = true;
                    }

                    if (action.ExchangePallets.Count > 0)
                    {
                        _hasExchange = true;
                    }
                    _weightKg += action.TotalWeightKg;
                }
            }

            _activity.ActionBar.Title = title;
        }

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // The handler is added on attach and removed on detach, so a detached fragment does
            // not react to answers.
            _jobsViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }

        public override void OnDetach()
        {
            base.OnDetach();
            _jobsViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        private void AddItemsTableRow(string label, string value, bool isExchange)
        {
            var row = new TableRow(_activity);

            var tvLabel = new TextView(_activity);
            tvLabel.Text = label;
            row.AddView(tvLabel);

            var tvButton = new Button(_activity);
            tvButton.Text = value;
            // The Click handler runs the swap on the UI thread and records whether the list should
            // show exchange pallets, which PalletItemsFragment reads from the shared view model.
            tvButton.Click += (sender, e) =>
            {
                _activity.RunOnUiThread(() =>
                {
                    _palletItemsViewModel.ShowExchange = isExchange;
                    _activity.ReplaceContentFragment(new PalletItemsFragment(), "PalletItems");
                });
            };
            row.AddView(tvButton);

            _table.AddView(row);
        }

        /// <summary>
        /// Only the ConfirmFullDelivery question is handled: "Y" opens the completed summary, "N"
        /// opens the reject-load screen, and any other answer does nothing.
        /// </summary>
        private void ViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, String answer)
        {
            if (jobQuestion == JobsViewModel.JobQuestions.ConfirmFullDelivery)
            {
                if (answer == "Y")
                {
                    _activity.ReplaceContentFragment(new CompletedPalletSummaryFragment(), "CompletedPalletSummary");
                }
                else if (answer == "N")
                {
                    _activity.ReplaceContentFragment(new RejectLoadFragment(), "PalletRejectLoad");
                }
            }
        }
    }
}
