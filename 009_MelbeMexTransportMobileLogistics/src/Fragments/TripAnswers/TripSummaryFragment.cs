/*
 * Lists the cached pre-trip answer sets from TripViewModel.PreTrips, with one row each showing the
 * timestamp, the driver name and the answer count. Tapping a row stores that answer set and its
 * derived display items on the shared view model. It then replaces the content with
 * TripDetailFragment, whose list reads those display items. That order matters: the view model
 * must be filled before the detail screen is shown.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.TripAnswers
{
    public class TripSummaryFragment : GenericListFragment<CachedTripTemplateAnswer>
    {
        protected override int ListViewItemResourceID => Resource.Layout.GenericTitleDetailItemLayout;
        protected override IList<CachedTripTemplateAnswer> ListViewItems => _viewModel.PreTrips;

        protected override string Title => "PRE TRIPS";

        readonly TripViewModel _viewModel = ServiceContainer.Resolve<TripViewModel>();

        /// <summary>
        /// Captured when the fragment is constructed and used to format each row's timestamp for
        /// the current locality.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        protected override void InitialiseItemView(View view)
        {
            // The row's next-arrow image is replaced with the nothing drawable, so rows show no
            // arrow.
            view.FindViewById<ImageView>(Resource.Id.nextButton).SetImageResource(Resource.Drawable.nothing);
        }

        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var tripSelectedItem = _adapter.GetItem(e.Position);

            this._viewModel.SelectedTrip = tripSelectedItem;
            // Must be set before TripDetailFragment is created, because its ListViewItems returns
            // SelectedTripDisplayItem.
            this._viewModel.SelectedTripDisplayItem = this._viewModel.GetTripDisplayItems(tripSelectedItem);

            var summaryFragment = new TripDetailFragment();
            this.ReplaceContentFragment(summaryFragment, "TripDetail");
        }

        protected override void UpdateItemViewValue(CachedTripTemplateAnswer item, View view)
        {
            var titleView = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            var detailsView = view.FindViewById<TextView>(Resource.Id.listItemDetails);

            titleView.Text = string.Format("{0} - {1}", item.Timestamp.ToLocalString(locality, DateTimeFormatType.ShortDayMonthHourMinute), item.DriverName);
            // The count is the number of answers in the set, so 12 answers read "12 items" and an
            // empty set reads "0 items".
            detailsView.Text = string.Format("{0} items", item.Answers.Count);
        }
    }
}
