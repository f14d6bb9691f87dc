/*
 * Lists the current job's pallet orders as one scrolling list. Each order adds a header, holding a
 * title text view and a details table, followed by an adapter of its items, all joined in a single
 * MergeAdapter. OnViewCreated builds this list, using exchange orders when ShowExchange is set and
 * actual rather than dispatched values when the selected leg is complete. Both header views carry
 * a Holder of their order in Tag, which UpdateGui reads on every resume to fill titles,
 * custom-data rows and total weight. Job deletion or reload returns to the "Jobs" back-stack
 * entry.
 */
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
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using PalletOrder = MelbeMex.Transport.Mobile.Logistics.ViewModels.PalletItemsViewModel.PalletOrder;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class PalletItemsFragment : Fragment
    {
        /// <summary>
        /// Used only for lifecycle debug traces.
        /// </summary>
        private readonly ILog _log = LogManager.GetLogger(typeof(PalletItemsFragment));
        private BaseActivity _activity;
        /// <summary>
        /// One entry per order, created in OnViewCreated and read back by UpdateGui through each
        /// view's Tag.
        /// </summary>
        private List<TextView> _itemsOrderTextView;
        private List<TableLayout> _itemsOrderTableViews;
        /// <summary>
        /// Concatenates the header views and per-order item adapters in the order they were added.
        /// </summary>
        private MergeAdapter _mergeAdapter;
        private ListView _listView;

        protected readonly PalletItemsViewModel _viewModel =
            ServiceContainer.Resolve<PalletItemsViewModel>();

        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        /// <summary>
        /// Android re-creates fragments through a public parameterless constructor.
        /// </summary>
        public PalletItemsFragment()
        {
        }

        #region Fragment Lifecycle Methods

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.PalletItemsFragmentLayout, container,
                false);
            return view;
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("PalletItemsFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
            // While attached, the window pans instead of resizing when the soft keyboard opens.
            _activity.Window.SetSoftInputMode(SoftInput.AdjustPan);
        }

        public override void OnDetach()
        {
            // Resets the mode to AdjustUnspecified before the fragment leaves the activity.
            _activity.Window.SetSoftInputMode(SoftInput.AdjustUnspecified);
            base.OnDetach();
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The lists are created fresh here, so a re-created view does not keep rows from an
            // earlier list.
            _listView = Activity.FindViewById<ListView>(Resource.Id.palletOrderslistView);
            _mergeAdapter = new MergeAdapter();
            _itemsOrderTableViews = new List<TableLayout>();
            _itemsOrderTextView = new List<TextView>();

            // Dispatched is the default. A null leg, or a leg that is not complete, keeps it.
            var selectedJobMode = ShowItemValues.Dispatched;

            if (_jobsViewModel.SelectedLeg != null && _jobsViewModel.SelectedLeg.IsLegComplete)
            {
                selectedJobMode = ShowItemValues.Actuals;
            }

            var orders = _viewModel.Orders;
            if (_viewModel.ShowExchange)
            {
                // ExcahngeOrders replaces the normal orders entirely; the two sets are never shown
                // together.
                orders = _viewModel.ExcahngeOrders;
            }

            foreach (var order in orders)
            {
                // The header is inflated without a parent; it gets its list layout when the
                // MergeAdapter hands it to the ListView.
                var headerView = Activity.LayoutInflater.Inflate(Resource.Layout.PalletItemsHeaderLayout, null);
                // A single Holder is shared by the title view and the table, so both resolve to
                // the same order.
                var holder = new Holder<PalletOrder>(order);

                var itemOrderTextView = headerView.FindViewById<TextView>(Resource.Id.PalletOrder);
                itemOrderTextView.Tag = holder;
                _itemsOrderTextView.Add(itemOrderTextView);

                var itemOrderTableView =
                    headerView.FindViewById<TableLayout>(Resource.Id.PalletOrderDetailsTable);
                itemOrderTableView.Tag = holder;
                _itemsOrderTableViews.Add(itemOrderTableView);

                _mergeAdapter.AddView(headerView);

                var adapter = new PalletItemAdapter(_activity, Resource.Layout.PalletItemLayout,
                    order, selectedJobMode);
                _mergeAdapter.AddAdapter(adapter);

                // Both the header and the item adapter are switched on so that they appear in the
                // merged list.
                _mergeAdapter.SetActive(headerView, true);
                _mergeAdapter.SetActive(adapter, true);
            }

            // Assigned only after every order has been added, so the list shows all sections at
            // once.
            _listView.Adapter = _mergeAdapter;
        }

        public override void OnStart()
        {
            _log.Debug("PalletItemsFragment OnStart");
            base.OnStart();
        }


        public override void OnResume()
        {
            _log.Debug("PalletItemsFragment OnResume");
            // Subscribed before base.OnResume and removed in OnPause, so events only reach this
            // screen while it is resumed.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
            base.OnResume();
            UpdateGui();
            _activity.SetTypefaceToSettings(_listView);
            // Hides the shared button bar while this list is shown.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
        }

        public override void OnPause()
        {
            _log.Debug("PalletItemsFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        #endregion

        #region UI Updates

        private void UpdateGui()
        {
            // Update Orders
            foreach (var itemOrderTextView in _itemsOrderTextView)
            {
                var order = ((Holder<PalletOrder>)itemOrderTextView.Tag).Value;

                // Order Title
                if (string.IsNullOrEmpty(order.DivisionName))
                {
                    itemOrderTextView.Text = order.Order;
                }
                else
                {
                    itemOrderTextView.Text = $"{order.DivisionName} - {order.Order}";
                }

                _activity.SetTypefaceToSettings(itemOrderTextView);
            }

            foreach (var itemsOrderView in _itemsOrderTableViews)
            {
                // Clearing first keeps rows from piling up, since this runs on every resume.
                itemsOrderView.RemoveAllViews();

                var order = ((Holder<PalletOrder>)itemsOrderView.Tag).Value;
                var customData = order.CustomData;
                // One row per custom-data key, with the key as the label, in the dictionary's
                // enumeration order.
                foreach (var customKey in customData.Keys)
                {
                    AddTableRow(itemsOrderView, customKey, customData[customKey]);
                }

                var totalWeight = ((Holder<PalletOrder>)itemsOrderView.Tag).Value.TotalWeight;
                // Only weights above 5000 switch to tonnes, shown with up to three decimals. For
                // example, 7250 becomes "7.25 TN", while 5000 stays "5000 Kg".
                if (totalWeight > 5000)
                {
                    var totalInTonnes = totalWeight / 1000.0f;
                    AddTableRow(itemsOrderView, "Total Weight", $"{totalInTonnes:0.###} TN");
                }
                else
                {
                    AddTableRow(itemsOrderView, "Total Weight", $"{totalWeight} Kg");
                }
                _activity.SetTypefaceToSettings(itemsOrderView);
            }
        }

        /// <summary>
        /// Appends a two-cell row: the label in the first TextView and the value in the second.
        /// </summary>
        private void AddTableRow(TableLayout table, string label, string value)
        {
            var tableRow = new TableRow(_activity);
            var tableCell1 = new TextView(_activity);
            tableCell1.Text = label;
            tableRow.AddView(tableCell1);

            var tableCell2 = new TextView(_activity);
            tableCell2.Text = value;
            tableRow.AddView(tableCell2);

            table.AddView(tableRow);
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Both JobDeleted and JobReloaded pop back to the "Jobs" entry, leaving it on top. Other
        /// property names are ignored.
        /// </summary>
        private void JobsViewModelOnPropertyChanged(object sender,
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
        #endregion
    }
}
