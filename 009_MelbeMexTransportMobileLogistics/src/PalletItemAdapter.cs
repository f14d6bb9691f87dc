// ReSharper disable InconsistentNaming

namespace MelbeMex.Transport.Mobile.Logistics
{
    using Android.App;
    using Android.Content;
    using Android.Text.Method;
    using Android.Views;
    using Android.Widget;

    using Utilities;

    using ViewModels;

    /// <summary>
    /// Binds each PalletItem of one PalletOrder to a list row, showing planned or completed figures
    /// according to ShowItemValues.
    /// </summary>
    public class PalletItemAdapter : ArrayAdapter<PalletItemsViewModel.PalletItem>
    {
        private Activities.BaseActivity _activity;

        private readonly int _resourceId;

        private readonly PalletItemsViewModel.PalletOrder _order;

        private readonly ShowItemValues _showItemValues;

        private readonly bool _showButton;

        public PalletItemAdapter(Activities.BaseActivity activity, int resourceId, PalletItemsViewModel.PalletOrder order, ShowItemValues showItemValues, bool showButton)
            : base(activity, resourceId, order.Items)
        {
            _activity = activity;
            _resourceId = resourceId;
            _order = order;
            _showItemValues = showItemValues;
            _showButton = showButton;
        }

        /// <summary>
        /// This form always passes false, so the row button is hidden.
        /// </summary>
        public PalletItemAdapter(Activities.BaseActivity activity, int resourceId, PalletItemsViewModel.PalletOrder order, ShowItemValues showItemValues)
            : this(activity, resourceId, order, showItemValues, false)
        {
            _activity = activity;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            PalletItemsViewModel.PalletItem item = null;
            var view = convertView;
            if (view == null)
            {
                // A layout is inflated only when no recycled view is offered; a recycled view has
                // its fields overwritten below.
                view = ((LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService)).Inflate(_resourceId, null);
            }

            // A position past the end of Items returns the view untouched, so a recycled view
            // still shows the earlier row's text.
            if (_order.Items.Count > position)
            {
                item = _order.Items[position];
            }

            if (item == null)
            {
                return view;
            }

            var titleText = view.FindViewById<TextView>(Resource.Id.palletItemTitle);
            var refText = view.FindViewById<TextView>(Resource.Id.palletItemRef);
            var notesText = view.FindViewById<TextView>(Resource.Id.palletItemNotes);
            var button = view.FindViewById<ImageView>(Resource.Id.PalletItemButton);

            // The button is hidden but never shown again here; because _showButton is fixed for
            // the adapter, every row agrees.
            if (!_showButton)
            {
                button.Visibility = ViewStates.Gone;
            }

            if (_showItemValues == ShowItemValues.Actuals)
            {
                titleText.Text = item.CompletedFirstLine;
            }
            else
            {
                titleText.Text = item.FirstLine;
            }

            // Counts are shown only when TotalQuantity is above 0; an item with quantity 0 shows
            // SecondLine instead.
            if (item.TotalQuantity > 0)
            {
                if (_showItemValues == ShowItemValues.Actuals)
                {
                    refText.Text = item.CompletedItemCounts;
                }
                else
                {
                    refText.Text = item.ItemCounts;
                }
            }
            else
            {
                refText.Text = item.SecondLine;
            }

            notesText.Text = item.Notes;

            _activity.SetGeneralTypeface(view);

            // Each row is twice the list item height, so a ListItemHeight of 48 gives 96.
            view.LayoutParameters = new AbsListView.LayoutParams(
                ViewGroup.LayoutParams.MatchParent,
                _activity.ViewModelMain.ListItemHeight * 2);

            return view;
        }

        /// <summary>
        /// Taken from _order.Items, the same list GetView indexes.
        /// </summary>
        public override int Count
        {
            get
            {
                return _order.Items.Count;
            }
        }
    }    
}
