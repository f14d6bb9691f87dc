/*
 * Lists profiles with a title, a unit detail line and an edit icon, and opens the profile details
 * screen when the icon is tapped. GetView tags each edit icon with its row position and registers
 * the adapter itself as the click listener. OnClick reads that tag back and looks up the profile.
 * It then sets EditProfile on the shared IProfilesViewModel before starting ProfileDetailsActivity
 * for a result, so the choice is in place when that screen opens.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class ProfileAdapter : ArrayAdapter<Profile>, View.IOnClickListener
    {
        private readonly BaseActivity _activity;
        private readonly IList<Profile> _profiles;
        private readonly int _resourceId;
        private readonly IProfilesViewModel _profilesViewModel;

        public ProfileAdapter(BaseActivity activity, int resourceId, List<Profile> profiles)
            : base(activity, resourceId, profiles)
        {
            _activity = activity;
            _profiles = profiles;
            _resourceId = resourceId;
            // Resolved once per adapter, this view model is the hand-off point for the profile
            // chosen for editing.
            _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            Profile profile = null;
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = Context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>().Inflate(_resourceId, null);
            }

            // An out-of-range position leaves profile null, and the inflated view is returned
            // unfilled.
            if (_profiles.Count > position)
            {
                profile = _profiles[position];
            }

            if (profile == null)
            {
                return view;
            }

            var titleTextView = view.FindViewById<TextView>(Resource.Id.tvTitle);
            var detailTextView = view.FindViewById<TextView>(Resource.Id.tvDetail);
            var ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);
            var editView = (View) ivEdit;
            editView.SetOnClickListener(this);
            // The tag is rewritten on every bind, so a recycled view always reports the position
            // it currently shows.
            editView.Tag = position;
            // A focusable child inside a list row takes focus from the row itself. Turning focus
            // off keeps the row selectable while the icon still receives clicks.
            editView.Focusable = false;
            editView.FocusableInTouchMode = false;
            editView.Clickable = true;

            titleTextView.Text = profile.Title;

            // A UnitId of 0 shows as "UNREGISTERED"; otherwise, for example, serial "ABC" with id
            // 17 shows as "ABC - 17".
            if (profile.UnitId == 0)
            {
                detailTextView.Text = "UNREGISTERED";
            }
            else
            {
                detailTextView.Text = string.Format("{0} - {1}", profile.UnitSerialNumber, profile.UnitId);
            }

            _activity.SetGeneralTypeface(view);
            
            return view;
        }

        public override int Count
        {
            get
            {
                return _profiles.Count;
            }
        }
        public void OnClick(View v)
        {
            if (v.Id == Resource.Id.ivEdit)
            {
                // The position comes from the tag set in GetView, and GetItem reads the same list
                // passed to the base adapter.
                var position = (int)v.Tag;
                var profile = GetItem(position);

                if (profile != null)
                {
                    _profilesViewModel.EditProfile = profile;

                    var intent = new Intent(_activity, typeof(ProfileDetailsActivity));
                    // The details screen is started with request code 0.
                    _activity.StartActivityForResult(intent, 0);
                }
            }
        }


    }
}
