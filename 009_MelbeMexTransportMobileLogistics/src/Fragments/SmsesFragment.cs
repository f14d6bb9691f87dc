/*
 * Lists SMS conversations from PhoneViewModel and leads either to one conversation or to a new
 * message. OnViewCreated clears SelectedConversation and binds a fresh SmsesAdapter. Tapping a row
 * selects the matching entry of Conversations and opens SmsConversationFragment. While the
 * fragment is resumed, a PropertyChanged event named SmsUpdated rebuilds the adapter, and the only
 * bottom button starts a new SMS.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    internal class SmsesFragment : Android.App.Fragment
    {
        private BaseActivity _activity;
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private ListView _lvSmses;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SmsesFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _lvSmses = View.FindViewById<ListView>(Resource.Id.lvSmses);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // Reset each time the view is created, so coming back to the list does not keep an
            // earlier selection.
            _phoneViewModel.SelectedConversation = null;
            UpdateAdapter();
            _lvSmses.ItemClick += Smses_ItemClick;
        }

        public override void OnResume()
        {
            base.OnResume();
            // Listens only between resume and pause; the UpdateAdapter call in OnViewCreated fills
            // the list whenever the view is built.
            _phoneViewModel.PropertyChanged += PhoneViewModelPropertyChanged;

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("New SMS", Resource.Drawable.sms, NewSmsButton_Click);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
            _phoneViewModel.PropertyChanged -= PhoneViewModelPropertyChanged;
        }

        private void PhoneViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SmsUpdated")
            {
                UpdateAdapter();
            }
        }

        private void NewSmsButton_Click(object sender, EventArgs e)
        {
            // Clear is called before opening SmsNewFragment, which picks contact mode only when
            // PhoneNumber.Name is non-empty.
            _phoneViewModel.Clear();
            _activity.ReplaceContentFragment(new SmsNewFragment(), "SmsNew");
        }

        private void Smses_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The row position indexes Conversations directly, so the adapter must present
            // conversations in that list's order.
            _phoneViewModel.SelectedConversation = _phoneViewModel.Conversations[e.Position];
            _activity.ReplaceContentFragment(new SmsConversationFragment(), "SmsConversation");
        }

        private void UpdateAdapter()
        {
            _activity.RunOnUiThread(() =>
            {
                // A new adapter is built on every update instead of refreshing the old one, and it
                // is assigned on the UI thread because PropertyChanged may be raised elsewhere.
                _lvSmses.Adapter = new SmsesAdapter(_activity, Resource.Layout.SmsesItemLayout, _phoneViewModel);
            });
        }
    }
}
