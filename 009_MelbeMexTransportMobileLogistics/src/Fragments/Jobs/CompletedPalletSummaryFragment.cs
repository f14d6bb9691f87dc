/*
 * Shows a pallet delivery summary: each order's header and delivered item rows are merged into one
 * ListView, and a footer below them lists rejected items, their answered questions and a child
 * fragment for delivery questions. OnViewCreated builds the list structure. OnResume then either
 * leaves (no job), shows a pending job question, or calls UpdateGui to fill labels, detail tables
 * and the reject section. The Complete button checks delivery questions and moves on to exchange
 * pickup or a pallet-returns question. Events from the view models, subscribed in OnAttach and
 * OnResume, handle the answers and navigate. Bitmaps decoded for photo answers are kept in _images
 * and recycled before each rebuild and on destroy.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xamarin.Android.MergeAdapter;
using AnsweredQuestions = MelbeMex.Transport.GenericProtocol.Logistics.Lists.AnsweredQuestions;
using Answer = MelbeMex.Transport.GenericProtocol.Logistics.Lists.Answer;
using IList = MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList;
using IListItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.IListItem;
using List = MelbeMex.Transport.GenericProtocol.Logistics.Lists.List;
using ListItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.ListItem;
using QuestionItem = MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionItem;
using QuestionList = MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionList;
using QuestionTypes = MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionTypes;

#endregion

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
  public class CompletedPalletSummaryFragment : Fragment
  {
    public CompletedPalletSummaryFragment()
    {
      // Created in the constructor rather than with the views, so RecycleBitmaps can run safely
      // even if no view was ever built.
      _images = new List<Bitmap>();
    }

    /// <summary>
    /// View models are resolved from ServiceContainer when the field is initialised, so this
    /// fragment shares their state with the other screens it navigates to.
    /// </summary>
    private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

    private ILog _log = LogManager.GetLogger(typeof (CompletedPalletSummaryFragment));
    private BaseActivity _activity;
    /// <summary>
    /// The label list and table list are filled in step per order in OnViewCreated; each view's Tag
    /// holds its order so UpdateGui can rebind text without walking the orders again.
    /// </summary>
    private List<TextView> _itemsOrderTextView;
    private List<TableLayout> _itemsOrderTableViews;
    private MergeAdapter _mergeAdapter;
    private ListView _listView;
    private FrameLayout _questionFrame;
    private LinearLayout _layReject;
    /// <summary>
    /// Bitmaps decoded for photo answers in AddRejectedAnswers; the fragment owns them and recycles
    /// them in RecycleBitmaps.
    /// </summary>
    private List<Bitmap> _images;

    protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
    protected readonly PalletItemsViewModel _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();
    protected readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();


    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
      return inflater.Inflate(Resource.Layout.CompletedPalletSummaryFragmentLayout, container, false);
    }

    public override void OnViewCreated(View view, Bundle savedInstanceState)
    {
      // The ListView is looked up in the activity's layout, not in this fragment's inflated view.
      _listView = Activity.FindViewById<ListView>(Resource.Id.listView);

      var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
      tvTitle.Text = "DELIVERY  SUMMARY";
      // _activity is already set here because OnAttach runs before the view is created.
      _activity.SetTitleTypeface(tvTitle);

      // Set up the main screen to display the orders with pallet items
      _mergeAdapter = new MergeAdapter();
      _itemsOrderTableViews = new List<TableLayout>();
      _itemsOrderTextView = new List<TextView>();

      foreach (var order in _palletsViewModel.Orders)
      {
        // Set title
        var header = Activity.LayoutInflater.Inflate(Resource.Layout.PalletItemsHeaderLayout, (ViewGroup) null);
        // One holder instance is shared by the order label and the details table, so both resolve
        // to the same order.
        var holder = new Holder<PalletItemsViewModel.PalletOrder>(order);

        TextView tvPalletOrder = header.FindViewById<TextView>(Resource.Id.PalletOrder);
        tvPalletOrder.Tag = holder;
        _itemsOrderTextView.Add(tvPalletOrder);

        TableLayout palletOrderDetails = header.FindViewById<TableLayout>(Resource.Id.PalletOrderDetailsTable);
        palletOrderDetails.Tag = holder;
        _itemsOrderTableViews.Add(palletOrderDetails);
        _mergeAdapter.AddView(header);

        // ShowItemValues.Actuals makes the item rows show delivered quantities rather than
        // dispatched ones.
        var palletItemsAdapter = new PalletItemAdapter(_activity, Resource.Layout.PalletItemLayout, order,
                                                       ShowItemValues.Actuals);

        _mergeAdapter.AddAdapter(palletItemsAdapter);
        // Both the header and its adapter must be marked active, otherwise the merge adapter would
        // leave them out of the list.
        _mergeAdapter.SetActive(header, true);
        _mergeAdapter.SetActive(palletItemsAdapter, true);
      }

      // The footer layout supplies two targets: _questionFrame hosts the child QuestionsFragment
      // added in AddQuestions, and _layReject is refilled by UpdateGui.
      var layoutInflater = Activity.LayoutInflater.Inflate(Resource.Layout.CompletedPalletQuestionsFragmentLayout,
                                                           (ViewGroup) null);
      _questionFrame = layoutInflater.FindViewById<FrameLayout>(Resource.Id.completedPalletQuestionContent);
      _layReject = layoutInflater.FindViewById<LinearLayout>(Resource.Id.layReject);
      _listView.AddFooterView(layoutInflater);

      // The footer is added before the adapter is assigned, which older Android ListView versions
      // require.
      _listView.Adapter = _mergeAdapter;
    }

    public override void OnResume()
    {
      base.OnResume();

      // The shared button bar is reset to a single Complete button whenever this screen resumes.
      _buttonsViewModel.RefreshUI(() =>
        {
          _buttonsViewModel.ClearButtons();
          _buttonsViewModel.AddButton("Complete", Resource.Drawable.completed_job, (sender, e) => ActionClick(), null);
        });

      _log.Debug(@"CompletedPalletSummaryFragment OnResume");
      // These handlers are removed again in OnPause, so property changes only reach this fragment
      // while it is resumed.
      _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
      _questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

      // With flags 0, PopBackStack pops every entry above the one named "Jobs" and keeps that
      // entry itself.
      if (_jobsViewModel.SelectedJob == null)
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
      else
      {
        // A pending job question takes priority, so the summary is replaced by QuestionFragment
        // without being filled in.
        if (_jobsViewModel.QuestionToAsk != JobsViewModel.JobQuestions.None)
        {
          _jobsViewModel.AskSingleQuestion(_jobsViewModel.QuestionToAsk);
          _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }
        else
        {
          UpdateGui();
        }
      }
    }

    public override void OnPause()
    {
      _log.Debug(@"CompletedPalletSummaryFragment OnPause");
      base.OnPause();
      _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
      _questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
    }

    public override void OnAttach(Activity activity)
    {
      _log.Debug(@"CompletedPalletSummaryFragment OnAttach");
      base.OnAttach(activity);

      // The cast gives null if the host is not a BaseActivity, and the rest of the fragment uses
      // _activity without a check, so the host must be a BaseActivity.
      _activity = activity as BaseActivity;

      // These answer events stay subscribed from attach to detach, a longer span than the
      // PropertyChanged handlers, which only cover resume to pause.
      _palletsViewModel.OnQuestionAnswered += PalletItemsViewModel_OnQuestionAnswered;
      _jobsViewModel.OnQuestionAnswered += JobsViewModel_OnQuestionAnswered;
    }

    public override void OnDetach()
    {
      base.OnDetach();

      _palletsViewModel.OnQuestionAnswered -= PalletItemsViewModel_OnQuestionAnswered;
      _jobsViewModel.OnQuestionAnswered -= JobsViewModel_OnQuestionAnswered;
    }

    public override void OnDestroy()
    {
      // Bitmaps are recycled before base teardown so none of the decoded photos outlive the
      // fragment.
      RecycleBitmaps();
      base.OnDestroy();
    }


    protected virtual void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
      // A deleted job and a reloaded job both leave this screen and return to the "Jobs" entry.
      if (propertyChangedEventArgs.PropertyName == "JobDeleted")
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
      else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
      {
        FragmentManager.PopBackStack("Jobs", 0);
      }
    }

    private void UpdateGui()
    {
      // The photo views in _layReject are about to be removed, so the bitmaps from the previous
      // render are recycled first.
      RecycleBitmaps();

      foreach (var labelOrder in _itemsOrderTextView)
      {
        var order = ((Holder<PalletItemsViewModel.PalletOrder>) labelOrder.Tag).Value;
        // For example, DivisionName "North" and Order "1234" give "North - 1234"; with no division
        // the label is just "1234".
        if (string.IsNullOrEmpty(order.DivisionName))
        {
          labelOrder.Text = order.Order;
        }
        else
        {
          labelOrder.Text = String.Format("{0} - {1}", order.DivisionName, order.Order);
        }

        _activity.SetTypefaceToSettings(labelOrder);
      }

      foreach (var table in _itemsOrderTableViews)
      {
        // The table is cleared first so that repeated UpdateGui calls on each resume do not
        // duplicate rows.
        table.RemoveAllViews();
        var customData = ((Holder<PalletItemsViewModel.PalletOrder>) table.Tag).Value.CustomData;
        foreach (var label in customData.Keys)
        {
          AddTableRow(table, label, customData[label]);
        }

        _activity.SetTypefaceToSettings(table);
      }

      _layReject.RemoveAllViews();
      bool addheader = false;
      TableRow.LayoutParams param = null;

      foreach (var order in _palletsViewModel.Orders)
      {
        foreach (var item in order.Items)
        {
          // An item counts as rejected when the actual total quantity or count differs from the
          // dispatched one, e.g. 10 dispatched and 8 delivered.
          if ((item.ActualTotalQuantity != item.TotalQuantity) || (item.Count != item.ActualCount))
          {
            // The spacer and the "Rejected Items:" heading are added only once, before the first
            // rejected item found across all orders.
            if (!addheader)
            {
              var space = new Space(_activity);
              space.SetMinimumHeight(20);
              _layReject.AddView(space);
              var title = new TextView(_activity) {Text = "Rejected Items:"};
              _layReject.AddView(title);
              addheader = true;
            }

            var titleItem = new TextView(_activity);
            titleItem.Text = item.RejectedFirstLine;
            param = new TableRow.LayoutParams();
            titleItem.LayoutParameters = param;

            _layReject.AddView(titleItem);

            // Actual and dispatched loads are paired by index, and the loop is bounded by
            // ActualItems, so DispatchedItems must have at least as many entries.
            for (int i = 0; i < item.ActualItems.Count; i++)
            {
              AddItemRow(item.ActualItems[i], item.DispatchedItems[i]);
            }

            if (item.HasRejectedAnswers)
            {
              AddRejectedAnswers(item.RejectedAnswers);
            }
          }
        }

        // Order-level rejection answers follow that order's rejected items.
        if (order.HasRejectedAnswers)
        {
          AddRejectedAnswers(order.RejectedAnswers);
        }
      }

      // The "Delivery Questions:" heading is always added, even when AddQuestions finds no
      // question action and adds nothing below it.
      var space2 = new Space(_activity);
      space2.SetMinimumHeight(20);
      _layReject.AddView(space2);
      var title2 = new TextView(_activity) {Text = "Delivery Questions:"};
      _layReject.AddView(title2);
      _activity.SetTypefaceToSettings(_layReject);

      // Check if there are any questions from the include actions, if so load them
      AddQuestions();
    }

    void AddTableRow(TableLayout table, string label, string value)
    {
      var row = new TableRow(_activity);

      var labelText = new TextView(_activity);
      labelText.Text = label;
      row.AddView(labelText);

      var valueText = new TextView(_activity);
      valueText.Text = value;
      row.AddView(valueText);

      table.AddView(row);
    }

    void AddItemRow(PalletLoad load, PalletLoad dispatched)
    {
      // Shows how many units were not delivered: 12 dispatched and 9 actual give "3" plus the unit
      // type, and a surplus delivery gives a negative number.
      var over = dispatched.Count - load.Count;
      var titleItem = new TextView(_activity);
      titleItem.Text = string.Format("{0} {1}", over, dispatched.ItemUnitType);
      _layReject.AddView(titleItem);
    }

    /// <summary>
    /// Takes the question list from the local list model without downloading; if it isn't a cached
    /// QuestionList, nothing is shown. Answered questions appear in list order, and conditional
    /// follow-up answers are rendered recursively just after the question that triggered them.
    /// </summary>
    void AddRejectedAnswers(AnsweredQuestions answeredQuestions)
    {
      // Get question list
      var questionList = _questionsModel.ListModel.GetListNoDownload(answeredQuestions.QuestionListId) as QuestionList;
      if (questionList == null)
      {
        return;
      }

      // Show answered questions
      foreach (QuestionItem question in questionList)
      {
        Answer answer = answeredQuestions.GetAnswer(question.ItemId);
        if (answer != null)
        {
          var title = new TextView(_activity);
          title.Text = question.Name;
          _layReject.AddView(title);

          if (question.QuestionType == QuestionTypes.Picture)
          {
            // Only non-empty photos are shown; each is decoded down-sampled to the requested 100
            // by 100 size and tracked in _images for recycling.
            if ((answer != null) && (answer.Photo.Length > 0))
            {
              var iv = new ImageView(_activity);
              Bitmap bitmap = answer.Photo.DecodeSampledBitmapFromBytes(100, 100);
              _images.Add(bitmap);
              iv.SetImageBitmap(bitmap);
              _layReject.AddView(iv);
            }
          }
          else
          {
            title = new TextView(_activity);
            if (question.QuestionType == QuestionTypes.Multi)
            {
              // Multi-choice answers are shown as the names of the selected list items rather than
              // their ids.
              title.Text = GetListItemText(question, answeredQuestions.GetMultiAnswers(question.ItemId));
            }
            else
            {
              title.Text = answer.QuestionAnswer;
            }
            _layReject.AddView(title);
          }

          if (answer.ConditionalAnsweredQuestions != null)
          {
            AddRejectedAnswers(answer.ConditionalAnsweredQuestions);
          }
        }
      }

      // A signature is shown only when the list requires one and signature bytes were recorded.
      if (questionList.SignatureRequired && answeredQuestions.Signature != null)
      {
        var title = new TextView(_activity);
        title.Text = "Signature:";
        _layReject.AddView(title);

        var layoutParams = new TableRow.LayoutParams(-2, -2);
        layoutParams.Gravity = GravityFlags.CenterVertical;
        // These layout parameters are applied to the whole _layReject container, not to the
        // signature title.
        _layReject.LayoutParameters = layoutParams;
        var image = new ImageView(Activity);
        layoutParams = new TableRow.LayoutParams(250, 160);
        layoutParams.SetMargins(160, 0, 160, 0);
        layoutParams.Gravity = GravityFlags.CenterVertical;
        image.LayoutParameters = layoutParams;
        image.SetAdjustViewBounds(true);
        image.SetBackgroundResource(Resource.Drawable.outlinebackground);
        // Unlike photo answers, this bitmap is not added to _images; its managed wrapper is
        // disposed by the using block right after it is assigned to the image.
        using (var bitmap = BitmapFactory.DecodeByteArray(answeredQuestions.Signature, 0,
                                                          answeredQuestions.Signature.Length))
        {
          image.SetImageBitmap(bitmap);
        }

        _layReject.AddView(image);
      }
    }

    /// <summary>
    /// Walks the list in its own order and keeps each item whose id, as a string, matches any
    /// answer. For answers "2" and "5" and items 1 A, 2 B, 5 C the result is "B, C". An empty
    /// answer set or a missing list gives "None".
    /// </summary>
    string GetListItemText(QuestionItem question, List<Answer> answers)
    {
      IList list = _questionsModel.ListModel.GetListNoDownload(question.ListId);
      var selectedItems = new StringBuilder();
      if ((answers.Count > 0) && (list != null))
      {
        foreach (IListItem item in list)
        {
          foreach (Answer answer in answers)
          {
            if (answer.QuestionAnswer.Equals(item.ItemId.ToString()))
            {
              if (selectedItems.Length > 0)
              {
                selectedItems.Append(@", ");
              }

              selectedItems.Append(item.Name);
              // Stops after the first matching answer so duplicate answers cannot add the same
              // item name twice.
              break;
            }
          }
        }
      }

      if (selectedItems.Length == 0)
      {
        selectedItems.Append(@"None");
      }

      return selectedItems.ToString();
    }

    /// <summary>
    /// Delivery questions are validated only when the question action has a list id above zero.
    /// Delivered items are then updated before moving on, either to the exchange pickup screen or
    /// to the ConfirmPalletReturns question, which PalletItemsViewModel_OnQuestionAnswered handles.
    /// </summary>
    private void ActionClick()
    {
      bool qok = true;
      if ((_palletsViewModel.QuestionAction != null) && (_palletsViewModel.QuestionAction.QuestionListId.Id > 0))
      {
        qok = CheckQuestionsAnswered();
      }

      if (qok)
      {
        _palletsViewModel.UpdateDeliveredItems();
        if (_palletsViewModel.ExcahngeOrders.Count > 0)
        {
          _palletsViewModel.PickupItemsScreenType = PickupItemsScreen.Exchange;
          _activity.ReplaceContentFragment(new PickupPalletItemFragment(), "PickupPalletItem");
        }
        else
        {
          _palletsViewModel.AskSingleQuestion(PalletItemsViewModel.PalletItemsQuestions.ConfirmPalletReturns);
          _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }
      }
    }

    /// <summary>
    /// Loads the delivery questions into the view model, passing the answers held on
    /// QuestionCompletedAction, and hosts them in a child QuestionsFragment inside the footer
    /// frame.
    /// </summary>
    protected void AddQuestions()
    {
      // Without a question action there are no delivery questions to load.
      if (_palletsViewModel.QuestionAction == null)
      {
        return;
      }

      var questionList =
        _questionsModel.ListModel.GetListNoDownload(_palletsViewModel.QuestionAction.QuestionListId) as QuestionList;
      if (questionList != null)
      {
        _questionsModel.InitialiseNewQuestions(questionList,
                                               _palletsViewModel.QuestionCompletedAction.AnsweredQuestions, true, false,
                                               true);

        // The tag check stops a second QuestionsFragment from being stacked on every resume;
        // CommitAllowingStateLoss lets the commit go ahead even if state has already been saved.
        if (ChildFragmentManager.FindFragmentByTag("CompletedPalletSummary") == null)
        {
          FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
          transaction.Replace(_questionFrame.Id, new QuestionsFragment(), "CompletedPalletSummary");
          transaction.CommitAllowingStateLoss();
        }
      }
    }

    private bool CheckQuestionsAnswered()
    {
      // A non-null message means some question is still unanswered; it is shown and completion is
      // blocked.
      string message = _questionsModel.CheckAllQuestionsAnswered();
      if (message != null)
      {
        _activity.Message(@"", message, null);
        return false;
      }

      return true;
    }

    /// <summary>
    /// When the current question changes, a plain question opens QuestionFragment and a signature
    /// opens SignatureActivity for a result with request code 0; other tag types are ignored.
    /// </summary>
    private void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName.Equals(@"QuestionChanged"))
      {
        // Question replaced, check if it is an editbox or a signature
        if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
        {
          _activity.ReplaceContentFragment(new QuestionFragment(), @"Question");
        }
        else if (_questionsModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
        {
          var intent = new Intent(Activity, typeof (SignatureActivity));
          Activity.StartActivityForResult(intent, 0);
        }
      }
    }

    private void PalletItemsViewModel_OnQuestionAnswered(PalletItemsViewModel.PalletItemsQuestions palletQuestion,
                                                         string answer)
    {
      // "Y" goes to the pickup screen. Any other answer keeps the pallets: it stays here when a
      // pallet transfer is required, otherwise it returns to the "Legs" entry.
      if (palletQuestion == PalletItemsViewModel.PalletItemsQuestions.ConfirmPalletReturns)
      {
        if (answer == @"Y")
        {
          _activity.ReplaceContentFragment(new PickupPalletItemFragment(), "PickupPalletItem");
        }
        else
        {
          // Cancel picking up the items, keep the pallets
          if (_jobsViewModel.IsPalletTransferRequired)
          {
            // Leave the screen as is and show the input pallet option.
          }
          else
          {
            _activity.PopBackStack("Legs");
          }
        }
      }
    }

    private void JobsViewModel_OnQuestionAnswered(JobsViewModel.JobQuestions jobQuestion, string answer)
    {
      // "Y" starts a new pallet transfer and opens its screen, "N" returns to "Legs", and any
      // other answer does nothing.
      if (jobQuestion == JobsViewModel.JobQuestions.ConfirmPalletTransfer)
      {
        if (answer == @"Y")
        {
          // cancel the screen and send to the pallet transfer screen
          var _palletTransferViewModel = ServiceContainer.Resolve<PalletTransferViewModel>();
          _palletTransferViewModel.StartNewPalletTransfer();
          _activity.ReplaceContentFragment(new PalletTransferFragment(), "PalletTransferFragment");
        }
        else if (answer == @"N")
        {
          // Cancel picking up the items, keep the pallets
          _activity.PopBackStack("Legs");
        }
      }
    }

    /// <summary>
    /// Recycles every tracked bitmap and empties the list, so a second call does nothing.
    /// </summary>
    private void RecycleBitmaps()
    {
      foreach (var bitmap in _images)
      {
        bitmap.Recycle();
      }

      _images.Clear();
    }
  }
}
