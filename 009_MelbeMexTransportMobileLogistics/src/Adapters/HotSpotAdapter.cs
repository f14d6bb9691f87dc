/*
 * Binds a list of HotSpot items to rows of a given layout resource. Each row shows its title with
 * surrounding quote marks stripped, and the details line is hidden. Rows are recycled when
 * supplied, sized to the activity's list item height and styled through the activity's typeface
 * helper. The count comes straight from the list passed in, which is the same list given to the
 * base adapter.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class HotSpotAdapter : ArrayAdapter<HotSpot>
    {
        /// <summary>
        /// This is the same list instance given to the base adapter; GetView and Count read it
        /// directly.
        /// </summary>
        private readonly IList<HotSpot> _hotSpots;
        private readonly int _resourceId;
        private BaseActivity _activity;

        public HotSpotAdapter(BaseActivity activity, int resourceId, List<HotSpot> hotSpots)
            : base(activity, resourceId, hotSpots)
        {
            _hotSpots = hotSpots;
            _resourceId = resourceId;
            _activity = activity;
        }


        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            HotSpot tm = null;
            View row = convertView;
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                row = inflater.Inflate(_resourceId, null);
            }


            // A position at or past the end leaves tm null, so the row returns unbound with
            // whatever text a recycled view last held.
            if (_hotSpots.Count > position)
                tm = _hotSpots[position];

            if (tm == null)
                return row;


            TextView tvTitle = row.FindViewById<TextView>(Resource.Id.profileListItemTitle);
            TextView tvDetails = row.FindViewById<TextView>(Resource.Id.profileListItemDetails);

            //try to trim the string that is getting returned, since it contains quotation marks
            var title = tm.Title;
            // Each end is trimmed once and independently: "\"North\"" becomes North, while a lone
            // quote mark becomes empty after the first trim, so the EndsWith check then fails.
            if (title.StartsWith("\""))
                title = title.Substring(1);

            if (title.EndsWith("\""))
                title = title.Substring(0, title.Length - 1);

            tvTitle.Text = title;
            tvDetails.Visibility = ViewStates.Gone;
            
            _activity.SetGeneralTypeface(tvTitle);
            // The height is set on every bind, so recycled rows also pick up the current
            // ListItemHeight.
            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
            _activity.ViewModelMain.ListItemHeight);

            return row;
        }

        public override int Count
        {
            get { return _hotSpots.Count; }
        }
    }
}
