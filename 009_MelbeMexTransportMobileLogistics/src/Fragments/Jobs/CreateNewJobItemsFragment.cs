/*
 * Lists the pickup items (PalletLoad entries) of the new job, taken from
 * CreateNewJobViewModel.NewJobPallets through the GenericListFragment base, showing each name and
 * count with an edit icon. The Add button (only when items remain to add) and each edit icon queue
 * a question on the view model and show a QuestionFragment; Cancel pops the back stack. A
 * "PalletAdded" property change rebuilds the adapter. That handler is attached before
 * base.OnResume and removed after base.OnPause. OnResume also reopens any question still pending
 * in QuestionToAsk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;


namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class CreateNewJobItemsFragment : GenericListFragment<PalletLoad>
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(CreateNewJobItemsFragment));
        protected readonly CreateNewJobViewModel _viewModel = ServiceContainer.Resolve<CreateNewJobViewModel>();

        /// <summary>
        /// Both buttons are built once in the constructor and reused by every InitialiseButtons
        /// call; their handlers reach FragmentManager only when clicked.
        /// </summary>
        private ButtonsViewModel.Button _addButton;
        private ButtonsViewModel.Button _cancelButton;

        public CreateNewJobItemsFragment()
        {
            _addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.plus,
                (sender, e) => AddButtonClick());

            _cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel,
                (sender, e) => FragmentManager.PopBackStack());
        }

        protected override void InitialiseButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_addButton);
                _buttonsViewModel.AddButton(_cancelButton);

            });
        }

        public override void OnResume()
        {
            //first register the property change event before the base class calls it
            //because this class/view also listens to the property and we need its action
            //to be executed first
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

            // Called after subscribing, so this class's handler is registered ahead of any the
            // base adds.
            base.OnResume();

            //check if there are questions being asked
            if (_viewModel.QuestionToAsk != CreateNewJobViewModel.CreateNewJobQuestions.None)
            {
                //ask the question
                _viewModel.AskSingleQuestion(_viewModel.QuestionToAsk);
                // As in CreateNewJobFragment, a pending question takes over the content area at
                // once.
                Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }


        #region Overrides of GenericListFragment<PalletLoad>


        /// <summary>
        /// Reuses the delivery item layout; its reference and notes fields are hidden in
        /// UpdateItemViewValue.
        /// </summary>
        protected override int ListViewItemResourceID
        {
            get { return Resource.Layout.DeliveryItemLayout; }
        }

        protected override IList<PalletLoad> ListViewItems
        {
            // The view model's own list is returned, not a copy.
            get { return _viewModel.NewJobPallets; }
        }

        protected override string Title
        {
            get { return "Pickup Items"; }
        }

        protected override void InitialiseItemView(View view)
        {
            BaseActivity.SetGeneralTypeface(view);

            ImageView ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);
            // Each edit icon finds its item through the Tag set in UpdateItemViewValue.
            ivEdit.Click += Edit_Click;
        }

        /// <summary>
        /// Null arguments fall back to this fragment's layout and items, as in the
        /// InitialiseAdapter() call on "PalletAdded". Exceptions are logged and not rethrown.
        /// </summary>
        protected override void InitialiseAdapter(int? resourcdID = null, IList<PalletLoad> items = null)
        {
            try
            {
                _adapter = new GenericArrayAdapter<PalletLoad>(Activity, resourcdID ?? ListViewItemResourceID, items ?? ListViewItems)
                {
                    SetTypefaceHandler = SetTypeface,
                    GetViewHandler = Adapter_GetView
                };

                _listView.Adapter = _adapter;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void SetTypeface(View v)
        {
            // Cast after the multiply, so fractions are dropped: a ListItemHeight of 45 gives
            // 58.5, stored as 58.
            v.LayoutParameters.Height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.3);
        }

        protected override void UpdateItemViewValue(PalletLoad item, View view)
        {
            // The row and its edit icon each get a Holder with the same item.
            view.Tag = new Holder<PalletLoad>(item);

            ImageView ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);
            TextView tvTitle = view.FindViewById<TextView>(Resource.Id.deliveryItemTitle);
            TextView tvRef = view.FindViewById<TextView>(Resource.Id.deliveryItemRef);
            TextView tvNotes = view.FindViewById<TextView>(Resource.Id.deliveryItemNotes);
            TextView tvQuantity = view.FindViewById<TextView>(Resource.Id.deliveryItemActual);

            tvRef.Visibility = ViewStates.Gone;
            tvNotes.Visibility = ViewStates.Gone;

            tvTitle.Text = item.Name;
            // Count is shown with a "Quantity:" prefix and two spaces.
            tvQuantity.Text = "Quantity:  " + item.Count.ToString();

            // Edit_Click reads the item back from this Tag.
            ivEdit.Tag = new Holder<PalletLoad>(item);
        }

        #endregion

        /// <summary>
        /// Row taps do nothing here; items are edited only through the edit icon.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        public void AddButtonClick()
        {
            // When every item type is already on the pickup, only a message is shown.
            if (_viewModel.ItemsNotOnPickup().Count == 0)
            {
                BaseActivity.Message("NO ITEMS", "All item types already added to pickup");
            }
            else
            {
                _viewModel.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.AddPickupItem);
                Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
        }

        private void Edit_Click(object sender, EventArgs e)
        {
            ImageView ivEdit = sender as ImageView;
            // The item is stored before the question is asked so the count question applies to
            // this item.
            _viewModel.SelectedPickupItem = ((Holder<PalletLoad>)ivEdit.Tag).Value;
            _viewModel.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.PickupItemCount);
            Activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Other property names are ignored.
            if (propertyChangedEventArgs.PropertyName == "PalletAdded")
            {
                InitialiseAdapter();
            }
        }
    }
}
