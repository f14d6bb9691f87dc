/*
 * Shows the selected leg of the selected job as a table of label and value rows, and moves the leg
 * through arrive, start and complete with one action button. InitialiseFragment first finds the
 * leg's Load or Unload action and its completed record. UpdateGui then builds the table from the
 * leg and that action's custom data. It also adds a button that hands both actions to the products
 * view model before opening ProductsFragment. UpdateActionText picks the button label from the leg
 * status, and ActionClick branches on that same label, so the strings in both methods must stay
 * identical.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Common;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class ProductsLegDetailsFragment : LegDetailsFragment, TextView.IOnEditorActionListener
    {
        protected readonly ProductsViewModel _productsViewModel = ServiceContainer.Resolve<ProductsViewModel>();
        private static ILog _log = LogManager.GetLogger(typeof(ProductsLegDetailsFragment));
        /// <summary>
        /// Holds the last Load or Unload action that InitialiseFragment found on the leg. It is
        /// null when the leg has none or the action is not a ProductLegAction, and UpdateGui adds
        /// custom data and product rows only when it is set.
        /// </summary>
        private ProductLegAction _productAction;
        /// <summary>
        /// Holds the completed record the leg stores under _productAction's id. It is null when
        /// there is none or it is of another type.
        /// </summary>
        private ProductsCompletedLegAction _productCompletedAction;

        protected override void UpdateGui()
        {
            base.UpdateGui();

            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            UpdateActionText();
            // UpdateGui runs again after Arrive and Start, so the table is cleared first to keep
            // rows from being added twice.
            _table.RemoveAllViews();

            var job = _jobsViewModel.SelectedJob;
            var leg = _jobsViewModel.SelectedLeg;

            AddTableRow("Description:", leg.Title);
            AddTableRow("Location:", leg.Location.Name);
            AddTableRow("Address:", leg.Location.Address);
            if (!string.IsNullOrEmpty(leg.Location.ContactName))
                AddTableRow("Contact:", leg.Location.ContactName);

            // DateTime.MinValue marks a time that was never recorded, and such rows are left out.
            // A recorded time is converted to local time and then formatted for the status bar's
            // locality.
            if (!leg.Time.ArriveTime.Equals(System.DateTime.MinValue))
                AddTableRow("Arrive Time:", leg.Time.ArriveTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

            if (!leg.Time.DepartTime.Equals(System.DateTime.MinValue))
                AddTableRow("Depart Time:", leg.Time.DepartTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));

            if (!string.IsNullOrEmpty(leg.Notes))
                AddTableRow("Notes:", leg.Notes);

            if (_productAction != null)
            {
                // Each custom data entry becomes its own row, with a colon added after the key.
                foreach (var key in _productAction.CustomData.Keys)
                {
                    AddTableRow($"{key}:", _productAction.CustomData[key]);
                }
                // The details button appears if either the planned or the completed action lists
                // at least one product. For example, zero planned products and two completed ones
                // still give "Press for Details".
                if (_productAction.Products.Count == 0 && (_productCompletedAction == null || _productCompletedAction.Products.Count == 0))
                {
                    AddTableRow("Products", "No Products specfied");
                }
                else
                {
                    AddItemsTableRow ("Products", "Press for Details");
                }
            }
            HidePhotoPanel();
            _activity.SetTypefaceToSettings(_table);

        }

        protected override void UpdateActionText()
        {
            // A completed leg has no next step, so the button is removed and its label is left as
            // it was.
            if (_jobsViewModel.SelectedLeg.IsLegComplete)
            {
                _buttonsViewModel.RemoveButton(_actionButton);
                return;
            }
            var text = "";
            var image = Resource.Drawable.refresh;
            // Any status not listed leaves an empty label and the refresh image. ActionClick then
            // matches none of its branches and changes nothing after the CanStartLeg check.
            switch (_jobsViewModel.SelectedLeg.Status)
            {
                case LegStatus.Undefined:
                case LegStatus.Scheduled:
                    text = "Arrive";
                    image = Resource.Drawable.arrived_at_job;
                    break;
                case LegStatus.Loading:
                    text = "Start";
                    image = Resource.Drawable.job_en_route;
                    break;
                case LegStatus.OnSite:
                    text = "Complete";
                    image = Resource.Drawable.completed_job;
                    break;
            }
            _actionButton.Text = text;
            _actionButton.Image = image;
            _buttonsViewModel.AddButton(_actionButton, -1);
        }

        protected override void ActionClick()
        {
            try
            {
                var concreteJob = _jobsViewModel.SelectedJob as ShellConcreteJob;
                var leg = _jobsViewModel.SelectedLeg;
                string reason = string.Empty;
                // When CanStartLeg refuses, it fills reason through ref; that text is shown and
                // the leg is left untouched.
                if (!_jobsViewModel.JobsModel.CanStartLeg(leg, ref reason))
                {
                    _activity.Message("", reason);
                    return;
                }

                // The branch is chosen by the label UpdateActionText set last, not by reading the
                // status again.
                if (_actionButton.Text.Equals("Arrive"))
                {
                    concreteJob.ArrivedAtLeg(_jobsViewModel.SelectedLeg, ArriveTypes.ArrivedAtInternalLegLocation);
                    UpdateGui();
                    UpdateActionText();
                    _activity.Message("ARRIVED", "You have arrived at the leg");
                }
                else if (_actionButton.Text.Equals("Start"))
                {
                    // Start may be pressed while the leg is still Scheduled or earlier; recording
                    // the arrival first keeps the arrive event in the history before the status
                    // jumps to OnSite.
                    if (leg.Status <= LegStatus.Scheduled)
                    {
                        concreteJob.ArrivedAtLeg(leg, ArriveTypes.ArrivedAtInternalLegLocation);
                    }
                    leg.Status = LegStatus.OnSite;
                    UpdateGui();
                    _activity.Message("LEG STARTED", "The leg has been started");
                }
                else if (_actionButton.Text.Equals("Complete"))
                {
                    // Complete performs any skipped steps: it records arrival if none exists and
                    // raises the status to at least OnSite before completing.
                    if (leg.Status <= LegStatus.Scheduled)
                    {
                        concreteJob.ArrivedAtLeg(leg, ArriveTypes.ArrivedAtInternalLegLocation);
                    }
                    // The status is raised only when it is below OnSite, so a leg already at
                    // OnSite or later keeps its status.
                    if (leg.Status < LegStatus.OnSite)
                    {
                        leg.Status = LegStatus.OnSite;
                    }
                    // After completion, the back stack is popped down to the entry named "Legs",
                    // which stays on top.
                    _jobsViewModel.CompleteSelectedLeg();
                    FragmentManager.PopBackStack("Legs", PopBackStackFlags.None);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the job calls is logged and its message shown, so the
                // fragment stays open.
                _log.Error(ex);
                _activity.Message("", ex.Message);
            }
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        protected override void InitialiseFragment()
        {
            // Both fields are reset so that a leg without Load or Unload actions does not keep the
            // previous leg's actions.
            _productAction = null;
            _productCompletedAction = null;
            var leg = _jobsViewModel.SelectedLeg;
            var title = "Leg Details";

            // The leg enumerates its actions. If several are Load or Unload, the last one
            // overwrites the earlier ones.
            foreach (ILegAction legAction in leg)
            { 
                var actionType = legAction.LegActionType;
                if (actionType == LegActionTypes.Load || actionType == LegActionTypes.Unload)
                {
                    _productAction = legAction as ProductLegAction;
                    _productCompletedAction = leg.GetCompletedLegActionWithId(legAction.LegActionId) as ProductsCompletedLegAction;
                }

            }
 
            _activity.ActionBar.Title = title;

        }

        private void AddTotalWeightTableRow(string label, string value, string tag)
        {
            TableRow row = new TableRow(_activity);

            TextView lblLabel = new TextView(_activity);
            lblLabel.Text = label;
            row.AddView(lblLabel);

            // The value field gets a decimal number keyboard and a Done key routed to
            // OnEditorAction. The tag identifies which field raised the event, and the value also
            // serves as its hint.
            EditText lblValue = new EditText(_activity);
            lblValue.Text = value;
            lblValue.Hint = value;
            lblValue.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            lblValue.ImeOptions = ImeAction.Done;
            lblValue.SetOnEditorActionListener(this);
            lblValue.Tag = tag;
            row.AddView(lblValue);

            lblLabel = new TextView(_activity);
            lblLabel.Text = "TN";
            row.AddView(lblLabel);

            _table.AddView(row);
        }

        private void AddItemsTableRow(string label, string value)
        {
            TableRow row = new TableRow(_activity);

            TextView lblLabel = new TextView(_activity);
            lblLabel.Text = label;
            row.AddView(lblLabel);

            var btn = new Button(_activity);
            btn.Text = value;
            // The handler reads the fields when clicked, so it passes whatever actions
            // InitialiseFragment stored last.
            btn.Click += (sender, e) =>
            {
                _productsViewModel.Intialise(_productAction, _productCompletedAction);
                _activity.ReplaceContentFragment(new ProductsFragment(), "Products");
            };
            row.AddView(btn);
            _table.AddView(row);
}

public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            // Returning false leaves the editor action unhandled, so the platform's default Done
            // handling still runs.
            return false;
        }

    }
}
