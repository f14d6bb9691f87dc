/*
 * Binds a list of IListItem entries to rows showing "name - number"; only PhoneItem entries are
 * filled in. Rows are recycled, styled with the activity typeface and sized to the standard list
 * item height.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;


namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class PhoneBookAdapter : ArrayAdapter<IListItem>
    {
        private readonly List<IListItem> _phoneBook;
        private readonly int _resourceId;
        private BaseActivity _activity;

        public PhoneBookAdapter(BaseActivity activity, int resourceId, List<IListItem> phoneBook)
            : base(activity, resourceId, phoneBook)
        {
            _activity = activity;
            _resourceId = resourceId;
            _phoneBook = phoneBook;
        }


        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            PhoneItem tm = null;
            View row = convertView;
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                row = inflater.Inflate(_resourceId, null);
            }


            // Entries that are not PhoneItem cast to null and come back as unbound rows.
            if (_phoneBook.Count > position)
                tm = _phoneBook[position] as PhoneItem;

            if (tm == null)
                return row;


            TextView tvTitle = row.FindViewById<TextView>(Resource.Id.tvTitle);

            // A null name or number concatenates as empty, so a null name with number 555 gives "
            // - 555".
            tvTitle.Text = tm.Name + " - " + tm.PhoneNumber;
            _activity.SetGeneralTypeface(tvTitle);
            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
            _activity.ViewModelMain.ListItemHeight);

            return row;
        }

        /// <summary>
        /// Counts every entry, including those that are not PhoneItem.
        /// </summary>
        public override int Count
        {
            get { return _phoneBook.Count; }
        }
    }
}
