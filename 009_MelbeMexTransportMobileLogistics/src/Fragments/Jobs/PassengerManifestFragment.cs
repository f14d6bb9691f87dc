/*
 * Shows a passenger manifest as a list in which each row has a present panel and an absent panel
 * that the user taps to record attendance, plus Complete Job and Select All buttons. Rows come
 * from the passenger view model's manifest, and the adapter is rebuilt whenever the whole list
 * must redraw: after select-all, after a completion attempt that fails, or on an "AssetsUpdated"
 * notification. A tap travels from the panel's Tag, a Holder wrapping the passenger, through
 * SetActionComplete, which sets the new attendance state and repaints just that row. Both view
 * model subscriptions are added in OnResume and removed in OnPause.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Preferences;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class PassengerManifestFragment : GenericListFragment<ManifestPassenger>
    {
        private MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _selectAllButton;
        private MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button _completeButton;

        private ILog _log = LogManager.GetLogger(
            typeof(PassengerManifestFragment));

        /// <summary>
        /// Both view models are resolved once, when the fragment is constructed. The passenger view
        /// model supplies the rows and decides whether the manifest can be completed.
        /// </summary>
        private readonly JobsViewModel _jobsViewModel =
            Logistics.Utilities.ServiceContainer.Resolve<JobsViewModel>();
        private readonly PassengerJobViewModel _passengerViewModel =
            Logistics.Utilities.ServiceContainer.Resolve<PassengerJobViewModel>();

        private int scrollOffset = 1;

        public PassengerManifestFragment()
            : base()
        {
            // The buttons are built once here and added again each time InitialiseButtons runs.
            this._completeButton = new ButtonsViewModel.Button("Complete\nJob", Resource.Drawable.ok,
                (sender, event_args) => CompleteJob(), null);
            this._selectAllButton = new ButtonsViewModel.Button("Select All", Resource.Drawable.plus,
      (sender, event_args) => SelectAllPressed(), null);
        }


        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
        }

        public override void OnPause()
        {
            base.OnPause();
            // Pairs with the subscriptions in OnResume. Without this, a paused fragment would keep
            // reacting, and each resume would attach another copy of the handlers.
            this._jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
            this._passengerViewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        public override void OnResume()
        {
            base.OnResume();
            this._jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            this._passengerViewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Deletion and reload lead to the same result. PopBackStackFlags.None pops the entries
            // above the "Jobs" entry and leaves that entry on the stack.
            if (e.PropertyName == "JobDeleted")
            {
                this.FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else if (e.PropertyName == "JobReloaded")
            {
                this.FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
        }

        void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Activity is null when the fragment is detached, and RunOnUiThread below needs it.
            if (this.Activity == null)
                return;

            switch (e.PropertyName)
            {
                case "AssetsUpdated":
                    // Moves the adapter rebuild onto the UI thread, because the notification may
                    // be raised on another thread.
                    Activity.RunOnUiThread(() => InitialiseAdapter(null));
                    break;
            }
        }

     
        protected override void InitialiseButtons()
        {
            // The bar is cleared before adding, so the buttons never appear twice. Complete Job is
            // added first and Select All second.
            this._buttonsViewModel.RefreshUI(
               () => {
                   this._buttonsViewModel.ClearButtons();
                   this._buttonsViewModel.AddButton(this._completeButton, -1);
                   this._buttonsViewModel.AddButton(this._selectAllButton, -1);
               });
        }

        void CompleteJob()
        {
            // Completion only goes ahead when the view model accepts the manifest. On success it
            // pops one back stack entry. Otherwise the list is rebuilt so that rows with HasError
            // get the red border from HighlightError.
            if (this._passengerViewModel.ManifestComplete())
            {
                this._passengerViewModel.PassengerJob.CompleteManifestJob();
                // Go back to the jobs table after confirm passengers.
                this.FragmentManager.PopBackStack();
            }
            else
            {
                // Reload so errors are showen
                InitialiseAdapter(null);
            }

        }

        void SelectAllPressed()
        {
            this._passengerViewModel.ManifestSelectAll();
            // Calling with no arguments makes InitialiseAdapter use ListViewItemResourceID and
            // ListViewItems.
            InitialiseAdapter();
        }

        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.PassengerItemLayout; }
        }

        protected override IList<ManifestPassenger> ListViewItems
        {
            get { return this._passengerViewModel.ManifestPassengers; }
        }

        protected override string Title
        {
            get { return "Passenger Attendance"; }
        }

        protected override void InitialiseItemView(View view)
        {
            LinearLayout layOk = view.FindViewById<LinearLayout>(Resource.Id.layYes);
            LinearLayout layNok = view.FindViewById<LinearLayout>(Resource.Id.layNo);
            // The handlers find their passenger through the panel's Tag, which UpdateItemViewValue
            // sets. The panels therefore need a repaint before a tap can resolve a passenger.
            layNok.Click += Absent_Click;
            layOk.Click += Present_Click;
        }

        protected override void InitialiseAdapter(int? resourcdID = null, IList<ManifestPassenger> items = null)
        {
            try
            {
                // A new adapter is built on every call. The handlers are attached before it is
                // assigned to the list view. If any step throws, the error is logged and the list
                // keeps its previous adapter.
                this._adapter = new GenericArrayAdapter<ManifestPassenger>(
                    this.Activity, resourcdID ?? this.ListViewItemResourceID, items ?? this.ListViewItems);

                this._adapter.SetTypefaceHandler = SetTypeface;
                this._adapter.GetViewHandler = Adapter_GetView;

                this._listView.Adapter = this._adapter;
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }

        private void SetTypeface(View v)
        {
            BaseActivity.SetGeneralTypeface(v);

            var oriInteger = v.FindViewById<LinearLayout>(Resource.Id.layYes);
            var oriInteger1 = v.FindViewById<LinearLayout>(Resource.Id.layNo);
            var oriInteger2 = v.FindViewById<RelativeLayout>(Resource.Id.passengerItemLayout);

            BaseActivity.SetTypeface(oriInteger1, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(oriInteger, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            // Rows are made one and a half times the standard item height. For example, 81 gives
            // 121.5, which the cast truncates to 121.
            oriInteger2.LayoutParameters.Height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.5);
        }

        void Present_Click(object sender, EventArgs e)
        {
            SetActionComplete(sender, true);
        }

        void Absent_Click(object sender, EventArgs e)
        {
            SetActionComplete(sender, false);
        }


        void SetActionComplete(object sender, bool present)
        {
            LinearLayout layOk = sender as LinearLayout;
            // Both panels carry the row's Holder, so the present and absent taps resolve the same
            // passenger.
            var holder = layOk.Tag as Holder<MelbeMex.Transport.Mobile.Logistics.ViewModels.ManifestPassenger>;
            // The state starts as Unspecified and stays there unless a case below changes it.
            // Tapping the panel that is already chosen therefore clears the choice: Completed plus
            // present gives Unspecified, and NotDone plus absent gives Unspecified. Tapping the
            // other panel switches the state, and any undecided state takes the tapped side.
            var AtionCompleted = PassengerStopAction.Unspecified;
            switch (holder.Value.ActionCompleted)
            {
                case PassengerStopAction.NotDone:
                    if (present)
                    {
                        AtionCompleted = PassengerStopAction.Completed;
                    }
                    break;

                case PassengerStopAction.Completed:
                    if (!present)
                    {
                        AtionCompleted = PassengerStopAction.NotDone;
                    }
                    break;
                    case PassengerStopAction.Unspecified:
                case PassengerStopAction.NotSentToServer:
                    if (present)
                    {
                        AtionCompleted = PassengerStopAction.Completed;
                    }
                    else
                    {
                        AtionCompleted = PassengerStopAction.NotDone;
                    }
                    break;
            }

            holder.Value.ActionCompleted = AtionCompleted;
            // IsValid is re-run only for rows already flagged, so a corrected row has its error
            // state re-evaluated before the repaint below.
            if (holder.Value.HasError)
            {
                holder.Value.IsValid();
            }

            // The tapped panel's parent is used as the row view. This repaints only that row
            // instead of rebuilding the adapter, which relies on the panels being direct children
            // of the row.
            UpdateItemViewValue(holder.Value, (sender as View).Parent as View);
        }




        /// <summary>
        /// Left empty, so tapping a row outside its panels has no effect.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs
            e)
        {
        }


        protected override void UpdateItemViewValue(MelbeMex.Transport.Mobile.Logistics.ViewModels.ManifestPassenger item, View view)
        {
            // A new Holder is made on every repaint and copied to both panels, so click handlers
            // always see the item currently bound to this recycled view.
            view.Tag = new Holder<ManifestPassenger>(item);

            LinearLayout layOk = view.FindViewById<LinearLayout>(Resource.Id.layYes);
            LinearLayout layNok = view.FindViewById<LinearLayout>(Resource.Id.layNo);
            var selectColour = Resources.GetColor(Resource.Color.button);
            var hightlightColour = Resources.GetColor(Resource.Color.blue);
            layOk.Tag = view.Tag;
            layNok.Tag = view.Tag;
            // The chosen side gets the blue highlight and the other side the button colour.
            // Unspecified and NotSentToServer show both sides unhighlighted.
            switch (item.ActionCompleted)
            {
                case PassengerStopAction.Unspecified:
                case PassengerStopAction.NotSentToServer:
                    {
                       layOk.SetBackgroundColor(selectColour);
                       layNok.SetBackgroundColor(selectColour);
                    }
                    break;
                case PassengerStopAction.Completed:
                    {
                        layOk.SetBackgroundColor(hightlightColour);
                        layNok.SetBackgroundColor(selectColour);
                    }
                    break;

                case PassengerStopAction.NotDone:
                    {
                        layOk.SetBackgroundColor(selectColour);
                        layNok.SetBackgroundColor(hightlightColour);
                    }
                    break;
            }

            var detailsView = view.FindViewById<TextView>(Resource.Id.tvPassengerDetails);

            detailsView.Text = item.ToString();

            HighlightError(item, view);
        }

        private void HighlightError(MelbeMex.Transport.Mobile.Logistics.ViewModels.ManifestPassenger item, View view)
        {
            var backgroundColour = Resources.GetColor(Resource.Color.listitem);
            var buttonStyle = Resources.GetColor(Resource.Color.button);
            var lvDefect = view.FindViewById<LinearLayout>(Resource.Id.lvDefect);
            var background = view.FindViewById<LinearLayout>(Resource.Id.inspectionItemLayout);

            // A row without an error gets the plain background. A row with an error gets a
            // transparent fill with a 3-pixel red stroke, so the row's content stays visible
            // inside the border.
            if (item.HasError == false)
            {
                view.SetBackgroundColor(Resources.GetColor(Resource.Color.background));
            }
            else
            {
                var border = new GradientDrawable();

                border.SetColor(Color.Transparent.ToArgb());
                border.SetStroke(3, Color.Red);

                this.SetBorder(view, border);
            }
        }

        private void SetBorder(View view, GradientDrawable border)
        {
            // The Background setter maps to an API that only exists from level 16, so older
            // devices use the older SetBackgroundDrawable call.
            if ((int)Android.OS.Build.VERSION.SdkInt < 16)
            {
                view.SetBackgroundDrawable(border);
            }
            else
            {
                view.Background = border;
            }
        }
    }
}
