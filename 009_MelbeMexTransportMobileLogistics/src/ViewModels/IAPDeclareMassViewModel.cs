/*
 * Drives the declaration of a vehicle's category, axle count and total combined mass (TCM), each
 * taken either from values pushed in by the OBM feed or from answers the user gives through single
 * questions. The constructor and LogisticsViewModelPropertyChanged bind to the current IAPModel
 * while logistics is Running, and that binding subscribes to its TCM event so incoming OBM values
 * land in the *OBM fields. AskSingleQuestion hands a question to QuestionsViewModel and
 * SingleQuestionAnswered writes the answer into the manual fields, flipping the matching Manual*
 * flag. The Manual* flags decide, field by field, which source ValidateDeclaration checks and
 * Declare sends. Reset reselects the sources from IAPModel.IsOBM and clears the manual answers
 * before a new declaration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Holds two parallel sets of values, manual and OBM. The Manual* flags pick between them per
    /// field, so a declaration can mix an OBM category with a manually entered mass.
    /// </summary>
    public class IAPDeclareMassViewModel : ViewModelBase
    {
        /// <summary>
        /// The integer value of each member is used as the QuestionItem id, and
        /// SingleQuestionAnswered casts Answer.QuestionId back to this enum to route the answer.
        /// </summary>
        public enum IAPDeclareMassQuestions
        {
            VehicleCategory,
            NumberOfAxles,
            TotalCombinedMass,
            ObmTcmConfirmation
        }

        private readonly LogisticsViewModel _logisticsViewModel;

        private CurrentProfileService _currentProfile;
        private IAPModel _IAPModel;
        private IStatusModel _statusModel;

        private ushort? _vehicleCategory;
        private string _vehicleCategoryDescription;
        private int? _numberOfAxles;
        private float? _totalCombinedMass;

        /// <summary>
        /// OBM-sourced values, written only by the TCM event handler (axles also by
        /// SingleQuestionAnswered), and left untouched by Reset.
        /// </summary>
        private ushort? _vehicleCategoryOBM;
        private string _vehicleCategoryDescriptionOBM;
        private int? _numberOfAxlesOBM;
        /// <summary>
        /// Last axle count received from OBM, stored even when it was not accepted for the OBM
        /// category. A later manual category choice can then adopt it if the count is valid for
        /// that category.
        /// </summary>
        private int? _numberOfAxlesOBMNoVehicleCategory;
        private float? _totalCombinedMassOBM;

        public IAPModel IAPModel => _IAPModel;

        public bool OBMDeclaration { get; set; }

        public ushort? VehicleCategory
        {
            get => _vehicleCategory;
            set
            {
                if (_vehicleCategory != value)
                {
                    _vehicleCategory = value;
                    OnPropertyChanged(nameof(VehicleCategory));

                    // The description is looked up only for codes present in VehicleCategories;
                    // null or unknown codes give an empty description.
                    if (_vehicleCategory.HasValue && IAPModel.VehicleCategories.Contains(_vehicleCategory.Value))
                    {
                        VehicleCategoryDescription = IAPModel.VehicleCategories[_vehicleCategory.Value].CategoryDescription;
                    }
                    else
                    {
                        VehicleCategoryDescription = "";
                    }
                }
            }
        }

        public ushort? VehicleCategoryOBM
        {
            get => _vehicleCategoryOBM;
            set
            {
                _vehicleCategoryOBM = value;
                OnPropertyChanged(nameof(VehicleCategoryOBM));
                // Unlike VehicleCategory, this setter raises the change even when the value is
                // unchanged, and it looks the code up without checking that it is present.
                if (_vehicleCategoryOBM.HasValue)
                {
                    VehicleCategoryDescriptionOBM = IAPModel.VehicleCategories[_vehicleCategoryOBM.Value].CategoryDescription;
                }
                else
                {
                    VehicleCategoryDescriptionOBM = "";
                }
            }
        }

        public string VehicleCategoryDescription
        {
            get => _vehicleCategoryDescription;
            set
            {
                if (_vehicleCategoryDescription != value)
                {
                    _vehicleCategoryDescription = value;
                    OnPropertyChanged(nameof(VehicleCategoryDescription));
                }
            }
        }

        public string VehicleCategoryDescriptionOBM
        {
            get => _vehicleCategoryDescriptionOBM;
            set
            {
                if (_vehicleCategoryDescriptionOBM != value)
                {
                    _vehicleCategoryDescriptionOBM = value;
                    OnPropertyChanged(nameof(VehicleCategoryDescriptionOBM));
                }
            }
        }

        public int? NumberOfAxles
        {
            get => _numberOfAxles;
            set
            {
                if (_numberOfAxles != value)
                {
                    _numberOfAxles = value;
                    OnPropertyChanged("NumberOfAxles");
                }
            }
        }

        public int? NumberOfAxlesOBM => _numberOfAxlesOBM;

        public float? TotalCombinedMass
        {
            get => _totalCombinedMass;
            set
            {
                if (_totalCombinedMass != value)
                {
                    _totalCombinedMass = value;
                    OnPropertyChanged("TotalCombinedMass");
                }
            }
        }

        public float? TotalCombinedMassOBM => _totalCombinedMassOBM;

        /// <summary>
        /// Each Manual* flag selects the user-entered value for that field instead of its OBM
        /// counterpart. NoLoad means the user picked the "No Load" command, which lets
        /// TotalCombinedMass stay null.
        /// </summary>
        public bool ManualTCMDeclare { get; set; }
        public bool ManualCategoryDeclare { get; set; }
        public bool ManualAxlesDeclare { get; set; }
        public bool NoLoad { get; set; }
        public bool ManualTCMOBMConfirmation { get; set; }

        private readonly ILog _log = LogManager.GetLogger(typeof(FuelViewModel));

        /// <summary>
        /// If logistics is not yet Running, no IAPModel is bound here. Binding waits for the
        /// CurrentLogisticsState change handled in LogisticsViewModelPropertyChanged.
        /// </summary>
        public IAPDeclareMassViewModel()
        {
            _log.DebugFormat("IAPDeclareMassViewModel constructor");

            ManualTCMDeclare = false;
            ManualCategoryDeclare = false;
            ManualAxlesDeclare = false;

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
            }
        }

        /// <summary>
        /// Builds a QuestionTag for one question and passes it to QuestionsViewModel. The answer
        /// comes back through SingleQuestionAnswered. Unhandled enum values leave question null,
        /// and nothing is asked.
        /// </summary>
        public void AskSingleQuestion(IAPDeclareMassQuestions questionType)
        {
            QuestionItem question = null;

            string title = null;
            string questionText = null;
            OnAdditionalValidationRequired additionalValidationCheck = null;

            QuestionList standaloneQuestionList = null;
            bool hideDecimalPoint = false;

            double maxNumericValue = 0;
            string unit = null;
            string extraCommandText = null;
            string extraCommandValue = null;
            Func<IList<IListItem>, List<IListItem>> sortDelegate = null;

            switch (questionType)
            {
                case IAPDeclareMassQuestions.VehicleCategory:
                    title = "Vehicle Category";
                    questionText = "Please choose the Vehicle Category";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.Enumeration);
                    // GetVehicleCategories switches ManualCategoryDeclare on as soon as the list
                    // is built, before any answer arrives.
                    standaloneQuestionList = GetVehicleCategories();
                    break;

                case IAPDeclareMassQuestions.NumberOfAxles:
                    title = "Number of Axles";
                    questionText = "Please choose the Number of Axles";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.Enumeration); ;
                    standaloneQuestionList = GetNumberOfAxles();
                    // Copies the list unchanged, keeping the ascending order in which
                    // GetNumberOfAxles adds the axle counts.
                    sortDelegate = list => list.ToList();
                    break;

                case IAPDeclareMassQuestions.TotalCombinedMass:
                    title = "Total Combined Mass";
                    questionText = "Please enter the Total Combined Mass";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.Numeric);
                    unit = "tonnes";
                    maxNumericValue = 999.99;
                    // The command value must equal the literal SingleQuestionAnswered compares
                    // against to set NoLoad.
                    extraCommandText = "No Load";
                    extraCommandValue = "No Load";
                    break;

                case IAPDeclareMassQuestions.ObmTcmConfirmation:
                    // The flag is cleared before asking, so it is true only after a "Y" answer to
                    // this question has sent the declaration.
                    ManualTCMOBMConfirmation = false;
                    title = "OBM TCM Confirmation";
                    questionText = "Total Combined Mass has been changed from OBM value. Do you wish to proceed?";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.YesNo);
                    break;
            }

            if (question != null)
            {
                var questionTag = new QuestionTag(question)
                {
                    QuestionTitle = title,
                    AdditionalValidationRequired = additionalValidationCheck,
                    StandaloneQuestionList = standaloneQuestionList,
                    HideDecimalPoint = hideDecimalPoint,
                    MaxNumericValue = maxNumericValue,
                    Unit = unit,
                    ExtraCommandText = extraCommandText,
                    ExtraCommandValue = extraCommandValue,
                    SortDelegate = sortDelegate
                };

                var questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
                questionsViewModel.AnswerSingleQuestion(questionTag, SingleQuestionAnswered);
            }
        }

        /// <summary>
        /// Returns null when every selected source has a value. Otherwise it returns the missing
        /// fields joined by " &amp; " plus " invalid". Example: with a manual category left empty,
        /// OBM axles present and no OBM TCM, the result is "Vehicle Category &amp; TCM invalid".
        /// </summary>
        public string ValidateDeclaration()
        {
            var builder = new StringBuilder();

            if ((ManualCategoryDeclare && !VehicleCategory.HasValue) || (!ManualCategoryDeclare && !VehicleCategoryOBM.HasValue))
            {
                builder.Append("Vehicle Category");
            }

            if ((ManualAxlesDeclare && !NumberOfAxles.HasValue) || (!ManualAxlesDeclare && !NumberOfAxlesOBM.HasValue))
            {
                if (builder.Length > 0)
                {
                    builder.Append(" & ");
                }
                builder.Append("Axle Count");
            }

            // A manual TCM is acceptable with no value when NoLoad is set. An OBM TCM must always
            // be present.
            if ((ManualTCMDeclare && !NoLoad && !TotalCombinedMass.HasValue) || (!ManualTCMDeclare && !TotalCombinedMassOBM.HasValue))
            {
                if (builder.Length > 0)
                {
                    builder.Append(" & ");
                }
                builder.Append("TCM");
            }

            if (builder.Length > 0)
            {
                builder.Append(" invalid");
                return builder.ToString();
            }

            return null;
        }

        /// <summary>
        /// Expects ValidateDeclaration to have returned null. The selected category is read with
        /// .Value, which throws InvalidOperationException if it is null. A missing axle count is
        /// sent as 0.
        /// </summary>
        public void Declare()
        {
            string totalCombinedMass = string.Empty;
            // Manual with NoLoad sends an empty mass string. Otherwise the mass is formatted with
            // two decimals in the current culture, e.g. 42.5 becomes "42.50". A null OBM mass
            // formats as an empty string.
            if (ManualTCMDeclare && !NoLoad)
            {
                totalCombinedMass = string.Format("{0:0.00}", TotalCombinedMass);
            }
            else if (!ManualTCMDeclare)
            {
                totalCombinedMass = string.Format("{0:0.00}", TotalCombinedMassOBM);
            }

            _IAPModel.SendDeclarationMass((ushort)(ManualCategoryDeclare ? VehicleCategory.Value : VehicleCategoryOBM.Value),
                                          ManualCategoryDeclare ? VehicleCategoryDescription : VehicleCategoryDescriptionOBM,
                                          ManualAxlesDeclare ? NumberOfAxles.HasValue ? NumberOfAxles.Value : 0
                                                             : NumberOfAxlesOBM.HasValue ? NumberOfAxlesOBM.Value : 0, totalCombinedMass);
        }

        /// <summary>
        /// Needs a bound IAPModel. With IsOBM set, every field starts from its OBM value; otherwise
        /// every field starts as manual. The OBM-received values are kept so the next declaration
        /// can use them.
        /// </summary>
        public void Reset()
        {
            OBMDeclaration = IAPModel.IsOBM;
            ManualTCMDeclare = !IAPModel.IsOBM;
            ManualCategoryDeclare = !IAPModel.IsOBM;
            ManualAxlesDeclare = !IAPModel.IsOBM;

            VehicleCategory = null;
            NumberOfAxles = null;
            NoLoad = false;
            TotalCombinedMass = null;
            ManualTCMOBMConfirmation = false;
            _numberOfAxlesOBMNoVehicleCategory = null;
        }

        #region Private

        /// <summary>
        /// Routes an answer by its question id, marks the answered field as manual and parses the
        /// answer text. int.Parse and float.Parse throw on text that is not a number, and First
        /// throws if the code is not in VehicleCategories.
        /// </summary>
        private void SingleQuestionAnswered(Answer a)
        {
            switch ((IAPDeclareMassQuestions)a.QuestionId)
            {
                case IAPDeclareMassQuestions.VehicleCategory:
                    ManualCategoryDeclare = true;
                    var categoryCode = Int32.Parse(a.QuestionAnswer);
                    VehicleCategory = (ushort?)_IAPModel.VehicleCategories.First(vc => vc.CategoryCode == categoryCode).CategoryCode;
                    // In an OBM declaration, a new manual category re-checks the axle count OBM
                    // last sent. If it is valid for this category, the OBM axles are used again
                    // and ManualAxlesDeclare is turned off.
                    if (OBMDeclaration && _numberOfAxlesOBMNoVehicleCategory.HasValue)
                    {
                        if (_IAPModel.IsValidAxleCount(VehicleCategory.Value, _numberOfAxlesOBMNoVehicleCategory.Value))
                        {
                            ManualAxlesDeclare = false;
                            _numberOfAxlesOBM = _numberOfAxlesOBMNoVehicleCategory.Value;
                            // Leaves the switch so the axle values below are not cleared.
                            break;
                        }
                    }
                    // The axle count cannot be assumed valid for the new category, so both axle
                    // sources are cleared and must be answered again.
                    _numberOfAxlesOBM = null;
                    NumberOfAxles = null;
                    break;
                case IAPDeclareMassQuestions.NumberOfAxles:
                    ManualAxlesDeclare = true;
                    NumberOfAxles = Int32.Parse(a.QuestionAnswer);
                    break;
                case IAPDeclareMassQuestions.TotalCombinedMass:
                    ManualTCMDeclare = true;
                    if (a.QuestionAnswer.Equals("No Load"))
                    {
                        NoLoad = true;
                        TotalCombinedMass = null;
                    }
                    else
                    {
                        NoLoad = false;
                        // Parsed with the invariant culture, so the answer text is expected to use
                        // "." as the decimal separator.
                        TotalCombinedMass = float.Parse(a.QuestionAnswer, CultureInfo.InvariantCulture);
                    }
                    break;
                case IAPDeclareMassQuestions.ObmTcmConfirmation:
                    // Any answer other than "Y" leaves the declaration unsent and
                    // ManualTCMOBMConfirmation false.
                    if (a.QuestionAnswer.Equals("Y"))
                    {
                        Declare();
                        // After declaring, a comment with the ordinal-matched "Other" code records
                        // that the OBM TCM was changed. If no such code exists, the declaration is
                        // sent without a comment.
                        var otherComment = IAPModel.CommentCodes.FirstOrDefault(c => string.Compare(c.CommentDescription, "Other", StringComparison.Ordinal) == 0);
                        if (otherComment != null)
                        {
                            IAPModel.SendDeclarationComment(otherComment, "OBM Generated TCM value modified by user");
                        }
                        ManualTCMOBMConfirmation = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Detaches the TCM handler from any previously bound model first, so a rebind never leaves
        /// a stale subscription or a duplicate handler. Outside the Running state, all model
        /// references are cleared.
        /// </summary>
        private void InitialiseIAPModel(IAPModel model)
        {
            if (_IAPModel != null)
            {
                _IAPModel.IAPTotalCombinedMassReceived -= _IAPModel_IAPTotalCombinedMassReceived;
            }

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _IAPModel = model;

                _IAPModel.IAPTotalCombinedMassReceived += _IAPModel_IAPTotalCombinedMassReceived;
            }
            else
            {
                _currentProfile = null;
                _statusModel = null;
                _IAPModel = null;
            }
        }

        /// <summary>
        /// Writes backing fields directly, so only the OBM property names listed in
        /// OnPropertyChanged are announced. VehicleCategoryDescriptionOBM changes without its own
        /// notification.
        /// </summary>
        private void _IAPModel_IAPTotalCombinedMassReceived(IAPModel iapModel, CE_IAP_TCM iapTCM)
        {
            _log.DebugFormat("_IAPModel_IAPTotalCombinedMassReceived {0}", iapTCM);

            // A category of 255 or 0, or one absent from VehicleCategories, is treated as no OBM
            // category, and any previous one is cleared.
            if (iapTCM.VehicleCategory == 255 || iapTCM.VehicleCategory == 0 || !_IAPModel.VehicleCategories.Contains(iapTCM.VehicleCategory))
            {
                if (_vehicleCategoryOBM.HasValue)
                {
                    _vehicleCategoryOBM = null;
                    _vehicleCategoryDescriptionOBM = "";
                    OnPropertyChanged("VehicleCategoryOBM");
                }
            }
            else
            {
                if (_vehicleCategoryOBM != iapTCM.VehicleCategory)
                {
                    _vehicleCategoryOBM = (ushort)iapTCM.VehicleCategory;
                    _vehicleCategoryDescriptionOBM = IAPModel.VehicleCategories[_vehicleCategoryOBM.Value].CategoryDescription;
                    OnPropertyChanged("VehicleCategoryOBM");
                }
            }

            // The raw axle count is always remembered. The OBM axle value itself changes only when
            // a category is known and IsValidAxleCount accepts the count; otherwise the previous
            // OBM axle value stays.
            _numberOfAxlesOBMNoVehicleCategory = iapTCM.NumOfAxles;
            if (_vehicleCategoryOBM.HasValue)
            {
                if (_numberOfAxlesOBM != iapTCM.NumOfAxles &&
                    _IAPModel.IsValidAxleCount(_vehicleCategoryOBM.Value, iapTCM.NumOfAxles))
                {
                    _numberOfAxlesOBM = iapTCM.NumOfAxles;
                    OnPropertyChanged("NumberOfAxlesOBM");
                }
            }

            // Scales the received mass down by 1000 before storing it, e.g. 42500 becomes 42.5. A
            // change is announced only when the scaled value differs.
            var newMass = iapTCM.TotalCombinedMass / 1000.0f;
            if (_totalCombinedMassOBM != newMass)
            {
                _totalCombinedMassOBM = newMass;
                OnPropertyChanged("TotalCombinedMassOBM");
            }
        }

        /// <summary>
        /// Reacts only to CurrentLogisticsState. On Running the current IAPModel is bound. On
        /// NotInitialised InitialiseIAPModel finds the state not Running and clears its references.
        /// </summary>
        private void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            _log.DebugFormat("LogisticsViewModelPropertyChanged {0}", args.PropertyName);
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running
                    || _logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.NotInitialised)
                {
                    InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
                }
            }
        }

        /// <summary>
        /// Builds one list item per category, keyed by category code. The code is parsed back from
        /// the answer in SingleQuestionAnswered.
        /// </summary>
        private QuestionList GetVehicleCategories()
        {
            var categoryList = new QuestionList();
            try
            {
                ManualCategoryDeclare = true;
                foreach (var category in _IAPModel.VehicleCategories)
                {
                    categoryList.ListItems.Add(new ListItem(category.CategoryCode, category.CategoryDescription));
                }
                return categoryList;
            }
            catch
            {
                return categoryList;
            }
        }

        /// <summary>
        /// Offers only the axle counts allowed for the manually chosen category. With no category
        /// chosen, or one not found, the list is empty, and ManualAxlesDeclare is set either way.
        /// </summary>
        private QuestionList GetNumberOfAxles()
        {
            ManualAxlesDeclare = true;

            var numberOfAxlesList = new QuestionList();
            if (!_vehicleCategory.HasValue)
                return numberOfAxlesList;
            
            var selectedCategory = _IAPModel.VehicleCategories.FirstOrDefault(v => v.CategoryCode == _vehicleCategory.Value);
            if (selectedCategory == null)
                return numberOfAxlesList;
            
            // Addition binds tighter than shift, so this equals AxleMask[0] + (AxleMask[1] << 8) +
            // (AxleMask[2] << 16), a 24-bit mask. Bit n allows n axles.
            var bitmask = ((selectedCategory.AxleMask[2] << 8) + selectedCategory.AxleMask[1] << 8) + selectedCategory.AxleMask[0];

            // Each set bit adds one item in ascending order. Example: AxleMask bytes {0x0C, 0x00,
            // 0x00} give bits 2 and 3, so the list is "2 axles", "3 axles".
            if ((bitmask & 0x000001) == 0x01)
                numberOfAxlesList.ListItems.Add(new ListItem(0, "0 axles"));
            if ((bitmask & 0x000002) == 0x02)
                numberOfAxlesList.ListItems.Add(new ListItem(1, "1 axles"));
            if ((bitmask & 0x000004) == 0x04)
                numberOfAxlesList.ListItems.Add(new ListItem(2, "2 axles"));
            if ((bitmask & 0x000008) == 0x08)
                numberOfAxlesList.ListItems.Add(new ListItem(3, "3 axles"));
            if ((bitmask & 0x000010) == 0x10)
                numberOfAxlesList.ListItems.Add(new ListItem(4, "4 axles"));
            if ((bitmask & 0x000020) == 0x20)
                numberOfAxlesList.ListItems.Add(new ListItem(5, "5 axles"));
            if ((bitmask & 0x000040) == 0x40)
                numberOfAxlesList.ListItems.Add(new ListItem(6, "6 axles"));
            if ((bitmask & 0x000080) == 0x80)
                numberOfAxlesList.ListItems.Add(new ListItem(7, "7 axles"));
            if ((bitmask & 0x000100) == 0x100)
                numberOfAxlesList.ListItems.Add(new ListItem(8, "8 axles"));
            if ((bitmask & 0x000200) == 0x200)
                numberOfAxlesList.ListItems.Add(new ListItem(9, "9 axles"));
            if ((bitmask & 0x000400) == 0x400)
                numberOfAxlesList.ListItems.Add(new ListItem(10, "10 axles"));
            if ((bitmask & 0x000800) == 0x800)
                numberOfAxlesList.ListItems.Add(new ListItem(11, "11 axles"));
            if ((bitmask & 0x001000) == 0x1000)
                numberOfAxlesList.ListItems.Add(new ListItem(12, "12 axles"));
            if ((bitmask & 0x002000) == 0x2000)
                numberOfAxlesList.ListItems.Add(new ListItem(13, "13 axles"));
            if ((bitmask & 0x004000) == 0x4000)
                numberOfAxlesList.ListItems.Add(new ListItem(14, "14 axles"));
            if ((bitmask & 0x008000) == 0x8000)
                numberOfAxlesList.ListItems.Add(new ListItem(15, "15 axles"));
            if ((bitmask & 0x010000) == 0x10000)
                numberOfAxlesList.ListItems.Add(new ListItem(16, "16 axles"));
            if ((bitmask & 0x020000) == 0x020000)
                numberOfAxlesList.ListItems.Add(new ListItem(17, "17 axles"));
            if ((bitmask & 0x040000) == 0x040000)
                numberOfAxlesList.ListItems.Add(new ListItem(18, "18 axles"));
            if ((bitmask & 0x080000) == 0x080000)
                numberOfAxlesList.ListItems.Add(new ListItem(19, "19 axles"));
            if ((bitmask & 0x100000) == 0x100000)
                numberOfAxlesList.ListItems.Add(new ListItem(20, "20 axles"));
            if ((bitmask & 0x200000) == 0x200000)
                numberOfAxlesList.ListItems.Add(new ListItem(21, "21 axles"));
            if ((bitmask & 0x400000) == 0x400000)
                numberOfAxlesList.ListItems.Add(new ListItem(22, "22 axles"));
            if ((bitmask & 0x800000) == 0x800000)
                numberOfAxlesList.ListItems.Add(new ListItem(23, "23 axles"));

            // Counts above 23 cannot be offered, as the mask holds only 24 bits.
            return numberOfAxlesList;
        }
        #endregion
    }
}
