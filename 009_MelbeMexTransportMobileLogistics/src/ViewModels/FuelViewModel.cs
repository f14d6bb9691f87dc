/*
 * Runs the fuel declaration screen and the fuel-usage figures shown beside it. ReloadWizardStages
 * builds a locality-specific list of input stages, and may first ask the driver for a fuel type
 * through the questions view model. WizardStageNext and WizardStagePreveous move the single
 * current stage, and SendFuelReport validates the entered values and sends them through the
 * logistics data handler. The models it reads are bound by InitialiseModel while logistics is
 * Running and set to null otherwise; it rebinds whenever the logistics state changes.
 * ReloadWizardStages must run before CurrentStage, the stage navigation methods or SendFuelReport,
 * because the stage list is null until then.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// View model for fuel declaration and fuel-usage display; its model references are replaced as
    /// a set by InitialiseModel rather than assigned one by one.
    /// </summary>
    public class FuelViewModel : ViewModelBase
    {
        private readonly ILog _log = LogManager.GetLogger(typeof(FuelViewModel));
        private readonly LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Resolved at field initialisation, so it is available before the constructor body runs
        /// and before any model is bound.
        /// </summary>
        private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        private readonly StatusBarViewModel _statusBarViewModel;
        private CurrentProfileService _currentProfile;
        private IFuelModel _fuelModel;
        private JobsModel _jobsModel;
        private IStatusModel _statusModel;
        private IDriverPoints _driverPointsModel;
        private IGpsService _gps;
        /// <summary>
        /// The last FuelDeclaredWhilstMoving rule found by OnMdtRulesChanged, or null when the
        /// current rule list has none.
        /// </summary>
        private MDTRule _fuelDecaleredWhenMovingMdtRule;
        /// <summary>
        /// Latest GPS speed in km/h, written by _gps_LocationChanged and compared against the rule
        /// speed when a report is sent.
        /// </summary>
        private double _currentSpeed;
        /// <summary>
        /// Null until ReloadWizardStages runs; after that exactly one stage has IsCurrent set, and
        /// ChangeWizardStage keeps it that way.
        /// </summary>
        private List<WizardStage> _wizardStages;
        public delegate void CurrentStageChange(WizardStage currentWizardStage);
        public event CurrentStageChange OnCurrentStageChange;
        public event EngineDataUpdated OnEngineDataForFuel;
        public QuestionStep QuestionType { get; private set; }
        /// <summary>
        /// Starts from the profile's default key and is overwritten by CheckFuelTypeAnswer when the
        /// driver picks a fuel type.
        /// </summary>
        public int SelectedFuelTypeUniqueKey { get; set; }
        public List AvaliableFuleTypeList { get; set; }
        public QuestionList StandaloneList { get; private set; }
        /// <summary>
        /// Per-day cache for GetAvgFuelUsage, keyed by dates at midnight; today's value is never
        /// stored because it is re-read on each call.
        /// </summary>
        private Dictionary<DateTime, double> _avgFuelUsage;

        /// <summary>
        /// False when no profile is bound, so price entry is required by default.
        /// </summary>
        public bool SkipPrice => _currentProfile != null && _currentProfile.GetOverrideBool("SkipPrice", false);

        /// <summary>
        /// Tolerance used by ValidateFuleData; the default of 95 accepts a total within 5% of
        /// amount times price.
        /// </summary>
        private int PercentageCorrect => _currentProfile?.GetOverrideInt("PercentageCorrect", 95) ?? 95;

        public bool AllowDriverSelectFuelType => _currentProfile != null && _currentProfile.GetOverrideBool("AllowDriverSelectFuelType", false);

        public string Currency
        {
            get
            {
                // Falls back to the dollar label when no status model is bound.
                if (_statusModel != null) return CurrencyLabel.GetCurrencyLabel(_statusModel.CurrencySetting);
                return CurrencyLabel.GetCurrencyLabel(Services.Models.Currency.Dollar);
            }
        }

        public string Distance
        {
            get
            {
                // Any distance setting other than Km is labelled as miles.
                if (_statusModel != null && _statusModel.DistanceSetting != DistanceSpeed.Km) return "Miles";
                return "KM";
            }
        }

        public int CurrentTripTotalFuel
        {
            get
            {
                try
                {
                    // Returns 0 either when no model is bound or when the model throws.
                    return _fuelModel == null ? 0 : _fuelModel.CurrentTripTotalFuel;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public float NominatedFuelUsage
        {
            get
            {
                try
                {
                    return _fuelModel == null ? 0.0f : _fuelModel.NominatedFuelUsage;
                }
                catch
                {
                    return 0.0f;
                }
            }
        }

        /// <summary>
        /// Kept in the shared app settings, not on this object; the setter saves on every change,
        /// so each step of GoToNextFuelDisplay is persisted.
        /// </summary>
        public FuelUsageDisplay DisplayUsageType
        {
            get
            {
                var settingsViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();
                return settingsViewModel.Settings.FuelDisplay;
            }
            private set
            {
                var settingsViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();
                settingsViewModel.Settings.FuelDisplay = value;
                settingsViewModel.SaveSettings();
            }
        }

        public WizardStage CurrentStage
        {
            get
            {
                // Throws if ReloadWizardStages has not run or if no stage is current.
                return _wizardStages.First(ws => ws.IsCurrent);
            }
        }

        /// <summary>
        /// Subscribes to logistics state changes first, then binds the models immediately only if
        /// logistics is already running; otherwise binding waits for the state change handler.
        /// </summary>
        public FuelViewModel()
        {
            _avgFuelUsage = new Dictionary<DateTime, double>();
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseModel();
            }
        }

        /// <summary>
        /// Reads the four stage values and validates them. ValidateFuleData throws with a
        /// driver-facing message, so nothing is sent when a check fails; text that does not parse
        /// reads as 0 and is rejected as missing.
        /// </summary>
        public void SendFuelReport()
        {
            var wsamountOfFuel = _wizardStages.First(ws => ws.Stage == Stage.AmountOfFuel);
            var wsPricePerLitre = _wizardStages.First(ws => ws.Stage == Stage.PricePerLitre);
            var wsTotalCost = _wizardStages.First(ws => ws.Stage == Stage.TotalCost);
            var wsOdometer = _wizardStages.First(ws => ws.Stage == Stage.Odometer);

            var amount = wsamountOfFuel.ValueAsFloat;
            var pricePerLitre = wsPricePerLitre.ValueAsFloat;
            var totalPrice = wsTotalCost.ValueAsFloat;
            var odo = wsOdometer.ValueAsInt;

            // odo is passed by ref because validation converts a miles reading to kilometres
            // before it is sent.
            ValidateFuleData(amount, pricePerLitre, totalPrice, ref odo);
            // -1 is sent when no fuel station is currently selected.
            var stationItemId = -1;

            if (_jobsModel != null && _jobsModel.CurrentFuelStation != null)
                stationItemId = ((FuelStationItem)_jobsModel.CurrentFuelStation.AreaObject).ItemId;

            _logisticsViewModel.Logistics.Mcc.DataHandler.SendFuelReport(
                _jobsModel.FuelStations.Id.Id,
                _jobsModel.FuelStations.Id.Version,
                stationItemId,
                pricePerLitre,
                amount,
                totalPrice,
                odo,
                SelectedFuelTypeUniqueKey);

            // Clears the current station and the fuel-input flag only after the send call returns;
            // if it throws, these remain set.
            _jobsModel.CurrentFuelStation = null;
            _jobsModel.CheckForFuelInput = false;
            _statusBarViewModel.UpdateStatusText("Fuel report submitted", true);

            // The speed is truncated before comparing, and the rule speed must be strictly lower.
            // For example, with a rule speed of 5, a current speed of 5.9 km/h gives 5 and no
            // break, while 6.2 gives 6 and records a one-off break.
            if (_fuelDecaleredWhenMovingMdtRule != null && _fuelDecaleredWhenMovingMdtRule.Speed < (int)_currentSpeed)
            {
                _fuelDecaleredWhenMovingMdtRule.OneOffRuleBreak();
            }
        }

        /// <summary>
        /// Chooses the question step, asks for a fuel type when the profile allows driver
        /// selection, then rebuilds the stage list from scratch, so any values already typed are
        /// discarded.
        /// </summary>
        public void ReloadWizardStages()
        {
            if (AllowDriverSelectFuelType)
            {
                QuestionType = QuestionStep.FuelType;
                // The list is requested with version -1; DisplayList, passed as the callback,
                // writes the same property when it is invoked.
                AvaliableFuleTypeList = _logisticsViewModel.Logistics.ListModel.GetList(new ListId(_currentProfile.FuelTypeListId, -1), DisplayList) as List;
                SelectedFuelTypeUniqueKey = _currentProfile?.FuelTypeListUniqueKey ?? 0;
                // Without a list, the step goes straight to FuelDeclare, and AskQuestion then
                // returns without showing anything.
                if (AvaliableFuleTypeList == null)
                {
                    QuestionType = QuestionStep.FuelDeclare;
                }

                AskQuestion();
            }
            else
            {
                SelectedFuelTypeUniqueKey = _currentProfile?.FuelTypeListUniqueKey ?? 0;
                QuestionType = QuestionStep.FuelDeclare;
            }

            // Locality decides the units and labels of the stages.
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            // For a locality other than Australia or UnitedStates the list stays empty, so
            // CurrentStage and the navigation methods will throw.
            _wizardStages = new List<WizardStage>();

            switch (locality)
            {
                case Locality.Australia:
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.AmountOfFuel,
                        Name = "Amount of Fuel",
                        ValueType = TypeCode.Decimal,
                        IsFirstStage = true,
                        IsCurrent = true,
                        Unit = "Litres",
                        DecimalPlaces = 3
                    });
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.PricePerLitre,
                        Name = "Price per Litre",
                        ValueType = TypeCode.Decimal,
                        Currency = Currency,
                        DecimalPlaces = 3
                    });
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.TotalCost,
                        Name = "Total Cost",
                        ValueType = TypeCode.Decimal,
                        Currency = Currency,
                        DecimalPlaces = 2
                    });
                    // The odometer stage is prefilled from the status model's current reading, and
                    // it is the only prefilled stage.
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.Odometer,
                        Name = "Odometer",
                        ValueType = TypeCode.Int32,
                        IsLastStage = true,
                        Unit = Distance,
                        DecimalPlaces = 0,
                        ValueAsString = Convert.ToString(_statusModel?.Odometer)
                    });
                    break;
                case Locality.UnitedStates:
                    // In the United States branch the PricePerLitre stage is reused with a
                    // per-gallon label; the stage enum value stays the same.
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.AmountOfFuel,
                        Name = "Amount of Fuel",
                        ValueType = TypeCode.Decimal,
                        IsFirstStage = true,
                        IsCurrent = true,
                        Unit = "Gallon",
                        DecimalPlaces = 3
                    });
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.PricePerLitre,
                        Name = "Price per Gallon",
                        ValueType = TypeCode.Decimal,
                        Currency = Currency,
                        DecimalPlaces = 3
                    });
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.TotalCost,
                        Name = "Total Cost",
                        ValueType = TypeCode.Decimal,
                        Currency = Currency,
                        DecimalPlaces = 2
                    });
                    _wizardStages.Add(new WizardStage
                    {
                        Stage = Stage.Odometer,
                        Name = "Odometer",
                        ValueType = TypeCode.Int32,
                        IsLastStage = true,
                        Unit = Distance,
                        DecimalPlaces = 0,
                        ValueAsString = Convert.ToString(_statusModel?.Odometer)
                    });
                    break;
            }
        }

        /// <summary>
        /// Rejects an empty value for the current stage with a message for the driver, then moves
        /// forward. With SkipPrice, AmountOfFuel jumps straight to Odometer. Odometer falls into
        /// the default case, so the last stage stays current.
        /// </summary>
        public void WizardStageNext()
        {
            var ws = CurrentStage;

            if (string.IsNullOrEmpty(ws.ValueAsString))
            {
                throw new Exception("Please enter a value for " + ws.Name);
            }

            switch (ws.Stage)
            {
                default:
                    return;
                case Stage.AmountOfFuel:
                    if (SkipPrice)
                    {
                        ChangeWizardStage(Stage.Odometer);
                    }
                    else
                    {
                        ChangeWizardStage(Stage.PricePerLitre);
                    }
                    break;
                case Stage.PricePerLitre:
                    ChangeWizardStage(Stage.TotalCost);
                    break;
                case Stage.TotalCost:
                    ChangeWizardStage(Stage.Odometer);
                    break;
            }
        }

        /// <summary>
        /// Mirrors WizardStageNext; on the first stage the default case leaves it unchanged.
        /// </summary>
        public void WizardStagePreveous()
        {
            var currentStage = CurrentStage;

            switch (currentStage.Stage)
            {
                default:
                    return;
                case Stage.PricePerLitre:
                    ChangeWizardStage(Stage.AmountOfFuel);
                    break;
                case Stage.TotalCost:
                    ChangeWizardStage(Stage.PricePerLitre);
                    break;
                case Stage.Odometer:
                    if (SkipPrice)
                    {
                        ChangeWizardStage(Stage.AmountOfFuel);
                    }
                    else
                    {
                        ChangeWizardStage(Stage.TotalCost);
                    }
                    break;
            }
        }

        /// <summary>
        /// The model's figure is treated as litres per km and converted for the chosen display. A
        /// zero returns "0" early, which also keeps the MPG division from running, and any
        /// exception, including an unbound model, also gives "0".
        /// </summary>
        public string GetLastTripFuelUsage()
        {
            try
            {
                var fuelUsage = _fuelModel.GetLastTripFuelUsage();
                if (fuelUsage == 0) return "0";

                switch (DisplayUsageType)
                {
                    case FuelUsageDisplay.PerKm:
                        return $"{fuelUsage:0.##}";
                    case FuelUsageDisplay.Per100Km:
                        // Per-km to per-100km; for example, 0.38 becomes 38.
                        fuelUsage *= 100;
                        return $"{fuelUsage:0.##}";
                    case FuelUsageDisplay.Percentage:
                        // Deviation from the nominated usage in percent; for example, usage 0.44
                        // with nominated 0.40 gives 0.04 × 100 / 0.40 = 10, shown as "+10".
                        // Negative values already carry their minus sign.
                        fuelUsage = (fuelUsage - _fuelModel.NominatedFuelUsage) * 100 / _fuelModel.NominatedFuelUsage;
                        if (fuelUsage > 0)
                            return "+" + Math.Round(fuelUsage, 0);
                        return Math.Round(fuelUsage, 0).ToString();
                    case FuelUsageDisplay.MPG:
                        // Converts litres per km to US miles per gallon; for example, 0.40 L/km
                        // gives 2.352145833 / 0.40 ≈ 5.88 mpg.
                        fuelUsage = 2.352145833 / fuelUsage;
                        return $"{fuelUsage:0.##}";
                    default:
                        return "0";
                }
            }
            catch
            {
                return "0";
            }
        }

        /// <summary>
        /// Unit suffix matching the figure from GetLastTripFuelUsage, with a leading space so it
        /// can be appended directly.
        /// </summary>
        public string GetFuelUsageUnit()
        {
            switch (DisplayUsageType)
            {
                case FuelUsageDisplay.PerKm:
                    return " lt/km";
                case FuelUsageDisplay.Per100Km:
                    return " lt/100km";
                case FuelUsageDisplay.Percentage:
                    return " %";
                case FuelUsageDisplay.MPG:
                    return " mpg";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only the Per100Km display scales the nominated value; every other display returns it as
        /// stored, and an unbound model gives 0.
        /// </summary>
        public float GetNominatedFuelUsage()
        {
            try
            {
                var fuelUsage = _fuelModel.NominatedFuelUsage;

                if (DisplayUsageType == FuelUsageDisplay.Per100Km)
                {
                    fuelUsage *= 100;
                }

                return fuelUsage;
            }
            catch
            {
                return 0.0f;
            }
        }

        /// <summary>
        /// Normalises the date to midnight and serves past days from the cache. Today is always
        /// read from the model. Before a new day is cached, entries dated earlier than seven days
        /// before today are dropped; for example, on the 10th, entries before the 3rd go. Any
        /// exception returns 0.
        /// </summary>
        public double GetAvgFuelUsage(DateTime date)
        {
            if (_fuelModel == null) return 0;
            try
            {
                // Drops the time of day so that lookups for the same day share one key.
                date = new DateTime(date.Year, date.Month, date.Day);

                if (_avgFuelUsage.ContainsKey(date))
                {
                    return _avgFuelUsage[date];
                }

                var today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);
                if (date == today)
                {
                    return _fuelModel.GetAvgFuelUsage(date);
                }

                // The matches are copied with ToList so entries can be removed while looping.
                foreach (var kvp in _avgFuelUsage.Where(a => a.Key < today.AddDays(-7)).ToList())
                {
                    _avgFuelUsage.Remove(kvp.Key);
                }

                // Past and future dates both end up cached here, and only today bypasses the
                // cache.
                var amountOfFuel = _fuelModel.GetAvgFuelUsage(date);
                _avgFuelUsage.Add(date, amountOfFuel);
                return amountOfFuel;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// First two characters of the abbreviated day name in the current culture, for a day
        /// offset from today; Substring throws if that abbreviation is shorter than two characters.
        /// </summary>
        public string GetDayOfWeek(int addDays)
        {
            var dt = DateTime.Today;
            dt = dt.AddDays(addDays);

            return dt.ToString("ddd").Substring(0, 2);
        }

        /// <summary>
        /// Cycles the usage display according to locality. Australia goes PerKm → Per100Km →
        /// Percentage → PerKm, and MPG also returns to PerKm. The United States alternates
        /// Percentage and MPG, and any other current value goes to Percentage. Other localities
        /// cycle through all four.
        /// </summary>
        public void GoToNextFuelDisplay()
        {
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            switch (locality)
            {
                case Locality.Australia:
                    switch (DisplayUsageType)
                    {
                        case FuelUsageDisplay.PerKm:
                            DisplayUsageType = FuelUsageDisplay.Per100Km;
                            break;
                        case FuelUsageDisplay.Per100Km:
                            DisplayUsageType = FuelUsageDisplay.Percentage;
                            break;
                        case FuelUsageDisplay.Percentage:
                        default:
                            DisplayUsageType = FuelUsageDisplay.PerKm;
                            break;
                    }
                    break;
                case Locality.UnitedStates:
                    switch (DisplayUsageType)
                    {
                        case FuelUsageDisplay.Percentage:
                            DisplayUsageType = FuelUsageDisplay.MPG;
                            break;
                        case FuelUsageDisplay.MPG:
                        default:
                            DisplayUsageType = FuelUsageDisplay.Percentage;
                            break;
                    }
                    break;
                default:
                    switch (DisplayUsageType)
                    {
                        case FuelUsageDisplay.PerKm:
                            DisplayUsageType = FuelUsageDisplay.Per100Km;
                            break;
                        case FuelUsageDisplay.Per100Km:
                            DisplayUsageType = FuelUsageDisplay.Percentage;
                            break;
                        case FuelUsageDisplay.Percentage:
                            DisplayUsageType = FuelUsageDisplay.MPG;
                            break;
                        case FuelUsageDisplay.MPG:
                            DisplayUsageType = FuelUsageDisplay.PerKm;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Only the FuelType step builds and shows a question; every other step returns without
        /// asking. After the question is shown, a previously selected fuel type is added as its
        /// answer.
        /// </summary>
        internal void AskQuestion()
        {
            var q = QuestionType;
            QuestionTag lastQuestionTag = null;

            var listModel = _logisticsViewModel.Logistics.ListModel;
            switch (q)
            {
                case QuestionStep.FuelType:
                    // A fresh list is built on each call, so items from an earlier call do not
                    // accumulate.
                    StandaloneList = new QuestionList();
                    if (AvaliableFuleTypeList?.ListItems != null)
                        StandaloneList.ListItems.AddRange(AvaliableFuleTypeList.ListItems);

                    lastQuestionTag = new QuestionTag(
                        new QuestionItem((int)QuestionType, "Select Fuel Type", QuestionTypes.DropDownList),
                        null,
                        1)
                    {
                        QuestionTitle = "Select Fuel Type",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList,
                        SortDelegate = list => list.OrderByDescending(n => n.ItemId == 0).ThenBy(n => n.Name).ToList()
                    };
                    break;
                default:
                    return;
            }

            // The answer callback advances the step and the cancel callback resets it to None; no
            // extra validation callback is passed.
            _questionsViewModel.AnswerSingleQuestion(lastQuestionTag,
                QuestionAnswered,
                null,
                CancelledPressed);

            // A preselection is added only for a positive key whose list item has a positive
            // ItemId; otherwise the question starts unanswered.
            if (SelectedFuelTypeUniqueKey > 0)
            {
                var item = AvaliableFuleTypeList.ListItems.FirstOrDefault(n => n.UniqueKey == SelectedFuelTypeUniqueKey);
                if (item != null && item.ItemId > 0)
                {
                    // The answer stores the ItemId, not the UniqueKey. CheckFuelTypeAnswer then
                    // sets SelectedFuelTypeUniqueKey from the answered item's UniqueKey.
                    _questionsViewModel.Answers.Answers.Add(new Answer((int)q, (item?.ItemId ?? 0).ToString()));
                }
            }
        }

        /// <summary>
        /// Cancelling leaves SelectedFuelTypeUniqueKey as it was and sets the step to None.
        /// </summary>
        private void CancelledPressed()
        {
            QuestionType = QuestionStep.None;
        }

        /// <summary>
        /// Only a FuelType answer changes anything; it records the chosen key and moves the step on
        /// to FuelDeclare.
        /// </summary>
        private void QuestionAnswered(Answer a)
        {
            switch ((QuestionStep)a.QuestionId)
            {
                case QuestionStep.None:
                    break;
                case QuestionStep.FuelType:
                    CheckFuelTypeAnswer(a);
                    QuestionType = QuestionStep.FuelDeclare;
                    break;
                case QuestionStep.FuelDeclare:
                    break;
            }
        }

        /// <summary>
        /// The answer text is an ItemId. Text that does not parse leaves the selection unchanged,
        /// while a parsed id with no matching item in StandaloneList sets the key to 0.
        /// </summary>
        private void CheckFuelTypeAnswer(Answer a)
        {
            int ansId = 0;

            if (!string.IsNullOrWhiteSpace(a.QuestionAnswer) &&
                int.TryParse(a.QuestionAnswer, out ansId))
            {
                var sAnswer = StandaloneList.ListItems.Find(n => n.ItemId == ansId);
                SelectedFuelTypeUniqueKey = sAnswer?.UniqueKey ?? 0;
            }
        }
        /// <summary>
        /// Clears the old current stage before setting the new one; when both are the same stage,
        /// the second assignment leaves it current. Throws if newStage is not in the list.
        /// </summary>
        private void ChangeWizardStage(Stage newStage)
        {
            var currentWizardStage = _wizardStages.First(ws => ws.IsCurrent);
            var newWizardStage = _wizardStages.First(ws => ws.Stage == newStage);

            currentWizardStage.IsCurrent = false;
            newWizardStage.IsCurrent = true;

            if (OnCurrentStageChange != null) OnCurrentStageChange(newWizardStage);
        }

        /// <summary>
        /// Rebinds on both Running and Initial; in Initial, InitialiseModel sets every model
        /// reference to null.
        /// </summary>
        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState") &&
                 ((_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running) ||
                 (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Initial)))
            {
                InitialiseModel();
            }
        }

        /// <summary>
        /// Unsubscribes from every model bound so far, rebinds or clears them according to the
        /// logistics state, then subscribes again. This order keeps a handler from being attached
        /// twice when the state changes repeatedly.
        /// </summary>
        private void InitialiseModel()
        {
            if (_fuelModel != null)
            {
                _fuelModel.OnEngineDataForFuel -= FuelModel_OnEngineDataForFuel;
                _fuelModel.OnFuelBurnRateTargetChanged -= FuelModel_OnFuelBurnRateTargetChanged;
            }

            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged -= _currentProfile_OnProfileConfigChanged;
            }

            if (_statusModel != null)
            {
                _statusModel.OnCurrencySettingChanged -= _statusModel_OnCurrencySettingChanged;
                _statusModel.OnDistanceSettingChanged -= _statusModel_OnDistanceSettingChanged;
            }

            if (_gps != null)
            {
                _gps.LocationChanged -= _gps_LocationChanged;
            }

            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnMdtRulesChanged -= OnMdtRulesChanged;
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _fuelModel = _logisticsViewModel.Logistics.FuelModel;
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _jobsModel = _logisticsViewModel.Logistics.JobsModel as JobsModel;
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _gps = _logisticsViewModel.Logistics.Gps;
                _driverPointsModel = _logisticsViewModel.Logistics.DriverPoints;
            }
            else
            {
                _fuelModel = null;
                _currentProfile = null;
                _jobsModel = null;
                _statusModel = null;
                _gps = null;
                _driverPointsModel = null;
            }

            if (_fuelModel != null)
            {
                _fuelModel.OnEngineDataForFuel += FuelModel_OnEngineDataForFuel;
                _fuelModel.OnFuelBurnRateTargetChanged += FuelModel_OnFuelBurnRateTargetChanged;
            }

            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged += _currentProfile_OnProfileConfigChanged;
            }

            if (_statusModel != null)
            {
                _statusModel.OnCurrencySettingChanged += _statusModel_OnCurrencySettingChanged;
                _statusModel.OnDistanceSettingChanged += _statusModel_OnDistanceSettingChanged;
            }

            if (_gps != null)
            {
                _gps.LocationChanged += _gps_LocationChanged;
            }

            if (_driverPointsModel != null)
            {
                _driverPointsModel.OnMdtRulesChanged += OnMdtRulesChanged;
                // Reads the current rules at once, so the moving-declaration rule is known without
                // waiting for a change event.
                OnMdtRulesChanged(_driverPointsModel.MdtRules);
            }

            // Signals listeners that the bound models were replaced or cleared.
            OnPropertyChanged("Initialised");
        }

        private void FuelModel_OnFuelBurnRateTargetChanged()
        {
            OnPropertyChanged("FuelBurnRateTarget");
        }

        private void FuelModel_OnEngineDataForFuel(EngineData engineData)
        {
            if (OnEngineDataForFuel != null)
                OnEngineDataForFuel(engineData);
        }

        private void _statusModel_OnDistanceSettingChanged(DistanceSpeed setting)
        {
            // Distance and currency changes raise the same property name, so listeners refresh all
            // unit labels together.
            OnPropertyChanged("UnitsUpdated");
        }

        private void _statusModel_OnCurrencySettingChanged(Services.Models.Currency setting)
        {
            OnPropertyChanged("UnitsUpdated");
        }

        private void _currentProfile_OnProfileConfigChanged()
        {
            // A profile change can flip SkipPrice, so listeners re-read it.
            OnPropertyChanged("SkipPrice");
        }

        /// <summary>
        /// Resets the stored rule before scanning, so it becomes null when the new list has no
        /// matching rule; if several match, the last one wins.
        /// </summary>
        private void OnMdtRulesChanged(List<MDTRule> mdtRules)
        {
            _fuelDecaleredWhenMovingMdtRule = null;

            foreach (var rule in mdtRules)
            {
                if (rule.RuleType == MDTRuleType.FuelDeclaredWhilstMoving)
                {
                    _fuelDecaleredWhenMovingMdtRule = rule;
                }
            }
        }

        private void _gps_LocationChanged(GpsLocation location)
        {
            // Stored in km/h whatever the distance setting, which matches how it is compared in
            // SendFuelReport.
            _currentSpeed = location.SpeedAsKmh;
        }

        /// <summary>
        /// Throws with a driver-facing message on the first failed check. The price checks run only
        /// when price entry is not skipped, and the total must lie within ±(100 −
        /// PercentageCorrect)% of amount × price. For example, 50 × 1.80 = 90 at 95% gives diff
        /// 4.5, so totals from 85.5 to 94.5 pass and 95 fails.
        /// </summary>
        private void ValidateFuleData(float amount, float pricePerLitre, float totalPrice, ref int odo)
        {
            if (amount <= 0)
                throw new Exception("Please enter the amount of fuel");

            if (!SkipPrice)
            {
                if (pricePerLitre <= 0.0f)
                    throw new Exception("Please enter the price per litre");

                if (totalPrice <= 0)
                    throw new Exception("Please enter the total price");

                var totalPriceCalc = amount * pricePerLitre;
                var totalPriceLow = totalPriceCalc;
                var totalPriceHigh = totalPriceCalc;
                // At 100% the range collapses, so the entered total must equal the float product
                // exactly.
                if (PercentageCorrect != 100)
                {
                    var diff = (100 - PercentageCorrect) * totalPriceCalc / 100;
                    totalPriceLow = totalPriceCalc - diff;
                    totalPriceHigh = totalPriceCalc + diff;
                }

                if (totalPriceLow > totalPrice || totalPriceHigh < totalPrice)
                {
                    throw new Exception($"Fuel Error, values don't add up (tolerance {PercentageCorrect}%)");
                }
            }

            // The odometer is checked after the price checks, so a price mismatch is reported
            // first.
            if (odo <= 0)
                throw new Exception("Please enter the odometer reading");

            if (_statusModel != null)
            {
                if (_statusModel.DistanceSetting == DistanceSpeed.Miles)
                {
                    // Miles to kilometres, rounded to nearest; for example, 1000 miles gives
                    // 1609.344 + 0.5, truncated to 1609. With no status model the reading is sent
                    // unchanged.
                    odo = (int)(odo * 1.609344 + 0.5);
                }
            }
        }

        /// <summary>
        /// Callback for ListModel.GetList; a result that is not a List sets the property to null.
        /// </summary>
        private void DisplayList(IList list)
        {
            AvaliableFuleTypeList = list as List;
        }

        public enum QuestionStep
        {
            None,
            FuelType,
            FuelDeclare
        }

        public enum Stage
        {
            None,
            AmountOfFuel,
            PricePerLitre,
            TotalCost,
            Odometer
        }

        /// <summary>
        /// One input step of the fuel form. ValueAsString holds the raw typed text, and the typed
        /// accessors convert it on each read.
        /// </summary>
        public class WizardStage
        {
            public Stage Stage;
            public bool IsFirstStage;
            public bool IsLastStage;
            public string Name;
            public string Currency;
            public string Unit;
            public TypeCode ValueType;
            public string ValueAsString;
            public bool IsCurrent;
            public int DecimalPlaces;

            public float ValueAsFloat
            {
                get
                {
                    try
                    {
                        // The keypad types a point whatever the device locale, so the text is
                        // parsed with the invariant culture.
                        return Convert.ToSingle(ValueAsString, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return 0.0f;
                    }
                }
            }

            /// <summary>
            /// Uses the current culture and falls back to 0, so decimal text such as "12.5" reads
            /// as 0 and is rejected as a missing odometer reading.
            /// </summary>
            public int ValueAsInt
            {
                get
                {
                    try
                    {
                        return Convert.ToInt32(ValueAsString);
                    }
                    catch
                    {
                        return 0;
                    }
                }
            }

            /// <summary>
            /// Heading for the stage's input prompt, built from its Name.
            /// </summary>
            public string Title
            {
                get
                {
                    return string.Format("Please Enter {0}", Name);
                }
            }

            public string Label
            {
                get
                {
                    return Name + ":";
                }
            }
        }
    }
}
