/*
 * Lets the user choose a mass scheme for the current vehicle in three cascading steps: a state,
 * then a scheme within that state, then a vehicle combination within that state and scheme. The
 * choices offered at each step are derived on demand from the mass model's scheme items, and
 * changing an earlier selection clears the later ones. While logistics is running it listens to
 * the mass model and reconciles the selections whenever the list or scheme changes; when logistics
 * stops it drops the model. Answers come back from the shared questions view model through a
 * callback that maps them onto these lists.
 */
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class MassSchemeViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        private MassModel _massModel;
        private string _selectedState;
        private string _selectedScheme;
        private Combination _selectedCombination;
        private static readonly ILog _log = LogManager.GetLogger(typeof(MassSchemeViewModel));

        public enum MassSchemeQuestions
        {
            State,
            Scheme,
            Combination,
        }

        public string SelectedState
        {
            get
            {
                return _selectedState;
            }
            set
            {
                if (_selectedState != value)
                {
                    // Clearing the scheme cascades into clearing the combination, so a new state
                    // never keeps a scheme or combination picked under the old one; this runs
                    // before the field changes, only when the value actually differs.
                    SelectedScheme = null;
                    _selectedState = value;
                    OnPropertyChanged("SelectedState");
                }
            }
        }

        public string SelectedScheme
        {
            get
            {
                return _selectedScheme;
            }
            set
            {
                if (_selectedScheme != value)
                {
                    // Clears the dependent combination first, so a scheme change always restarts
                    // the last step.
                    SelectedCombination = null;
                    _selectedScheme = value;
                    OnPropertyChanged("SelectedScheme");
                }
            }
        }

        public Combination SelectedCombination
        {
            get
            {
                return _selectedCombination;
            }
            set
            {
                if (_selectedCombination != value)
                {
                    _selectedCombination = value;
                    OnPropertyChanged("SelectedCombination");
                }
            }
        }

        private List<string> States
        {
            get
            {
                // The key-only result selector makes GroupBy act as a distinct, giving each state
                // once in first-seen order; with no model or no schemes the result is an empty
                // list, so callers can count and index without null checks.
                return _massModel?.MassSchemes?.GroupBy(x => x.State, (key, group) => key).ToList() ?? new List<string>();
            }
        }

        private List<string> Schemes
        {
            get
            {
                // Grouping on the state and scheme pair lists a scheme once per state. Example:
                // items (A,X), (A,X), (A,Y), (B,X) with state A selected give [X, Y].
                return _massModel?.MassSchemes?.GroupBy(x => new { x.State, x.Scheme }, (key, group) => key).Where(key => key.State == SelectedState).Select(key => key.Scheme).ToList() ?? new List<string>();
            }
        }

        private List<MassSchemeItem> Combinations
        {
            get
            {
                // Returns every item matching both the selected state and scheme, with no
                // deduplication.
                return _massModel?.MassSchemes?.Where(x => x.State == SelectedState && x.Scheme == SelectedScheme).ToList() ?? new List<MassSchemeItem>();
            }
        }

        public MassSchemeViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            // Subscribes before checking the state so a later start or stop is still seen; if
            // logistics is already running, the current mass model is attached straight away.
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("subscribe to mass model");
                SubscribeToModel(_logisticsViewModel.Logistics.MassModel as MassModel);
            }
        }

        public void ClearSelections()
        {
            SelectedState = null;
        }

        public void ChangeToSelectedScheme()
        {
            // Requires a combination; the description passed on is "state, scheme, combination
            // name".
            if (SelectedCombination == null)
                throw new InvalidOperationException("Unable to change to SelectedCombination because it is null");

            _massModel.CurrentVehicle.SelectCombination(SelectedCombination, string.Format("{0}, {1}, {2}", SelectedState, SelectedScheme, SelectedCombination.Name));
        }

        public void AskSchemeQuestion(MassSchemeQuestions schemeQuestion)
        {
            string questionTitle = null;
            string questionMessage = null;
            QuestionList questionList = new QuestionList();

            // Each state or scheme gets an id equal to its position, which the answer callback
            // uses to index back into States or Schemes.
            int i = 0;

            switch (schemeQuestion)
            {
                case MassSchemeQuestions.State:
                    questionTitle = $"Select the state?";
                    questionMessage = "Select State";
                    foreach (string state in States)
                    {
                        questionList.ListItems.Add(new ListItem(i++, state));
                    }
                    break;
                case MassSchemeQuestions.Scheme:
                    questionTitle = $"Select the scheme?";
                    questionMessage = "Select Scheme";
                    foreach (string state in Schemes)
                    {
                        questionList.ListItems.Add(new ListItem(i++, state));
                    }
                    break;
                case MassSchemeQuestions.Combination:
                    questionTitle = $"Select the vehicle combination?";
                    questionMessage = "Select Vehicle Combination";
                    var combinations = Combinations;
                    // Combinations go in as list items directly, and their answer is matched by
                    // ItemId rather than by position.
                    questionList.ListItems.AddRange(combinations);
                    break;
            }

            // The question id is the enum value, so the callback can cast QuestionId back to
            // MassSchemeQuestions.
            var questionItem = new QuestionItem((int)schemeQuestion, questionTitle, QuestionTypes.Standalone);
            var question = new QuestionTag(questionItem, null, 1)
            {
                QuestionTitle = questionMessage,
                StandaloneQuestionList = questionList
            };

            ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(question, SingleQuestionAnswered, null, null);
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);
            // Only state transitions matter: Running attaches the current mass model, Stopped
            // detaches it, and any other state changes nothing.
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    _log.Debug("subscribe to mass model");
                    SubscribeToModel(_logisticsViewModel.Logistics.MassModel as MassModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                {
                    _log.Debug("unsubscribe from mass model");
                    UnsubscribeFromModel();
                }
            }
        }

        private void SubscribeToModel(MassModel model)
        {
            // Selections are derived before the event handlers are attached; a null model leaves
            // nothing subscribed and the lists empty.
            _massModel = model;
            if (_massModel != null)
            {
                UpdateSelections();
                _massModel.MassSchemeListChanged += _massModel_MassSchemeListChanged;
                _massModel.MassSchemeChanged += _massModel_MassSchemeChanged;
            }
        }

        private void UpdateSelections()
        {
            // Reconciles the selections with the current list. The vehicle's own scheme wins;
            // otherwise each kept selection survives only if it still exists, and a step with
            // exactly one choice is filled in. Example: one state with two schemes selects the
            // state and leaves scheme and combination empty.
            if (_massModel.MassSchemes == null)
            {
                SelectedState = null;
                return;
            }

            var vehicleMassScheme = _massModel.MassSchemes.FirstOrDefault(x => x.ItemId == _massModel.CurrentVehicle.MassSchemeID);
            if (vehicleMassScheme != null)
            {
                SelectedState = vehicleMassScheme.State;
                SelectedScheme = vehicleMassScheme.Scheme;
                // Set last, because setting state and scheme above clears the combination.
                SelectedCombination = new Combination(vehicleMassScheme);
                return;
            }

            if (SelectedState == null || _massModel.MassSchemes.FirstOrDefault(x => x.State == SelectedState) == null)
            {
                List<string> stateList = States;
                SelectedState = stateList.Count() == 1 ? stateList[0] : null;
            }

            if (SelectedState != null)
            {
                // This existence check matches the scheme name in any state, not only the selected
                // one.
                if (SelectedScheme == null || _massModel.MassSchemes.FirstOrDefault(x => x.Scheme == SelectedScheme) == null)
                {
                    List<string> schemeList = Schemes;
                    SelectedScheme = schemeList.Count() == 1 ? schemeList[0] : null;
                }
            }

            // When the combination's item id is no longer in the list, it is rebound by unique key
            // to the matching item, or cleared if there is none.
            if (SelectedCombination != null && _massModel.MassSchemes.FirstOrDefault(x => x.ItemId == SelectedCombination.MassSchemeID) == null)
            {
                var combination = _massModel.MassSchemes.FirstOrDefault(x => x.UniqueKey == SelectedCombination.MassSchemeUniqueKey);
                SelectedCombination = combination != null ? new Combination(combination) : null;
            }

            if (SelectedScheme != null && SelectedCombination == null)
            {
                List<MassSchemeItem> combinationList = Combinations;
                SelectedCombination = combinationList.Count() == 1 ? new Combination(combinationList[0]) : null;
            }
        }

        private void UnsubscribeFromModel()
        {
            if(_massModel != null)
            {
                _massModel.MassSchemeListChanged -= _massModel_MassSchemeListChanged;
                _massModel.MassSchemeChanged -= _massModel_MassSchemeChanged;
            }
            // With the model cleared, States, Schemes and Combinations all return empty lists.
            _massModel = null;
        }

        private void _massModel_MassSchemeChanged(object sender, EventArgs e)
        {
            UpdateSelections();
        }

        private void _massModel_MassSchemeListChanged(object sender, EventArgs e)
        {
            UpdateSelections();
            // Raises a change notification under the name MassSchemesChanged after the selections
            // are reconciled.
            OnPropertyChanged("MassSchemesChanged");
        }

        private void SingleQuestionAnswered(Answer answer)
        {
            int selection = 0;
            // If the answer does not parse, selection stays 0, so a state or scheme answer picks
            // the first entry.
            int.TryParse(answer.QuestionAnswer, out selection);

            switch ((MassSchemeQuestions)answer.QuestionId)
            {
                case MassSchemeQuestions.State:
                    SelectedState = States[selection];
                    break;
                case MassSchemeQuestions.Scheme:
                    SelectedScheme = Schemes[selection];
                    break;
                case MassSchemeQuestions.Combination:
                    SelectedCombination = new Combination(Combinations.Where(x => x.ItemId == selection).FirstOrDefault());
                    break;
            }
        }
    }
}
