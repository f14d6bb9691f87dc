/*
 * Gathers an IAP comment for the running logistics session: a comment code picked from the model's
 * list, and a free-text description. AskSingleQuestion builds a question tag for one of the two
 * question kinds and hands it to the shared QuestionsViewModel together with
 * SingleQuestionAnswered as the callback. That callback fills CommentCode and
 * CommentCodeDescription, or CommentCodeText. The IAP model, profile and status model are loaded
 * when logistics is Running and cleared when it stops. Each property setter raises its change
 * notice only when the value actually changes.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    using log4net;

    using Services;
    using Services.Models;
    using Services.Comms.NecProtocol;

    using Data;
    using Data.IAP;

    using GenericProtocol.Logistics.Lists;

    using Utilities;

    public class IAPDeclareCommentViewModel : ViewModelBase
    {
        /// <summary>
        /// The enum value becomes the question id, which is how the answer callback tells the two
        /// questions apart.
        /// </summary>
        public enum IAPDeclareCommentQuestions
        {
            CommentCode,
            Description
        }

        private readonly LogisticsViewModel _logisticsViewModel;
        private CurrentProfileService _currentProfile;
        private IAPModel _IAPModel;
        private IStatusModel _statusModel;
        private Int32? _commentCode;
        private String _commentCodeDescription;
        private String _commentCodeText;

        #region Properties

        #region IAPModel specific properties

        public IAPModel IAPModel
        {
            get
            {
                return _IAPModel;
            }
        }

        public Int32? CommentCode 
        {
            get { return _commentCode; }
            set
            {
                if (_commentCode != value)
                {
                    _commentCode = value;
                    OnPropertyChanged("CommentCode");
                }
            }
        }

        public String CommentCodeDescription 
        {
            get { return _commentCodeDescription; }
            set
            {
                if (_commentCodeDescription != value)
                {
                    _commentCodeDescription = value;
                    OnPropertyChanged("CommentCodeDescription");
                }
            }
        }


        public String CommentCodeText 
        {
            get { return _commentCodeText; }
            set
            {
                if (_commentCodeText != value)
                {
                    _commentCodeText = value;
                    OnPropertyChanged("CommentCodeText");
                }
            }
        }

        #endregion IAPModel specific properties

        #endregion Properties

        #region LOGGING

        private readonly ILog _log = LogManager.GetLogger(typeof(FuelViewModel));

        #endregion LOGGING

        public IAPDeclareCommentViewModel()
            : base()
        {

            _log.DebugFormat("IAPDeclareCommentViewModel constructor");

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            // Both text fields start empty rather than null, so bound text shows blank until
            // answered. CommentCode stays null until a code is picked.
            _commentCodeText = "";
            _commentCodeDescription = "";

            // sort out initial sources
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
            }
        }

        public void AskSingleQuestion(IAPDeclareCommentQuestions questionType)
        {            
            // additionalValidation and hideDecimalPoint keep these defaults for both questions;
            // only the question-specific values are set in the switch.
            MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionItem answer                = null;
            String                                                      questionTitle           = null;
            String                                                      questionPrompt          = null;
            OnAdditionalValidationRequired                              additionalValidation    = null;
            MelbeMex.Transport.GenericProtocol.Logistics.Lists.QuestionList list                  = null;
            bool                                                        hideDecimalPoint        = false;
            int?                                                        maxTextLength           = null;

            // generate the appropriate question
            switch (questionType)
            {
                case IAPDeclareCommentQuestions.CommentCode:

                    questionTitle   = "Comment Code";
                    questionPrompt  = "Please choose a Comment Code";

                    answer          = new QuestionItem((int)questionType, 
                                                       questionPrompt, 
                                                       QuestionTypes.StandaloneMenu);
                    // The menu options are built from the model's comment codes at the moment of
                    // asking. With no model loaded, the menu is empty.
                    list            = GetCommentCodes();
                    break;
                case IAPDeclareCommentQuestions.Description:

                    questionTitle   = "Description";
                    questionPrompt  = "Please type Description";
                    answer          = new QuestionItem((int)questionType, 
                                                       questionPrompt, 
                                                       QuestionTypes.Text);
                    // Typed descriptions are limited to 256 characters through the tag's
                    // MaxTextLength.
                    maxTextLength   = 256;
                    break;                
            }

            // A question type with no case leaves answer null, so nothing is asked.
            if (answer != null)
            {
                QuestionTag tag = new QuestionTag(answer);
                tag.QuestionTitle = questionTitle;
                tag.AdditionalValidationRequired = additionalValidation;
                tag.StandaloneQuestionList = list;
                tag.HideDecimalPoint = hideDecimalPoint;
                tag.MaxTextLength = maxTextLength;

                var qm = MelbeMex.Transport.Mobile.Logistics.Utilities.ServiceContainer.Resolve<QuestionsViewModel>();
                // Results are not returned here: they arrive later through SingleQuestionAnswered
                // and land in this object's properties.
                qm.AnswerSingleQuestion(tag, SingleQuestionAnswered);
            }
        }

        private void SingleQuestionAnswered(Answer questionAnswer)
        {
            // The question id comes back from the QuestionItem created in AskSingleQuestion, so
            // casting it back to the enum selects the matching case.
            switch ((IAPDeclareCommentQuestions)questionAnswer.QuestionId)
            {
                case IAPDeclareCommentQuestions.CommentCode:
                    // The answer is parsed as an integer and matched against the model's comment
                    // codes, and both code and description are taken from the first equal entry.
                    // Parse throws on non-numeric text, First throws when no entry matches, and a
                    // null model throws on CommentCodes.
                    var commentCode = Int32.Parse(questionAnswer.QuestionAnswer);
                    var commentCodeItem = _IAPModel.CommentCodes.First(vc => vc.CommentCode == commentCode);
                    CommentCode = commentCodeItem.CommentCode;
                    CommentCodeDescription = commentCodeItem.CommentDescription;
                    break;
                case IAPDeclareCommentQuestions.Description:
                    // The typed description is stored as given, replacing any earlier text.
                    CommentCodeText = questionAnswer.QuestionAnswer;
                    break;
            }
        }

        private void InitialiseIAPModel(IAPModel model)
        {
            // Only the Running state keeps a model. Stopped, or any other state, nulls all three
            // fields, so later comment-code lookups have no source.
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                _currentProfile = _logisticsViewModel.Logistics.CurrentProfile;
                _statusModel = _logisticsViewModel.Logistics.StatusModel;
                _IAPModel = model;
            }
            else
            {
                _currentProfile = null;
                _statusModel = null;
                _IAPModel = null;
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            _log.DebugFormat("LogisticsViewModelPropertyChanged {0}", args.PropertyName);

            switch (args.PropertyName)
            {
                case "CurrentLogisticsState":
                        // Only Running and Stopped trigger a reload; other states leave the
                        // current model in place.
                        if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running
                            || _logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Stopped)
                        {
                            InitialiseIAPModel(_logisticsViewModel.Logistics.IAPModel as IAPModel);
                        }
                    break;
            }
        }

        /// <summary>
        /// Each comment code becomes a menu item pairing its number with its description. If the
        /// model is null or enumeration throws, the catch returns whatever was added so far,
        /// possibly an empty list.
        /// </summary>
        private QuestionList GetCommentCodes()
        {
            var list = new QuestionList();
            try
            {
                foreach (var vehicleCode in _IAPModel.CommentCodes)
                {
                    list.ListItems.Add(new ListItem(vehicleCode.CommentCode, vehicleCode.CommentDescription));
                }
                return list;
            }
            catch
            {
                return list;
            }
        }
    }
}
