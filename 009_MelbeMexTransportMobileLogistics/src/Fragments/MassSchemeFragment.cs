/*
 * Lets the driver pick a mass scheme in three cascading steps: state, then scheme, then
 * combination. Each step records a question on the scheme view model and swaps in a
 * QuestionFragment to answer it, and a later field with its label stays hidden until the earlier
 * choice exists. While resumed, the fragment redraws its fields from the view model's
 * PropertyChanged events. Continue applies the selection and leaves the screen, but refuses while
 * no combination is chosen.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    using System.ComponentModel;
    using System.Reflection;
    using Activities;
    using Android.App;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using log4net;
    using ViewModels;
    using Utilities;

    public class MassSchemeFragment : Fragment
    {
        public override void OnAttach(Activity activity)
        {
            _log.Debug("MassSchemeFragment OnAttach");
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.MassSchemeLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("MassSchemeFragment ViewCreated");

            _schemeTv = view.FindViewById<TextView>(Resource.Id.schemeTextView);
            _combinationTv = view.FindViewById<TextView>(Resource.Id.combinationTextView);
            _state = view.FindViewById<EditText>(Resource.Id.stateEditText);
            _scheme = view.FindViewById<EditText>(Resource.Id.schemeEditText);
            _combination = view.FindViewById<EditText>(Resource.Id.combinationEditText);

            // Filled here and again by UpdateGui on resume, so choices made on the question screen
            // show when this fragment resumes.
            _state.Text = _viewModel.SelectedState;
            _state.Click += (s, e) =>
            {
                _viewModel.AskSchemeQuestion(MassSchemeViewModel.MassSchemeQuestions.State);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            };

            _scheme.Text = _viewModel.SelectedScheme;
            // The chained assignment sets the field and its label together: both are hidden while
            // no state is selected.
            _scheme.Visibility = _schemeTv.Visibility = _viewModel.SelectedState == null ? ViewStates.Gone : ViewStates.Visible;
            _scheme.Click += (s, e) =>
            {
                _viewModel.AskSchemeQuestion(MassSchemeViewModel.MassSchemeQuestions.Scheme);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            };

            // The combination is an object; its Name is shown, or nothing while none is selected.
            _combination.Text = _viewModel.SelectedCombination != null ? _viewModel.SelectedCombination.Name : null;
            _combination.Visibility = _combinationTv.Visibility = _viewModel.SelectedScheme == null? ViewStates.Gone : ViewStates.Visible;
            _combination.Click += (s, e) =>
            {
                _viewModel.AskSchemeQuestion(MassSchemeViewModel.MassSchemeQuestions.Combination);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            };

            Activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(view.FindViewById<LinearLayout>(Resource.Id.llMassScheme));
                _activity.SetTitleTypeface(view.FindViewById<TextView>(Resource.Id.tvTitle));
            });
        }

        public override void OnResume()
        {
            base.OnResume();
            
            // Attached on resume and removed on pause; UpdateGui runs at once to pick up
            // selections made while paused.
            _viewModel.PropertyChanged += ViewModelPropertyChanged;
            UpdateGui();

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                _buttonsViewModel.AddButton("Continue", Resource.Drawable.nextarrow, (s, e) =>
                {
                    // A null combination shows a message and keeps the screen open.
                    if (_viewModel.SelectedCombination == null)
                    {
                        _activity.Message("Empty combination", "The selected combination is empty. Please select a combination.", null);
                    }
                    else
                    {
                        // The selection is applied before the screen is popped off the back stack.
                        _viewModel.ChangeToSelectedScheme();
                        _activity.FragmentManager.PopBackStack();
                    }
                });
            });
        }
        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= ViewModelPropertyChanged;
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to any of the three selections redraws all fields, since it also decides
            // which later fields are visible.
            if (e.PropertyName == "SelectedState" || e.PropertyName == "SelectedScheme" || e.PropertyName == "SelectedCombination")
            {
                UpdateGui();
            }
            else if (e.PropertyName == "MassSchemesChanged")
            {
                // A new scheme list only produces a message; the current selections are not
                // cleared here.
                _activity.Message("SCHEME LIST UPDATED", "A new scheme list has been downloaded. Please re-enter scheme details", null);
            }
        }

        /// <summary>
        /// Scheme visibility follows the state and combination visibility follows the scheme: with
        /// a state but no scheme, the scheme field shows and the combination field is hidden.
        /// </summary>
        private void UpdateGui()
        {
            _state.Text = _viewModel.SelectedState;
            _scheme.Text = _viewModel.SelectedScheme;
            _combination.Text = _viewModel.SelectedCombination != null ? _viewModel.SelectedCombination.Name : null;
            _scheme.Visibility = _schemeTv.Visibility = _viewModel.SelectedState == null ? ViewStates.Gone : ViewStates.Visible;
            _combination.Visibility = _combinationTv.Visibility = _viewModel.SelectedScheme == null ? ViewStates.Gone : ViewStates.Visible;
        }

        private readonly MassSchemeViewModel _viewModel = ServiceContainer.Resolve<MassSchemeViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
     

        private BaseActivity _activity;
        /// <summary>
        /// The field initializer runs in the constructor, so DeclaringType is this class and names
        /// the logger.
        /// </summary>
        private ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private TextView _schemeTv;
        private TextView _combinationTv;
        private EditText _state;
        private EditText _scheme;
        private EditText _combination;

       
    }
}
