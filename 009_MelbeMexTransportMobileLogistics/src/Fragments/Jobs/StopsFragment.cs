/*
 * Lists the stops of the selected job below a header showing the job title, and lets the driver
 * pick one as the selected leg. The view is built in OnViewCreated and filled in OnResume from the
 * shared JobsViewModel. The fragment listens for the job being deleted or completed only between
 * OnResume and OnPause. Picking a stop, pressing Back, or having no selected job all pop the back
 * stack.
 */
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;

using static MelbeMex.Transport.Mobile.Logistics.Utilities.Utility;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class StopsFragment : Fragment
    {
        #region Local Variables
        private BaseActivity _activity;
        private ListView _legsListView;
        private View _header;
        private TextView _legsJobTitle;
        private TableLayout _legsDetailsTable;

        private ButtonsViewModel.Button _backButton;
        #endregion Local Variables

        #region Data Members
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        #endregion Data Members

        #region Overrides

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The list is found through the activity, while tvTitle comes from this fragment's own
            // view.
            _legsListView = Activity.FindViewById<ListView>(Resource.Id.legsListView);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "Stops";

            _header = Activity.LayoutInflater.Inflate(Resource.Layout.LegsListHeaderLayout, null);
            // The header is added as a non-selectable item. It takes list position 0 and shifts
            // every stop down by one, and LegSelected undoes that shift.
            _legsListView.AddHeaderView(_header, null, false);

            _legsJobTitle = _header.FindViewById<TextView>(Resource.Id.legsJobTitle);
            _legsDetailsTable = _header.FindViewById<TableLayout>(Resource.Id.legDetailsTable);

            // Back pops a single entry off the back stack.
            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev,
                                    (sender, e) => { FragmentManager.PopBackStack(); }, null);

            // _activity is already set here because Android calls OnAttach before OnViewCreated.
            _activity.RunOnUiThread(() => 
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            _legsListView.ItemClick += (sender, e) => { LegSelected(e.Position); };
        }

        public override void OnResume()
        {
            base.OnResume();
            // The handler is added on every resume and removed in OnPause, so each visible period
            // holds one subscription. Without a selected job there is nothing to list, so the
            // fragment returns to the "Jobs" entry instead.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }
            UpdateGui();

            // Replaces the buttons left by the previous screen with this screen's Back button.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_backButton, -1);
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_legsJobTitle);
                _activity.SetTypefaceToSettings(_legsDetailsTable);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnDetach()
        {
            base.OnDetach();
        }
        #endregion Overrides

        #region Event Handlers
        /// <summary>
        /// A deleted job and a completed job both leave nothing to list, so either one returns to
        /// the "Jobs" entry. Other property changes are ignored.
        /// </summary>
        private void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }

            if (propertyChangedEventArgs.PropertyName == "JobCompleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }
        }

        private void LegSelected(int index)
        {
            // Converts a list position to an index into SummaryLegs by skipping the header. For
            // example, tapping position 1 selects SummaryLegs[0].
            index--;
            _jobsViewModel.SelectedLeg = _jobsViewModel.SelectedJob.SummaryLegs[index];

            // Passenger and bus-stop jobs are told to show the chosen leg; for other job types
            // only SelectedLeg changes. The fragment then pops itself off the back stack.
            switch (_jobsViewModel.SelectedJob.Job.JobType)
            {
                case JobTypes.Passenger:
                    ServiceContainer.Resolve<PassengerJobViewModel>().ShowLeg(_jobsViewModel.SelectedLeg);
                    break;
                case JobTypes.BusStop:
                    ServiceContainer.Resolve<BusJobViewModel>().ShowLeg(_jobsViewModel.SelectedLeg);
                    break;
            }
            

            FragmentManager.PopBackStack();
        }

        private void UpdateGui()
        {
            ShellJob job = _jobsViewModel.SelectedJob;

            UpdateLegsView();

            _legsJobTitle.Text = job.Description;
        }

        private void UpdateLegsView()
        {
            ShellJob job = _jobsViewModel.SelectedJob;

            if (job != null)
            {
                // The adapter is built from the job's SummaryLegs and set on the UI thread. No
                // adapter is set when there is no selected job.
                _activity.RunOnUiThread(() =>
                {                    
                    _legsListView.Adapter = new LegAdapter(_activity, Resource.Layout.LegItemLayout, job.SummaryLegs, job);
                });
            }
        }

        #endregion Event Handlers
    }
}
