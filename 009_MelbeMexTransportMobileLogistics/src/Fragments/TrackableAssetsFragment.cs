/*
 * Shows the trackable assets for the current trip and lets the user add one, and it also serves as
 * the asset-declaration step of the trip flow. If TrackableAssetsViewModel has a pending question,
 * OnViewCreated hands over to QuestionFragment at once. Otherwise it builds the list and three
 * reusable trip-navigation buttons whose clicks go to TripViewModel. OnResume shows those buttons
 * only during the AssetDec stage, ordered by orientation and filtered by trip state, and listens
 * for OnAssetsChanged until OnPause so the adapter is rebuilt when assets change.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    internal class TrackableAssetsFragment : Android.App.Fragment
    {
        private BaseActivity _activity;
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly TrackableAssetsViewModel _trackableAssetsViewModel = ServiceContainer.Resolve<TrackableAssetsViewModel>();
        private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();

        private ListView _lvTrackableAssets;
        private ButtonsViewModel.Button _nextButton;
        private ButtonsViewModel.Button _backButton;
        private ButtonsViewModel.Button _cancelButton;
        private TextView _assetText;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.TrackableAssetsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // A pending question takes priority over this screen. The view model is asked it and
            // the content is replaced before any view lookup, so the view fields below stay unset
            // on this path.
            if (_trackableAssetsViewModel.QuestionToAsk != TrackableAssetsViewModel.TrackableAssetsQuestions.None)
            {
                _trackableAssetsViewModel.AskSingleQuestion(_trackableAssetsViewModel.QuestionToAsk);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                return;
            }

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _lvTrackableAssets = View.FindViewById<ListView>(Resource.Id.lvTrackableAssets);
            _assetText = View.FindViewById<TextView>(Resource.Id.tvAssetDeclare);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetTypefaceToSettings(_assetText);
            });

            // The three navigation buttons are created once per view and added again on each
            // resume; their handlers only forward to TripViewModel.
            _nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, (s, e) =>
            {
                _tripViewModel.NextButtonPressed();
            });
            _cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (s, e) =>
            {
                _tripViewModel.CancelButtonPressed();
            });
            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, (s, e) =>
            {
                _tripViewModel.BackButtonPressed();
            });
            UpdatedAdapter();
        }

        public override void OnResume()
        {
            base.OnResume();

            _trackableAssetsViewModel.OnAssetsChanged += UpdatedAdapter;

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                // Trip navigation appears only in the AssetDec stage; in any other stage, only the
                // Add button below can appear.
                if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.AssetDec)
                {
                    // Landscape adds Next, Back, Cancel, and portrait adds Cancel, Back, Next, so
                    // the same buttons appear in reverse order between the two orientations.
                    if (_activity.IsLandscape)
                    {
                        _buttonsViewModel.AddButton(_nextButton, -1);

                        // The condition reduces to hiding Back only on the first question of
                        // PostTrip. PreTrip shows Back, PostTrip with IsFirstQuestion true hides
                        // it, and any later PostTrip question shows it.
                        if (_tripViewModel.CurrentTripState != TripViewModel.TripState.PostTrip ||
                            (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip && !_tripViewModel.IsFirstQuestion))
                        {
                            _buttonsViewModel.AddButton(_backButton, -1);
                        }

                        // Cancel is offered only in PreTrip, in both orientations.
                        if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PreTrip)
                        {
                            _buttonsViewModel.AddButton(_cancelButton, -1);
                        }
                    }
                    else
                    {
                        if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PreTrip)
                        {
                            _buttonsViewModel.AddButton(_cancelButton, -1);
                        }

                        if (_tripViewModel.CurrentTripState != TripViewModel.TripState.PostTrip ||
                            (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip && !_tripViewModel.IsFirstQuestion))
                        {
                            _buttonsViewModel.AddButton(_backButton, -1);
                        }

                        _buttonsViewModel.AddButton(_nextButton, -1);
                    }
                }

                // Add is withheld while a job action is in progress. This check resolves
                // TrackableAssetsViewModel from ServiceContainer again rather than reading the
                // field.
                if (!ServiceContainer.Resolve<TrackableAssetsViewModel>().JobActionInProgress)
                {
                    _buttonsViewModel.AddButton("Add", Resource.Drawable.plus, AddButton_Click);
                }
            });
        }

        public override void OnPause()
        {
            base.OnPause();

            // Matches the subscription in OnResume, so the list is rebuilt on asset changes only
            // while this screen is resumed.
            _trackableAssetsViewModel.OnAssetsChanged -= UpdatedAdapter;
        }

        private void AddButton_Click(object sender, System.EventArgs e)
        {
            // The two messages give the reason nothing can be added. With 3 assets all in use,
            // Count is 3 and the first message shows; with none assigned, Count is 0 and the
            // second shows.
            if (!_trackableAssetsViewModel.HasUnusedAsset())
            {
                if (_trackableAssetsViewModel.Assets.Count > 0)
                {
                    _activity.Message("NO ASSETS", "All assets are being utilised.");
                }
                else
                {
                    _activity.Message("NO ASSETS", "No Assets have been assigned to this vehicle.");
                }
                return;
            }
            // The add flow continues in QuestionFragment, starting with the asset type question.
            _trackableAssetsViewModel.AskSingleQuestion(TrackableAssetsViewModel.TrackableAssetsQuestions.AddAssetType);
            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
        }

        private void UpdatedAdapter()
        {
            _activity.RunOnUiThread(() =>
            {
                // The old adapter is disposed and detached before its replacement is set, so each
                // rebuild releases the previous one.
                if (_lvTrackableAssets.Adapter != null)
                {
                    _lvTrackableAssets.Adapter.Dispose();
                    _lvTrackableAssets.Adapter = null;
                }
                _lvTrackableAssets.Adapter = new TrackableAssetsAdapter(_activity, Resource.Layout.TrackableAssetsItemLayout, _trackableAssetsViewModel);
            });
        }
    }
}
