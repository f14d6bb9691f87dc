/*
 * An Android screen that steps a driver through a trip by showing the fragment or activity that
 * matches the trip view model's current stage. On resume it subscribes to the view model's
 * property-change notifications and loads the current stage. Each notification is moved onto the
 * UI thread and routed to cancel, reload, invalid or completion handling. The subscription lasts
 * only from OnResume to OnPause. Back presses step back through questions via the questions view
 * model first, then fall back to the trip view model.
 */
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Dialogs;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Activities
{
    /// <summary>
    /// SingleTask reuses one existing instance instead of stacking new ones. AdjustPan pans the
    /// window so focused input stays visible, and StateHidden keeps the soft keyboard closed when
    /// the screen opens.
    /// </summary>
    [Activity(LaunchMode = LaunchMode.SingleTask, WindowSoftInputMode = SoftInput.AdjustPan | SoftInput.StateHidden)]
    public class TripActivity : BaseActivity
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(TripActivity));
        /// <summary>
        /// The screen only reads stage, state and question from these two view models and calls
        /// their button handlers, so what is displayed always follows their state.
        /// </summary>
        private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        /// <summary>
        /// Chooses the exits: when true, cancelling logs out and completing finishes this activity;
        /// when false, cancelling goes back and completing shows login.
        /// </summary>
        private bool _isPreTrip;
        private IMenu _menu;
        /// <summary>
        /// Set when SignatureActivity is started so repeated LoadTripStage calls for a signature
        /// step don't start it twice. It is cleared in OnPause, so the next resume launches it
        /// again if the step is still a signature.
        /// </summary>
        private bool _signatureLaunched = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.MainLayout);

            // A missing "PreTrip" extra counts as a pre-trip.
            _isPreTrip = Intent.GetBooleanExtra("PreTrip", true);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // A trip that has already ended (its answers sent, the state back to None) goes
            // straight to completion, so no handler is attached and no stage is loaded.
            if (_tripViewModel.CurrentTripState == TripViewModel.TripState.None)
            {
                TripCompleted();
                return;
            }

            // Paired with the removal in OnPause. Without that pairing, each resume would add
            // another handler and every notification would reload the stage once per resume.
            _tripViewModel.PropertyChanged += TripViewModelPropertyChanged;

            LoadTripStage();

            // This does nothing until the menu exists, so OnCreateOptionsMenu repeats the call
            // once _menu is set.
            SetActionMenus();
        }

        protected override void OnPause()
        {
            base.OnPause();

            _tripViewModel.PropertyChanged -= TripViewModelPropertyChanged;

            _signatureLaunched = false;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.MenuStandard, menu);
            // The menu is kept so SetActionMenus can change item visibility later as the trip
            // state changes.
            _menu = menu;

            SetActionMenus();

            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menuStandardItemAbout)
            {
                var newIntent = new Intent(this, typeof(AboutActivity));
                // Request code 0 is ignored by OnActivityResult, which only reacts to code 2.
                StartActivityForResult(newIntent, 0);
                return true;
            }
            // The action bar's home button behaves exactly like the back button.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // In a NonTemplate trip, back can only move to a previous question. On the first
            // question it does nothing and never leaves the trip.
            if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.NonTemplate)
            {
                if (_questionsViewModel.CurrentQuestionAnswered.PreviousQuestion != null)
                    _questionsViewModel.BackButtonPressed();
                
                return;
            }

            // In a Question stage, back goes to the previous question if there is one. On the
            // first question it falls through to the trip view model's back handling.
            if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.Question)
            {
                if (_questionsViewModel.CurrentQuestionAnswered.PreviousQuestion != null)
                {
                    _questionsViewModel.BackButtonPressed();
                }
                else
                {
                    _tripViewModel.BackButtonPressed();
                }
                return;
            }

            _tripViewModel.BackButtonPressed();
        }

        #region Trip Loading

        /// <summary>
        /// A pre-trip cancel logs out. Otherwise the base class's back handling runs, which
        /// bypasses this class's override and its routing to the view models.
        /// </summary>
        private void TripCancelled()
        {
            _log.Debug(nameof(TripCancelled));

            if (_isPreTrip)
            {
                Logout(false, true);
            }
            else
            {
                base.OnBackPressed();
            }
        }

        private void TripCompleted()
        {
            _log.Debug(nameof(TripCompleted));

            //Don't show the login screen if this is a pre-trip
            if (_isPreTrip)
            {
                Finish();
            }
            else
            {
                ShowLogin(false, false);
            }
        }

        /// <summary>
        /// A trip that fails validation shows either the stop-work screen or a validation dialog
        /// that cannot be dismissed. The dialog's button leads to login only when the view model's
        /// ShowLogin is set.
        /// </summary>
        private void TripInvalid()
        {
            if (_tripViewModel.ShowStopWork)
            {
                ShowStopWork();
            }
            else
            {
                var dlg = Message("VALIDATION", _tripViewModel.ValidationError, null);
                dlg.Cancelable = false;

                dlg.SetButtonClick((sender1, e1, a) =>
                {
                    // The callback receives the activity as its third argument and casts it,
                    // rather than capturing this.
                    var activity = a as TripActivity;
                    if (_tripViewModel.ShowLogin)
                        activity.ShowLogin(false, false);
                });
            }
        }

        /// <summary>
        /// Event names are matched as exact strings, and names not listed here are ignored. Every
        /// handler runs through RunOnUiThread so fragment transactions and dialogs happen on the UI
        /// thread, whatever thread raised the event.
        /// </summary>
        private void TripViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("TripCancelled"))
            {
                RunOnUiThread(TripCancelled);
            }
            else if (e.PropertyName.Equals("QuestionChanged")
                || e.PropertyName.Equals("TripStageChanged")
                || e.PropertyName.Equals("StartIncident"))
            {
                RunOnUiThread(LoadTripStage);
            }
            else if (e.PropertyName.Equals("TripInValid"))
            {
                RunOnUiThread(TripInvalid);
            }
            else if (e.PropertyName.Equals("TripComplete"))
            {
                RunOnUiThread(TripCompleted);
            }
        }

        /// <summary>
        /// Each fragment stage first pops the whole back stack (null with Inclusive pops every
        /// entry), then replaces content_frame without adding to the back stack. Back navigation
        /// therefore goes through OnBackPressed and the view models, never through the fragment
        /// manager.
        /// </summary>
        private void LoadTripStage()
        {
            AdjustActionBar();

            FragmentTransaction transaction = null;

            switch (_tripViewModel.CurrentTripStage)
            {
                case TripViewModel.TripStage.NonTemplate:
                case TripViewModel.TripStage.Question:
                    LoadCurrentQuestion();
                    break;

                case TripViewModel.TripStage.AssetDec:
                    FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                    transaction = FragmentManager.BeginTransaction();
                    transaction.Replace(Resource.Id.content_frame, new TrackableAssetsFragment());
                    transaction.Commit();

                    break;

                case TripViewModel.TripStage.Inspection:
                    FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                    transaction = FragmentManager.BeginTransaction();
                    transaction.Replace(Resource.Id.content_frame, new InspectionSummaryFragment());
                    transaction.Commit();

                    break;

                case TripViewModel.TripStage.Review:
                    FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                    transaction = FragmentManager.BeginTransaction();
                    transaction.Replace(Resource.Id.content_frame, new TripTemplateReviewFragment());
                    transaction.Commit();

                    break;

                // Request code 2 ties this launch to the cancellation check in OnActivityResult.
                case TripViewModel.TripStage.Signature:
                    if (!_signatureLaunched)
                    {
                        _signatureLaunched = true;

                        var newIntent = new Intent(this, typeof(SignatureActivity));
                        StartActivityForResult(newIntent, 2);
                    }
                    break;

                case TripViewModel.TripStage.Incident:
                    FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                    transaction = FragmentManager.BeginTransaction();
                    // CreateIncident chooses between the incident report list and a plain question
                    // screen.
                    if (_tripViewModel.CreateIncident)
                        transaction.Replace(Resource.Id.content_frame, new IncidentReportListFragment());
                    else
                        transaction.Replace(Resource.Id.content_frame, new QuestionFragment());

                    transaction.Commit();

                    break;

                // A stage of None means the trip is over, so this reaches the same completion path
                // as the TripComplete event.
                case TripViewModel.TripStage.None:
                    TripCompleted();
                    break;
            }
        }

        private void LoadCurrentQuestion()
        {
            // Only Question, Review and Signature tags change the screen, and any other tag leaves
            // it as it is. With no current question, a NonTemplate trip completes at once; any
            // other stage only pops the back stack.
            if (_tripViewModel.CurrentQuestion != null)
            {
                switch (_tripViewModel.CurrentQuestion.TagType)
                {
                    case QuestionTag.TagTypes.Question:
                        FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                        var questionTransaction = FragmentManager.BeginTransaction();
                        questionTransaction.Replace(Resource.Id.content_frame, new QuestionFragment());
                        questionTransaction.Commit();

                        break;
                    case QuestionTag.TagTypes.Review:
                        FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);

                        var reviewTransaction = FragmentManager.BeginTransaction();
                        reviewTransaction.Replace(Resource.Id.content_frame, new QuestionsWithButtonsFragment());
                        reviewTransaction.Commit();

                        break;
                    case QuestionTag.TagTypes.Signature:
                        if (!_signatureLaunched)
                        {
                            _signatureLaunched = true;

                            var newIntent = new Intent(this, typeof(SignatureActivity));
                            StartActivityForResult(newIntent, 2);
                        }
                        break;
                }
            }
            else
            {
                //No questions for this type of trip
                if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.NonTemplate)
                    TripCompleted();
                else
                    FragmentManager.PopBackStack(null, PopBackStackFlags.Inclusive);
            }
        }
        #endregion

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // A FirstUser result from the signature request counts as a cancel. The view model is
            // told first, then TripCancelled leaves the screen based on _isPreTrip.
            if (requestCode == 2 && resultCode == Result.FirstUser)
            {
                _tripViewModel.CancelButtonPressed();
                TripCancelled();
            }
        }

        private void SetActionMenus()
        {
            if (_menu != null)
            {
                var aboutMenuItem = _menu.FindItem(Resource.Id.menuStandardItemAbout);
                // The About item is hidden throughout a post-trip and shown in every other state.
                if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip)
                    aboutMenuItem.SetVisible(false);
                else
                    aboutMenuItem.SetVisible(true);
            }
        }

        protected override void AdjustActionBar()
        {
            // Home, drawn with the prev logo, is disabled only on the first question of a
            // post-trip. Everywhere else it acts as back through OnOptionsItemSelected.
            if (_tripViewModel.CurrentTripState == TripViewModel.TripState.PostTrip && _tripViewModel.IsFirstQuestion)
            {
                ActionBar.SetLogo(Resource.Drawable.nothing);
                ActionBar.SetHomeButtonEnabled(false);
            }
            else
            {
                ActionBar.SetLogo(Resource.Drawable.prev);
                ActionBar.SetHomeButtonEnabled(true);
            }
        }
    }
}
