/*
 * Edit screen for a mass declaration, with rows for vehicle category, number of axles and total
 * combined mass. When the view model marks the declaration as OBM, each declared value is copied
 * from its OBM counterpart unless that field's manual flag is set. The copy runs on resume for all
 * three fields and again when PropertyChanged names that field. Submit either routes an OBM
 * declaration with a manual mass to a confirmation question, or validates, declares and pops back
 * to "IAP". Reset clears the view model, and the screen redraws through PropertyChanged.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    #region Using Directives

    using global::Android.App;
    using global::Android.OS;
    using global::Android.Views;
    using global::Android.Widget;
    using System;
    using log4net;
    using ViewModels;
    using Utilities;
    using Activities;

    #endregion

    public class IAPDeclareMassFragment : Fragment
    {
        private static ILog _log = LogManager.GetLogger(typeof(IAPDeclareMassFragment));
        private IAPDeclareMassViewModel _viewModel = ServiceContainer.Resolve<IAPDeclareMassViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        BaseActivity _activity;
        LinearLayout _layList;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.DeclareMassFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _layList = View.FindViewById<LinearLayout>(Resource.Id.layList);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "IAP: SD Mass";
            _activity.SetTitleTypeface(tvTitle);
        }

        public override void OnResume()
        {
            base.OnResume();

            // When the view model reports this confirmation flag, the fragment pops the top back
            // stack entry on resume.
            if (_viewModel.ManualTCMOBMConfirmation)
            {
                this.FragmentManager.PopBackStack();
            }

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Submit", Resource.Drawable.ok, (sender, e) => SubmitDeclaration());
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, (sender, e) => CancelDeclaration());
                _buttonsViewModel.AddButton("Reset", Resource.Drawable.clear, (sender, e) => Reset());
            });


            // An empty field name means a full pass, so all three OBM values are synced before the
            // first draw.
            SetFieldValues(string.Empty);
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The changed property's name is passed on, so only the matching OBM field is
            // re-synced. The redraw is posted to the UI thread.
            _activity.RunOnUiThread(() => { SetFieldValues(e.PropertyName); });
        }

        private void SetFieldValues(string fieldChanged)
        {
            if (_viewModel.OBMDeclaration)
            {
                // For example, a change to "VehicleCategoryOBM" copies the OBM category into
                // VehicleCategory, unless the category was set by hand.
                if (fieldChanged.Equals("VehicleCategory") || fieldChanged.Equals("VehicleCategoryOBM") || fieldChanged == string.Empty)
                {
                    if (!_viewModel.ManualCategoryDeclare)
                        _viewModel.VehicleCategory = _viewModel.VehicleCategoryOBM;

                }
                if (fieldChanged.Equals("NumberOfAxles") || fieldChanged.Equals("NumberOfAxlesOBM") || fieldChanged == string.Empty)
                {
                    if (!_viewModel.ManualAxlesDeclare)
                        _viewModel.NumberOfAxles = _viewModel.NumberOfAxlesOBM;

                }
                if (fieldChanged.Equals("TotalCombinedMass") || fieldChanged.Equals("TotalCombinedMassOBM") || fieldChanged == string.Empty)
                {
                    if (!_viewModel.ManualTCMDeclare)
                        _viewModel.TotalCombinedMass = _viewModel.TotalCombinedMassOBM;
                }
            }

            // All rows are rebuilt every time, so any enabled or disabled state follows the
            // current values.
            _layList.RemoveAllViews();
            AddListItem(IAPDeclareMassViewModel.IAPDeclareMassQuestions.VehicleCategory);
            AddListItem(IAPDeclareMassViewModel.IAPDeclareMassQuestions.NumberOfAxles);
            AddListItem(IAPDeclareMassViewModel.IAPDeclareMassQuestions.TotalCombinedMass);
        }

        private void SubmitDeclaration()
        {
            // When an OBM declaration has a hand-entered mass, Submit does not declare. It asks
            // the confirmation question instead.
            if (_viewModel.OBMDeclaration && _viewModel.ManualTCMDeclare)
            {
                _viewModel.AskSingleQuestion(IAPDeclareMassViewModel.IAPDeclareMassQuestions.ObmTcmConfirmation);
                _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
            }
            else
            {
                // A null result means the declaration passed validation. Otherwise the returned
                // text is shown to the user.
                string validationErrors = _viewModel.ValidateDeclaration();

                if (validationErrors != null)
                {
                    _activity.Message("IAP", validationErrors, null);
                }
                else
                {
                    try
                    {
                        // The screen pops only after Declare returns. If it throws, the error is
                        // shown and the user stays on this screen.
                        _viewModel.Declare();
                        this.FragmentManager.PopBackStack("IAP", PopBackStackFlags.None);
                    }
                    catch (Exception ex)
                    {
                        _activity.Message("IAP", ex.Message, null);
                    }
                }
            }
        }

        private void CancelDeclaration()
        {
            try
            {
                this.FragmentManager.PopBackStack("IAP", PopBackStackFlags.None);
            }
            catch (Exception ex)
            {
                _activity.Message("IAP", ex.Message, null);
            }
        }

        private void Reset()
        {
            // Clearing happens in the view model. The rows refresh through the PropertyChanged
            // handler.
            _viewModel.Reset();
        }

        private void AddListItem(IAPDeclareMassViewModel.IAPDeclareMassQuestions question)
        {
            string questionText = null;
            string text = null;
            bool hasQuestion = false;

            switch (question)
            {
                case IAPDeclareMassViewModel.IAPDeclareMassQuestions.VehicleCategory:
                    questionText = "Vehicle Category";
                    text = _viewModel.VehicleCategoryDescription;
                    hasQuestion = true;
                    break;
                case IAPDeclareMassViewModel.IAPDeclareMassQuestions.NumberOfAxles:
                    questionText = "Number Of Axles";
                    // The axle row can be tapped only after a vehicle category is chosen. Until
                    // then it is drawn with no handler.
                    if (_viewModel.VehicleCategory != null)
                    {
                        if (_viewModel.VehicleCategory != null)
                        {
                            hasQuestion = true;
                            if (_viewModel.NumberOfAxles != null)
                            {
                                if (_viewModel.NumberOfAxles != null)
                                    text = _viewModel.NumberOfAxles.ToString();
                            }
                        }
                    }
                    break;
                case IAPDeclareMassViewModel.IAPDeclareMassQuestions.TotalCombinedMass:
                    questionText = "Total Combined Mass";
                    hasQuestion = true;
                    // The mass row shows the number if one is set, "No Load" if NoLoad is set, and
                    // nothing otherwise.
                    if (_viewModel.TotalCombinedMass != null)
                    {
                        if (_viewModel.TotalCombinedMass != null)
                        {
                            text = _viewModel.TotalCombinedMass.ToString();
                        }
                    }
                    else if (_viewModel.NoLoad)
                    {
                        text = "No Load";
                    }
                    break;
            }

            if (hasQuestion)
            {
                // Tappable rows carry their question in a Holder, and the click handler uses it to
                // open QuestionFragment for that one question.
                _activity.AddQuestion(_layList, null, questionText, text, false, 0, new Holder<IAPDeclareMassViewModel.IAPDeclareMassQuestions>(question), (obj, e) =>
                {
                    _viewModel.AskSingleQuestion(((Holder<IAPDeclareMassViewModel.IAPDeclareMassQuestions>)obj).Value);
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }, true);
            }
            else
            {
                // Rows without a question are drawn with no tag and no click handler.
                _activity.AddQuestion(_layList, null, questionText, text, false, 0, null, null, true);
            }
        }
    }
}
