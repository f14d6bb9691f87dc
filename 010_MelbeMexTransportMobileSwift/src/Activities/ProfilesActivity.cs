/*
 * Shows the profiles held by the shared profiles view model and hands the one the user taps back
 * to the calling activity. Its handlers for the view model's busy and property-change events are
 * attached in OnResume and removed in OnPause, so the spinner and list follow the view model only
 * while the screen is in front. The Refresh button, and any Ok or Canceled result from an activity
 * started here, ask the config web service to refresh profiles and then reload the view model,
 * whose change event rebuilds the list adapter. Tapping a row stores the selection, returns
 * Result.Ok and finishes.
 */
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using Button = Android.Widget.Button;

namespace MelbeMex.Transport.Mobile.Swift.Activities
{
    [Activity]
    public class ProfilesActivity : BaseActivity
    {
        private ILog _log = LogManager.GetLogger(typeof(ProfilesActivity));

        /// <summary>
        /// Resolved when the activity object is constructed, so the container must already be set
        /// up; the as cast gives null unless the registered IProfilesViewModel is a
        /// ProfilesViewModel.
        /// </summary>
        private readonly ProfilesViewModel _profilesViewModel = ServiceContainer.Resolve<IProfilesViewModel>() as ProfilesViewModel;
        private ListView _profilesListView;

        protected override void OnCreate(Bundle bundle)
        {
            // Android requires window features to be requested before any content is set, so this
            // comes ahead of base.OnCreate and the layout call.
            RequestWindowFeature(WindowFeatures.IndeterminateProgress);

            base.OnCreate(bundle);

            base.SetMainContentLayout(Resource.Layout.ProfilesLayout);

            _profilesListView = FindViewById<ListView>(Resource.Id.profilesListView);

            var tvTitle = FindViewById<TextView>(Resource.Id.tvTitle);

            RunOnUiThread(() => SetTitleTypeface(tvTitle));
            // Starts hidden; OnResume then shows or hides it from the view model's IsBusy.
            SetProgressBarIndeterminateVisibility(false);

            _profilesListView.ItemClick +=
                (sender, e) =>
                {
                    ProfileSelected(e.Position);
                };
        }


        protected override void OnResume()
        {
            base.OnResume();

            // Draws the current list before subscribing, because changes made while paused raised
            // no handler on this screen.
            ProfilesUpdated();
            _profilesViewModel.IsBusyChanged += ViewModelOnIsBusyChanged;
            _profilesViewModel.PropertyChanged += ProfilesViewModelOnPropertyChanged;

            // Brings the spinner in line for the same reason, since IsBusy may have changed while
            // paused.
            UpdateBusyState();

            LoadButtons();
            // A question put over this screen (the unknown-sources one, BaseActivity.OnStart) has its
            // own buttons; when it leaves the back stack the screen's own come back.
            FragmentManager.BackStackChanged += FragmentManager_BackStackChanged;
        }

        private void LoadButtons()
        {
            var bvm = ServiceContainer.Resolve<ButtonsViewModel>();

            bvm.RefreshUI(
                () =>
                {
                    bvm.ClearButtons();
                    bvm.AddButton("Refresh", Resource.Drawable.Refresh, RefreshButton_Click);
                    bvm.AddButton("Keys", Resource.Drawable.Settings, KeysButton_Click);
                });
        }

        private void FragmentManager_BackStackChanged(object sender, EventArgs e)
        {
            if (FragmentManager.BackStackEntryCount == 0)
            {
                LoadButtons();
            }
        }


        protected override void OnPause()
        {
            base.OnPause();

            // Removing the handlers keeps a paused screen from rebuilding its adapter or toggling
            // its spinner.
            _profilesViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
            _profilesViewModel.PropertyChanged -= ProfilesViewModelOnPropertyChanged;
            FragmentManager.BackStackChanged -= FragmentManager_BackStackChanged;
        }


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.ProfilesMenu, menu);
            SetStatusIcon();
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The action bar's home icon behaves like the Back key.
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;

                case Resource.Id.menu_aboutTaskScreen:
                    var aboutIntent = new Intent(this, typeof(AboutActivity));
                    // OnActivityResult does not check the request code, so closing About with Ok
                    // or Canceled also refreshes the profiles.
                    StartActivityForResult(aboutIntent, 0);
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        void ViewModelOnIsBusyChanged(object sender, EventArgs eventArgs) => RunOnUiThread(UpdateBusyState);

        private void UpdateBusyState() => SetProgressBarIndeterminateVisibility(_profilesViewModel.IsBusy);


        private void RefreshButton_Click(object sender, EventArgs e)
        {
            // The spinner appears through IsBusyChanged; this handler never clears IsBusy itself.
            _profilesViewModel.IsBusy = true;

            // The continuation ignores t, so the view model reloads profiles even if the refresh
            // task failed.
            ServiceContainer.Resolve<IConfigWebService>().RefreshProfiles()
            .ContinueOnCurrentThread(t =>
            {
                _profilesViewModel.LoadProfilesAsync();
            });
        }

        private void KeysButton_Click(object sender, EventArgs e)
        {
            // ContinueWith runs whether or not loading succeeded and not necessarily on the UI
            // thread, hence RunOnUiThread before the credentials activity is started.
            ServiceContainer.Resolve<ProfileCredentialsViewModel>().LoadProfileCredentialsAsync().
                ContinueWith(_ => RunOnUiThread(() =>
                {
                    var intent = new Intent(this, typeof(ProfileCredentialsActivity));
                    StartActivityForResult(intent, 0);
                }));
        }

        /// <summary>
        /// Any property name triggers a full adapter rebuild, not only changes to Profiles.
        /// </summary>
        void ProfilesViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs) => ProfilesUpdated();

        void ProfileSelected(int index)
        {
            try
            {
                // Handlers come off first so that no rebuild or spinner update runs while the
                // activity is finishing.
                _profilesViewModel.IsBusyChanged -= ViewModelOnIsBusyChanged;
                _profilesViewModel.PropertyChanged -= ProfilesViewModelOnPropertyChanged;
                 Intent intent = new Intent();
                // A negative position still returns Ok but leaves SelectedProfile unchanged.
                if (index >= 0)
                {
                    _log.InfoFormat("ProfileSelected {0}", _profilesViewModel.Profiles[index].Title);
                    _profilesViewModel.SelectedProfile = _profilesViewModel.Profiles[index];
                }
                SetResult(Result.Ok, intent);
                Finish();
            }
            catch
            {
                // An index outside Profiles throws before SetResult, so the activity stays open
                // and the failure is only logged.
                _log.InfoFormat("ProfileSelected Failed to select a profile.");
            }
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Any other result code leaves the list as it is.
            switch ((int)resultCode)
            {
                case (int)Result.Ok:
                case (int)Result.Canceled:
                    _profilesViewModel.IsBusy = true;
                    ServiceContainer.Resolve<IConfigWebService>().RefreshProfiles()
                    .ContinueOnCurrentThread(t =>
                    {
                        _profilesViewModel.LoadProfilesAsync();
                    });
                    break;
            }
        }

        public bool OnMenuItemClick(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.menu_aboutTaskScreen:
                    var aboutIntent = new Intent(this, typeof(AboutActivity));
                    StartActivityForResult(aboutIntent, 0);
                    break;
            }
            return true;
        }

        public void ProfilesUpdated()
        {
            RunOnUiThread(() =>
            {
                // A new ProfileAdapter over the current Profiles is built each time; RunOnUiThread
                // lets this be called from view model events raised on other threads.
                _profilesListView.Adapter = new ProfileAdapter(this, Resource.Layout.ProfileRow, _profilesViewModel.Profiles);
            });
        }
    }
}
