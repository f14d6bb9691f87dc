/*
 * Holds the app's settings row, builds the list of time zones the user can pick from, and derives
 * kiosk mode and display limits from the running logistics profile. The constructor blocks while
 * it reads the stored settings, then builds a fixed time-zone table that is shown as a
 * single-choice question and decoded again when the answer arrives. Profile change events from the
 * current logistics session are re-attached on every logistics state change and turned into one
 * property-change notification.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Threading;
using MelbeMex.Transport.Mobile.Logistics.Data;
using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System.Collections.ObjectModel;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services;
using Android.Provider;
using Android.Content;
using Android.App;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class AppSettingsViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
        private readonly QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        /// <summary>
        /// Set only while the logistics state is Running; null otherwise.
        /// </summary>
        private CurrentProfileService _currentProfile;

        /// <summary>
        /// Used to find timezone considering time alone - needed because London and Berlin arent always at the same time so makes finxing more difficult, this allows us to say Berlin = Paris
        /// </summary>
        readonly ReadOnlyCollection<TimeZoneData> timezoneLookup;       

        public enum SettingSteps
        {
            None,
            TimeZone
        }

        /// <summary>
        /// Index is the zone's position in the Java ID array and serves as the list item id that
        /// comes back in the answer. Offset is the raw offset used for sorting.
        /// </summary>
        public class TimeZoneData
        {
            public int Index { get; set; }

            public string DisplayName { get; set; }

            public string TimeZoneId { get; set; }

            public int Offset { get; set; }
        }

        public bool Initialised
        {
            get
            {
                // False when the settings table had no row at construction and InitialiseSettings
                // has not run yet.
                return Settings != null;
            }
        }

        public AppSettings Settings { get; private set; }

        public SettingSteps Step { get; set; }

        private QuestionList StandaloneList;

        public string TimeZoneId { get; set; }

        /// <summary>
        /// Gives 0 when the logistics view model is null.
        /// </summary>
        public int MinimumAlertVolumn { get { return _logisticsViewModel?.Logistics.StatusModel.MinimumAlertVolumn ?? 0; } }

        public int MinimumBrightness { get { return _logisticsViewModel?.Logistics.StatusModel.MinimumBrightness ?? 0; } }

        public delegate void BrightnessChangedDelegate(int brightness);

        public event BrightnessChangedDelegate OnBrightnessChanged;

        public bool IsKioskMode
        {
            get
            {
                // Kiosk mode applies only on DriverMate. There, a profile whose RemoveKiosk
                // override is true turns it off; otherwise the stored setting decides.
                if (ServiceContainer.Hardware == HardwareType.DriverMate)
                {
                    if (_currentProfile != null)
                    {
                        if (!_currentProfile.GetOverrideBool("RemoveKiosk", false))
                        {
                            return Settings.KioskModeEnabled;
                        }
                    }
                    else
                    {
                        return Settings.KioskModeEnabled;
                    }
                }
                return false;
            }
        }

        public AppSettingsViewModel()
        {
            var task = Database.GetConnection(CancellationToken.None).Table<AppSettings>().ToListAsync();
            // Blocks the constructor until the read finishes. Only the first row is used; an empty
            // table leaves Settings null.
            task.Wait();

            if (task.Result.Count > 0)
            {
                Settings = task.Result[0];
            }

            var timezones = new List<TimeZoneData>();
            var availableIDs = Java.Util.TimeZone.GetAvailableIDs();

            for (int i = 0; i < availableIDs.Length; i++)
            {
                var timeZone = Java.Util.TimeZone.GetTimeZone(availableIDs[i]);
                // The long display name is asked for in its daylight form when the zone has
                // daylight saving, and it is used only for the GMT filter below.
                String displayName = timeZone.GetDisplayName(timeZone.DSTSavings != 0, Java.Util.TimeZoneStyle.Long);
                String name = timeZone.GetFriendlyName();

                // Zones whose display name starts with "GMT" are left out. Friendly names that
                // repeat keep only the first zone found, so several IDs share one entry.
                if (!displayName.StartsWith("GMT"))
                {
                    if (!timezones.Any(n => n.DisplayName == name))
                    {
                        timezones.Add(new TimeZoneData() { Index = i, DisplayName = name, Offset = timeZone.RawOffset, TimeZoneId = availableIDs[i] });
                    }                    
                }
            }

            timezoneLookup = timezones.AsReadOnly();

            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            InitialiseApps();
        }

        public void InitialiseSettings(AppSettings settings)
        {
            Settings = settings;
            // The insert is started without waiting for it to finish.
            Database.GetConnection(CancellationToken.None).InsertAsync(Settings);
        }

        public void SaveSettings()
        {
            Database.GetConnection(CancellationToken.None).UpdateAsync(Settings);
            // Listeners are told at once, while the update may still be running.
            OnPropertyChanged("AppSettingsChanged");
        }

        public void LoadSettingStep()
        {
            // Step is reset to None before it is handled, so each requested step is shown once.
            var step = Step;
            Step = SettingSteps.None;

            switch (step)
            {
                case SettingSteps.TimeZone:
                    StandaloneList = new QuestionList();
                    // Zones are ordered by raw offset and then by name. For example, an offset of
                    // 0 comes before 3600000, and zones with the same offset appear
                    // alphabetically.
                    StandaloneList.ListItems.AddRange(timezoneLookup.OrderBy(n => n.Offset).ThenBy(n=> n.DisplayName).Select(n => new ListItem(n.Index, n.DisplayName)));

                    // The question id is the step's int value; QuestionAnswered casts it back to
                    // find the step.
                    var tag = new QuestionTag(new QuestionItem((int)step, "Select Time Zone", QuestionTypes.SingleChoice), null)
                    {
                        QuestionTitle = "Select Time Zone",
                        AdditionalValidationRequired = null,
                        StandaloneQuestionList = StandaloneList,
                        SortDelegate = (list) =>
                        {
                            // Returns the items in the order they arrive, so the offset ordering
                            // built above is kept.
                            return list.ToList();                            
                        }
                    };
                    _questionsViewModel.AnswerSingleQuestion(tag, QuestionAnswered, null, null);
                    break;
            }
        }

        public void SetBrightness(int brightness)
        {
            // Clamps in order: first to the profile minimum, then to 0..255. For example, with a
            // minimum of 30, 10 becomes 30 and 300 becomes 255.
            if (brightness < MinimumBrightness)
            {
                brightness = MinimumBrightness;
            }

            if (brightness < 0)
            {
                brightness = 0;
            }
            if (brightness > 255)
            {
                brightness = 255;
            }

            OnBrightnessChanged?.Invoke(brightness);
        }

        private void QuestionAnswered(Answer answer)
        {
            var step = (SettingSteps)answer.QuestionId;
            switch (step)
            {
                case SettingSteps.TimeZone:
                    CheckTimeZoneAnswer(answer);
                    break;
            }
        }

        private void CheckTimeZoneAnswer(Answer answer)
        {
            if (!string.IsNullOrWhiteSpace(answer.QuestionAnswer))
            {
                int selectedId;
                if (int.TryParse(answer.QuestionAnswer, out selectedId))
                {
                    // The answer is the Index stored on the list item, matched against the lookup.
                    // An unknown index leaves TimeZoneId unchanged.
                    var foundTimezone = timezoneLookup.FirstOrDefault(n => selectedId == n.Index);
                    if (foundTimezone != null)
                    {
                        TimeZoneId = foundTimezone.TimeZoneId;

                    }
                    // Raised for any parseable answer, even one that matched no zone.
                    OnPropertyChanged("TimeZoneId");
                }
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                InitialiseApps();
            }
        }

        private void InitialiseApps()
        {
            // Handlers are removed from the previous profile first, so a profile that is reused is
            // not subscribed twice.
            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged -= ProfileChanged;
                _currentProfile.OnAndroidConfigUpdated -= ProfileChanged;
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;     
                                           
            }
            else
            {
                _currentProfile = null;
            }

            if (_currentProfile != null)
            {
                _currentProfile.OnProfileConfigChanged += ProfileChanged;
                _currentProfile.OnAndroidConfigUpdated += ProfileChanged;
            }
            // Called every time, so listeners re-read IsKioskMode even when the profile has just
            // been cleared.
            ProfileChanged();
        }

        private void ProfileChanged()
        {
            OnPropertyChanged("KisokProfileOverrideChanged");
        }
    }
}
