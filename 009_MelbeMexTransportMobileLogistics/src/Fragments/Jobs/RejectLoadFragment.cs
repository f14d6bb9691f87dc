/*
 * Lists the pallet orders of the pallet items view model, each as a header with its details
 * followed by its pallet items. From here the user can reject one item, one order or the whole
 * load, or complete the rejection. OnViewCreated builds one MergeAdapter from a header view and a
 * PalletItemAdapter per order. It tags each header's text view and table with its order so
 * UpdateGui can refill them on every resume. Each reject or complete path starts a step on the
 * pallet items view model, then replaces this fragment with the next one.
 */
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xamarin.Android.MergeAdapter;
using System.Collections.Generic;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class RejectLoadFragment : Android.App.Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(RejectLoadFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        protected readonly PalletItemsViewModel _palletsViewModel = ServiceContainer.Resolve<PalletItemsViewModel>();

        /// <summary>
        /// Set in OnAttach, which the fragment lifecycle runs before OnViewCreated, where it is
        /// first used.
        /// </summary>
        private BaseActivity _activity;

        /// <summary>
        /// Header text views and detail tables, kept in order-list order. Each carries its order in
        /// its Tag, so UpdateGui can refresh them without rebuilding the adapter.
        /// </summary>
        private List<TextView> _itemsOrderTextView;
        private List<TableLayout> _itemsOrderTableViews;
        private MergeAdapter _mergeAdapter; 
        private ListView _listView;
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.RejectLoadFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The list is looked up through the activity, not the inflated view, so any view in
            // the activity's hierarchy with this id is found.
            _listView = Activity.FindViewById<ListView>(Resource.Id.rejectLoadlistView);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);            
            });


            _mergeAdapter = new MergeAdapter();


            _itemsOrderTableViews = new List<TableLayout>();
            _itemsOrderTextView = new List<TextView>();

            foreach (var order in _palletsViewModel.Orders)
            {
                
                // Each order adds exactly one header row, which PalletSelected counts when it maps
                // a click position back to an item.
                var headerView = Activity.LayoutInflater.Inflate(Resource.Layout.RejectPalletItemsHeaderLayout, null);
                var header = new Holder<PalletItemsViewModel.PalletOrder>(order);

                var btn = headerView.FindViewById<Button>(Resource.Id.RejectPalletOrderButton);
                // The lambda captures this iteration's order, so each header button starts
                // rejection for its own order.
                btn.Click += (sender, e) =>
                {
                    _palletsViewModel.StartRejectWholeOrder(order);
                    _activity.ReplaceContentFragment(new RejectWholeLoadFragment(), "PalletRejectWholeLoad");
                };


                var palletOrder = headerView.FindViewById<TextView>(Resource.Id.RejectPalletOrder);
                palletOrder.Tag = header;
                _itemsOrderTextView.Add(palletOrder);

                var orderDetailsTable = headerView.FindViewById<TableLayout>(Resource.Id.RejectPalletOrderDetailsTable);
                orderDetailsTable.Tag = header;        
                _itemsOrderTableViews.Add(orderDetailsTable);

            
                _mergeAdapter.AddView(headerView);


                // The order's item rows follow its header, and PalletSelected assumes one row per
                // entry in order.Items.
                var adapter = new PalletItemAdapter(_activity, Resource.Layout.PalletItemLayout, order, ShowItemValues.Actuals, true);
                _mergeAdapter.AddAdapter(adapter);

                _mergeAdapter.SetActive(headerView, true);
                _mergeAdapter.SetActive(adapter, true);
              
            }

            _listView.Adapter = _mergeAdapter;
            _listView.ItemClick += (sender, e) =>
            {
                // Clicks on header rows reach PalletSelected but match no item, so nothing opens.
                PalletSelected(e);
            }; 
        }



        public override void OnResume()
        {
            base.OnResume();

            _buttonsViewModel.RefreshUI(() =>
            {
                // Clearing first removes whatever buttons were present, so only these two show.
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Reject Load", Resource.Drawable.job_rejected, (sender, e) =>
                {
                    RejectActionClick();
                });
                _buttonsViewModel.AddButton("Complete", Resource.Drawable.completed_job, (sender, e) =>
                {
                    CompleteActionClick();
                });
            });

            _log.Debug("RejectLoadFragment OnResume");
            // The handler is added here and removed in OnPause, so it is attached only while the
            // fragment is resumed and never twice.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            // With no selected job, the back stack is popped to the "Jobs" entry instead of
            // filling the tables.
            if (_jobsViewModel.SelectedJob == null)
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else
            {
                UpdateGui();
            }
        }

        public override void OnPause()
        {
            _log.Debug("RejectLoadFragment OnPause");
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        public override void OnAttach(Android.App.Activity activity)
        {
            _log.Debug("RejectLoadFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        protected virtual void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Both events lead back to the "Jobs" entry, because the list here was built from the
            // orders when the view was created.
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
        }

        private void UpdateGui()
        {
            foreach (var palletOrder in _itemsOrderTextView)
            {
                var order = ((Holder<PalletItemsViewModel.PalletOrder>)palletOrder.Tag).Value;
                
                // For example, division "North" and order "1042" show "North - 1042", while a null
                // or empty division shows just "1042".
                if (String.IsNullOrEmpty(order.DivisionName))
                {
                    palletOrder.Text = order.Order;
                }
                else
                {
                    palletOrder.Text = $"{order.DivisionName} - {order.Order}";
                }          

                _activity.SetTypefaceToSettings(palletOrder);            
            }


            foreach (var table in _itemsOrderTableViews)
            {
                // Rows are removed before refilling, so repeated resumes do not duplicate the
                // custom data rows.
                table.RemoveAllViews();

                var customData = ((Holder<PalletItemsViewModel.PalletOrder>)table.Tag).Value.CustomData;
                foreach (var key in customData.Keys)
                {
                    AddTableRow(table, key, customData[key]);
                }

                _activity.SetTypefaceToSettings(table);              
            }
        }

        private void AddTableRow(TableLayout table, string label, string value)
        {
            TableRow row = new TableRow(_activity);


            TextView txtLabel = new TextView(_activity);
            txtLabel.Text = label;
            row.AddView(txtLabel);

            TextView txtValue = new TextView(_activity);
            txtValue.Text = value;
            row.AddView(txtValue);

            table.AddView(row);
        }

        private void CompleteActionClick()
        {
            _palletsViewModel.CompleteRejectedItems();
            _activity.ReplaceContentFragment(new CompletedPalletSummaryFragment(), "CompletedPalletSummary");
        }

        private void RejectActionClick()
        {
            // Null is passed where each header button passes its own order; the two paths differ
            // only in this argument.
            _palletsViewModel.StartRejectWholeOrder(null);
            _activity.ReplaceContentFragment(new RejectWholeLoadFragment(), "PalletRejectWholeLoad");
        }

        private void PalletSelected(AdapterView.ItemClickEventArgs args)
        {
            // Take a first order with two items: position 0 is its header, 1 and 2 are its items,
            // and 3 is the next order's header. For position 2, the header step brings pos to 1,
            // the first item fails and brings it to 0, and the second item is picked. After a
            // match, pos goes negative, so no later item matches, and a header position never
            // reaches 0 at all.
            int pos = args.Position;

            foreach (var order in _palletsViewModel.Orders)
            {
                pos--;

                foreach (var item in order.Items)
                { 
                                        
                    if (pos == 0)
                    {
                        _palletsViewModel.StartRejectPalletItem(item);
                        _activity.ReplaceContentFragment (new RejectPalletItemFragment(), "RejectPalletItem");

                    }
                    pos--;
                }
            }
        }
    }
}
