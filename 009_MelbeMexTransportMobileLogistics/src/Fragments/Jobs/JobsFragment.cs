/*
 * Shows the job list and the action buttons for the jobs screen. On attach it takes the jobs model
 * from the host activity's logistics service, subscribes to its three change events and rebuilds
 * the list adapter whenever any of them fires; it unsubscribes on detach. On resume it either
 * jumps straight to the create-new-job screen, when a template-selected flag is set, or rebuilds
 * the button bar from the jobs view-model flags and shows any pending job message. While resumed
 * it listens to the jobs view model and shows that message when a job is completed, deleted or
 * reloaded.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

using Fragment = Android.App.Fragment;
using Activity = Android.App.Activity;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class JobsFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(JobsFragment));

        /// <summary>
        /// Resolved from ServiceContainer when the fragment is constructed; their flags and lists
        /// are read on each resume and on each New button click.
        /// </summary>
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        private readonly CreateNewJobViewModel _createNewJobViewModel = ServiceContainer.Resolve<CreateNewJobViewModel>();
        
        private ListView _jobsListView;
        private JobsModel _jobsModel;
        private BaseActivity _activity;

        public JobsFragment()
        {

        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Passing false leaves adding the view to the container to the fragment framework;
            // passing true would attach the view twice.
            var view = inflater.Inflate(Resource.Layout.JobsFragmentLayout, container, false);
            
            return view;
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("JobsFragment OnAttach");

            base.OnAttach(activity);

            // Every later step depends on the host being a BaseActivity: title typeface,
            // navigation, messages and UI-thread dispatch all go through it.
            _activity = activity as BaseActivity;
            
            // Cast with "as", so if the service's model is not a JobsModel, _jobsModel stays null
            // and no events are wired.
            _jobsModel = _activity.LogisticsService.JobsModel as JobsModel;
            if (_jobsModel != null)
            {
                // One handler serves all three events; each event rebuilds the whole adapter, and
                // the dispatch id argument is ignored.
                _jobsModel.OnJobReadChanged += UpdateJobAdapter;
                _jobsModel.OnJobsChanged += UpdateJobAdapter;
                _jobsModel.OnJobStatusChanged += UpdateJobAdapter;
                
                // On a first attach OnViewCreated has not run yet, so _jobsListView is null and
                // this call does nothing; the list is first filled from OnStart.
                UpdateJobAdapter(_jobsModel, -1);
            }
        }

        public override void OnDetach()
        {
            _log.Debug("JobsFragment OnDetach");

            // Removes exactly the three subscriptions made in OnAttach, so the model no longer
            // holds this fragment's handler or rebuilds its list after detach.
            if (_jobsModel != null)
            {
                _jobsModel.OnJobReadChanged -= UpdateJobAdapter;
                _jobsModel.OnJobsChanged -= UpdateJobAdapter;
                _jobsModel.OnJobStatusChanged -= UpdateJobAdapter;
            }

            base.OnDetach();
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("JobsFragment ViewCreated");

            _jobsListView = View.FindViewById<ListView>(Resource.Id.jobsListView);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(tvTitle);

            // The row position goes straight to the model's FindJobAtPosition, so the adapter's
            // rows must follow the model's positions.
            _jobsListView.ItemClick += (sender, e) => JobSelected(e.Position);
        }

        public override void OnStart()
        {
            _log.Debug("JobsFragment OnStart");

            base.OnStart();

            // This is the first lifecycle point where the list view exists, so this call is what
            // fills the list with the current jobs.
            UpdateJobAdapter(_jobsModel, -1);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscribed here and removed in OnPause, so job messages from the view model are only
            // shown while the screen is in the foreground.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            // The flag is reset before navigating, so coming back to this fragment later does not
            // redirect to job creation again.
            if (_createNewJobViewModel.JobTemplatedSelected)
            {
                _createNewJobViewModel.JobTemplatedSelected = false;

                _activity.ReplaceContentFragment(new CreateNewJobFragment(), "CreateNewJob");
            }
            else
            {
                // Buttons are cleared and rebuilt on every resume; each is added only when its
                // flag is set, so with no flags set the bar is empty.
                _buttonsViewModel.RefreshUI(() =>
                {
                    _buttonsViewModel.ClearButtons();

                    if (_jobsViewModel.ShowCreateRequestJob)
                    {
                        _buttonsViewModel.AddButton("Request", Resource.Drawable.request_job, (sender, e) => _activity.ReplaceContentFragment(new ContainerRequestJobFragment(), "ContainerRequestJob"), null);
                    }

                    if (_jobsViewModel.ShowCreateJobs)
                    {
                        _buttonsViewModel.AddButton("New", Resource.Drawable.new_job, (sender, e) => NewJobButtonClicked(), null);
                    }

                    if (_jobsViewModel.ShowPayinSlip)
                    {
                        _buttonsViewModel.AddButton("Payin Slip", Resource.Drawable.pay_slip, (sender, e) => PayinSlipClicked(), null);
                    }

                });

                ShowJobMessage();
            }
        }

        public override void OnPause()
        {
            base.OnPause();

            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        private void JobSelected(int index)
        {
            _activity.ShowJob(_jobsModel.FindJobAtPosition(index), false);
        }

        private void NewJobButtonClicked()
        {
            // The template count picks the path. With 0 templates a message is shown. With 1, it
            // is preselected and the create screen opens. With 2 or more, a template-selection
            // question is shown first.
            if (_createNewJobViewModel.JobTemplates.Count == 0)
            {
                _activity.Message("NO JOB TEMPLATE", "There are no job templates currently assigned to this unit, can't create a new job", null);
            }
            else if (_createNewJobViewModel.JobTemplates.Count == 1)
            {
                _createNewJobViewModel.SelectedJobTemplate =
                    _createNewJobViewModel.JobTemplates[0];

                _activity.ReplaceContentFragment(new CreateNewJobFragment(), "CreateNewJob");
            }
            else
            {
                // -> SelectTemplate
                _createNewJobViewModel.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.SelectTemplate);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Questions");
            }
        }

        void UpdateJobAdapter(IJobsModel jobsModel, int dispatchId)
        {
            // only update if the fragment is attached
            if (_jobsListView != null)
            {
                if (_jobsModel != null)
                { 
                    // The adapter is replaced rather than refreshed. The replacement is posted to
                    // the UI thread, so the model's events may be raised from any thread.
                    _activity.RunOnUiThread(() => { _jobsListView.Adapter = new JobAdapter(_activity, Resource.Layout.JobItemLayout, _jobsModel); });
                }
            }
        }

        private void ShowJobMessage()
        {
            // The message is cleared only in the dialog's callback, so until it is dismissed it
            // shows again on every resume.
            if (!string.IsNullOrEmpty(_jobsViewModel.JobMessage))
            {
                _activity.Message(null, _jobsViewModel.JobMessage,
                    (sender, e, data) =>
                    {
                        _jobsViewModel.JobMessage = null;
                    });
            }
        }

        private void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only these three property names trigger the message; every other notification is
            // ignored.
            if(propertyChangedEventArgs.PropertyName == "JobCompleted" ||
               propertyChangedEventArgs.PropertyName == "JobDeleted" ||
               propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                _activity.RunOnUiThread(ShowJobMessage);
            }
        }

        private void PayinSlipClicked()
        {
            _activity.ReplaceContentFragment(new BusPayinSlipFragment(), "PayinSlip");
        }
    }
}
