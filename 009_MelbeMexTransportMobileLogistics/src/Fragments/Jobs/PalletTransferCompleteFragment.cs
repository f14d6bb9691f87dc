/*
 * Lists every completed Transfer action on the selected leg as label/value rows: docket, type,
 * sender and receiver with their accounts, and each booking reference with its vendor and pallet
 * quantities. Sender, receiver and vendor names are resolved from locally held lists without
 * downloading them, and "Unknown" is shown when the list or the item cannot be found. While the
 * fragment is resumed it watches the jobs view model and returns to the "Jobs" back-stack entry
 * when the job is deleted or reloaded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public class PalletTransferCompleteFragment : Fragment
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PalletTransferCompleteFragment));

        protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        /// <summary>
        /// Set in OnAttach. OnViewCreated and UpdateGUI rely on it, so the host activity must be a
        /// BaseActivity.
        /// </summary>
        protected BaseActivity _activity;
        protected TextView _tvTitle;
        protected TableLayout _table;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.GenericTableFragmentLayout, container, false);
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnResume()
        {
            base.OnResume();
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _table = view.FindViewById<TableLayout>(Resource.Id.detailsTable);
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _activity.SetTitleTypeface(_tvTitle);
            _tvTitle.Text = "Pallet Transfer";
            // The shared action buttons are hidden while this read-only summary is shown.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
            UpdateGUI();
        }

        private void UpdateGUI()
        {
            // Each completed action of the Transfer type is cast to PalletTransferCompletedAction
            // below, so an action of any other class would throw.
            var transfers = _jobsViewModel.SelectedLeg.CompletedActions.Where(c => c.LegActionType == LegActionTypes.Transfer).ToList();
            bool hasRowTopSpacing = false;

            foreach (var completedTransfer in transfers)
            {
                // A blank row separates one transfer from the next. The flag is set after the
                // first transfer, so no blank row comes before the first one.
                if (hasRowTopSpacing)
                {
                    AddTableRow("", "");
                }

                var palletTransfer = (PalletTransferCompletedAction)completedTransfer;

                AddTableRow("Docket Number", palletTransfer.DocketNumber);

                AddTableRow("Type", palletTransfer.TransferType);

                // The revision -1 passed to ListId asks for the locally stored list by id; a null
                // result is shown as "Unknown".
                var senderList = _activity.LogisticsService.ListModel.GetListNoDownload(new ListId(palletTransfer.SenderListId, -1));

                if (senderList != null)
                {
                    var senderItem = senderList.ListItems.FirstOrDefault(i => i.UniqueKey == palletTransfer.SenderUniqueKey);
                    AddTableRow("Sender", senderItem == null ? "Unknown" : senderItem.Name);
                }
                else
                {
                    AddTableRow("Sender", "Unknown");
                }

                AddTableRow("Sender Account", palletTransfer.SenderAccount);

                // The sender list is used again for the receiver when both ids match, and is only
                // replaced when the receiver comes from a different list.
                if (palletTransfer.SenderListId != palletTransfer.ReceiverListId)
                {
                    senderList = _activity.LogisticsService.ListModel.GetListNoDownload(new ListId(palletTransfer.ReceiverListId, -1));
                }

                if (senderList != null)
                {
                    var receiverItem = senderList.ListItems.FirstOrDefault(i => i.UniqueKey == palletTransfer.ReceiverUniqueKey);
                    AddTableRow("Receiver", receiverItem == null ? "Unknown" : receiverItem.Name);
                }
                else
                {
                    AddTableRow("Receiver", "Unknown");
                }

                AddTableRow("Receiver Account", palletTransfer.ReceiverAccount);

                AddTableRow("Booking References", "");

                IList vendorList = null;

                foreach (PalletTransferBookingRef booking in palletTransfer.BookingRefs)
                {
                    AddTableRow("  Booking Ref", booking.BookingRef);

                    // The vendor list is kept across bookings and fetched again only when a
                    // booking names a different list id.
                    if (vendorList == null || vendorList.Id.Id != booking.VendorListId)
                    {
                        vendorList = _activity.LogisticsService.ListModel.GetListNoDownload(
                            new ListId(booking.VendorListId, -1));
                    }

                    if (vendorList != null)
                    {
                        var vendorItem = vendorList.ListItems.FirstOrDefault(i => i.UniqueKey == booking.VendorUniqueKey);
                        AddTableRow("  Vendor", vendorItem == null ? "Unknown" : vendorItem.Name);
                    }
                    else
                    {
                        AddTableRow("  Vendor", "Unknown");
                    }

                    AddTableRow("  Pallets", "");

                    foreach (PalletTransferPallet palletInstance in booking.Pallets)
                    {
                        // Each pallet row is indented beneath its booking and shows the pallet and
                        // its quantity, which AddTableRow converts with ToString.
                        AddTableRow(string.Format("    {0}", palletInstance.Pallet), palletInstance.Quantity);
                    }
                }

                hasRowTopSpacing = true;
            }

            _activity.SetTypefaceToSettings(_table);
        }

        protected void AddTableRow(string label, object value)
        {
            // Each row holds a caption and a value, each with a 25-pixel bottom margin, and a null
            // value shows as an empty cell.
            var row = new TableRow(Activity) { LayoutParameters = new TableRow.LayoutParams { BottomMargin = 25 } };

            var tvCaption = new TextView(Activity)
            {
                Text = label,
                LayoutParameters = new TableRow.LayoutParams { RightMargin = 10, BottomMargin = 25 }
            };
            row.AddView(tvCaption);

            var tvValue = new TextView(Activity)
            {
                Text = value == null ? string.Empty : value.ToString(),
                LayoutParameters = new TableRow.LayoutParams { RightMargin = 10, BottomMargin = 25 }
            };
            row.AddView(tvValue);

            _table.AddView(row);
        }

        protected virtual void JobsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Both events return to the "Jobs" back-stack entry, which stays on the stack because
            // flag 0 is passed, so this summary never shows data from a changed or removed job.
            if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", 0);
            }
        }
    }
}
