/*
 * Shows the name of the current job state and updates it whenever the job-state view model raises
 * OnJobStateChanged while the view exists. On resume it fills the shared button bar with two
 * buttons. Ok runs the activity's back action. Change records the Change question on the view
 * model and swaps in a QuestionFragment to present it. Both view models are resolved when the
 * fragment is constructed, and the host activity is captured in OnAttach.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class JobStateFragment : Fragment
    {
        public JobStateFragment() { }

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>(); 
        private readonly JobStateViewModel _jobStateViewModel = ServiceContainer.Resolve<JobStateViewModel>();

        private BaseActivity _activity;
        private LinearLayout _layInfo;
        private TextView _tvJobState;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            // The 'as' cast gives null for an activity that is not a BaseActivity; every later
            // call through _activity expects a BaseActivity host.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.JobStateFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvJobState = View.FindViewById<TextView>(Resource.Id.tvJobState);
            _layInfo = View.FindViewById<LinearLayout>(Resource.Id.layInfo);

            // Filled once when the view is built; later changes arrive through the handler
            // subscribed below.
            _tvJobState.Text = _jobStateViewModel.CurrentState.Name;

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // Subscribed each time the view is created and removed again in OnDestroyView.
            _jobStateViewModel.OnJobStateChanged += _ViewModel_OnJobStateChanged;
        }

        public override void OnDestroyView()
        {
            _jobStateViewModel.OnJobStateChanged -= _ViewModel_OnJobStateChanged;
            base.OnDestroyView();
        }

        public override void OnResume()
        {
            base.OnResume();

            // The bar is cleared first so this screen's buttons replace whatever the previous
            // screen added.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                _buttonsViewModel.AddButton("Ok", Resource.Drawable.ok, OkButton_Click);
                _buttonsViewModel.AddButton("Change", Resource.Drawable.change, ChangeButton_Click);
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_layInfo);
            });
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            _activity.OnBackPressed();
        }
        private void ChangeButton_Click(object sender, EventArgs e)
        {
            // The question is recorded on the view model before the QuestionFragment is swapped in
            // to present it.
            _jobStateViewModel.AskSingleQuestion(JobStateViewModel.JobStateQuestions.Change);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        /// <summary>
        /// Only subscribed between OnViewCreated and OnDestroyView, so _tvJobState here belongs to
        /// the current view.
        /// </summary>
        private void _ViewModel_OnJobStateChanged(JobState currentState)
        {
            _tvJobState.Text = currentState.Name;
        }
    }
}
