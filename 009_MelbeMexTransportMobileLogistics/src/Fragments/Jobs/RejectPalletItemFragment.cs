/*
 * Shows one pallet item being rejected: its delivery line, its counts, one tappable row per item
 * giving how many are rejected, and a reason question list hosted in a child fragment. The
 * fragment keeps no counts of its own. Each reject count is derived as dispatched count minus
 * actual count from the shared PalletItemsViewModel.RejectItem, which the question screen opened
 * by Edit_Click changes. OnResume rebuilds the view and subscribes to job and question events, and
 * OnPause unsubscribes. Next validates counts and answers, marks the edits as kept and pops back
 * to the "PalletRejectLoad" entry. Any other exit makes OnDestroy reset every actual count to its
 * dispatched value and clear the rejected answers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using log4net;
using Xamarin.Android.MergeAdapter;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class RejectPalletItemFragment : Fragment, TextView.IOnEditorActionListener
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(RejectPalletItemFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly PalletItemsViewModel _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();
        protected readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();
        /// <summary>
        /// Set in OnAttach, which runs before OnViewCreated and OnResume use it; it stays null if
        /// the host activity is not a BaseActivity.
        /// </summary>
        protected BaseActivity _activity;
        protected ScrollView _scroller;

        private LinearLayout _layInfo;
        private LinearLayout _layRejectedPallet;
        /// <summary>
        /// Becomes true only after Next passes both checks; OnDestroy reads it to decide whether to
        /// keep or undo the edits.
        /// </summary>
        private bool _actionClicked;


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.RejectPalletItemFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // These lookups search the whole activity view hierarchy rather than this fragment's
            // view, so they return the first matching id anywhere on the screen.
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);
            _layInfo = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _layRejectedPallet = Activity.FindViewById<LinearLayout>(Resource.Id.layRejectedPallet);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));
        }


        public override void OnResume()
        {
            base.OnResume();

            // The buttons are replaced as a whole on every resume, so returning from the question
            // screen restores Next and Cancel for this page.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Next", Resource.Drawable.nextarrow,
                    (sender, e) => ActionClick());
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel,
                    (a, b) => _activity.OnBackPressed());
            });


            _log.Debug("RejectPalletItemFragment OnResume");
            // Subscribed here and removed in OnPause, so the handlers run only while this page is
            // resumed and do not stack up across resumes.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

            // With no selected job there is nothing to show, so the back stack unwinds to the
            // "Jobs" entry; flag 0 keeps that entry and pops everything above it.
            if (_jobsViewModel.SelectedJob == null)
                FragmentManager.PopBackStack("Jobs", 0);
            else
            {
                UpdateGui();

                if (_scroller != null)
                {
                    // -1 means no saved position. Edit_Click saves ScrollY before opening a
                    // question, and the value is read once and reset. The scroll is posted so it
                    // runs after the rebuilt rows are laid out; for example, a saved 340 scrolls
                    // to y 340 and the stored value goes back to -1.
                    if (_palletsViewModel.LastScrollerYPosition > -1)
                    {
                        var yPos = _palletsViewModel.LastScrollerYPosition;
                        _palletsViewModel.LastScrollerYPosition = -1;
                        _scroller.Post(() => _scroller.ScrollTo(0, yPos));
                    }

                    _scroller.Visibility = ViewStates.Visible;
                }
            }
            var layInfo = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _activity.SetTypefaceToSettings(layInfo);
        }
        
        public override void OnPause()
        {
            _log.Debug("RejectPalletItemFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
        }

        public override void OnDestroy()
        {
            // Any destruction without a confirmed Next undoes the edits: each actual count is set
            // back to the dispatched count at the same index, which makes every derived reject
            // count zero. This pairs the two lists by index, so they must have the same length and
            // order.
            if (!_actionClicked)
            {
                var rejectItem = _palletsViewModel.RejectItem;
                for (int i = 0; i < rejectItem.ActualItems.Count; i++)
                {
                    rejectItem.ActualItems[i].Count = rejectItem.DispatchedItems[i].Count;
                }
                rejectItem.RejectedAnswers.ClearAnswers();
            }
            base.OnDestroy();
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("RejectPalletItemFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        /// <summary>
        /// Both a deleted and a reloaded job leave this item stale, so either one returns to the
        /// "Jobs" entry.
        /// </summary>
        protected virtual void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
        }

        /// <summary>
        /// Remembers the scroll position and the tapped row, then opens the single reject question
        /// for that row. obj is cast to int, so it must carry the item index given to AddQuestion
        /// in UpdateGui.
        /// </summary>
        private void Edit_Click(object obj, EventArgs e)
        {
            if (_scroller != null)
            {
                _palletsViewModel.LastScrollerYPosition = _scroller.ScrollY;
            }
            _palletsViewModel.SelectedRejectedItemsIndex = (int)obj;
            _palletsViewModel.AskSingleQuestion(PalletItemsViewModel.PalletItemsQuestions.Reject);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void UpdateGui()
        {
            // Cleared first because UpdateGui runs on every resume; without this the rows would be
            // appended again each time.
            _layRejectedPallet.RemoveAllViews();

            var rejectPalletItem = _palletsViewModel.RejectItem;

            var tvRejectText = new TextView(_activity);
            tvRejectText.Text = "To Deliver:";
            tvRejectText.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
            _layRejectedPallet.AddView(tvRejectText);

            var tvDelivery = new TextView(_activity);
            tvDelivery.Text = rejectPalletItem.FirstLine;
            _layRejectedPallet.AddView(tvDelivery);

            var tvRejectCounts = new TextView(_activity);
            tvRejectCounts.Text = rejectPalletItem.ItemCounts;
            _layRejectedPallet.AddView(tvRejectCounts);

            var tv3 = new TextView(_activity);
            tv3.Text = "Items To Reject:";

            _layRejectedPallet.AddView(tv3);

            for (var i = 0; i < rejectPalletItem.ActualItems.Count; i++)
            {
                // The shown reject count is derived, not stored; for example, 10 dispatched and 7
                // actual gives "3" followed by the unit type.
                var dis = rejectPalletItem.DispatchedItems[i].Count;
                var rej = dis - rejectPalletItem.ActualItems[i].Count;
                var answer = rej + " " + rejectPalletItem.ActualItems[i].ItemUnitType;
                _activity.AddQuestion(_layRejectedPallet, null, rejectPalletItem.RejectedFirstLineForLoad(i), answer, false, 0, i, Edit_Click, true); 
            }

            AddQuestions();
        }

        /// <summary>
        /// Validates counts first and answers second, and marks the edits as kept only when both
        /// pass.
        /// </summary>
        private void ActionClick()
        {
            var rejectItem = _palletsViewModel.RejectItem;

            for (var i = 0; i < rejectItem.ActualItems.Count; i++)
            {
                var dis = rejectItem.DispatchedItems[i].Count;
                var rej = dis - rejectItem.ActualItems[i].Count;
                
                // This can only fail when an actual count is below zero; for example, 5 dispatched
                // and -1 actual gives 6 rejected, which exceeds 5. The first failing row shows a
                // message and stops before answers are checked.
                if (rej > rejectItem.DispatchedItems[i].Count)
                {
                    _activity.Message("PLEASE CHANGE", $"You have rejected {rej} {rejectItem.ActualItems[i].ItemUnitType} when only {rejectItem.DispatchedItems[i].Count} were delivered, please change");
                    return;
                }
            }


            bool questionsOk = true;
            // Answers are checked only when a reason list with a positive id is attached;
            // otherwise Next succeeds on the counts alone.
            if (_palletsViewModel.RejectedAnswers != null && _palletsViewModel.RejectedAnswers.QuestionListId.Id > 0)
            {
                questionsOk = CheckQuestionsAnswered();
            }

            if (questionsOk)
            {
                // Set before popping, so when this fragment is then destroyed OnDestroy keeps the
                // edited counts.
                _actionClicked = true;
                FragmentManager.PopBackStack("PalletRejectLoad", 0);
            }
        }

        private bool CheckQuestionsAnswered()
        {
            // A non-null result is the message to show; null means every question is answered.
            var message = _questionsModel.CheckAllQuestionsAnswered();
            if (message != null)
            {
                _activity.Message("", message);
                return false;
            }
            return true;

        }

        public bool OnEditorAction(TextView v, [GeneratedEnum] ImeAction actionId, KeyEvent e)
        {
            // The editor's tag must hold the boxed item index. Text that is not numeric is not
            // stored.
            var index = (int)v.Tag;
            if (int.TryParse(v.Text, out var count))
                _palletsViewModel.RejectItem.SetRejectCount(index, count);

            // Returning false below leaves the action unconsumed, so the default editor handling
            // still runs after the count is stored.
            if (actionId == ImeAction.Done)
            {
                var imm = Activity.GetSystemService(Context.InputMethodService) as InputMethodManager;
                imm?.HideSoftInputFromWindow(v.WindowToken, HideSoftInputFlags.None);
               
            }
            return false;
        }
        
        private void AddQuestions()
        {
            // Works only with a list already held locally; if no QuestionList comes back, nothing
            // is added and no questions appear.
            if (_questionsModel.ListModel.GetListNoDownload(_jobsViewModel.RejectedReasonListId) is QuestionList questionList)
            {
                const string fragmentTag = "RejectPalletItem";

                // The tag check adds the child QuestionsFragment only once, since this runs on
                // every resume; CommitAllowingStateLoss lets the commit go through even after the
                // activity state has been saved.
                if (ChildFragmentManager.FindFragmentByTag(fragmentTag) == null)
                {
                    var ft = ChildFragmentManager.BeginTransaction();
                    ft.Replace(Resource.Id.rejectPalletItemQuestionContent, new QuestionsFragment(), fragmentTag);
                    ft.CommitAllowingStateLoss();
                }

                // Re-initialised on every UpdateGui, bound to the view model's RejectedAnswers.
                _questionsModel.InitialiseNewQuestions(questionList, _palletsViewModel.RejectedAnswers, true, false, true);
            }
        }

        private void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names, and tag types other than the two below, are ignored.
            if (e.PropertyName.Equals("QuestionChanged"))
            {
                // Plain questions open on their own question screen. Signature questions start
                // the signature activity for a result.
                if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
                {
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
                else if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
                {
                    var intent = new Intent(Activity, typeof(Activities.SignatureActivity));
                    Activity.StartActivityForResult(intent, (int) Activities.SignatureActivity.RequestCodes.SignatureForQuestionlist);
                }
            }
        }

    }
}
