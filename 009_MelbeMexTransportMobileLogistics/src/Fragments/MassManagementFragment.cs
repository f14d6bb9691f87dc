/*
 * Lets the driver enter and declare vehicle masses. One row per section of the view model's
 * current vehicle is built, and tapping an editable axle-group mass or the total opens a question
 * to set it. The editable mass views sit in a list ordered like the sections and their groups.
 * RefreshMassValues walks the list and the sections together, redisplaying values after scales
 * updates, mass changes or a reset, and a scheme change rebuilds both rows and list. Declare
 * validates first, then either declares or asks the driver to confirm a breach, whose answer
 * returns through OnQuestionAnswered.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using Android.App;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using Data.Mass;
    using GenericProtocol.Logistics.Lists;
    using log4net;
    using ViewModels;
    using Activities;
    using Utilities;
    using Services.Models;

    public class MassManagementFragment : Fragment
    {
        /// <summary>
        /// The question-answered handler is attached here and removed in OnDetach rather than tied
        /// to resume and pause, so it stays wired while this fragment is paused, such as when a
        /// QuestionFragment has replaced it.
        /// </summary>
        public override void OnAttach(Activity activity)
        {
            _log.Debug("MassManagementFragment OnAttach");
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
            _viewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
        }
        
        
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.MassManagementFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("MassManagementFragment ViewCreated");

            _schemeName = view.FindViewById<TextView>(Resource.Id.tvMassSchemeName);

            // read mass data and create axle group labels
            var layout = view.FindViewById<LinearLayout>(Resource.Id.sectionLayout);
            var sections = _viewModel.CurrentVehicle.Sections;
            // The returned list holds one view per editable group: for sections [single,
            // two-group] it has three views, section 1 first group, then section 2 first and
            // second group.
            _axleMasses = PopulateSections(Activity, layout, sections);

            _totalMass = view.FindViewById<EditText>(Resource.Id.totalMass);
            // Tapping the total sets up the total-weight question on the view model and swaps in a
            // QuestionFragment to collect it.
            _totalMass.Click += (sender, args) =>
            {
                ServiceContainer
                    .Resolve<MassManagementViewModel>()
                    .AskTotalWeight();
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            };

            Activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(view.FindViewById<TextView>(Resource.Id.tvTitle));
                _activity.SetTitleTypeface(_schemeName);
                _activity.SetTitleTypeface(view.FindViewById<TextView>(Resource.Id.maxMass2));
                _activity.SetTitleTypeface(_totalMass);
            });
        }

        public override void OnResume()
        {
            base.OnResume();
            
            // Both handlers are attached only while resumed and removed in OnPause;
            // RefreshMassValues runs at once so values changed while paused are shown.
            _viewModel.ScalesValuesUpdated += _viewModel_ScalesValuesUpdated;
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
            RefreshMassValues();

            // The shared bar is cleared and refilled on every resume, in the order Declare,
            // Scheme, History, Reset and, when required, IAP Dec.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                _buttonsViewModel.AddButton("Declare", Resource.Drawable.mass, (s, e) =>
                {
                    try
                    {
                        // Only a Valid result declares. Any other result asks the driver to
                        // confirm the breach, and a Y answer is handled in
                        // ViewModel_OnQuestionAnswered.
                        if (_viewModel.ValidateVehicleMass() == MassValidations.Valid)
                        {
                            _viewModel.DeclareVehicleMass();
                            ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Mass Declaration Completed", true);
                            // This screen is left before any IAP screens are opened below.
                            _activity.FragmentManager.PopBackStack();

                            // after starting an IAP Dec offer to create a new one automatically so the driver doesn't need to click the button
                            if (_viewModel.IsIapDecButtonRequired && _viewModel.CreateIapDeclaration())
                            {
                                _activity.ReplaceContentFragment(new IAPDeclarationsFragment(), "IAP");
                                _activity.ReplaceContentFragment(new IAPDeclareMassFragment(), "IAPDeclareMass");
                            }
                        }
                        else
                        {
                            _viewModel.AskSingleQuestion(MassManagementViewModel.MassQuestions.ConfirmMassBreachDeclare);
                            _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from validation, declaration or the IAP steps is shown to
                        // the driver with its message instead of escaping the click handler.
                        _activity.Message("MASS DECLARATION FAILED", ex.Message, null);
                    }
                });

                _buttonsViewModel.AddButton("Scheme", Resource.Drawable.scheme, (s, e) =>
                {
                    _activity.ReplaceContentFragment(new MassSchemeFragment(), "MassScheme");
                });

                _buttonsViewModel.AddButton("History", Resource.Drawable.history, (s, e) =>
                {
                    _activity.ReplaceContentFragment(new MassHistoryFragment(), "MassHistory");
                });

                _buttonsViewModel.AddButton("Reset", Resource.Drawable.clear, (s, e) =>
                {
                    // The screen is refreshed explicitly after the vehicle's Reset.
                    _viewModel.CurrentVehicle.Reset();
                    RefreshMassValues();
                });

                // Whether the IAP Dec button exists is decided each time the bar is built on
                // resume.
                if (_viewModel.IsIapDecButtonRequired)
                {
                    _buttonsViewModel.AddButton("IAP Dec", Resource.Drawable.iap, (s, e) =>
                    {
                        // The IAP screens open only when CreateIapDeclaration returns true: first
                        // IAPDeclarationsFragment, then IAPDeclareMassFragment.
                        if (_viewModel.CreateIapDeclaration())
                        {
                            _activity.ReplaceContentFragment(new IAPDeclarationsFragment(), "IAP");
                            _activity.ReplaceContentFragment(new IAPDeclareMassFragment(), "IAPDeclareMass");
                        }
                    });
                }
            });
        }

        public override void OnPause()
        {
            _viewModel.ScalesValuesUpdated -= _viewModel_ScalesValuesUpdated;
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
            base.OnPause();
        }

        public override void OnDestroyView()
        {
            // Drops the views of the destroyed layout; OnViewCreated builds a fresh list when the
            // view is recreated.
            _axleMasses.Clear();
            base.OnDestroyView();
        }

        public override void OnDetach()
        {
            base.OnDetach();
            _viewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
        }

        /// <summary>
        /// Creates a LinearLayout per section, inflates the one- or two-group row into it, sets the
        /// section image and labels, and appends it to layout. With readOnly, the max labels show
        /// the entered masses, the mass views are hidden and the returned list stays empty.
        /// Otherwise, the max labels show limits in brackets, e.g. limit 6.5 gives "(6.5)", and
        /// each mass view opens an axle-weight question for its section. Returned views are ordered
        /// first group then second group per section, which RefreshMassValues relies on.
        /// </summary>
        public static List<TextView> PopulateSections(Activity activity, LinearLayout layout, IEnumerable<VehicleSection> sections, bool readOnly = false)
        {
            var axleMasses = new List<TextView>();

            foreach (var section in sections)
            {
                var innerLayout = new LinearLayout(activity);
                innerLayout.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);

                View innerView;
                if (section.TwoAxleGroup)
                {
                    // Inflating with a root attaches the row to innerLayout and returns
                    // innerLayout, so the lookups below search the inflated row.
                    innerView = Android.Views.LayoutInflater.From(activity).Inflate(Resource.Layout.Mass2AxleGroupVSLayout, innerLayout);
                }
                else
                {
                    innerView = Android.Views.LayoutInflater.From(activity).Inflate(Resource.Layout.Mass1AxleGroupVSLayout, innerLayout);
                }

                innerView.FindViewById<ImageView>(Resource.Id.massVehicleSectionImage).SetImageDrawable(activity.Resources.GetDrawable(GetSectionImage(section.Section)));

                var axleMax = innerView.FindViewById<TextView>(Resource.Id.massVehicleSectionFrontAxleMax);
                var frontAxleMass = innerView.FindViewById<TextView>(Resource.Id.massVehicleSectionFrontAxleMass);
                if (readOnly)
                {
                    // The format prints at most two decimals and drops trailing zeros: 12.50 shows
                    // as 12.5, 40 as 40.
                    axleMax.Text = string.Format("{0:0.##}", section.MassFirstGroup);
                    frontAxleMass.Visibility = ViewStates.Gone;
                }
                else
                {
                    axleMax.Text = string.Format("({0})", section.MassLimitFirstGroup);
                    frontAxleMass.Text = string.Format("{0:0.##}", section.MassFirstGroup);

                    // The section is kept in the view's Tag so the click handler reads it back
                    // from the tapped view.
                    frontAxleMass.Tag = new Holder<VehicleSection>(section);
                    // Passing true asks about the section's first group; the second-group handler
                    // below passes false.
                    frontAxleMass.Click += (sender, e) =>
                    {
                        ServiceContainer
                            .Resolve<MassManagementViewModel>()
                            .AskAxleWeight(true, ((Holder<VehicleSection>)frontAxleMass.Tag).Value);
                        ((BaseActivity)activity).ReplaceContentFragment(new QuestionFragment(), "Question");
                    };

                    // Only editable mass views enter the list, in the same order RefreshMassValues
                    // advances its index.
                    axleMasses.Add(frontAxleMass);
                    ((BaseActivity) activity).SetTitleTypeface(frontAxleMass);
                }
                ((BaseActivity)activity).SetTitleTypeface(axleMax);

                if (section.TwoAxleGroup)
                {
                    var rearAxleMax = innerView.FindViewById<TextView>(Resource.Id.massVehicleSectionRearAxleMax);
                    var rearAxleMass = innerView.FindViewById<TextView>(Resource.Id.massVehicleSectionRearAxleMass);

                    if (readOnly)
                    {
                        rearAxleMax.Text = string.Format("{0:0.##}", section.MassSecondGroup);
                        rearAxleMass.Visibility = ViewStates.Gone;
                    }
                    else
                    {
                        rearAxleMax.Text = string.Format("({0})", section.MassLimitSecondGroup);
                        rearAxleMass.Text = string.Format("{0:0.##}", section.MassSecondGroup);

                        rearAxleMass.Tag = new Holder<VehicleSection>(section);
                        rearAxleMass.Click += (sender, e) =>
                        {
                            ServiceContainer
                                .Resolve<MassManagementViewModel>()
                                .AskAxleWeight(false, ((Holder<VehicleSection>) rearAxleMass.Tag).Value);
                            ((BaseActivity) activity).ReplaceContentFragment(new QuestionFragment(), "Question");
                        };

                        axleMasses.Add(rearAxleMass);
                        ((BaseActivity) activity).SetTitleTypeface(rearAxleMass);
                    }
                    ((BaseActivity)activity).SetTitleTypeface(rearAxleMax);
                }

                // Rows are appended in the order of the sections enumeration.
                layout.AddView(innerLayout);
            }

            return axleMasses;
        }

        /// <summary>
        /// Acts only on a Y answer to the breach confirmation; other questions and answers are
        /// ignored here. After the back action, a new IAP declaration is offered just as after a
        /// valid Declare.
        /// </summary>
        void ViewModel_OnQuestionAnswered(MassManagementViewModel.MassQuestions massQuestion, string answer)
        {
            if (massQuestion == MassManagementViewModel.MassQuestions.ConfirmMassBreachDeclare && answer == "Y")
            {
                _activity.OnBackPressed();

                // after starting an IAP Dec offer to create a new one automatically so the driver doesn't need to click the button
                if (_viewModel.IsIapDecButtonRequired && _viewModel.CreateIapDeclaration())
                {
                    _activity.ReplaceContentFragment(new IAPDeclarationsFragment(), "IAP");
                    _activity.ReplaceContentFragment(new IAPDeclareMassFragment(), "IAPDeclareMass");
                }
            }            
        }

        void _viewModel_ScalesValuesUpdated(object sender, ScalesValuesUpdatedEventArgs e)
        {
            // A scales warning goes to the status bar before the values are redisplayed.
            if (!string.IsNullOrEmpty(e.WarningMessage))
                ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText(e.WarningMessage, true);
            RefreshMassValues();
        }

        /// <summary>
        /// Copies the scheme name, each group mass and the total onto the screen. One index moves
        /// through _axleMasses once per group, so the list must match the current sections. A field
        /// is rewritten only when its parsed value differs. Text that fails to parse counts as 0:
        /// an empty field with mass 0 is left alone, while text "12.5" with mass 13 becomes "13".
        /// </summary>
        void RefreshMassValues()
        {
            _schemeName.Text = _viewModel.CurrentVehicle.Name;

            decimal currentValue;
            var i = 0;
            foreach (var section in _viewModel.CurrentVehicle.Sections)
            {
                currentValue = 0;
                decimal.TryParse(_axleMasses[i].Text, out currentValue);
                if (currentValue != section.MassFirstGroup)
                    _axleMasses[i].Text = string.Format("{0:0.##}", section.MassFirstGroup);
                // Moves past the first group's view; a second group moves the index once more
                // below.
                i++;

                if (section.TwoAxleGroup)
                {
                    currentValue = 0;
                    decimal.TryParse(_axleMasses[i].Text, out currentValue);
                    if (currentValue != section.MassSecondGroup)
                        _axleMasses[i].Text = string.Format("{0:0.##}", section.MassSecondGroup);
                    i++;
                }
            }

            currentValue = 0;
            decimal.TryParse(_totalMass.Text, out currentValue);
            if (currentValue != _viewModel.CurrentVehicle.TotalMass)
                _totalMass.Text = string.Format("{0:0.##}", _viewModel.CurrentVehicle.TotalMass);
        }

        /// <summary>
        /// Maps a section type to its drawable; any type not listed gets mass_unknown.
        /// </summary>
        static int GetSectionImage(MassVehicleSectionTypes section)
        {
            switch (section)
            {
                case MassVehicleSectionTypes.PrimeOnePointOneOne:
                    return Resource.Drawable.mass_prime_1_1;
                case MassVehicleSectionTypes.PrimeOnePointOneOneCombined:
                    return Resource.Drawable.mass_prime_1_1_combined;
                case MassVehicleSectionTypes.PrimeOnePointTwo:
                    return Resource.Drawable.mass_prime_1_2;
                case MassVehicleSectionTypes.PrimeTwoPointTwo:
                    return Resource.Drawable.mass_prime_2_2;
                case MassVehicleSectionTypes.PrimeTwoPointTwoCombined:
                    return Resource.Drawable.mass_prime_2_2_combined;
                case MassVehicleSectionTypes.PrimeTwoPointThree:
                    return Resource.Drawable.mass_prime_2_3;
                case MassVehicleSectionTypes.PrimeTwoPointThreeCombined:
                    return Resource.Drawable.mass_prime_2_3_combined;
                case MassVehicleSectionTypes.RigidOnePointOne:
                    return Resource.Drawable.mass_rigid_1_1;
                case MassVehicleSectionTypes.RigidOnePointTwo:
                    return Resource.Drawable.mass_rigid_1_2;
                case MassVehicleSectionTypes.RigidOnePointThree:
                    return Resource.Drawable.mass_rigid_1_3;
                case MassVehicleSectionTypes.RigidTwoPointTwo:
                    return Resource.Drawable.mass_rigid_2_2;
                case MassVehicleSectionTypes.RigidTwoPointThree:
                    return Resource.Drawable.mass_rigid_2_3;
                case MassVehicleSectionTypes.PigOne:
                    return Resource.Drawable.mass_pig_1;
                case MassVehicleSectionTypes.PigTwo:
                    return Resource.Drawable.mass_pig_2;
                case MassVehicleSectionTypes.PigThree:
                    return Resource.Drawable.mass_pig_3;
                case MassVehicleSectionTypes.Dog_1_1:
                    return Resource.Drawable.mass_dog_1_1;
                case MassVehicleSectionTypes.Dog_1_2:
                    return Resource.Drawable.mass_dog_1_2;
                case MassVehicleSectionTypes.Dog_2_2:
                    return Resource.Drawable.mass_dog_2_2;
                case MassVehicleSectionTypes.Dog_2_3:
                    return Resource.Drawable.mass_dog_2_3;
                case MassVehicleSectionTypes.Dog_3_3:
                    return Resource.Drawable.mass_dog_3_3;
                case MassVehicleSectionTypes.Dog_3_4:
                    return Resource.Drawable.mass_dog_3_4;
                case MassVehicleSectionTypes.SemiOne:
                    return Resource.Drawable.mass_semi_1;
                case MassVehicleSectionTypes.SemiTwo:
                    return Resource.Drawable.mass_semi_2;
                case MassVehicleSectionTypes.SemiTwo5thWheel:
                    return Resource.Drawable.mass_semi_2_5th_wheel;
                case MassVehicleSectionTypes.SemiThree:
                    return Resource.Drawable.mass_semi_3;
                case MassVehicleSectionTypes.SemiThree5thWheel:
                    return Resource.Drawable.mass_semi_3_5th_wheel;
                case MassVehicleSectionTypes.SemiFour:
                    return Resource.Drawable.mass_semi_4;
                case MassVehicleSectionTypes.SemiFour5thWheel:
                    return Resource.Drawable.mass_semi_4_5th_wheel;
                case MassVehicleSectionTypes.DollyOne:
                    return Resource.Drawable.mass_dolly_1;
                case MassVehicleSectionTypes.DollyTwo:
                    return Resource.Drawable.mass_dolly_2;
                case MassVehicleSectionTypes.DollyThree:
                    return Resource.Drawable.mass_dolly_3;
                default:
                    return Resource.Drawable.mass_unknown;
            }
        }

        /// <summary>
        /// MassChanged needs only a redisplay, while SchemeChanged can alter the sections
        /// themselves, so the rows are rebuilt.
        /// </summary>
        private void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("MassChanged"))
            {
                RefreshMassValues();
            }
            else if (e.PropertyName.Equals("SchemeChanged"))
            {
                // Refresh mass section on scheme change
                var layout = _activity.FindViewById<LinearLayout>(Resource.Id.sectionLayout);
                var sections = _viewModel.CurrentVehicle.Sections;
                // Old rows are removed, new rows are added and the list is replaced, so the new list
                // matches the new sections.
                layout.RemoveAllViews();
                _axleMasses = PopulateSections(Activity, layout, sections);
            }
        }

        /// <summary>
        /// Both view models are resolved once, when the fragment is constructed.
        /// </summary>
        private readonly MassManagementViewModel _viewModel = ServiceContainer.Resolve<MassManagementViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>(); 

        private BaseActivity _activity;
        /// <summary>
        /// In a field initializer the current method is the constructor, so DeclaringType is this
        /// class and names the logger.
        /// </summary>
        private ILog _log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Editable mass views, first then second group per section in section order; replaced
        /// whenever the rows are rebuilt.
        /// </summary>
        private List<TextView> _axleMasses;
        private TextView _schemeName;
        private EditText _totalMass;

    }
}
