/*
 * Shows an inspection as a tree-shaped list in which parent nodes appear as numbered headers and
 * leaf items get Yes/No/N/A choices plus an add-or-edit defect area. Each row is built once by
 * inflating InspectionItemLayout and wiring its click handlers. UpdateItemViewValue then tags the
 * row and its buttons with the tree node, and that tag is how the handlers find the item to
 * change. The state is held in the shared InspectionViewModel, TripViewModel and
 * DefectReportViewModel, and the bottom buttons (Next, Send, Back, Cancel) depend on the trip
 * stage, the trip state and the screen orientation. On each resume, LoadInspectionSteps may at
 * once replace this screen with a question fragment that matches the view model's current step.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Opengl;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Utilities.TreeView;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection
{
    public class InspectionSummaryFragment : GenericListFragment<TreeNodeInfo<InspectionDisplayItem>>
    {
        /// <summary>
        /// These are static, so every instance of this fragment shares one logger, one
        /// InspectionViewModel and one AlertViewModel, resolved when the type is first used.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(InspectionSummaryFragment));
        private static readonly InspectionViewModel _viewModel = ServiceContainer.Resolve<InspectionViewModel>();
        private static readonly AlertViewModel _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
        private ButtonsViewModel.Button _sendButton;
        private ButtonsViewModel.Button _nextButton;
        private ButtonsViewModel.Button _backButton;
        private ButtonsViewModel.Button _cancelButton;

        //View Models
        readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        /// <summary>
        /// This is the offset, in list items, passed to SmoothScrollByOffset after an answer, so
        /// the list moves one item forward each time an item is answered.
        /// </summary>
        private int scrollOffset = 1;

        /// <summary>
        /// The four button objects are built once per fragment, and InitialiseButtons picks which
        /// of them to show. Each button's handler runs the matching method of this fragment or of
        /// TripViewModel.
        /// </summary>
        public InspectionSummaryFragment()
        {
            _sendButton = new ButtonsViewModel.Button("Send", Resource.Drawable.nextarrow, (sender, e) => SendInspection());
            _nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, (sender, e) => NextButtonPressed());
            _cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (sender, e) => _tripViewModel.CancelButtonPressed());
            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, (sender, e) => BackButtonPressed());
        }


        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                // Buttons are cleared first so that repeated calls, such as one after rotation,
                // never add the same button twice.
                _buttonsViewModel.ClearButtons();

                if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Inspection)
                {
                    // Landscape adds the buttons as Next, Back, Cancel, and portrait adds the same
                    // set in the reverse order, Cancel, Back, Next.
                    if (BaseActivity.IsLandscape)
                    {
                        _buttonsViewModel.AddButton(_nextButton);

                        // Back is hidden only on the first question of a post-trip inspection. For
                        // example, in PostTrip with IsFirstQuestion true it is left out, but in
                        // PostTrip on a later question, or in any other state, it is added.
                        if (_tripViewModel.CurrentTripState != TripViewModel.TripState.PostTrip ||
                            (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip &&
                             !_tripViewModel.IsFirstQuestion))
                        {
                            _buttonsViewModel.AddButton(_backButton);
                        }

                        if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PreTrip)
                        {
                            _buttonsViewModel.AddButton(_cancelButton);
                        }
                    }
                    else
                    {
                        if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PreTrip)
                        {
                            _buttonsViewModel.AddButton(_cancelButton);
                        }

                        if (_tripViewModel.CurrentTripState != TripViewModel.TripState.PostTrip ||
                            (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip &&
                             !_tripViewModel.IsFirstQuestion))
                        {
                            _buttonsViewModel.AddButton(_backButton);
                        }

                        _buttonsViewModel.AddButton(_nextButton);
                    }
                }
                else
                {
                    // Outside the trip's inspection stage, a job inspection gets the Next button,
                    // whose handler completes it through LegAssetsViewModel. Any other inspection
                    // gets Send, which sends it and returns.
                    var nextButton = _viewModel.JobInspection ? _nextButton : _sendButton;
                    if (BaseActivity.IsLandscape)
                    {
                        _buttonsViewModel.AddButton(nextButton);

                        // When an asset inspection is required, no Back button is offered in
                        // either orientation.
                        if (!_viewModel.AssetInspectionRequired)
                        {
                            _buttonsViewModel.AddButton(_backButton);
                        }
                    }
                    else
                    {
                        if (!_viewModel.AssetInspectionRequired)
                        {
                            _buttonsViewModel.AddButton(_backButton);
                        }
                        _buttonsViewModel.AddButton(nextButton);
                    }
                }
            });

        }

        /// <summary>
        /// 1. Validates all questions, return if error, 
        /// 2. if valid, send inspection
        /// 3. check Stop work perform action
        /// 4. if not, just go back to home screen
        /// </summary>
        void SendInspection()
        {
	        if (!_viewModel.ValidateInspections())
            {
                // On a validation failure the adapter is rebuilt, so items whose HasError is now
                // set are redrawn with the red border from HighlightError.
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Please Inspect all items", true);
                InitialiseAdapter();
                return;
            }

            // The inspection is sent before the stop-work check, so a stop-work result still
            // leaves it sent.
            _viewModel.SendInspectioins();
            var stopWork = _viewModel.CheckStopWork();
            if (stopWork != null)
            {
                // On stop work, the result is stored for the defect screens and the stop-work
                // notification is queued before the forced logout. The main activity is then
                // restarted, and the back stack is not popped.
                _defectReportViewModel.LastStopWork = stopWork;
                ServiceContainer.Resolve<SummaryViewModel>().ShowNotification = SummaryViewModel.ShowNotifications.ShowStopWork;
                ServiceContainer.Resolve<LoginViewModel>().ForceLogout();

                ((BaseActivity)Activity).RestartMainActivity();
                return;
            }
            FragmentManager.PopBackStack();
        }

        /// <summary>
        /// 1. Validate all questions
        /// 2. if invalid, just return
        /// 3. checj stop work, and perform action
        ///     - if stop work and job inspection, logout and restart
        ///     otherwise perform trip stop work
        /// </summary>
        void NextButtonPressed()
        {
            // Unlike SendInspection, this handler never calls SendInspectioins itself. Validation
            // failure has the same effect: a status message and a rebuilt adapter.
            if (!_viewModel.ValidateInspections())
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Please Inspect all items", true);
                InitialiseAdapter();
                return;
            }

            var stopWork = _viewModel.CheckStopWork();
            if (stopWork != null)
            {
                _defectReportViewModel.LastStopWork = stopWork;
                if (_viewModel.JobInspection)
                {
                    // A job inspection that hits stop work ends the leg's work, queues the
                    // stop-work notification, forces a logout and restarts the main activity. A
                    // trip inspection hands stop work to TripViewModel instead.
                    ServiceContainer.Resolve<LegAssetsViewModel>().StopWork();
                    ServiceContainer.Resolve<SummaryViewModel>().ShowNotification = SummaryViewModel.ShowNotifications.ShowStopWork;
                    ServiceContainer.Resolve<LoginViewModel>().ForceLogout();
                    ((BaseActivity)Activity).RestartMainActivity();
                }
                else
                {
                    _tripViewModel.StopWork();
                }
                return;
            }

            // With no stop work, a job inspection is marked complete and this screen is popped,
            // while a trip inspection moves on through TripViewModel's own Next flow.
            if (_viewModel.JobInspection)
            {
                //inspection is complete and snet, take back to home screen
                ServiceContainer.Resolve<LegAssetsViewModel>().InspectionComplete();
                FragmentManager.PopBackStack();
            }
            else
            {
                _tripViewModel.NextButtonPressed();
            }
        }

        void BackButtonPressed()
        {
            // During the trip's inspection stage, Back is handled by TripViewModel's question flow
            // rather than by popping fragments.
            if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Inspection)
            {
                _tripViewModel.BackButtonPressed();
            }
            else
            {
                if (_viewModel.JobInspection)
                {
                    FragmentManager.PopBackStack();
                }
                else
                {
                    // For a non-job inspection the step is reset to SelectAsset before popping, so
                    // the next LoadInspectionSteps call opens the asset-selection question.
                    _viewModel.Step = InspectionViewModel.InspectionSteps.SelectAsset;
                    FragmentManager.PopBackStack();
                }
                
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            // The title uses the selected asset's name, or the trip's vehicle display name when no
            // asset is selected.
            _tvTitle.Text = "Inspection: " + (_viewModel.Inspection.SelectedAsset != null
                ? _viewModel.Inspection.SelectedAsset.Name
                : _tripViewModel.VehicleDisplayName);
            // This runs after the title is set. It may replace this fragment at once, depending on
            // InspectionViewModel.Step.
            LoadInspectionSteps();
        }

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.TreeListItemLayout; }
        }

        protected override IList<TreeNodeInfo<InspectionDisplayItem>> ListViewItems
        {
            get { return _viewModel.InspectionTreeItems; }
        }

        protected override string Title
        {
            get { return "Inspection Summary"; }
        }

        /// <summary>
        /// Builds the leaf-item controls inside the row's tree frame and attaches the defect and
        /// Yes/No/N/A click handlers. The handlers carry no item themselves and read it from the
        /// Tag that UpdateItemViewValue sets.
        /// </summary>
        protected override void InitialiseItemView(View view)
        {
            var treeViewFrame = view.FindViewById<FrameLayout>(Resource.Id.TreeviewListItemFrame);
            var layoutParams = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent);

            BaseActivity.SetGeneralTypeface(view);

            // The item layout is inflated without a parent, then added to the frame at the end
            // with explicit match-parent parameters so that it fills the frame.
            var inspectionItemView = (LinearLayout)Activity.LayoutInflater.Inflate(Resource.Layout.InspectionItemLayout, null);

            var defectLayout = inspectionItemView.FindViewById<LinearLayout>(Resource.Id.lvDefect);
            var layYes = inspectionItemView.FindViewById<LinearLayout>(Resource.Id.layYes);
            var layNo = inspectionItemView.FindViewById<LinearLayout>(Resource.Id.layNo);
            var layNA = inspectionItemView.FindViewById<LinearLayout>(Resource.Id.layNA);

            var btDescription = view.FindViewById<LinearLayout>(Resource.Id.lvDefectDesc);
            var typeName = view.FindViewById<TextView>(Resource.Id.tvDefectType);

            var listtypeName = view.FindViewById<LinearLayout>(Resource.Id.lvDefectType);

            defectLayout.Click += BtnDefect_Click;
            layNA.Click += RbNA_Click;
            layNo.Click += RbNo_Click;
            layYes.Click += RbYes_Click;

            treeViewFrame.AddView(inspectionItemView, layoutParams);
        }

        protected override void InitialiseAdapter(int? resourcdID = null, IList<TreeNodeInfo<InspectionDisplayItem>> items = null)
        {
            try
            {
                var context = Activity;
                // Null arguments fall back to this fragment's row layout and the view model's
                // InspectionTreeItems, so calling it with no arguments rebuilds the list from
                // current data.
                _adapter = new GenericArrayAdapter<TreeNodeInfo<InspectionDisplayItem>>(context, resourcdID ?? ListViewItemResourceID, items ?? ListViewItems)
                {
                    SetTypefaceHandler = SetTypeface,
                    GetViewHandler = Adapter_GetView
                };
                _listView.Adapter = _adapter;
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown. If construction fails, the list view
                // keeps whatever adapter it had.
                _log.Error(e);

            }
        }

        /// <summary>
        /// Applies fonts and sizes to a row. The three answer buttons use the medium text size, and
        /// the defect header uses the small size.
        /// </summary>
        private void SetTypeface(View v)
        {
            BaseActivity.SetGeneralTypeface(v);

            var layYes = v.FindViewById<LinearLayout>(Resource.Id.layYes);
            var layNo = v.FindViewById<LinearLayout>(Resource.Id.layNo);
            var layNA = v.FindViewById<LinearLayout>(Resource.Id.layNA);
            var defectText = v.FindViewById<TextView>(Resource.Id.lvDefectHeader);


            var inspectionItemView = v.FindViewById<LinearLayout>(Resource.Id.inspectionItemLayout);
            var btDescription = v.FindViewById<LinearLayout>(Resource.Id.lvDefectDesc);

            var defectLayout = v.FindViewById<LinearLayout>(Resource.Id.lvDefect);


            BaseActivity.SetTypeface(layNA, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(layNo, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(layYes, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(defectText, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeSmall);


            // The item area is made 1.5 times the standard list item height, and the int cast
            // truncates. For example, a ListItemHeight of 75 gives 112, and the defect and
            // description bars each stay at 75.
            inspectionItemView.LayoutParameters.Height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.5);

            defectLayout.LayoutParameters.Height = BaseActivity.ViewModelMain.ListItemHeight;
            btDescription.LayoutParameters.Height = BaseActivity.ViewModelMain.ListItemHeight;
        }

        private void RbYes_Click(object sender, EventArgs e)
        {
            SetInpectionResult(sender, InspectionResults.Pass);
        }

        private void RbNo_Click(object sender, EventArgs e)
        {
            SetInpectionResult(sender, InspectionResults.Failed);
        }

        private void RbNA_Click(object sender, EventArgs e)
        {
            SetInpectionResult(sender, InspectionResults.NA);
        }

        /// <summary>
        /// The tree node comes from the tapped button's Tag. The item's result is changed and
        /// Validate is called, so HasError reflects the new answer before the row is redrawn.
        /// </summary>
        private void SetInpectionResult(object sender, InspectionResults result)
        {
            var view = sender as LinearLayout;
            var treenode = view.Tag as TreeNodeInfo<InspectionDisplayItem>;
            var item = treenode.Id;
            item.InspectionResults = result;
            item.Validate();
            // The code walks four parents up from the tapped button and passes that view to
            // UpdateItemViewValue, which looks up the tree frame and header inside it. Only this
            // row is redrawn, not the whole adapter.
            var view2 = view.Parent.Parent.Parent.Parent as View;

            UpdateItemViewValue(treenode, view2);
            _listView.SmoothScrollByOffset(scrollOffset);            
        }

        private void BtnDefect_Click(object sender, EventArgs e)
        {
            // The item is selected and the step set to SelectDefect before LoadInspectionStep, so
            // the step loads for this item. QuestionFragment then replaces this screen under the
            // step's name as its tag.
            var view = sender as View;
            var inspectionItem = (view.Tag as TreeNodeInfo<InspectionDisplayItem>).Id;
            _viewModel.SelectInspectionItem(inspectionItem);
	        _viewModel.Step = InspectionViewModel.InspectionSteps.SelectDefect;
            _viewModel.LoadInspectionStep();
            this.ReplaceContentFragment(new QuestionFragment(), nameof(InspectionViewModel.InspectionSteps.SelectDefect));
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
	      
        }

        protected override void UpdateItemViewValue(TreeNodeInfo<InspectionDisplayItem> treeNode, View treeItemView)
        {
            // The row is tagged with its node before the visibility check, so even a hidden row
            // carries the current node.
            treeItemView.Tag = (Java.Lang.Object) treeNode;
            if (!treeNode.Visible)
            {
                // A node that is not visible is collapsed with Gone rather than removed, so the
                // list's item count stays the same as InspectionTreeItems.
                treeItemView.Visibility = ViewStates.Gone;
                return;
            }
            treeItemView.Visibility = ViewStates.Visible;
            var item = treeNode.Id;
            var treeviewlistLayout = treeItemView.FindViewById<FrameLayout>(Resource.Id.TreeviewListItemFrame);
            var titleHeaderLayout = treeItemView.FindViewById<LinearLayout>(Resource.Id.TreeviewListItemHeader);
            // A node with children shows only the header, titled with its full index prefix and
            // defect type name, and hides the answer controls.
            if (treeNode.WithChildren)
            {
                treeviewlistLayout.Visibility = ViewStates.Gone;
                titleHeaderLayout.Visibility = ViewStates.Visible;
                var header = treeItemView.FindViewById<TextView>(Resource.Id.listItemTitle);
                var prefix = treeNode.GetFullIndex();
                header.Text = $"{prefix} {item.DefectTypeName}";
                return;
            }
            // Child 0 of the frame is the item layout that InitialiseItemView inflated and added.
            var view = treeviewlistLayout.GetChildAt(0) as LinearLayout;
            treeviewlistLayout.Visibility = ViewStates.Visible;
            titleHeaderLayout.Visibility = ViewStates.Gone;

            var defectLayout = view.FindViewById<LinearLayout>(Resource.Id.lvDefect);

            var layYes = view.FindViewById<LinearLayout>(Resource.Id.layYes);
            var layNo = view.FindViewById<LinearLayout>(Resource.Id.layNo);
            var layNA = view.FindViewById<LinearLayout>(Resource.Id.layNA);
            var yesColor = Resources.GetColor(Resource.Color.button);
            var selectedColor = Resources.GetColor(Resource.Color.blue);

            var defectView = view.FindViewById<LinearLayout>(Resource.Id.inspectionItemDefectLayout);
            var btDefect = view.FindViewById<LinearLayout>(Resource.Id.lvDefect);
            var txtDefect = view.FindViewById<TextView>(Resource.Id.tvDefect);
            var btDescription = view.FindViewById<LinearLayout>(Resource.Id.lvDefectDesc);
            var typeName = view.FindViewById<TextView>(Resource.Id.tvAddDefect);
            var addButton = view.FindViewById<ImageView>(Resource.Id.ivAdd);

            // Tags are set again on each update because rows may show different nodes over time,
            // and the click handlers read the node from these tags.
            view.Tag = (Java.Lang.Object)treeNode;
            defectLayout.Tag = (Java.Lang.Object)treeNode;
            layYes.Tag = (Java.Lang.Object) treeNode;
            layNo.Tag = (Java.Lang.Object) treeNode;
            layNA.Tag = (Java.Lang.Object)treeNode;

            // The chosen answer's button gets the blue colour and the others get the plain button
            // colour. Initial and any value not handled here leave all three plain.
            switch (item.InspectionResults)
            {
                case InspectionResults.Initial:
                    layYes.SetBackgroundColor(yesColor);
                    layNo.SetBackgroundColor(yesColor);
                    layNA.SetBackgroundColor(yesColor);
                    defectView.Visibility = ViewStates.Gone;
                    break;
                case InspectionResults.Pass:
                    layYes.SetBackgroundColor(selectedColor);
                    layNo.SetBackgroundColor(yesColor);
                    layNA.SetBackgroundColor(yesColor);
                    defectView.Visibility = ViewStates.Gone;
                    break;
                case InspectionResults.Failed:
                    layYes.SetBackgroundColor(yesColor);
                    layNo.SetBackgroundColor(selectedColor);
                    layNA.SetBackgroundColor(yesColor);
                    // The defect area is shown only for Failed.
                    defectView.Visibility = ViewStates.Visible;
                    break;
                case InspectionResults.NA:
                    layYes.SetBackgroundColor(yesColor);
                    layNo.SetBackgroundColor(yesColor);
                    layNA.SetBackgroundColor(selectedColor);
                    defectView.Visibility = ViewStates.Gone;
                    break;
                default:
                    layYes.SetBackgroundColor(yesColor);
                    layNo.SetBackgroundColor(yesColor);
                    layNA.SetBackgroundColor(yesColor);
                    defectView.Visibility = ViewStates.Gone;
                    break;
            }


            var title = view.FindViewById<TextView>(Resource.Id.tvDefectType);
            var prefix1 = treeNode.GetFullIndex();
            title.Text = $"{prefix1} {item.DefectTypeName}";
            // An item counts as having no defect when NewDefect is null and ExistingDefectId is 0
            // or less. For example, ExistingDefectId 0 with no new defect shows "Add New Defect"
            // and hides the description, while ExistingDefectId 12 shows "Edit Defect" and the
            // description text.
            if (item.NewDefect == null && item.ExistingDefectId <= 0)
            {
                btDescription.Visibility = ViewStates.Gone;
                typeName.Text = "Add New Defect";
                addButton.SetImageResource(Resource.Drawable.add);
            }
            else
            {
                btDescription.Visibility = ViewStates.Visible;
                txtDefect.Text = item.DefectDescription;
                typeName.Text = "Edit Defect";
                addButton.SetImageResource(Resource.Drawable.questionEdit);
            }

            // Error highlighting runs last, so its background replaces whatever the row view had
            // before.
            HighlightError(item, view);
        }

        private void HighlightError(InspectionDisplayItem item, View view)
        {
            var color = Resources.GetColor(Resource.Color.listitem);
            var yesColor = Resources.GetColor(Resource.Color.button);

            var btDefect = view.FindViewById<LinearLayout>(Resource.Id.lvDefect);
            var inspectionItemView = view.FindViewById<LinearLayout>(Resource.Id.inspectionItemLayout);

            // An item with an error gets a transparent-filled background with a 3-pixel red
            // stroke.
            if (item.HasError)
            {
                var border = new GradientDrawable();
                border.SetColor((int) Color.Transparent); //Fill color
                border.SetStroke(3, Color.Red);

                SetBorder(view, border);
                return;
            }
            // Without an error, the background is reset to the plain background colour, so a row
            // that had a red border loses it once the error clears.
            view.SetBackgroundColor(Resources.GetColor(Resource.Color.background));
        }

        private void SetBorder(View view, GradientDrawable border)
        {
            // Below API level 16 the drawable is applied with SetBackgroundDrawable, and from 16
            // on it is assigned through the Background property.
            if ((int)Android.OS.Build.VERSION.SdkInt < 16)
            {
                view.SetBackgroundDrawable(border);
            }
            else
            {
                view.Background = border;
            }
        }

        private void LoadInspectionSteps()
        {
	        // For every step listed except InspectSummary, the step data is loaded first and then
	        // the matching question fragment replaces this screen under a step-specific tag.
	        // NewDefectQuestion is the one step that uses QuestionsWithButtonsFragment.
	        switch (_viewModel.Step)
	        {
		        case InspectionViewModel.InspectionSteps.SelectAsset:
			       
			        _viewModel.LoadInspectionStep();
			        this.ReplaceContentFragment(new QuestionFragment(), "SelectAssetQuestion");
			        break;
		        case InspectionViewModel.InspectionSteps.NewDefectComment:
			        
			        _viewModel.LoadInspectionStep();
			        this.ReplaceContentFragment(new QuestionFragment(), "DefectComment");
			        break;

		        case InspectionViewModel.InspectionSteps.NewDefectQuestion:
			        _viewModel.LoadInspectionStep();
			        this.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "DefectQuestions");
			        break;

		        case InspectionViewModel.InspectionSteps.SelectDefect:
			        _viewModel.LoadInspectionStep();
			        this.ReplaceContentFragment(new QuestionFragment(), nameof(InspectionViewModel.InspectionSteps.SelectDefect));
			        break;

		        case InspectionViewModel.InspectionSteps.ExistingDefectAddNotes:
			        
			        _viewModel.LoadInspectionStep();
			        this.ReplaceContentFragment(new QuestionFragment(), "DefectNote");
			        break;

		        // On InspectSummary, and on any step not listed, the summary list stays on screen.
		        case InspectionViewModel.InspectionSteps.InspectSummary:
			        break;
	        }
        }
    }
}
