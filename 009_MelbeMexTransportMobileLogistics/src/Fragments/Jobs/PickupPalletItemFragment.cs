/*
 * Shows the pallet items of the selected job for the pickup, exchange or returns screen, and sends
 * the driver on to question screens or to leg completion. Shared view models come from
 * ServiceContainer. OnAttach and OnDetach hook the question-answered events, while OnResume and
 * OnPause hook the PropertyChanged handlers, so view-model changes redraw the screen only while it
 * is resumed. UpdateGui rebuilds the layInfo container from the orders for the current screen
 * type, making one tappable row per actual item entry, then AddQuestions hosts a child
 * QuestionsFragment for the job's question list. The Complete button checks required answers, then
 * either asks to confirm a pallet transfer or completes the leg and pops back to the "Legs" entry.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Activities;
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Text;
    using Android.Views;
    using Android.Views.InputMethods;
    using Android.Widget;
    using GenericProtocol.Logistics.Jobs;
    using GenericProtocol.Logistics.Jobs.Pallets;
    using GenericProtocol.Logistics.Lists;
    using log4net;
    using Services.Models.Jobs;
    using Utilities;
    using ViewModels;

    /// <summary>
    /// Implements IOnEditorActionListener so the numeric EditText rows built by AddItemRow can hide
    /// the soft keyboard when Done is pressed.
    /// </summary>
    public class PickupPalletItemFragment : Fragment, TextView.IOnEditorActionListener
    {
        private readonly ILog _log = LogManager.GetLogger(typeof (PickupPalletItemFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        /// <summary>
        /// These view models are resolved from ServiceContainer when the fragment is constructed,
        /// and the selected job, orders and question state are read from and written to them.
        /// </summary>
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        protected readonly PalletItemsViewModel
            _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();

        protected readonly QuestionsViewModel
            _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();

        /// <summary>
        /// Set in OnAttach with an "as" cast, so it is null if the host is not a BaseActivity;
        /// every UI helper call in this class goes through it.
        /// </summary>
        protected BaseActivity _activity;


        private Android.Widget.TextView _tvTitle;
        /// <summary>
        /// The same Add button instance is kept so UpdateGui can remove or re-add it by reference
        /// as the screen type changes.
        /// </summary>
        private ButtonsViewModel.Button _addButton;
        private ButtonsViewModel.Button _completeButton;
        private LinearLayout _layInfo;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.PickupPalletItemFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Searched in the activity's view hierarchy rather than this fragment's own view;
            // UpdateGui and AddItemRow add all their rows to this container.
            _layInfo = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _tvTitle = (TextView) View.FindViewById(Resource.Id.tvTitle);
            // The title typeface is applied through RunOnUiThread.
            _activity.RunOnUiThread(()=>_activity.SetTitleTypeface(_tvTitle));
            
        }

        public override void OnResume()
        {
            base.OnResume();
          

            _log.Debug("PickupPalletItemFragment OnResume");

            // Both buttons are recreated on every resume with fresh click handlers; UpdateGui
            // later removes or re-adds _addButton depending on the screen type.
            _addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus,
                (sender, e) => AddButtonClick());
            _completeButton = new ButtonsViewModel.Button("Complete", Resource.Drawable.completed_job,
                (sender, e) => CompleteButtonClick());

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_addButton);
                _buttonsViewModel.AddButton(_completeButton);
            });

            // These handlers are removed again in OnPause, so property changes raised while
            // another screen is showing do not redraw this one.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            _palletsViewModel.PropertyChanged += PalletsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

            // With no selected job, pops back to the "Jobs" entry; flag 0 keeps that entry itself
            // on the stack. A pending job question comes next in priority, and only otherwise are
            // the items drawn.
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
            else if (_jobsViewModel.QuestionToAsk != JobsViewModel.JobQuestions.None)
            {
                _jobsViewModel.AskSingleQuestion(_jobsViewModel.QuestionToAsk);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                UpdateGui();
            }

            // Typeface settings are applied to the whole container after the rows have been added
            // by UpdateGui.
            LinearLayout lis = Activity.FindViewById<LinearLayout>(Resource.Id.layInfo);
            _activity.SetTypefaceToSettings(lis);
        }

        public override void OnPause()
        {
            _log.Debug("PickupPalletItemFragment OnPause");
            base.OnPause();

            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            _palletsViewModel.PropertyChanged -= PalletsViewModelOnPropertyChanged;
            _questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
        }

        /// <summary>
        /// These event hooks last from attach to detach, unlike the PropertyChanged hooks, so
        /// answers given on QuestionFragment while this fragment is not resumed still reach it.
        /// </summary>
        public override void OnAttach(Activity activity)
        {
            _log.Debug("PickupPalletItemFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            _palletsViewModel.OnQuestionAnswered += PalletItemsViewModel_OnQuestionAnswered;
            _jobsViewModel.OnQuestionAnswered += JobsViewModel_OnQuestionAnswered;
        }

        public override void OnDetach()
        {
            base.OnDetach();
            _palletsViewModel.OnQuestionAnswered -= PalletItemsViewModel_OnQuestionAnswered;
            _jobsViewModel.OnQuestionAnswered -= JobsViewModel_OnQuestionAnswered;
        }

        private void PalletItemsViewModel_OnQuestionAnswered(PalletItemsViewModel.PalletItemsQuestions palletQuestion,
            string answer)
        {
            // Only a "Y" to ConfirmPalletReturns when no pallet transfer is required goes back to
            // "Legs"; when a transfer is required, or on any other answer, the screen stays as it
            // is.
            if (palletQuestion ==
                PalletItemsViewModel.PalletItemsQuestions.ConfirmPalletReturns &&
                answer == "Y" && !_jobsViewModel.IsPalletTransferRequired)
            {
                _activity.PopBackStack("Legs");
            }
            
        }

        /// <summary>
        /// Deleted and reloaded jobs are handled alike: the back stack pops to the "Jobs" entry.
        /// </summary>
        protected virtual void JobsViewModelOnPropertyChanged(object sender,
            PropertyChangedEventArgs propertyChangedEventArgs)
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
        /// Both a newly added item and a change of screen type rebuild the whole item list through
        /// UpdateGui.
        /// </summary>
        private void PalletsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NewItemAdded")
            {
                UpdateGui();
            }
            else if (e.PropertyName == "PickupItemsScreenType")
            {
                UpdateGui();
            }
        }

        /// <summary>
        /// "Y" starts a new pallet transfer on the shared PalletTransferViewModel before
        /// PalletTransferFragment is shown; "N" pops to "Legs" without calling CompleteSelectedLeg;
        /// any other answer is ignored.
        /// </summary>
        private void JobsViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, string answer)
        {
            if (jobQuestion == JobsViewModel.JobQuestions.ConfirmPalletTransfer)
            {
                if (answer == "Y")
                {
                    //do the pallet transfer
                    var palletTransferModel = ServiceContainer.Resolve<PalletTransferViewModel>();
                    palletTransferModel.StartNewPalletTransfer();
                    _activity.ReplaceContentFragment(new PalletTransferFragment(), "PalletTransferFragment");
                }
                else if (answer == "N")
                {
                    FragmentManager.PopBackStack("Legs", 0);
                }
            }
        }

        private void UpdateGui()
        {
            // Clearing first means each call rebuilds the rows from scratch instead of appending
            // duplicates.
            _layInfo.RemoveAllViews();

            // Pickup uses Orders, Exchange uses ExcahngeOrders, and Returns wraps the single
            // ReturnsOrder in a one-element list; only Returns keeps the Add button.
            var orders = _palletsViewModel.Orders;
            if (_palletsViewModel.PickupItemsScreenType == PickupItemsScreen.Exchange)
            {
                _tvTitle.Text = "EXCHANGE  PALLET  ITEM";
                orders = _palletsViewModel.ExcahngeOrders;
                _buttonsViewModel.RemoveButton(_addButton);
            }
            else if (_palletsViewModel.PickupItemsScreenType == PickupItemsScreen.Returns)
            {
                _tvTitle.Text = "RETURN  PALLET  ITEM";
                orders = new List<PalletItemsViewModel.PalletOrder>();
                orders.Add(_palletsViewModel.ReturnsOrder);
                _buttonsViewModel.AddButton(_addButton);
            }
            else
            {
                _tvTitle.Text = "PICKUP  PALLET  ITEM";
                _buttonsViewModel.RemoveButton(_addButton);
            }

            foreach (var order in orders)
            {
                var orderHeader = new TextView(_activity);
                // For example, DivisionName "North" with Order "123" gives the header "North -
                // 123"; an empty or null DivisionName gives just "123".
                if (String.IsNullOrEmpty(order.DivisionName))
                {
                    orderHeader.Text = order.Order;
                }
                else
                {
                    orderHeader.Text = string.Format("{0} - {1}", order.DivisionName, order.Order);
                }

                orderHeader.LayoutParameters = new TableRow.LayoutParams();
                _layInfo.AddView(orderHeader);
                _activity.SetTypefaceToSettings(orderHeader);

                foreach (var item in order.Items)
                {
                    // One row per ActualItems entry: an item with two entries gets rows with Index
                    // 0 and 1. A count of 5 with unit "Pallets" shows "5 Pallets". The item and
                    // index travel in a Holder passed to AddQuestion and come back as the click
                    // sender.
                    for (int i = 0; i < item.ActualItems.Count; i++)
                    {
                        var itemPassedIn = new ItemPassedIn
                        {
                            PickupItem = item,
                            Index = i
                        };

                        
                        _activity.AddQuestion(_layInfo, null, item.FirstLine,  item.ActualItems[i].Count.ToString() + " " + item.ActualItems[i].ItemUnitType,
                            false, 0, new Holder<ItemPassedIn>(itemPassedIn), (obj, e) =>
                            {
                                // The tapped item and entry index are stored on the pallet view
                                // model before the Pickup question is opened, so that question can
                                // read which entry was chosen.
                                var item1 = ((Holder<ItemPassedIn>) obj).Value;
                                _palletsViewModel.SelectedPickupItemsIndex = item1.Index;
                                _palletsViewModel.SelectedPickupItem = item1.PickupItem;
                                _palletsViewModel.AskSingleQuestion(PalletItemsViewModel.PalletItemsQuestions.Pickup);
                                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                            }, true);
                    }
                }
            }
            // The child question list is added after the item rows, on every redraw.
            AddQuestions();
        }

        private void AddButtonClick()
        {
            _palletsViewModel.AskSingleQuestion(PalletItemsViewModel.PalletItemsQuestions.AddItem);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void CompleteButtonClick()
        {
            // Stays true when there is no positive question list id, so in that case completion
            // goes ahead without checking answers.
            var questionsAnswered = true;
            switch (_palletsViewModel.PickupItemsScreenType)
            {
                case PickupItemsScreen.Pickup:

                    // For Pickup, the question check runs only when QuestionAction is set and its
                    // QuestionListId.Id is above zero.
                    if (_palletsViewModel.QuestionAction != null && ((QuestionAction) _palletsViewModel.QuestionAction).QuestionListId.Id > 0)
                    {
                        questionsAnswered = CheckQuestionsAnswered();
                    }

                    if (questionsAnswered)
                    {
                        // When a transfer is required, the leg is not completed here; the answer
                        // is handled in JobsViewModel_OnQuestionAnswered.
                        if (_jobsViewModel.IsPalletTransferRequired)
                        {
                            _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmPalletTransfer);
                            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                        }
                        else
                        {
                            // The leg is completed before the back stack pops to "Legs".
                            _jobsViewModel.CompleteSelectedLeg();
                            FragmentManager.PopBackStack("Legs", 0);
                        }
                    }
                    break;
                case PickupItemsScreen.Exchange:
                    // Exchange never completes the leg directly; the ConfirmPalletReturns answer
                    // is handled in PalletItemsViewModel_OnQuestionAnswered.
                    _palletsViewModel.AskSingleQuestion(PalletItemsViewModel.PalletItemsQuestions.ConfirmPalletReturns);
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                    break;
                case PickupItemsScreen.Returns:
                    // Returns uses the same flow as Pickup, but gates the question check on
                    // EmptiesAnswers having a positive QuestionListId.Id.
                    if (_palletsViewModel.EmptiesAnswers != null && _palletsViewModel.EmptiesAnswers.QuestionListId.Id > 0)
                    {
                        questionsAnswered = CheckQuestionsAnswered();
                    }

                    if (questionsAnswered)
                    {
                        if (_jobsViewModel.IsPalletTransferRequired)
                        {
                            _jobsViewModel.AskSingleQuestion(JobsViewModel.JobQuestions.ConfirmPalletTransfer);
                            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                        }
                        else
                        {
                            _jobsViewModel.CompleteSelectedLeg();
                            FragmentManager.PopBackStack("Legs", 0);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returning false leaves the editor's default Done handling in place after the keyboard is
        /// hidden.
        /// </summary>
        public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            if (actionId == ImeAction.Done)
            {
                var imm = (InputMethodManager) _activity.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(v.WindowToken, 0);
            }
            return false;
        }

        /// <summary>
        /// Adds a numeric EditText for one load entry, plus a unit label under it. Edits write
        /// straight into the item through SetActualCount at this index, then refresh itemLabelView
        /// with CompletedFirstLine. itemLabelView.Tag must hold a
        /// Holder&lt;PalletItemsViewModel.PalletItem&gt;.
        /// </summary>
        private void AddItemRow(PalletLoad load, int index, TextView itemLabelView)
        {
            var edit = new EditText(Activity);
            var layoutParams = new TableRow.LayoutParams();
            layoutParams.RightMargin = 10;
            edit.LayoutParameters = layoutParams;
            _layInfo.AddView(edit);
            edit.Gravity = GravityFlags.CenterVertical;
            if (_palletsViewModel.PickupItemsScreenType == PickupItemsScreen.Returns)
            {
                edit.Hint = "Set number of items returned";
            }
            else
            {
                edit.Hint = "Set number of items picked";
            }
            edit.TextSize = 16;
            edit.Tag = index;
            if (_activity.IsLightTheme)
            {
                edit.SetTextColor(Color.Black);
                edit.SetHintTextColor(Color.Black);
            }
            else
            {
                edit.SetTextColor(Color.White);
                edit.SetHintTextColor(Color.White);
            }

            // Copied into a local that the TextChanged handler captures, and used as the
            // actual-item index.
            var tagIndex = index;
            edit.InputType = InputTypes.ClassNumber;
            edit.ImeOptions = ImeAction.Done;
            edit.SetOnEditorActionListener(this);
            // Setting the initial text happens before the TextChanged handler is attached, so it
            // does not write the count back.
            edit.Text = load.Count.ToString();
            edit.TextChanged += (sender, e) =>
            {
                var itemHolder = (Holder<PalletItemsViewModel.PalletItem>) itemLabelView.Tag;
                var item = itemHolder.Value;
                // Convert.ToInt32 throws on empty or non-numeric text, for example after the field
                // is cleared, and the count then falls back to 0.
                try
                {
                    item.SetActualCount(tagIndex, Convert.ToInt32(edit.Text));
                }
                catch
                {
                    item.SetActualCount(tagIndex, 0);
                }
                itemLabelView.Text = item.CompletedFirstLine;
            };

            var itemOrderLabel = new TextView(_activity);
            itemOrderLabel.Text = load.ItemUnitType;
        
            _layInfo.AddView(itemOrderLabel);
        }

        /// <summary>
        /// Loads the job's question list without downloading it, then initialises the questions
        /// view model with any saved answers. Pickup uses PickupQuestionsId and the
        /// AnsweredQuestions from QuestionCompletedAction. Returns uses EmptiesItemsQuestionListId
        /// with EmptiesAnswers. Exchange adds no questions.
        /// </summary>
        private void AddQuestions()
        {
            switch (_palletsViewModel.PickupItemsScreenType)
            {
                case PickupItemsScreen.Pickup:
                {
                    var shellPalletJob =  _jobsViewModel.SelectedJob as ShellPalletJob;
                    var pickupQuestions =
                        _questionsModel.ListModel.GetListNoDownload(shellPalletJob.PickupQuestionsId) as QuestionList;
                    var answeredQuestions =
                        ((QuestionCompletedAction) _palletsViewModel.QuestionCompletedAction).AnsweredQuestions;

                    if (pickupQuestions != null)
                    {
                        _questionsModel.InitialiseNewQuestions(pickupQuestions, answeredQuestions, true, false, true);

                        // The tag check keeps repeated UpdateGui calls from stacking another
                        // QuestionsFragment. CommitAllowingStateLoss lets the commit proceed even
                        // after the activity's state has been saved.
                        if (ChildFragmentManager.FindFragmentByTag("PickupPalletItem") == null)
                        {
                            var transaction = ChildFragmentManager.BeginTransaction();
                            transaction.Replace(Resource.Id.frmQuestions, new QuestionsFragment(), "PickupPalletItem");
                            transaction.CommitAllowingStateLoss();
                        }
                    }
                }
                    break;
                case PickupItemsScreen.Returns:
                    {
                        var shellPalletJob = _jobsViewModel.SelectedJob as ShellPalletJob;
                        var returnQuestions =
                            _questionsModel.ListModel.GetListNoDownload(shellPalletJob.EmptiesItemsQuestionListId) as
                                QuestionList;
                        if (returnQuestions != null)
                        {
                            // A different child tag is used for returns, so a QuestionsFragment
                            // already added under "PickupPalletItem" does not block this one.
                            _questionsModel.InitialiseNewQuestions(returnQuestions, _palletsViewModel.EmptiesAnswers, true, false, true);

                            if (ChildFragmentManager.FindFragmentByTag("DeliveryPalletItem") == null)
                            {
                                var transaction = ChildFragmentManager.BeginTransaction();
                                transaction.Replace(Resource.Id.frmQuestions, new QuestionsFragment(), "DeliveryPalletItem");
                                transaction.CommitAllowingStateLoss();
                            }
                        }
                    }
                    break;
            }
        }

        private bool CheckQuestionsAnswered()
        {
            // A null result means every question is answered; any other value is shown to the
            // driver as a message with an empty title, and completion is blocked.
            var missingQuestions = _questionsModel.CheckAllQuestionsAnswered();
            if (missingQuestions != null)
            {
                _activity.Message("", missingQuestions);
                return false;
            }
            return true;
        }

		

        private void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("QuestionChanged"))
            {
                // Plain questions open the single question screen. Signature answers start
                // SignatureActivity for a result. Other tag types are handled elsewhere.
                if (_questionsModel.CurrentQuestionAnswered.TagType ==
                    QuestionTag.TagTypes.Question)
                {
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
                else if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
                {
                    // Started through the host Activity with request code 0, so the result arrives
                    // at the activity's OnActivityResult, not at this fragment's.
                    var intent = new Intent(Activity, typeof(SignatureActivity));
                    Activity.StartActivityForResult(intent, 0);
                }
            }
        }

        /// <summary>
        /// Pairs a pallet item with the index of one of its ActualItems entries, so a row's click
        /// handler knows exactly which entry was tapped.
        /// </summary>
        private class ItemPassedIn
        {
            public PalletItemsViewModel.PalletItem PickupItem;
            public int Index;
        }

    }
}
