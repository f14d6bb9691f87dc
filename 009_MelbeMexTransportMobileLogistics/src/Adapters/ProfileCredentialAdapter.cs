/*
 * Lists profile credentials by key, each with an edit icon, and opens the credential details
 * screen when the icon is tapped. GetView stores the row position in the icon's tag and uses the
 * adapter as the click listener. OnClick looks the credential up by that position and stores it as
 * SelectedProfileCredential on the shared ProfileCredentialsViewModel. It then starts
 * ProfileCredentialDetailsActivity for a result. Rows use the standard list item height taken from
 * the activity's main view model.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Java.Lang;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    public class ProfileCredentialAdapter : ArrayAdapter<ProfileCredential>, View.IOnClickListener
    {
        /// <summary>
        /// The field is typed as ProfileCredentialsActivity rather than BaseActivity, so only that
        /// screen can host this adapter.
        /// </summary>
        private readonly ProfileCredentialsActivity _activity;
        private readonly IList<ProfileCredential> _profileCredentials;
        private readonly int _resourceId;
        private readonly ProfileCredentialsViewModel _profileCredentialsViewModel;

        public ProfileCredentialAdapter(ProfileCredentialsActivity activity, int resourceId, List<ProfileCredential> profileCredentials)
            : base(activity, resourceId, profileCredentials)
        {
            _activity = activity;
            _profileCredentials = profileCredentials;
            _resourceId = resourceId;
            // Resolved by its concrete type, once per adapter, it carries the chosen credential to
            // the details screen.
            _profileCredentialsViewModel = ServiceContainer.Resolve<ProfileCredentialsViewModel>();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ProfileCredential profileCredential = null;
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = Context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>().Inflate(_resourceId, null);
            }

            // A position past the end leaves profileCredential null, and the inflated view is
            // returned unfilled.
            if (_profileCredentials.Count > position)
            {
                profileCredential = _profileCredentials[position];
            }

            if (profileCredential == null)
            {
                return view;
            }

            var tvText = view.FindViewById<TextView>(Resource.Id.tvText);
            var ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);
            var editView = (View)ivEdit;
            editView.SetOnClickListener(this);
            // Rewriting the tag on each bind keeps a recycled icon pointing at the row it now
            // shows.
            editView.Tag = position;
            // Focus is turned off so the icon does not take focus away from the list row.
            editView.Focusable = false;
            editView.FocusableInTouchMode = false;
            editView.Clickable = true;

            // Only the credential's Key is shown in the row.
            tvText.Text = profileCredential.Key;

            _activity.SetGeneralTypeface(view);
            // The height is set on each bind, so every recycled view matches ListItemHeight.
            view.LayoutParameters = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
            
            return view;
        }
        public override int Count
        {
            get
            {
                return _profileCredentials.Count;
            }
        }
        public void OnClick(View v)
        {
            if (v.Id == Resource.Id.ivEdit)
            {
                // The tag is converted back to the int position set in GetView, and GetItem reads
                // the list given to the base adapter.
                var position = (int)v.Tag;
                var profileCredential = GetItem(position);

                if (profileCredential != null)
                {
                    _profileCredentialsViewModel.SelectedProfileCredential = profileCredential;

                    var intent = new Intent(_activity, typeof(ProfileCredentialDetailsActivity));
                    // The details screen is started with request code 0.
                    _activity.StartActivityForResult(intent, 0);
                }
            }
        }


    }
}
