using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    /// <summary>
    /// Lists text conversations, one line each with the contact and the time of the last message.
    /// </summary>
    public class SmsesAdapter : ArrayAdapter<PhoneViewModel.Conversation>
    {
        private PhoneViewModel _phoneViewModel;
        private readonly int _resourceId;
        private BaseActivity _activity;
        /// <summary>
        /// The locality is resolved once, when the adapter is built, and then used for every date
        /// shown.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public SmsesAdapter(BaseActivity activity, int resourceId, PhoneViewModel phoneViewModel)
            : base(activity, resourceId, phoneViewModel.Conversations)
        {
            _activity = activity;
            _resourceId = resourceId;
            _phoneViewModel = phoneViewModel;
            
        }


        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            PhoneViewModel.Conversation tm = null;
            View row = convertView;
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                row = inflater.Inflate(_resourceId, null);
            }


            if (_phoneViewModel.Conversations.Count > position)
                tm = _phoneViewModel.Conversations[position];

            if (tm == null)
                return row;

            LinearLayout layItem = row.FindViewById<LinearLayout>(Resource.Id.layItem);
            TextView tvTitle = row.FindViewById<TextView>(Resource.Id.tvTitle);

            // Only unread conversations are given a background here; a recycled row keeps whatever
            // colour it had before.
            if (tm.HasUnread)
            {
                layItem.SetBackgroundColor(_activity.HighlightColor);
            }

            // Falls back from name to number, and to "Unknown" when both are null or empty.
            string name = "Unknown";

            if (!string.IsNullOrEmpty(tm.Name))
                name = tm.Name;
            else if (!string.IsNullOrEmpty(tm.Number))
                name = tm.Number;
            
            tvTitle.Text = string.Format("{0} - {1}", name, Utility.GetFriendlyDateTime(tm.LastDateTime, locality));
            _activity.SetGeneralTypeface(tvTitle);


            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
            _activity.ViewModelMain.ListItemHeight);


            return row;
        }

        /// <summary>
        /// Count follows the live Conversations list in the view model.
        /// </summary>
        public override int Count
        {
            get { return _phoneViewModel.Conversations.Count; }
        }
    }
}
