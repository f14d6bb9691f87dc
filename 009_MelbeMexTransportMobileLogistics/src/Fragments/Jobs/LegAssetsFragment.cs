/*
 * Lists the pickup and drop-off assets of the selected job leg as rows with yes, no and inspect
 * controls, and lets the driver record each asset's action. As a GenericListFragment it supplies
 * the row layout, the items from LegAssetsViewModel, the row binding and the button bar. Each
 * row's controls carry the same Holder tag as the row view, so a click handler can find its
 * AssetDisplayItem and re-bind that row. Back is always offered, and Complete, Pickup and Drop
 * only while the leg is started. Complete leaves the screen only once the view model reports all
 * asset actions done. An AssetsUpdated notification rebuilds the adapter on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class LegAssetsFragment : GenericListFragment<AssetDisplayItem>
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof (LegAssetsFragment));
        /// <summary>
        /// Static fields, so they are resolved once for the type and shared by every instance of
        /// this fragment.
        /// </summary>
        private static readonly LegAssetsViewModel _viewModel = ServiceContainer.Resolve<LegAssetsViewModel>();
        private static readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        private static readonly TrackableAssetsViewModel _trackableAssetsViewModel = ServiceContainer.Resolve<TrackableAssetsViewModel>();

        private ButtonsViewModel.Button _pickupButton;
        private ButtonsViewModel.Button _dropButton;
        private ButtonsViewModel.Button _backButton;
        private ButtonsViewModel.Button _completeButton;
        private int scrollOffset = 1;

        public LegAssetsFragment()
        {
            // The button objects are built once per fragment instance and re-added to the bar each
            // time InitialiseButtons runs.
            _pickupButton = new ButtonsViewModel.Button("Pickup", Resource.Drawable.plus, (sender, e) => AddNewAsset(), null);
            _dropButton = new ButtonsViewModel.Button("Drop", Resource.Drawable.minus, (sender, e) => DropExistingAsset(), null);
            _completeButton = new ButtonsViewModel.Button("Complete", Resource.Drawable.ok, (sender, e) => Complete(), null);
            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, (sender, e) => BackButtonPressed(), null);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // A question still pending in the trackable-assets view model sends the user to the
            // question screen as soon as the view exists.
            if (_trackableAssetsViewModel.QuestionToAsk != TrackableAssetsViewModel.TrackableAssetsQuestions.None)
            {
                _trackableAssetsViewModel.AskSingleQuestion(_trackableAssetsViewModel.QuestionToAsk);
                ((BaseActivity) Activity).ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        public override void OnResume()
        {
            base.OnResume();
            // Needs the jobs view model to have a selected leg; the title is refreshed from it on
            // each resume.
            _tvTitle.Text = string.Format("Assets for {0}", _jobsViewModel.SelectedLeg.Title);
            // Paired with the removal in OnPause, so asset updates only rebuild the list while the
            // screen is in the foreground.
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //obviously sometimes the activity is null. When the view is just about to close
            if (Activity == null)
            {
                return;
            }
            switch (e.PropertyName)
            {
                case "AssetsUpdated":
                    {
                        // Rebuilding the adapter touches views, so it is posted to the UI thread;
                        // any other property name is ignored.
                        Activity.RunOnUiThread(() => InitialiseAdapter());
                        break;
                    }
                default:
                    return;
            }
        }

        /// <summary>
        /// The leg is started as its screen's Start leaves it: a delivery leg EnRoute, a pallet leg Started.
        /// </summary>
        private bool LegStarted
        {
            get { return _jobsViewModel.SelectedLeg.Status == LegStatus.EnRoute || _jobsViewModel.SelectedLeg.Status == LegStatus.Started; }
        }

        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_backButton, -1);
                // Complete, Pickup and Drop are offered only while the leg is started; at any
                // other time only Back is shown.
                if (LegStarted)
                {
                    _buttonsViewModel.AddButton(_completeButton, -1);
                    _buttonsViewModel.AddButton(_pickupButton, -1);
                    _buttonsViewModel.AddButton(_dropButton, -1);
                }
            });
        }

        void Complete()
        {
            // Leaves the screen only when every asset action is done. Otherwise it shows a status
            // message and rebuilds the adapter, so each row is redrawn from its current state,
            // including any error border.
            if (_viewModel.AssetsComplete())
            {
                FragmentManager.PopBackStack();
            }
            else
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Please complete all asset actions", true);
                InitialiseAdapter();
            }
        }

        void AddNewAsset()
        {
            // Pickup and drop both set this flag before leaving for the question or
            // trackable-assets screen.
            _trackableAssetsViewModel.JobActionInProgress = true;
            _trackableAssetsViewModel.AskSingleQuestion(TrackableAssetsViewModel.TrackableAssetsQuestions.AddAssetType);
            ((BaseActivity)Activity).ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        void DropExistingAsset()
        {
            _trackableAssetsViewModel.JobActionInProgress = true;
            ((BaseActivity)Activity).ReplaceContentFragment(new TrackableAssetsFragment(), "TrackableAssets");
        }

        void BackButtonPressed()
        {
            FragmentManager.PopBackStack();
        }

        #region implemented abstract members of GenericListFragment

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.LegAssetItemLayout; }
        }

        protected override IList<AssetDisplayItem> ListViewItems
        {
            get { return _viewModel.AssetItems; }
        }

        protected override string Title
        {
            get { return "Assets"; }
        }

        /// <summary>
        /// Click handlers are attached only while the leg is not complete, so the rows of a
        /// completed leg ignore yes, no and inspect taps.
        /// </summary>
        protected override void InitialiseItemView(View view)
        {
            LinearLayout yesLayout = view.FindViewById<LinearLayout>(Resource.Id.layYes);
            LinearLayout noLayout = view.FindViewById<LinearLayout>(Resource.Id.layNo);
            LinearLayout inspectLayout = view.FindViewById<LinearLayout>(Resource.Id.layInspect);
            if (_jobsViewModel.SelectedLeg.IsLegComplete == false)
            {
                inspectLayout.Click += Inspect_Click;
                noLayout.Click += No_Click;
                yesLayout.Click += Yes_Click;
            }
        }

        protected override void InitialiseAdapter(int? resourcdID = null, IList<AssetDisplayItem> items = null)
        {
            try
            {
                Context context = Activity;
                // Explicit arguments override the defaults; when they are null, the layout from
                // ListViewItemResourceID and the view model's AssetItems are used.
                _adapter = new GenericArrayAdapter<AssetDisplayItem>(context, resourcdID ?? ListViewItemResourceID, items ?? ListViewItems);
                _adapter.SetTypefaceHandler = SetTypeface;
                _adapter.GetViewHandler = Adapter_GetView;
                _listView.Adapter = _adapter;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, and the list keeps whatever adapter it had
                // before.
                _log.Error(ex);
            }
        }

        private void SetTypeface(View v)
        {
            BaseActivity.SetGeneralTypeface(v);
            LinearLayout yesLayout = v.FindViewById<LinearLayout>(Resource.Id.layYes);
            LinearLayout noLayout = v.FindViewById<LinearLayout>(Resource.Id.layNo);
            LinearLayout inspectLayout = v.FindViewById<LinearLayout>(Resource.Id.layInspect);
            RelativeLayout assetItemLayout = v.FindViewById<RelativeLayout>(Resource.Id.assetItemLayout);
            BaseActivity.SetTypeface(inspectLayout, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(noLayout, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(yesLayout, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            // Asset rows are 1.5 times the standard list item height, truncated to an int; for
            // example, 61 becomes 91.5 and then 91.
            assetItemLayout.LayoutParameters.Height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.5);
        }

        private void Yes_Click(object sender, EventArgs e)
        {
            SetActionComplete(sender, true);
        }

        private void No_Click(object sender, EventArgs e)
        {
            SetActionComplete(sender, false);
        }

        private void Inspect_Click(object sender, EventArgs e)
        {
            // Inspection and yes/no actions need the leg to be started, even though the
            // handlers are attached to every row of an incomplete leg.
            if (!LegStarted)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Please start the leg", true);
                return;
            }
            // The clicked layout's Tag was set in UpdateItemViewValue to the row's Holder, which
            // is how the handler reaches the asset item.
            LinearLayout layout = sender as LinearLayout;
            Holder<AssetDisplayItem> holder = layout.Tag as Holder<AssetDisplayItem>;
            // Rows whose action is not allowed ignore the inspect tap without any status message.
            if (!holder.Value.IsActionAllowed)
                return;
            _viewModel.StartInspection(holder.Value);
            ((BaseActivity)Activity).ReplaceContentFragment(new InspectionSummaryFragment(), "InspectionSummary");
            return;
        }

        /// <summary>
        /// The checks run in order: the leg must be started, then the asset's action must be
        /// allowed. Only then is the yes or no choice stored and the row redrawn.
        /// </summary>
        private void SetActionComplete(object sender, bool complete)
        {
            if (!LegStarted)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Please start the leg", true);
                return;
            }
            LinearLayout layout = sender as LinearLayout;
            Holder<AssetDisplayItem> holder = layout.Tag as Holder<AssetDisplayItem>;
            if (!holder.Value.IsActionAllowed)
            {
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Asset not on board so can't drop it", true);
                return;
            }
            // ActionCompleted has three states: null means not answered, true means yes and false
            // means no; UpdateItemViewValue colours the row from it.
            holder.Value.ActionCompleted = complete;
            // Only items already flagged with an error are revalidated, so a new answer can clear
            // the red border when the row is redrawn.
            if (holder.Value.HasError)
                holder.Value.IsValid();
            // The clicked layout's parent is re-bound as the row view, which also gives its
            // controls a fresh shared Holder tag.
            UpdateItemViewValue(holder.Value, layout.Parent as View);
        }

        /// <summary>
        /// Tapping the row itself does nothing; all interaction goes through the yes, no and
        /// inspect controls.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        protected override void UpdateItemViewValue(AssetDisplayItem item, View view)
        {
            // A new Holder is created on each bind and shared by the row and its three controls,
            // so any of them leads back to the same item.
            view.Tag = new Holder<AssetDisplayItem>(item);
            Color listItemColour = Resources.GetColor(Resource.Color.button);
            Color listItemSelectedColour = Resources.GetColor(Resource.Color.blue);
            LinearLayout yesLayout = view.FindViewById<LinearLayout>(Resource.Id.layYes);
            LinearLayout noLayout = view.FindViewById<LinearLayout>(Resource.Id.layNo);
            LinearLayout inspectLayout = view.FindViewById<LinearLayout>(Resource.Id.layInspect);
            yesLayout.Tag = view.Tag;
            noLayout.Tag = view.Tag;
            inspectLayout.Tag = view.Tag;
            // Colour mapping: null leaves both controls in the normal colour, true highlights yes,
            // and false highlights no.
            if (item.ActionCompleted == null)
            {
                yesLayout.SetBackgroundColor(listItemColour);
                noLayout.SetBackgroundColor(listItemColour);
            }
            else if ((bool)item.ActionCompleted)
            {
                yesLayout.SetBackgroundColor(listItemSelectedColour);
                noLayout.SetBackgroundColor(listItemColour);
            }
            else
            {
                yesLayout.SetBackgroundColor(listItemColour);
                noLayout.SetBackgroundColor(listItemSelectedColour);
            }
            TextView assetName = view.FindViewById<TextView>(Resource.Id.tvAssetName);
            TextView inspect = view.FindViewById<TextView>(Resource.Id.tvInspect);
            assetName.Text = string.Format("{0} {1}", item.IsPickup ? "Pickup" : "Drop Off", item.AssetName);
            // Only a Complete inspection highlights the inspect control; for a value not listed
            // here the text and colour are left unchanged.
            switch (item.Inspect)
            {
                case AssetInspectionType.NotRequired:
                    inspect.Text = "Inspect";
                    inspectLayout.SetBackgroundColor(listItemColour);
                    break;
                case AssetInspectionType.Required:
                    inspect.Text = "Inspection Required";
                    inspectLayout.SetBackgroundColor(listItemColour);
                    break;
                case AssetInspectionType.Started:
                    inspect.Text = "Inspection Started";
                    inspectLayout.SetBackgroundColor(listItemColour);
                    break;
                case AssetInspectionType.Complete:
                    inspect.Text = "Complete";
                    inspectLayout.SetBackgroundColor(listItemSelectedColour);
                    break;
            }
            HighlightError(item, view);
        }

        private void HighlightError(AssetDisplayItem item, View view)
        {
            Color listItem = Resources.GetColor(Resource.Color.listitem);
            Color listItemSelected = Resources.GetColor(Resource.Color.button);
            LinearLayout defectLayout = view.FindViewById<LinearLayout>(Resource.Id.lvDefect);
            LinearLayout inspectionItemLayout = view.FindViewById<LinearLayout>(Resource.Id.inspectionItemLayout);
            // An erroring item gets a 3-pixel red stroke over a transparent fill. Otherwise the
            // plain background colour replaces any earlier border.
            if (item.HasError)
            {
                GradientDrawable border = new GradientDrawable();
                border.SetColor((int)Color.Transparent);
                border.SetStroke(3, Color.Red);
                SetBorder(view, border);
            }
            else
            {
                view.SetBackgroundColor(Resources.GetColor(Resource.Color.background));
            }
        }

        private void SetBorder(View view, GradientDrawable border)
        {
            // Below API level 16 the older SetBackgroundDrawable call is used, because the
            // Background setter maps to setBackground, which was added in API 16.
            if ((int)Android.OS.Build.VERSION.SdkInt < 16)
            {
                view.SetBackgroundDrawable(border);
            }
            else
            {
                view.Background = border;
            }
        }

        #endregion
    }

}
