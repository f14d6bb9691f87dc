/*
 * Sits between a mass declaration view and the MassModel. It asks the driver for axle weights, a
 * total weight or a breach confirmation through QuestionsViewModel, and applies each answer to the
 * current vehicle. It also fills the IAP declaration view model from that vehicle. As in the
 * history view model, it subscribes to the MassModel when LogisticsViewModel reports Running and
 * detaches on Stopped, lending the model the current SynchronizationContext while attached. Model
 * events are passed on: a scheme list change becomes a SchemeChanged property change, and scales
 * updates are re-raised through ScalesValuesUpdated. AskAxleWeight stores the section and axle
 * group being edited, and SingleQuestionAnswered reads that state when the answer returns.
 */
using System;
using System.Globalization;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using static MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol.CE_IAP_SD_CATEGORY_UPDATE;


namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class MassManagementViewModel : ViewModelBase
    {
        #region Private Values

        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(MassManagementViewModel));
        private readonly LogisticsViewModel _logisticsViewModel;
        private MassModel _massModel;
        /// <summary>
        /// Section whose axle group the next MassAxle answer is written to, set by AskAxleWeight.
        /// </summary>
        private VehicleSection _sectionEdit;
        /// <summary>
        /// True means the answer goes to the first axle group (MassFirstGroup), false to the second
        /// (MassSecondGroup).
        /// </summary>
        private bool _editFront;

        /// <summary>
        /// Values double as question IDs: each is cast to int when a QuestionItem is built and cast
        /// back from Answer.QuestionId in SingleQuestionAnswered.
        /// </summary>
        public enum MassQuestions
        {
            MassAxle,
            TotalMass,
            ConfirmMassBreachDeclare
        }

        #endregion

        #region Public Values

        /// <summary>
        /// Reads through the subscribed model, so it needs logistics to be running; _massModel is
        /// null otherwise.
        /// </summary>
        public VehicleMass CurrentVehicle
        {
            get { return _massModel.CurrentVehicle; }
        }

        // Link to the questions model
        private QuestionsViewModel _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        public event EventHandler <ScalesValuesUpdatedEventArgs> ScalesValuesUpdated;

        public delegate void OnQuestionAnswer(MassQuestions massQuestions, string answer);
        public event OnQuestionAnswer OnQuestionAnswered;

        /// <summary>
        /// False when logistics has no current data; otherwise follows whether the current profile
        /// enables the IAP app.
        /// </summary>
        public bool IsIapDecButtonRequired
        {
            get { return _logisticsViewModel.Logistics != null && _logisticsViewModel.Logistics.CurrentProfile.IsAppEnabled(Data.AppNames.IAP); }
        }

        #endregion

        #region Constructor

        public MassManagementViewModel()
        {
           _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _log.Debug("subscribe to mass model");

                SubscribeToModel(_logisticsViewModel.Logistics.MassModel as MassModel);
            }
        }
        #endregion

        #region Public Methods

        public void DeclareVehicleMass()
        {
            _massModel.DeclareVehicleMass();
        }

        public MassValidations ValidateVehicleMass() 
        {
            return _massModel.ValidateVehicleMass();
        }

        /// <summary>
        /// The front/rear wording appears only for a section with two axle groups, but _editFront
        /// decides which group receives the answer in every case.
        /// </summary>
        public void AskAxleWeight(bool front, VehicleSection vs)
        {
            _sectionEdit = vs;
            _editFront = front;

            var prompt = string.Format("Please enter the axle weight (TN) on the {0}?", _sectionEdit);

            if(_sectionEdit.TwoAxleGroup)
            {
                if (_editFront)
                {
                    prompt = string.Format("Please enter the front axle weight (TN) on the {0}?", _sectionEdit);
                }
                else
                {
                    prompt = string.Format("Please enter the rear axle weight (TN) on the {0}?", _sectionEdit);
                }
            }

            var q = new QuestionTag(new QuestionItem((int) MassQuestions.MassAxle, prompt, QuestionTypes.Numeric));
            q.QuestionTitle = "Set Axle Weight";
            ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(q, SingleQuestionAnswered);
        }

        public void AskTotalWeight()
        {
            var q = new QuestionTag(new QuestionItem((int) MassQuestions.TotalMass, "Please enter the total weight (TN)?", QuestionTypes.Numeric));
            q.QuestionTitle = "Set Total Weight";
            ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(q, SingleQuestionAnswered);
        }

        public void AskSingleQuestion(MassQuestions massQuestionType)
        {
            QuestionItem questionItem = null;

            string title = null;

            // Only ConfirmMassBreachDeclare builds a question; any other value leaves questionItem
            // null, and nothing is asked.
            if( massQuestionType == MassQuestions.ConfirmMassBreachDeclare )
            {
                // The prompt opens with the vehicle's LastValidationWarning text, followed by the
                // continue question.
                var prompt = string.Format("{0} Do you wish to continue the declaration?", CurrentVehicle.LastValidationWarning);

                questionItem = new QuestionItem((int) massQuestionType, prompt, QuestionTypes.YesNo);
                title = "Mass Breach";
            }

            if (questionItem != null)
            {
                var q = new QuestionTag(questionItem);
                q.QuestionTitle = title;
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(q, SingleQuestionAnswered);
            }
        }

        /// <summary>
        /// Returns false only when the axle count is not allowed by the found category or an
        /// exception is caught. An unknown category still returns true after a status message, with
        /// category and axle count left null on the IAP view model.
        /// </summary>
        public bool CreateIapDeclaration()
        {
            try
            {
                string iSDCategory = null;
                // Without a mass scheme (MassSchemeID 0 or less) the category name stays null, so
                // no category description equals it and the not-found path is taken.
                if (CurrentVehicle.MassSchemeID > 0)
                {
                    iSDCategory = CurrentVehicle.ExternalRef;
                }

                VehicleCategoryAxlesCollection cat = (_logisticsViewModel.Logistics.IAPModel as IAPModel).VehicleCategories;

                VehicleCategoryAxles vehCategory = null;

                // The loop does not stop at a match, so when several categories share the
                // description the last one wins.
                foreach (VehicleCategoryAxles catObj in cat)
                {
                    if (catObj.CategoryDescription.Equals(iSDCategory))
                    {
                        vehCategory = catObj;
                    }
                }

                if (vehCategory == null)
                {
                    ServiceContainer.Resolve<StatusBarViewModel>()
                       .UpdateStatusText(
                               string.Format("Can't find {0} in IAP Categories", iSDCategory), true);

                }
                else
                {                   
                    if (!ValidAxleCount(vehCategory))
                    {
                        ServiceContainer.Resolve<StatusBarViewModel>()
                           .UpdateStatusText(
                                string.Format("{0} axles is not in IAP Category {1}", CurrentVehicle.TotalAxleCount, iSDCategory), true);

                        return false;
                    }
                }

                bool manual = CurrentVehicle.TotalMassManuallySet;

                if (!manual)
                {
                    // manual if any axles manually entered
                    foreach (var s in CurrentVehicle.Sections)
                    {
                        manual |= s.FirstGroupManualDeclare;

                        if (s.TwoAxleGroup)
                        {
                            manual |= s.SecondGroupManualDeclare;
                        }

                        if (manual)
                        {
                            break;
                        }
                    }
                }

                // Only sets properties on the IAPDeclareMassViewModel resolved from the container;
                // the declaration itself is made elsewhere.
                var iapDeclare = ServiceContainer.Resolve<IAPDeclareMassViewModel>();
                iapDeclare.OBMDeclaration = false;
                iapDeclare.ManualTCMDeclare = true;
                iapDeclare.ManualCategoryDeclare = true;
                iapDeclare.ManualAxlesDeclare = true;                
                if (vehCategory != null)
                {
                    iapDeclare.VehicleCategory = (ushort?)vehCategory.CategoryCode;
                    iapDeclare.NumberOfAxles = CurrentVehicle.TotalAxleCount;
                }
                else
                {
                    iapDeclare.VehicleCategory = null;
                    iapDeclare.NumberOfAxles = null;
                }

                // The decimal total mass is narrowed to float for the IAP view model.
                iapDeclare.TotalCombinedMass = (float?)CurrentVehicle.TotalMass;
                iapDeclare.NoLoad = false;

                return true;
            }
            catch (Exception e)
            {
                _log.Error(e.Message);

                return false;
            }
        }

        #endregion

        #region Event Handlers

        private void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            _log.DebugFormat("prop changed event {0}", args.PropertyName);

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
            _massModel = model;
            if (_massModel != null)
            {
                // Lends the model the context of the thread that subscribes; it is set back to
                // null on unsubscribe.
                _massModel.SyncContext = System.Threading.SynchronizationContext.Current;

                _massModel.MassSchemeListChanged += _massModel_OnMassSchemeChanged;
                _massModel.ScalesValuesUpdated += _massModel_ScalesValuesUpdated;
            }
        }

        void _massModel_ScalesValuesUpdated(object sender, ScalesValuesUpdatedEventArgs e)
        {
            // Passes the model's event on unchanged, keeping the model as sender; does nothing
            // when no one is listening.
            if (ScalesValuesUpdated != null)
            {
                ScalesValuesUpdated(sender, e);
            }
        }

        private void UnsubscribeFromModel()
        {
            if (_massModel != null)
            {
                _massModel.SyncContext = null;

                _massModel.MassSchemeListChanged -= _massModel_OnMassSchemeChanged;
                _massModel.ScalesValuesUpdated -= _massModel_ScalesValuesUpdated;
            }

            _massModel = null;
        }


        private void _massModel_OnMassSchemeChanged(object sender,  EventArgs e)
        {
            // Uses the name SchemeChanged as a signal rather than naming a real property of this
            // class.
            OnPropertyChanged("SchemeChanged");
        }

        private void SingleQuestionAnswered(Answer a)
        {
            // This cast is valid because every question asked here is created with a MassQuestions
            // value cast to int.
            MassQuestions qa = (MassQuestions)a.QuestionId;

            switch (qa)
            {
                case MassQuestions.MassAxle:
                    // check if need to switch to manual scales type
                    var changes = false;
                    // Entering any axle weight switches the vehicle to manual scales and turns off
                    // a manually set total. The vehicle is saved only if either of these changed,
                    // before the axle value is applied.
                    if (CurrentVehicle.ScalesType != MassDeclarationData.ScaleType.Manual)
                    {
                        CurrentVehicle.ScalesType = MassDeclarationData.ScaleType.Manual;
                        changes = true;
                    }

                    // check if need to switch off manual total mass
                    if (CurrentVehicle.TotalMassManuallySet)
                    {
                        CurrentVehicle.TotalMassManuallySet = false;
                        changes = true;
                    }

                    if (changes)
                    {
                        CurrentVehicle.SaveVehicleMass();
                    }

                    // NumberStyles.Number with the invariant culture accepts input such as "12.5"
                    // or "1,250.5" whatever the device locale is.
                    decimal val;
                    // As for the total mass, an answer that won't parse leaves the axle group
                    // unchanged.
                    if (decimal.TryParse(a.QuestionAnswer, NumberStyles.Number, CultureInfo.InvariantCulture, out val))
                    {
                        // Uses the section and group stored by the most recent AskAxleWeight call.
                        if (_editFront)
                        {
                            _sectionEdit.FirstGroupManualDeclare = true;
                            _sectionEdit.MassFirstGroup = val;
                        }
                        else
                        {
                            _sectionEdit.SecondGroupManualDeclare = true;
                            _sectionEdit.MassSecondGroup = val;
                        }

                        _sectionEdit.SaveToDB();
                    }

                    // Raised even when the answer did not parse, so the view refreshes either way.
                    OnPropertyChanged("MassChanged");
       
                    break;

                case MassQuestions.TotalMass:

                    decimal val2;

                    // An answer that won't parse leaves the total mass unchanged.
                    if (decimal.TryParse(a.QuestionAnswer, NumberStyles.Number, CultureInfo.InvariantCulture, out val2))
                    {
                        CurrentVehicle.TotalMass = val2;
                    }

                    OnPropertyChanged("MassChanged");
                    break;

                case MassQuestions.ConfirmMassBreachDeclare:

                    // Only the exact answer "Y" declares the mass; any other answer does nothing
                    // in this case.
                    if (a.QuestionAnswer == "Y")
                    {
                        DeclareVehicleMass();

                        ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Mass Declaration Completed", true);
                    }

                    break;
            }
            // Listeners are told after the case handling, for every question type, and receive the
            // raw answer string.
            if (OnQuestionAnswered != null)
                OnQuestionAnswered((MassQuestions)a.QuestionId, a.QuestionAnswer);
        }

        /// <summary>
        /// Builds a 24-bit mask from three bytes, with AxleMask[2] as the highest byte and
        /// AxleMask[0] as the lowest, and returns true when bit n is set for an axle count n. For
        /// example, bytes [0]=0x30, [1]=0, [2]=0 give mask 48, which sets bits 4 and 5, so 4 or 5
        /// axles pass and 3 fails. Counts below 0 or above 23 fall through to false.
        /// </summary>
        private bool ValidAxleCount(VehicleCategoryAxles category)
        {
            int axleMask = 0;

            axleMask = category.AxleMask[2];
            axleMask <<= 8;
            axleMask += category.AxleMask[1];
            axleMask <<= 8;
            axleMask += category.AxleMask[0];

            int n = CurrentVehicle.TotalAxleCount;

            _log.ErrorFormat("ValidAxleCount: axleMask = {0}, count = {1}", axleMask, n);

            // Each branch tests the single bit for its own count, the same as checking ((axleMask
            // >> n) & 1) == 1 for n from 0 to 23.
            if (n == 0 && (axleMask & (1 << 0)) == (1 << 0))
            {
                return true;
            }
            else if (n == 1 && (axleMask & (1 << 1)) == (1 << 1))
            {
                return true;
            }
            else if (n == 2 && (axleMask & (1 << 2)) == (1 << 2))
            {
                return true;
            }
            else if (n == 3 && (axleMask & (1 << 3)) == (1 << 3))
            {
                return true;
            }
            else if (n == 4 && (axleMask & (1 << 4)) == (1 << 4))
            {
                return true;
            }
            else if (n == 5 && (axleMask & (1 << 5)) == (1 << 5))
            {
                return true;
            }
            else if (n == 6 && (axleMask & (1 << 6)) == (1 << 6))
            {
                return true;
            }
            else if (n == 7 && (axleMask & (1 << 7)) == (1 << 7))
            {
                return true;
            }
            else if (n == 8 && (axleMask & (1 << 8)) == (1 << 8))
            {
                return true;
            }
            else if (n == 9 && (axleMask & (1 << 9)) == (1 << 9))
            {
                return true;
            }
            else if (n == 10 && (axleMask & (1 << 10)) == (1 << 10))
            {
                return true;
            }
            else if (n == 11 && (axleMask & (1 << 11)) == (1 << 11))
            {
                return true;
            }
            else if (n == 12 && (axleMask & (1 << 12)) == (1 << 12))
            {
                return true;
            }
            else if (n == 13 && (axleMask & (1 << 13)) == (1 << 13))
            {
                return true;
            }
            else if (n == 14 && (axleMask & (1 << 14)) == (1 << 14))
            {
                return true;
            }
            else if (n == 15 && (axleMask & (1 << 15)) == (1 << 15))
            {
                return true;
            }
            else if (n == 16 && (axleMask & (1 << 16)) == (1 << 16))
            {
                return true;
            }
            else if (n == 17 && (axleMask & (1 << 17)) == (1 << 17))
            {
                return true;
            }
            else if (n == 18 && (axleMask & (1 << 18)) == (1 << 18))
            {
                return true;
            }
            else if (n == 19 && (axleMask & (1 << 19)) == (1 << 19))
            {
                return true;
            }
            else if (n == 20 && (axleMask & (1 << 20)) == (1 << 20))
            {
                return true;
            }
            else if (n == 21 && (axleMask & (1 << 21)) == (1 << 21))
            {
                return true;
            }
            else if (n == 22 && (axleMask & (1 << 22)) == (1 << 22))
            {
                return true;
            }
            else if (n == 23 && (axleMask & (1 << 23)) == (1 << 23))
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
