/*
 * Lists a PhoneViewModel's missed calls, with each row showing the caller's name or number, a
 * friendly call time, and call and delete buttons. The buttons carry their row position in Tag,
 * and shared click handlers read it back to find the call in MissedCalls. Calling stores the
 * number in the view model and goes back out of the activity, while deleting hands the call to the
 * view model.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class MissedCallsAdapter : ArrayAdapter<MissedCall>
    {
        private PhoneViewModel _phoneViewModel;
        private readonly int _resourceId;
        private BaseActivity _activity;
        /// <summary>
        /// This is resolved once when the adapter is created, so every row formats its time with
        /// the locality current at that moment.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        public MissedCallsAdapter(BaseActivity activity, int resourceId, PhoneViewModel phoneViewModel)
            : base(activity, resourceId, phoneViewModel.MissedCalls)
        {
            _activity = activity;
            _resourceId = resourceId;
            _phoneViewModel = phoneViewModel;
        }


        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            global::MelbeMex.Transport.Mobile.Logistics.Data.Phone.MissedCall tm = null;
            View row = convertView;
            if (row == null)
            {
                LayoutInflater inflater = (LayoutInflater)this.Context.GetSystemService(Context.LayoutInflaterService);
                row = inflater.Inflate(_resourceId, null);
            }


            // A position past the end of MissedCalls returns the row without rebinding it.
            if (_phoneViewModel.MissedCalls.Count > position)
                tm = _phoneViewModel.MissedCalls[position];

            if (tm == null)
                return row;

            LinearLayout layItem = row.FindViewById<LinearLayout>(Resource.Id.layItem);
            TextView tvTitle = row.FindViewById<TextView>(Resource.Id.tvTitle);
            ImageView btnCall = row.FindViewById<ImageView>(Resource.Id.ivCall);
            ImageView btnDelete = (ImageView)row.FindViewById<ImageView>(Resource.Id.ivDelete);

            // Only new calls are highlighted; a recycled row is reset to a clear
            // background.
            if (tm.New)
            {
                layItem.SetBackgroundColor(_activity.HighlightColor);
            }
            else
            {
                layItem.SetBackgroundColor(Android.Graphics.Color.Transparent);
            }

            // The position is rewritten on each bind so a recycled button points at its current
            // row, not the one it was first bound to.
            btnCall.Tag = position;
            btnDelete.Tag = position;

            // The name wins over the number, and when both are null or empty the row reads
            // Unknown.
            string name = "Unknown";

            if (!string.IsNullOrEmpty(tm.Name))
                name = tm.Name;
            else if (!string.IsNullOrEmpty(tm.Number))
                name = tm.Number;
            
            tvTitle.Text = string.Format("{0} - {1}", name, Utility.GetFriendlyDateTime(tm.CallDateTime, locality));
            _activity.SetGeneralTypeface(tvTitle);

            // Removing before adding keeps exactly one subscription per button, even though the
            // same row is bound many times.
            btnCall.Click -= Call_Click;
            btnCall.Click += Call_Click;
            btnDelete.Click -= Delete_Click;
            btnDelete.Click += Delete_Click;


            row.LayoutParameters = new AbsListView.LayoutParams(LayoutParams.MatchParent,
            _activity.ViewModelMain.ListItemHeight);

            return row;
        }

        private void Call_Click(object sender, System.EventArgs e)
        {
            // The Tag holds a boxed int, so this unboxing depends on GetView having set the
            // position.
            int position = (int)(sender as ImageView).Tag;

            _phoneViewModel.PhoneNumber = new global::MelbeMex.Transport.GenericProtocol.Logistics.Lists.PhoneItem
            {
                PhoneNumber = _phoneViewModel.MissedCalls[position].Number,
                Name = string.Empty
            };
            // Back navigation runs only after the chosen number is stored in the view model.
            _activity.OnBackPressed();
        }

        private void Delete_Click(object sender, System.EventArgs e)
        {
            int position = (int)(sender as ImageView).Tag;

            // The index is resolved at click time against the current MissedCalls, using the
            // position stored at the last bind.
            _phoneViewModel.DeleteMissedCall(_phoneViewModel.MissedCalls[position]);
        }

        public override int Count
        {
            get { return _phoneViewModel.MissedCalls.Count; }
        }
    }
}
