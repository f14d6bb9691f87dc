/*
 * Shows one delay-reason question for the selected leg and, once it is answered, records the delay
 * on the job and ends the leg. OnResume subscribes to the jobs and questions view models, puts a
 * single Complete button into the shared buttons view model, and builds the question list. A child
 * QuestionsFragment displays that list while QuestionsViewModel holds its state. The same
 * DelayReasonAnswers collection from PalletItemsViewModel is handed to InitialiseNewQuestions and
 * later to CompleteDelayed. OnPause removes the handlers that OnResume added.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    /// <summary>
    /// Driver screen for a leg reached outside its delivery window: shows one delay-reason
    /// question (a pick from the delay-reason list) and completes the stop once it is answered.
    /// </summary>
    public class PalletDelayReasonFragment : Fragment
    {
        /// <summary>
        /// Host activity, cast in OnAttach; used for title and font styling, messages and swapping
        /// the main content fragment.
        /// </summary>
        protected BaseActivity _activity;
        private TextView _tvDetails;

        /// <summary>
        /// View models are resolved from ServiceContainer when the fragment instance is
        /// constructed.
        /// </summary>
        private readonly ButtonsViewModel
            _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        protected readonly PalletItemsViewModel
            _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();

        protected readonly QuestionsViewModel
            _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // An "as" cast, so this holds null when the host is not a BaseActivity.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PalletDelayReasonFragmentLayout,
                container, false);

            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The details view is looked up through the activity, while the title below is looked
            // up through this fragment's own view.
            _tvDetails = Activity.FindViewById<TextView>(Resource.Id.tvDetails);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            // The title typeface is applied through a RunOnUiThread callback.
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });
        }

        public override void OnResume()
        {
            base.OnResume();
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _questionsViewModel.PropertyChanged += QuestionsViewModelPropertyChanged;

            // Without a selected job there is nothing to show. Flag 0 pops down to the "Jobs"
            // back-stack entry and leaves that entry on top.
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
            else
            {
                // Replaces whatever buttons the shared bar held with a single Complete button
                // wired to CompleteButtonClick.
                _buttonsViewModel.RefreshUI(() =>
                {
                    _buttonsViewModel.ClearButtons();
                    _buttonsViewModel.AddButton("Complete", Resource.Drawable.completed_job,
                        (sender, e) =>
                        {
                            CompleteButtonClick();
                        });
                });


                // Only reached when a job is selected, because UpdateGui reads SelectedLeg and the
                // job model.
                UpdateGui();
            }

            // Runs in both branches, including after a pop back to "Jobs".
            var layoutInfo = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _activity.SetTypefaceToSettings(layoutInfo);
        }

        public override void OnPause()
        {
            base.OnPause();
            // Mirrors the subscriptions in OnResume. Without this, each later resume would add a
            // second copy of each handler, and events would still arrive while paused.
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _questionsViewModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
        }


        /// <summary>
        /// Both JobDeleted and JobReloaded leave this screen for the "Jobs" entry. Any other
        /// property name is ignored.
        /// </summary>
        protected virtual void JobsViewModelOnPropertyChanged(object sender,
            PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", 0);
                return;
            }

            if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
        }

        #region UI Updates

        private void UpdateGui()
        {
            _tvDetails.Text =
                $"You have arrived at '{_jobsViewModel.SelectedLeg.Title}' outside of it's delivery window. Please answer the questions below.";

            // Runs on every resume, so the question list and QuestionsViewModel state are rebuilt
            // each time the screen comes back.
            AddQuestions();

            _activity.SetTypefaceToSettings(_tvDetails);


        }

        #endregion

        #region Click Events

        private void CompleteButtonClick()
        {
            // The && short-circuits. When QuestionAction is null, AllQuestionsAnswered is not
            // called, no message appears and the button does nothing.
            if (_palletsViewModel.QuestionAction != null && AllQuestionsAnswered())
            {
                (_jobsViewModel.SelectedJob as ShellPalletJob).CompleteDelayed(
                    _jobsViewModel.JobsModel.DelayReasons.Id, _jobsViewModel.SelectedLeg,
                    _palletsViewModel.DelayReasonAnswers);

                // The leg is marked Ended only after CompleteDelayed is called. The fragment then
                // pops to the "LegDetails" back-stack entry, which stays on top.
                _jobsViewModel.SelectedLeg.Status = LegStatus.Ended;
                FragmentManager.PopBackStack("LegDetails", 0);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a ReasonForDelayList holding exactly one multiline text question, tied by ListId
        /// to the job model's delay-reason list.
        /// </summary>
        private void AddQuestions()
        {
            var questionList = new QuestionList();
            questionList.ListType = ListTypes.ReasonForDelayList;
            var question = new QuestionItem();
            question.ListId = _jobsViewModel.JobsModel.DelayReasons.Id;
            question.QuestionType = QuestionTypes.TextBoxMultiline;
            question.Name = "Reason For Delay";
            questionList.ListItems.Add(question);


            // The tag lookup stops repeated resumes from stacking a second QuestionsFragment.
            // CommitAllowingStateLoss lets the commit go through even after state has been saved.
            if (ChildFragmentManager.FindFragmentByTag("PalletDelay") == null)
            {
                var transaction = ChildFragmentManager.BeginTransaction();
                transaction.Replace(Resource.Id.palletDelayReasonQuestionContent,
                    new QuestionsFragment(), "PalletDelay");
                transaction.CommitAllowingStateLoss();
            }

            // Called on every pass, whether or not the child fragment already existed.
            _questionsViewModel.InitialiseNewQuestions(questionList, _palletsViewModel.DelayReasonAnswers, true, false, true);
        }

        private bool AllQuestionsAnswered()
        {
            // A null or empty result counts as all answered. Any other result is replaced by the
            // fixed message below, and completion is blocked.
            if (string.IsNullOrEmpty(_questionsViewModel.CheckAllQuestionsAnswered())) return true;

            _activity.Message("DELAY UNANSWERED", "You have not answered the question for delay.", null);
            return false;
        }

        #endregion

        #region Event Handlers

        private void QuestionsViewModelPropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            // Only "QuestionChanged" is handled. A Question tag opens QuestionFragment in the main
            // content under the tag "Question". A Signature tag launches SignatureActivity. Other
            // tag types do nothing.
            if (e.PropertyName.Equals("QuestionChanged"))
            {
                if (_questionsViewModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
                {
                    _activity.ReplaceContentFragment(new QuestionFragment(),
                        "Question");
                }
                else if (_questionsViewModel.CurrentQuestionAnswered.TagType ==
                         QuestionTag.TagTypes.Signature)
                {
                    var intent = new Intent(Activity, typeof(SignatureActivity));
                    // This is started through the activity with request code 0, so the result goes
                    // to the activity's OnActivityResult, not to this fragment.
                    Activity.StartActivityForResult(intent, 0);
                }
            }
        }
        #endregion
    }
}
