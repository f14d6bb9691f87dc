/*
 * Runs a step-by-step numeric entry wizard for a fuel report over stages held by FuelViewModel. A
 * NumericKeysFragment types into the value field, and each text change is written back into the
 * current stage's ValueAsString. Next and Back move the view model's stage and slide the
 * ViewSwitcher, and the stage-change event then refreshes the labels, the value and the button
 * bar. Submit sends the report and leaves the screen. Under the United States locality, the fuel
 * amount and price-per-litre values are scaled by 3.78541 between what is shown and what is
 * stored, in opposite directions for the two stages.
 */
using System;
using System.Globalization;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Fragments;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using AB = Android.Graphics.Drawables;
using MelbeMex.Transport.Mobile.Logistics.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// Fragment hosting the fuel report wizard; it depends on a BaseActivity host for fonts,
    /// messages, orientation and navigation.
    /// </summary>
    public class FuelFragment : Android.App.Fragment
    {
        ILog _log = LogManager.GetLogger(typeof(FuelFragment));

        /// <summary>
        /// Set in OnAttach and used by OnViewCreated and every button handler, so the host must be
        /// a BaseActivity or those calls fail.
        /// </summary>
        BaseActivity _activity = null;
        /// <summary>
        /// The wizard's stages and current position live in this shared view model, not in the
        /// fragment.
        /// </summary>
        FuelViewModel _viewModel = ServiceContainer.Resolve<FuelViewModel>();
        readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();        
        /// <summary>
        /// Keypad that edits _tvValue directly; it is created in OnViewCreated and also set up per
        /// stage by UpdateTextForStage.
        /// </summary>
        NumericKeysFragment _keysFragment = null;

        /// <summary>
        /// The three bar buttons are created once per view and reused each time
        /// UpdateButtonsForStage rebuilds the bar.
        /// </summary>
        ButtonsViewModel.Button _nextButton = null;
        ButtonsViewModel.Button _submitButton = null;
        ButtonsViewModel.Button _backButton = null;

        /// <summary>
        /// The switcher only animates between views; the stage actually shown is decided by the
        /// view model.
        /// </summary>
        ViewSwitcher _viewSwitcher = null;
        TextView _tvTitle = null;
        TextView _tvLabel = null;
        TextView _tvCurrency = null;
        TextView _tvValue = null;
        TextView _tvUnit = null;

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // Stored as BaseActivity; a host of another type leaves this null.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.FuelLayout, container, false);                        
        }

        public override void OnViewCreated(View view, Android.OS.Bundle savedInstanceState)
        {
            // The font size for the info area is derived from the device height through
            // Utility.GetPercent with 3.5.
            var textSize = Utility.GetPercent(_activity.DeviceHeight, 3.5);

            var layInfo = View.FindViewById<LinearLayout>(Resource.Id.layInfo);

            _viewSwitcher = View.FindViewById<ViewSwitcher>(Resource.Id.viewSwitcher);
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            // The label, currency, value and unit views are found through the whole activity's
            // view tree, not only this fragment's view.
            _tvLabel = Activity.FindViewById<TextView>(Resource.Id.tvLabel);
            _tvCurrency = Activity.FindViewById<TextView>(Resource.Id.tvCurrency);
            _tvValue = Activity.FindViewById<TextView>(Resource.Id.tvValue);
            _tvUnit = Activity.FindViewById<TextView>(Resource.Id.tvUnit);
                       
            _keysFragment = new NumericKeysFragment();
            // Keypad presses go straight into _tvValue, which raises the TextChanged handler
            // subscribed below.
            _keysFragment.SetTargetView(_tvValue);

            _nextButton = new ButtonsViewModel.Button("Next", Resource.Drawable.nextarrow, Next_Click);
            _submitButton = new ButtonsViewModel.Button("Submit", Resource.Drawable.ok, Submit_Click);
            _backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, Back_Click);

            // The keypad fragment is placed into frmKeys and the fonts are set, all within a block
            // run through RunOnUiThread.
            _activity.RunOnUiThread(() =>
            {
                FragmentManager.BeginTransaction()
                .Replace(Resource.Id.frmKeys, _keysFragment)
                .Commit();

                _activity.SetTitleTypeface(_tvTitle);
                _activity.SetTypeface(layInfo, "fonts/effra_regular.ttf", textSize);
                _activity.SetNumericKeysTypeface(_tvValue);
            });

            // The initial text is set before TextChanged is subscribed, so this first fill does
            // not write back into the stage.
            UpdateTextForStage(_viewModel.CurrentStage);                
            // Later stage changes redraw the text and buttons through
            // ViewModel_OnCurrentStageChange; this subscription is removed in OnDestroyView.
            _viewModel.OnCurrentStageChange += ViewModel_OnCurrentStageChange;            
            _tvValue.TextChanged += Value_TextChanged;
        }

        public override void OnDestroyView()
        {
            _viewModel.OnCurrentStageChange -= ViewModel_OnCurrentStageChange;
            base.OnDestroyView();
        }

        /// <summary>
        /// Rebuilds the button bar for the current stage, then may leave this screen depending on
        /// the view model's question step.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            var questionStep = _viewModel.QuestionType;
            UpdateButtonsForStage(_viewModel.CurrentStage);

            // FuelType swaps this content for a QuestionFragment and None goes back. Any other
            // step keeps the wizard showing.
            switch (questionStep)
            {
                case FuelViewModel.QuestionStep.FuelType:
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Fuel");
                    break;
                case FuelViewModel.QuestionStep.None:
                    _activity.OnBackPressed();
                    break;
            }
        }

        /// <summary>
        /// Advances the view model first; if that throws, the switcher does not move and the error
        /// text is shown in a message.
        /// </summary>
        private void Next_Click(object sender, EventArgs e)
        {
            try
            {
                _viewModel.WizardStageNext();
                _viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_right);
                _viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_left);
                _viewSwitcher.ShowNext();
            }
            catch (Exception ex)
            {
                _log.Debug("FuelFragment Next_Click - " + ex.Message);
                _activity.Message("ERROR", ex.Message);
            }

        }

        private void Submit_Click(object sender, EventArgs e)
        {
            try
            {
                // On success the report is sent and the screen is closed by going back; on failure
                // the user stays on the wizard with an error message.
                _viewModel.SendFuelReport();
                _activity.OnBackPressed();

            }
            catch (Exception ex)
            {
                _log.Debug("FuelFragment Submit_Click - " + ex.Message);
                _activity.Message("ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Animates back first and then steps the view model back; the stage-change event then
        /// refreshes the text and buttons.
        /// </summary>
        private void Back_Click(object sender, EventArgs e)
        {
            _viewSwitcher.SetInAnimation(_activity, Resource.Animation.slide_in_left);
            _viewSwitcher.SetOutAnimation(_activity, Resource.Animation.slide_out_right);
            _viewSwitcher.ShowPrevious();

            _viewModel.WizardStagePreveous();
        }

        private void ViewModel_OnCurrentStageChange(FuelViewModel.WizardStage currentWizardStage)
        {
            UpdateTextForStage(_viewModel.CurrentStage);
            UpdateButtonsForStage(_viewModel.CurrentStage);            
        }

        /// <summary>
        /// Copies the displayed value into the current stage and converts it for the United States
        /// locality. Because UpdateTextForStage sets _tvValue.Text, this handler also runs after
        /// each stage change and stores the shown value back into the new stage.
        /// </summary>
        private void Value_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {            
            // The locality is read on every change, not cached.
            Locality mode = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            var stage = _viewModel.CurrentStage;

            if (mode == Locality.UnitedStates)
            {
                switch (stage.Stage)
                {
                    case FuelViewModel.Stage.AmountOfFuel:
                        try
                        {
                            // The amount is multiplied before it is stored: a shown amount of 10
                            // is stored as 37.85410.
                            stage.ValueAsString = Convert.ToString(Convert.ToDecimal(_tvValue.Text, CultureInfo.InvariantCulture) * 3.78541m, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            // Text that does not parse as a decimal, such as an empty field, is
                            // stored as typed.
                            stage.ValueAsString = _tvValue.Text;
                        }
                        break;
                    case FuelViewModel.Stage.PricePerLitre:
                        try
                        {
                            // The price is divided before it is stored, which is the inverse of
                            // the amount conversion above.
                            stage.ValueAsString = Convert.ToString(Convert.ToDecimal(_tvValue.Text, CultureInfo.InvariantCulture) / 3.78541m, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            stage.ValueAsString = _tvValue.Text;
                        }
                        break;
                    default:
                        stage.ValueAsString = _tvValue.Text;
                        break;
                }
            }
            else
            {
                stage.ValueAsString = _tvValue.Text;
            }           
        }

        /// <summary>
        /// Shows the stage's title, label, currency and unit, sets the keypad's number type and
        /// decimal places, and writes the stored value into _tvValue, converted for the United
        /// States locality.
        /// </summary>
        private void UpdateTextForStage(FuelViewModel.WizardStage wizStage)
        {
            Locality mode = ServiceContainer.Resolve<StatusBarViewModel>().Locality;
            _tvTitle.Text = wizStage.Title;
            _tvLabel.Text = wizStage.Label;
            _tvCurrency.Text = wizStage.Currency;
            _tvUnit.Text = wizStage.Unit;

            // The keypad is set up for this stage before the value text is set.
            _keysFragment.SetNumberType(wizStage.ValueType);
            _keysFragment.DecimalPlaces = wizStage.DecimalPlaces;

            if (mode == Locality.UnitedStates)
            {
                switch (wizStage.Stage)
                {
                    case FuelViewModel.Stage.AmountOfFuel:
                        try
                        {
                            // Reverses the stored scaling for display, so a stored amount of
                            // 37.8541 shows as 10; the result is not rounded.
                            _tvValue.Text = Convert.ToString(Convert.ToDecimal(wizStage.ValueAsString, CultureInfo.InvariantCulture) / 3.78541m, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            _tvValue.Text = wizStage.ValueAsString;
                        }
                        break;
                    case FuelViewModel.Stage.PricePerLitre:
                        try
                        {
                            // The displayed price is multiplied back and rounded to the stage's
                            // DecimalPlaces, so it may differ in its last digits from the value
                            // stored.
                            _tvValue.Text = Convert.ToString(Math.Round(Convert.ToDecimal(wizStage.ValueAsString, CultureInfo.InvariantCulture) * 3.78541m, wizStage.DecimalPlaces), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            _tvValue.Text = wizStage.ValueAsString;
                        }
                        break;
                    default:
                        _tvValue.Text = wizStage.ValueAsString;
                        break;
                }
            }
            else
            {
                _tvValue.Text = wizStage.ValueAsString;
            }
        }

        /// <summary>
        /// Rebuilds the button bar for a stage: Next alone on the first stage, and otherwise Back
        /// together with either Next or, on the last stage, Submit.
        /// </summary>
        private void UpdateButtonsForStage(FuelViewModel.WizardStage wizStage)
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                // The first-stage test comes first, so a stage that is both first and last shows
                // only Next.
                if (wizStage.IsFirstStage)
                {
                    _buttonsViewModel.AddButton(_nextButton);
                }
                else
                {
                    // The last stage gets Submit in place of Next.
                    var button = _nextButton;
                    if (wizStage.IsLastStage)
                    {
                        button = _submitButton;
                    }

                    // Landscape adds the forward button before Back, and portrait adds Back first.
                    if (_activity.IsLandscape)
                    {
                        _buttonsViewModel.AddButton(button);
                        _buttonsViewModel.AddButton(_backButton);
                    }
                    else
                    {
                        _buttonsViewModel.AddButton(_backButton);
                        _buttonsViewModel.AddButton(button);
                    }
                }
            });
        }
    }
}
