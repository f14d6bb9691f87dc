/*
 * Screen shown when a leg of a pallet job is done out of sequence. It shows a notice naming the
 * leg, hosts a QuestionsFragment for the job's out-of-sequence question list and offers a single
 * Complete button. OnResume subscribes to the jobs and questions view models and builds the button
 * and content; OnPause unsubscribes. Completing checks the answers when a question list applies,
 * records the out-of-sequence completion on the job, marks the leg Commenced and returns to the
 * LegDetails back stack entry. The answers live in the pallet items view model's
 * OutOfSequenceAnswers, which both the questions model and the completion call use.
 */
using System.ComponentModel;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class LegOutOfSequenceFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(LegOutOfSequenceFragment));

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly PalletItemsViewModel _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();
        protected readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();
        /// <summary>
        /// Set in OnAttach before the view callbacks run; it is null if the host is not a
        /// BaseActivity.
        /// </summary>
        protected BaseActivity _activity;

        private TextView _tvDetails;
        
        public LegOutOfSequenceFragment()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegOutOfSequenceFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvDetails = Activity.FindViewById<TextView>(Resource.Id.tvDetails);
	        var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

	        _activity.RunOnUiThread(() =>_activity.SetTitleTypeface(tvTitle));
        }

        public override void OnResume()
        {
            base.OnResume();
            _log.Debug("LegOutOfSequenceFragment OnResume");

            // Handlers are attached before the job check, so even the early-return path is
            // balanced by the removals in OnPause.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
                return;
            }

            // Replaces whatever toolbar the previous screen left with a single Complete button.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Complete", Resource.Drawable.completed_job,
                    (sender, e) => CompleteButtonClick());
            });
            UpdateGui();

            var layInfo = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _activity.SetTypefaceToSettings(layInfo);
        }

        public override void OnPause()
        {
            _log.Debug("LegOutOfSequenceFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("LegOutOfSequenceFragment OnAttach");
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        /// <summary>
        /// A deleted or a reloaded job makes this screen invalid, so either one sends the user back
        /// to the Jobs entry.
        /// </summary>
        protected virtual void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
        }

        /// <summary>
        /// Same routing as the leg details screen: a plain question opens QuestionFragment, and a
        /// signature question starts SignatureActivity through the activity.
        /// </summary>
        void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("QuestionChanged"))
            {
                if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
                {
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
                else if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
                {
                    var intent = new Intent(Activity, typeof(SignatureActivity));
                    Activity.StartActivityForResult(intent, 0);
                }
            }
        }

        private void UpdateGui()
        {
            // For a leg titled Drop 2 the notice reads: leg Drop 2 is being done out of sequence.
            // This runs on every resume, so the questions are primed again each time.
            _tvDetails.Text = string.Format("leg {0} is being done out of sequence", _jobsViewModel.SelectedLeg.Title);
            AddQuestions();
            _activity.SetTypefaceToSettings(_tvDetails);
        }

        private void CompleteButtonClick()
        {
            var ok = true;
            // Answers are checked only when the pallet model has a question action with a positive
            // list id; with none, Complete goes straight through.
            if (_palletsViewModel.QuestionAction != null && _palletsViewModel.QuestionAction.QuestionListId.Id > 0)
            {
                ok = CheckQuestionsAnswered();
            }

            if (ok)
            {
                var job = _jobsViewModel.SelectedJob as ShellPalletJob;
                job.CompleteOutOfSequence(_jobsViewModel.SelectedLeg, _palletsViewModel.OutOfSequenceAnswers);
                // The leg is marked Commenced after the job records the completion, then popping
                // to the LegDetails entry returns to the leg screen.
                _jobsViewModel.SelectedLeg.Status = LegStatus.Commenced;
                FragmentManager.PopBackStack("LegDetails", PopBackStackFlags.None);
            }
        }

        /// <summary>
        /// Looks up the job's out-of-sequence list without downloading; if the list is missing,
        /// nothing is shown and the model is not initialised. The child QuestionsFragment is added
        /// once, tagged LegOutOfSequence, while the model is primed with the stored answers on
        /// every call.
        /// </summary>
        private void AddQuestions()
        {
            var job = _jobsViewModel.SelectedJob as ShellPalletJob;
            var questions = _questionsModel.ListModel.GetListNoDownload(job.OutOfSequenceListId) as QuestionList;
            var answeredQuestions = _palletsViewModel.OutOfSequenceAnswers;

            if (questions != null)
            {
                if (ChildFragmentManager.FindFragmentByTag("LegOutOfSequence") == null)
                {
                    var transaction = ChildFragmentManager.BeginTransaction();
                    transaction.Replace(Resource.Id.legOutOfSequenceQuestionContent, new QuestionsFragment(),
                        "LegOutOfSequence");

                    transaction.CommitAllowingStateLoss();
                }
                _questionsModel.InitialiseNewQuestions(questions, answeredQuestions, true, false);
            }
        }

        /// <summary>
        /// CheckAllQuestionsAnswered returns null when everything is answered; otherwise it returns
        /// a message, which is shown before this method returns false.
        /// </summary>
        private bool CheckQuestionsAnswered()
        {
            var check = _questionsModel.CheckAllQuestionsAnswered();
            if (check != null)
            {
                _activity.Message("", check);
                return false;
            }
            return true;
        }
    }
}
