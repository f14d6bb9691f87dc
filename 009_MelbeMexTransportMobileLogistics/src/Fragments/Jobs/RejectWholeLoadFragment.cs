/*
 * Shows the orders being rejected in a single ListView. This is every order in the load, or only
 * PalletItemsViewModel.RejectOrder when one is set. A MergeAdapter alternates an inflated header
 * per order with a PalletItemAdapter of its items. OnViewCreated builds headers and adapters once
 * and keeps each header's text view and details table, tagged with its order, while UpdateGui
 * refills them from those tags on every resume. A footer holding the reason question list is added
 * only when the job's reject reason list id is above zero. Next checks answers, calls
 * RejectWholeOrder, then opens the completed summary or returns to the "PalletRejectLoad" entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using log4net;
using Xamarin.Android.MergeAdapter;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class RejectWholeLoadFragment : Fragment
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(RejectWholeLoadFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly PalletItemsViewModel _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();
        protected readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private BaseActivity _activity;
        /// <summary>
        /// Parallel lists with one header text view and one details table per order; each view's
        /// Tag holds a Holder wrapping its order, so UpdateGui can recover it.
        /// </summary>
        private List<TextView> _itemsOrderTextView;
        private List<TableLayout> _itemsOrderTableViews;
        private MergeAdapter _mergeAdapter;
        private ListView _listView;
        /// <summary>
        /// Stays null unless the reject reason list id is above zero; UpdateGui skips questions
        /// while it is null, which matters because AddQuestions reads its Id.
        /// </summary>
        private FrameLayout _questionFrame;


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.CompletedPalletSummaryFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Found on the activity rather than this fragment's view, so it returns the first
            // listView id anywhere on the screen.
            _listView = Activity.FindViewById<ListView>(Resource.Id.listView);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(tvTitle);


            _mergeAdapter = new MergeAdapter();
            _itemsOrderTableViews = new List<TableLayout>();
            _itemsOrderTextView = new List<TextView>();

            var orders = _palletsViewModel.Orders;

            // A single reject order takes precedence over the whole load: the list narrows to that
            // one order and the title changes to match.
            if (_palletsViewModel.RejectOrder != null)
            {
                tvTitle.Text = "Reject Order";
                orders = new List<PalletItemsViewModel.PalletOrder> { _palletsViewModel.RejectOrder };
            }
            else
            {
                tvTitle.Text = "Reject Whole Load";
            }
            foreach (var order in orders)
            {
                var headerView = Activity.LayoutInflater.Inflate(Resource.Layout.PalletItemsHeaderLayout, null);
                // One Holder is shared by a header's text view and its table, so both refer to the
                // same order.
                var holder = new Holder<PalletItemsViewModel.PalletOrder>(order);
                var textView = headerView.FindViewById<TextView>(Resource.Id.PalletOrder);
                textView.Tag = holder;
                _itemsOrderTextView.Add(textView);

                var tableLayout = headerView.FindViewById<TableLayout>(Resource.Id.PalletOrderDetailsTable);
                tableLayout.Tag = holder;
                _itemsOrderTableViews.Add(tableLayout);

                _mergeAdapter.AddView(headerView);

                var adapter = new PalletItemAdapter(_activity, Resource.Layout.PalletItemLayout, order, ShowItemValues.Actuals);
                _mergeAdapter.AddAdapter(adapter);
                // Both the header and its item adapter are activated, so each order appears as its
                // header followed by its items.
                _mergeAdapter.SetActive(headerView, true);
                _mergeAdapter.SetActive(adapter, true);
            }

            if (_jobsViewModel.RejectedReasonListId.Id > 0)
            {
                var footerView = Activity.LayoutInflater.Inflate(Resource.Layout.CompletedPalletQuestionsFragmentLayout, null);
                _questionFrame = footerView.FindViewById<FrameLayout>(Resource.Id.completedPalletQuestionContent);
                // The footer is added before the adapter is assigned below, an order that older
                // ListView versions require.
                _listView.AddFooterView(footerView);
            }

            _listView.Adapter = _mergeAdapter;
        }
        public override void OnResume()
        {
            base.OnResume();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Next", Resource.Drawable.nextarrow,
                    (sender, e) => ActionClick());
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel,
                    (a, b) => _activity.OnBackPressed());
            });


            _log.Debug("RejectWholeLoadFragment OnResume");
            // Subscribed here and removed in OnPause, so the handlers run only while this page is
            // resumed and never stack up.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

            // With no selected job the stack unwinds to the "Jobs" entry, keeping that entry;
            // otherwise the existing headers are refreshed.
            if (_jobsViewModel.SelectedJob == null)
                FragmentManager.PopBackStack("Jobs", 0);
            else
                UpdateGui();
        }

        public override void OnPause()
        {
            _log.Debug("RejectWholeLoadFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
        }


        public override void OnAttach(Activity activity)
        {
            _log.Debug("RejectWholeLoadFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        /// <summary>
        /// Both a deleted and a reloaded job make this screen stale, so either one returns to the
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
        /// Refreshes header texts and rebuilds detail tables from the tagged orders without
        /// rebuilding the adapter, so changes to an order show after a resume.
        /// </summary>
        private void UpdateGui()
        {
            foreach (var tv in _itemsOrderTextView)
            {
                var o = ((Holder<PalletItemsViewModel.PalletOrder>)tv.Tag).Value;
                // For example, division "North" with order "1234" shows "North - 1234", and an
                // empty division shows just "1234".
                if (string.IsNullOrEmpty(o.DivisionName))
                {
                    tv.Text = o.Order;
                }
                else
                {
                    tv.Text = $"{o.DivisionName} - {o.Order}";
                }
                _activity.SetTypefaceToSettings(tv);
            }

            foreach (var tableLayout in _itemsOrderTableViews)
            {
                // Rows are cleared before being re-added so repeated resumes do not duplicate
                // them; each CustomData entry becomes one label and value row in the dictionary's
                // enumeration order.
                tableLayout.RemoveAllViews();
                var customData = ((Holder<PalletItemsViewModel.PalletOrder>) tableLayout.Tag).Value.CustomData;
                foreach (var key in customData.Keys)
                {
                    AddTableRow(tableLayout, key, customData[key]);
                }
                _activity.SetTypefaceToSettings(tableLayout);
            }

            if (_questionFrame != null)
            {
                AddQuestions();
            }
        }

        private void AddTableRow(TableLayout table, string label, string value)
        {
            var row = new TableRow(_activity);
            var tv1 = new TextView(_activity);
            tv1.Text = label;
            row.AddView(tv1);

            var tv2 = new TextView(_activity);
            tv2.Text = value;
            row.AddView(tv2);

            table.AddView(row);
        }

        private void ActionClick()
        {
            var questionsOk = true;

            // Answers are required only when QuestionAction has a list with a positive id;
            // otherwise Next goes straight through.
            if (_palletsViewModel.QuestionAction != null && _palletsViewModel.QuestionAction.QuestionListId.Id > 0)
            {
                questionsOk = CheckQuestionsAnswered();
            }

            if (questionsOk)
            {
                // The rejection is applied before navigating, and RejectOrder is read again
                // afterwards. If it is null after the call, the summary screen replaces this one;
                // if it is set, the stack unwinds to "PalletRejectLoad" and keeps that entry.
                _palletsViewModel.RejectWholeOrder();
                if (_palletsViewModel.RejectOrder == null)
                {
                    _activity.ReplaceContentFragment(new CompletedPalletSummaryFragment(), "CompletedPalletSummary");
                }
                else
                {
                    FragmentManager.PopBackStack("PalletRejectLoad", 0);
                }
            }
        }

        protected void AddQuestions()
        {
            // Works only with a list already held locally. The tag check adds the child
            // QuestionsFragment into the footer frame only once across resumes, and
            // CommitAllowingStateLoss lets the commit run even after the state has been saved.
            if (_questionsModel.ListModel.GetListNoDownload(_jobsViewModel.RejectedReasonListId) is QuestionList questionList)
            {
                const string fragmentTag = "RejectWholeLoad";

                if (ChildFragmentManager.FindFragmentByTag(fragmentTag) == null)
                {
                    var ft = ChildFragmentManager.BeginTransaction();
                    ft.Replace(_questionFrame.Id, new QuestionsFragment(), fragmentTag);
                    ft.CommitAllowingStateLoss();
                }

                _questionsModel.InitialiseNewQuestions(questionList, _palletsViewModel.RejectedAnswers, true, false, true);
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

        private void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Plain questions open the question screen, and signature questions start the
            // signature activity with a request code so its result returns to the host activity;
            // other tag types and property names are ignored.
            if (e.PropertyName.Equals("QuestionChanged"))
            {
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
