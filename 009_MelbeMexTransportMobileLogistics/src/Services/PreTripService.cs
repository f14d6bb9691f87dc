/*
 * Manages one checklist, either pre-trip or post-trip, for the current profile. The checklist is
 * either a plain question list or a trip template, and it arrives through events on the "Mcc"
 * comms data handler. Each change rebuilds the empty answer set and records the active list and
 * template ids in SQLite. Answers are sent back through the same comms service. Submitted template
 * answers from pre-trip mode are also converted into readable cached records and stored for a
 * profile-configurable number of days. Initialise must run before Run, because the pre-trip flag
 * it reads picks the events Run subscribes to. Run also supplies the list model that the loading
 * and conversion code depends on.
 */
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.ShellApi;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using MelbeMex.Transport.GenericProtocol.Logistics.IncidentReport;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
	/// <summary>
	/// One instance serves either pre-trip or post-trip, as chosen by the config flag. Enumerating
	/// it yields its providers, not questions or answers.
	/// </summary>
	public class PreTripService : IService, IDisposable, IVersion, IEnumerable, IPreTripService, IRunnable
	{
		log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PreTripService));
		/// <summary>
		/// Default name, replaced by the name passed to Initialise.
		/// </summary>
		string _name = "PreTrip";
		/// <summary>
		/// Owned by this service: Dispose disposes each non-null provider and then sets the
		/// collection to null.
		/// </summary>
		ProviderCollection _providers = new ProviderCollection();

		/// <summary>
		/// Active plain question list. OnTripQuestionsChanged sets it and clears TripTemplate, and
		/// OnTripTemplateChanged does the reverse.
		/// </summary>
		QuestionList _questionList;
		/// <summary>
		/// Persisted row that records which list and template are active. SavePreTripToFile creates
		/// it lazily and LoadPreTripFromFile reloads it. Its Id decides whether a save updates or
		/// inserts.
		/// </summary>
		PreTripData _data;
		/// <summary>
		/// Answers for a plain question list. ResetAnswers makes this non-null only when a question
		/// list is active and no template is. Whether it is null decides which send path is taken.
		/// </summary>
		AnsweredQuestions _answers;
		/// <summary>
		/// True for pre-trip, false for post-trip. It selects the comms events Run subscribes to,
		/// filters the saved rows, and is sent along with the answers.
		/// </summary>
		bool _preTrip;

        /// <summary>
        /// In-memory copy of the submitted template answers for this profile and mode, trimmed to
        /// entries newer than _daysToKeepPretrip days.
        /// </summary>
        readonly List<CachedTripTemplateAnswer> _cachedTripAnswers = new List<CachedTripTemplateAnswer>();

        /// <summary>
        /// Retention window in days. It stays 7 until ProfileUpdated reads the profile override.
        /// </summary>
        int _daysToKeepPretrip = 7;

		/// <summary>
		/// Set in Run. The Convert overloads and LoadPreTripFromFile call it, so they need Run to
		/// have happened first.
		/// </summary>
		ListModel _listModel;
		/// <summary>
		/// Fetched at the end of Run and possibly null, so every trailer lookup uses
		/// null-conditional access.
		/// </summary>
		SafeJourneyModel safeJourneyModel;

		public string Name 
		{ 
			get { return _name; }
		}


		public void AddProvider( IProvider provider )
		{
			_providers.Add( provider );
		}

		/// <summary>
		/// Must precede Run. It reads the "PreTrip" flag, defaulting to true, which decides whether
		/// this instance handles pre-trip or post-trip lists.
		/// </summary>
		public void Initialise( string name, IConfigSection configSection )
		{
			_name = name;
			_questionList = null;

            _preTrip = configSection["PreTrip", true];
		}

		/// <summary>
		/// Disposes each provider, skipping null entries, and then drops the collection.
		/// </summary>
		public void Dispose()
		{
			if ( _providers != null )
			{
				foreach ( IProvider provider in _providers )
				{
					if ( provider != null )
					{
						provider.Dispose();
					}
				}
			}
			_providers = null;
		}

		/// <summary>
		/// Raised by SendAnswers before encoding and sending start.
		/// </summary>
		public event QuestionsAnswered OnQuestionsAnswered;
		/// <summary>
		/// Raised by QuestionsAnsweredIncorrectly after the answers have been sent.
		/// </summary>
		public event QuestionsAnswered OnQuestionAnsweredIncorrectly;
		/// <summary>
		/// Raised with the pre-trip flag whenever an incoming list or template replaces the current
		/// one.
		/// </summary>
		public event QuestionsChanged OnQuestionsChanged;


		public bool IsPreTrip
		{
			get {return _preTrip; }
		}

		/// <summary>
		/// True when there is something to answer: a template with items, or a question list that
		/// has items or requires a signature. The template is checked first, so an empty template
		/// falls through to the question list.
		/// </summary>
		public bool IsPreTripQuestions
		{
			get
			{
				if (TripTemplate != null && TripTemplate.ListItems.Count > 0)
				{
					return true;
				}

				if (_questionList != null)
				{
					if (_questionList.ListItems.Count > 0 || _questionList.SignatureRequired)
					{
						return true;
					}
				}
				return false;
			}
		}

        public QuestionList Questions
		{
			get {return _questionList; }
		}

        public AnsweredQuestions Answers
		{
			get {return _answers; }
	    }

        /// <summary>
        /// Sends whatever has been answered so far, synchronously on the caller's thread, and then
        /// raises OnQuestionAnsweredIncorrectly. A non-null _answers means a plain list is active;
        /// otherwise the template answers are sent.
        /// </summary>
        public void QuestionsAnsweredIncorrectly()
        {
            if (_answers != null)
            {
                EncodeAndSendAnswers();
            }
            else
            {
                EncodeAndSendTripAnswers();
            }


            if (OnQuestionAnsweredIncorrectly != null)
            {
                OnQuestionAnsweredIncorrectly();
            }
        }

		/// <summary>
		/// Listeners are notified first. Encoding and sending then run on a thread-pool task, so
		/// the caller returns without waiting. The task checks _answers only when it starts
		/// running.
		/// </summary>
		public void SendAnswers()
		{
			if (OnQuestionsAnswered != null)
			{
				OnQuestionsAnswered();
			}

			Task.Factory.StartNew(()=>
			{
			    if (_answers != null)
			    {
			        EncodeAndSendAnswers();
			    }
			    else
			    {
			        EncodeAndSendTripAnswers();
			    }
			});
		}

        /// <summary>
        /// One answer per template item, built by ResetAnswers in template order. It is null when
        /// no template is active.
        /// </summary>
        public List<TripTemplateItemAnswer> TripTemplateAnswers { get; private set; }

        /// <summary>
        /// Major.Minor of this assembly's version, for example "2.5" for assembly version 2.5.1.0.
        /// </summary>
        public string VersionNumber
		{
			get {return String.Format("{0}.{1}", MajorNumber, MinorNumber); }
		}

		public int MajorNumber
		{
			get {return GetType().Assembly.GetName().Version.Major; }
		}
		
		public int MinorNumber
		{
			get {return GetType().Assembly.GetName().Version.Minor; }
		}

		/// <summary>
		/// Creation time of the assembly file on disk.
		/// </summary>
		public DateTime Date
		{
			get {return new FileInfo(GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; }
		}

        public List<CachedTripTemplateAnswer> CachedTripAnswers
        {
            get { return _cachedTripAnswers; }
        }

		public IEnumerator GetEnumerator()
		{
			return _providers.GetEnumerator();
		}

        /// <summary>
        /// Handles the comms list event for pre-trip or post-trip and ignores any payload that is
        /// not a QuestionList.
        /// </summary>
        private void OnTripQuestionsChanged(object data)
        {
            if (data is QuestionList)
            {
                _log.Debug("OnTripQuestionsChanged");

                QuestionList questions = (QuestionList)data;

                // A null payload fails the type check above, so questions is never null here. This
                // branch only separates out a missing Id.
                if (questions != null && questions.Id != null)
                {
                    _log.DebugFormat("Question ID {0} Version {1}", questions.Id.Id, questions.Id.Version);
                }
                else
                {
                    _log.Debug("questions == null");
                }

                if (questions.ListItems != null)
                {
                    _log.DebugFormat("questions.ListItems.Count = {0}", questions.ListItems.Count);
                }
                else
                {
                    _log.Debug("questions.ListItems == null");
                }

                // The list is replaced when a template is active (switching kinds), when no list
                // is held yet, or when the id or version differs. For example, holding list 12
                // version 3, an incoming 12 version 4 replaces it. An incoming 12 version 3 with
                // no template leaves the in-progress answers untouched.
                if (TripTemplate != null || _questionList == null || _questionList.Id.Id != questions.Id.Id || _questionList.Id.Version != questions.Id.Version)
                {

                    _questionList = questions;
                    TripTemplate = null;

                    // ResetAnswers must follow the swap so that it builds answers for the new list
                    // and discards those for the old one. SavePreTripToFile then records the new
                    // ids.
                    ResetAnswers();
                    SavePreTripToFile();

                    if (OnQuestionsChanged != null)
                    {
                        OnQuestionsChanged(_preTrip);
                    }
                }
            }
        }

	    /// <summary>
	    /// Handles the list model's query about whether a list is still referenced. It never clears
	    /// a true already set by another handler; it only sets true when the id matches the active
	    /// question list or template.
	    /// </summary>
	    private void listModel_CheckListBeingUsed(ListId listId, ref bool isBeingUsed)
	    {
	        if (isBeingUsed)
	        {
	            return;
	        }

	        if (_questionList != null && _questionList.Id.Equals(listId))
	        {
	            isBeingUsed = true;
	            return;
	        }

	        if (TripTemplate != null)
	        {
                if (TripTemplate.Id.Equals(listId))
                {
                    isBeingUsed = true;
                }                
	        }
	    }

	    /// <summary>
	    /// Active trip template; each of its items gets one answer slot from ResetAnswers.
	    /// </summary>
	    public List TripTemplate { get; private set; }

		/// <summary>
		/// The template wins over the question list. With a template, each item gets a fresh
		/// TripTemplateItemAnswer and there are no plain answers. With only a question list, there
		/// is an empty AnsweredQuestions tagged with its id. With neither, both are cleared.
		/// Because the send paths branch on whether _answers is null, this method is where that
		/// choice is made.
		/// </summary>
		public void ResetAnswers()
        {
			if (TripTemplate != null)
			{
				_answers = null;

				TripTemplateAnswers = new List<TripTemplateItemAnswer>();
				foreach (TripTemplateItem templateItem in TripTemplate.ListItems)
				{
					TripTemplateAnswers.Add(new TripTemplateItemAnswer(templateItem));
				}
			}
			else if (_questionList != null)
			{
				_answers = new AnsweredQuestions();
				_answers.QuestionListId = _questionList.Id;

                TripTemplateAnswers = null;
			}
			else
			{
				_answers = null;
                TripTemplateAnswers = null;
            }
        }

        /// <summary>
        /// Returns the first problem as a message, or null when everything is complete. Questions
        /// are walked in order. For each answer with conditional sub-answers, the check recurses
        /// into the follow-up list. The signature is checked only after every question, nested ones
        /// included, has passed.
        /// </summary>
        private string CheckQuestionsAnswered(QuestionList questions, AnsweredQuestions answers)
        {
			// Check Questions Answered

				foreach (QuestionItem question in questions)
				{
                    Answer answer = answers.GetAnswer(question.ItemId);

				// If it is a mandatory answer then make sure it has been answered
				if (question.IsMandatory)
				{
					// If it is a photo make sure it has been taken
					if (question.QuestionType == QuestionTypes.Photo)
					{
                        // A mandatory photo question counts as answered only when it has non-empty
                        // photo bytes; any text answer is ignored.
                        if (answer == null || answer.Photo == null || answer.Photo.Length == 0)
						{
							return String.Format("You have not taken a photo for question '{0}'", question.Name);
						}
					}

					// Otherwise ensure an answer has been given
					if (question.QuestionType != QuestionTypes.Photo)
					{
                        if (answer == null || answer.QuestionAnswer == null || answer.QuestionAnswer.Length == 0)
						{
							return String.Format("You have not answered question '{0}'", question.Name);
						}
					}
				}

                // The follow-up list is fetched locally without download. If it is not found as a
                // QuestionList, its nested answers are not checked.
                if (answer != null && answer.ConditionalAnsweredQuestions != null)
                {
                    // Did we answer yes
                    ListId conditionalListId = question.NoQuestionList;
                    // Only an exact "Y" selects the yes branch; any other text, including "Yes" or
                    // "y", selects NoQuestionList.
                    if (answer.QuestionAnswer.Equals("Y"))
                    {
                        conditionalListId = question.YesQuestionList;
                    }

                    var list = _listModel.GetListNoDownload(conditionalListId);

                    QuestionList conditionalQuestions = list as QuestionList;
                    if (conditionalQuestions != null)
                    {
                        string retStr = CheckQuestionsAnswered(conditionalQuestions, answer.ConditionalAnsweredQuestions);
                        if (retStr != null)
                        {
                            return retStr;
                        }
                    }
                }
            }

			if (questions.SignatureRequired)
			{
					if (answers.Signature == null || answers.Signature.Length == 0)
					{
						return "You have not added your signature";
					}
			}
            
			return null;
		}

        /// <summary>
        /// Template counterpart of OnTripQuestionsChanged. Non-List payloads are ignored. A
        /// template replaces the current state when a question list is active, when none is held,
        /// or when its id or version differs.
        /// </summary>
        private void OnTripTemplateChanged(object data)
        {
            if (data is List)
            {
                _log.Debug("OnTripTemplateChanged");

                List template = (List)data;

                if (template != null && template.Id != null)
                {
                    _log.DebugFormat("template ID {0} Version {1}", template.Id.Id, template.Id.Version);
                }
                else
                {
                    _log.Debug("template == null");
                }

                if (template.ListItems != null)
                {
                    _log.DebugFormat("template.ListItems.Count = {0}", template.ListItems.Count);
                }
                else
                {
                    _log.Debug("template.ListItems == null");
                }

                if (_questionList != null || TripTemplate == null || TripTemplate.Id.Id != template.Id.Id || TripTemplate.Id.Version != template.Id.Version)
                {

                    // Clearing _questionList before ResetAnswers makes sure the answers are
                    // rebuilt from the template items.
                    TripTemplate = template;
                    _questionList = null;

                    ResetAnswers();
                    SavePreTripToFile();

                    if (OnQuestionsChanged != null)
                    {
                        OnQuestionsChanged(_preTrip);
                    }
                }
            }
        }

		/// <summary>
		/// Signatures are encoded before sending. Afterwards the answers are cleared, so the same
		/// AnsweredQuestions instance, still tagged with its list id, collects the next trip.
		/// </summary>
		private void EncodeAndSendAnswers()
		{
			_answers.EncodeSignatures();
			(ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler.SendTripAnswers(_answers, _preTrip);
			_answers.ClearAnswers();
		}

        /// <summary>
        /// Pre-trip template answers are cached locally before being sent; post-trip ones are only
        /// sent. After sending, ResetAnswers replaces the list with fresh empty answers for each
        /// item.
        /// </summary>
        private void EncodeAndSendTripAnswers()
        {
            if (_preTrip)
            {
                // Runs before signature encoding and before ResetAnswers replaces
                // TripTemplateAnswers, so the cached snapshot holds this trip's answers.
                SaveTripAnswers();
            }

			foreach (var answer in TripTemplateAnswers)
			{
				answer.EncodeSignatures();
			}

			(ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler.SendTripTemplateAnswers(TripTemplateAnswers, _preTrip);
			ResetAnswers();
        }

        /// <summary>
        /// Converts each item answer into a serializable cached record keyed by template item id
        /// and type. Only the part that matches the item type is filled; for example, a Questions
        /// item carries QuestionAnswers and no Inspection. The resulting list is then stored by
        /// SaveTripAnswersDatabase.
        /// </summary>
        private void SaveTripAnswers()
        {
            List<CachedTripTemplateItemAnswer> cached = new List<CachedTripTemplateItemAnswer>();

            foreach (var qTempItem in TripTemplateAnswers)
            {
                // The matching template item is looked up only to supply the incident question
                // text below.
                IListItem item = TripTemplate.ListItems.FirstOrDefault(n => n.ItemId == qTempItem.TemplateItemId);
                var tva = new CachedTripTemplateItemAnswer
                {
                    TemplateItemId = qTempItem.TemplateItemId,
                    ItemType = qTempItem.ItemType,
                    Signature = qTempItem.Signature,
                };

                switch (qTempItem.ItemType)
                {
                    case TripTemplateTypes.Questions:
                        tva.QuestionAnswers = Convert(qTempItem.QuestionAnswers);
                        break;
                    case TripTemplateTypes.Association:
                        tva.Association = Convert(qTempItem.Association);
                        break;
                    case TripTemplateTypes.Inspection:
                        tva.Inspection = Convert(qTempItem.Inspection);
                        break;
                    case TripTemplateTypes.Signature:
                        if (qTempItem?.Signature != null)
                        {
                            // For Signature items, the shared array reference set above is
                            // replaced by a copy, so later changes to the source bytes do not
                            // reach the cache.
                            tva.Signature = (byte[])qTempItem.Signature.Clone();
                        }
                        break;
                    case TripTemplateTypes.Incident:
                        tva.Incident = Convert(qTempItem.Incident);
                        // Convert for incidents never returns null, so the question text is set
                        // even when the item had no incident.
                        tva.Incident.IncidentQuestion = item.Name;
                        if (qTempItem.IncidentYesAnswer.HasValue)
                        {
                            // A nullable answer: IncidentAnswer stays unset when no yes/no choice
                            // was made.
                            tva.Incident.IncidentAnswer = qTempItem.IncidentYesAnswer.Value ? "Yes" : "No";
                        }
                        break;
                }
                cached.Add(tva);
            }

            SaveTripAnswersDatabase(cached);
        }

	    /// <summary>
	    /// Adds the trip to the in-memory cache first. It then inserts the parent row and stores
	    /// each item answer as a DataContract-serialized blob row linked to that parent's Id. Any
	    /// exception is logged and swallowed. That leaves the in-memory entry in place, possibly
	    /// with only some rows written.
	    /// </summary>
	    public async Task SaveTripAnswersDatabase(List<CachedTripTemplateItemAnswer> cached)
		{
	        try
	        {
	            int profileId =
	                ((CurrentProfileService) ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

	            // The login service or provider may be absent; then DriverID falls back to 0 and
	            // DriverName is null.
	            var driverInfo = (ServicesList.Instance["LoginService"] as LoginService)?["MccLoginProvider"] as IDriverInfoProvider;

	            CachedTripTemplateAnswer tta = new CachedTripTemplateAnswer
	            {
	                Answers = new List<CachedTripTemplateItemAnswer>(cached),
                    ProfileId = profileId,
                    Timestamp = DateTime.UtcNow,
	                DriverID = driverInfo?.GetDriverInfo()?.DriverId ?? 0,
	                DriverName = driverInfo?.GetDriverInfo()?.DriverName,
	                PreTrip = _preTrip
                };

	            _cachedTripAnswers.Add(tta);


	            SQLiteAsyncConnection conn = Database.GetConnection();

	            await conn.InsertAsync(tta);
	            // Read after the insert so that each item row can carry the parent's Id.
	            // LoadPreTripFromFile later finds the item rows by this value.
	            int tripTemplateAnswerId = tta.Id;

	            int index = 1;

	            DataContractSerializer serializer = new DataContractSerializer(typeof(CachedTripTemplateItemAnswer));

	            foreach (CachedTripTemplateItemAnswer ttia in cached)
	            {
	                byte[] data = null;
	                // Index is assigned before serialization so that it is stored inside each
	                // blob. For example, three items get 1, 2 and 3 in list order.
	                ttia.Index = index;
	                using (MemoryStream ms = new MemoryStream())
	                {
	                    serializer.WriteObject(ms, ttia);
	                    data = ms.ToArray();
	                }

	                var row = new CachedTripTemplateItemAnswerRow()
	                {
	                    ProfileId = profileId,
	                    TripTemplateAnswerId = tripTemplateAnswerId,
	                    Data = data
	                };
	                index++;
	                await conn.InsertAsync(row);

	            }
	        }
	        catch (Exception e)
	        {
	            _log.Error(e.Message, e);
	        }
		}

        /// <summary>
        /// Null in gives null out. Asset and defect-type names come only from the display
        /// subclasses, so plain objects give an empty asset name and null defect-type names. Only
        /// failed display items carry a defect. A new defect, with its answers and comment, takes
        /// precedence over an existing one, which keeps only its note.
        /// </summary>
        private CachedInspection Convert(Inspection inspection)
        {
            if (inspection == null)
            {
                return null;
            }

            CachedInspection ci = new CachedInspection()
            {
                InspectedItems = new List<CachedInspectionItem>(),
                InspectedAssetName = (inspection as InspectionDisplay)?.SelectedAsset?.Name ?? string.Empty,
                InspectedAssetUniqueKey = inspection.InspectedAssetUniqueKey,
                InspectedFleetId = inspection.InspectedFleetId,
                InspectedVehicleId = inspection.InspectedVehicleId

            };

            foreach (InspectionItem inspItem in inspection.InspectedItems)
            {
                InspectionDisplayItem inspDisp = inspItem as InspectionDisplayItem;
                
                CachedInspectionItem cii = new CachedInspectionItem()
                {
                    DefectTypeItemId = inspItem.DefectTypeItemId,
                    DefectTypeName = inspDisp?.DefectTypeName,
                    Result = inspItem.InspectionResults
                };

                if (inspDisp != null && inspDisp.InspectionResults == InspectionResults.Failed)
                {

                    if ( inspDisp.NewDefect != null)
                    {
                        CachedDefect defect = new CachedDefect();
                        defect.DefectType = inspDisp.DefectTypeName;
                        defect.Answers = Convert(inspDisp.NewDefect.Answers);
                        defect.DefectNotes = inspDisp.NewDefect.Comment;
                        cii.Defect = defect;

                    }
                    else if (inspDisp.ExistingDefect != null)
                    {
                        CachedDefect defect = new CachedDefect();
                        defect.DefectType = inspDisp.DefectTypeName;
                        defect.Answers = null;
                        defect.DefectNotes = inspDisp.ExistingDefectNote;
                        cii.Defect = defect;
                    }
                }

                ci.InspectedItems.Add(cii);
            }

            return ci;
        }
        /// <summary>
        /// Resolves a display name while caching. Asset associations (AssetUniqueId &gt; 0) are
        /// matched by unique key in the asset list. Other associations are matched to a trailer by
        /// slave vehicle id from the safe-journey model. A missing asset gives an empty string, and
        /// a missing trailer gives null.
        /// </summary>
        private CachedAssociation Convert(Association association)
        {
            if (association == null)
            {
                return null;
            }

            string assetName = string.Empty;
            if (association.AssetUniqueId > 0)
            {
                assetName = _listModel.GetListNoDownload(new ListId(association.AssetListId, -1)).ListItems.FirstOrDefault(n => n.UniqueKey == association.AssetUniqueId)?.Name ?? string.Empty;
            }
            else if (safeJourneyModel?.Trailers != null)
            {
                assetName = safeJourneyModel.Trailers.FirstOrDefault(n => n.VehicleID == association.SlaveVehicleId)?.Name;
            }
            CachedAssociation ca = new CachedAssociation()
            {
                AssociationType = association.AssociationType,
                AssetListId = association.AssetListId,
                AssetUniqueId = association.AssetUniqueId,
                SlaveVehicleId = association.SlaveVehicleId,
                AssetDisplayName = assetName
            };

            return ca;
        }
        /// <summary>
        /// Turns raw answers into readable text. YesNo "Y" and "N" become "Yes" and "No", and
        /// DropDown item ids become the chosen item's name. Repeated answers to a multi-select
        /// question merge into one entry: two answers naming "Oil" and "Tyres" become "Oil\nTyres".
        /// Conditional sub-answers are converted recursively.
        /// </summary>
        private CachedAnsweredQuestions Convert(AnsweredQuestions answeredQuestion)
        {

            if (answeredQuestion == null)
            {
                return null;
            }
            CachedAnsweredQuestions caq = new CachedAnsweredQuestions
            {
                QuestionListId = answeredQuestion.QuestionListId.Id,
                QuestionListVersion = answeredQuestion.QuestionListId.Version,
                Signature = answeredQuestion.Signature,
                Answers = new List<CachedAnswer>()
            };

            // Supplies question names and types. An answer whose id is missing from this list gets
            // a null question name and the Unknown type, so its text passes through unchanged.
            QuestionList ql = _listModel.GetListNoDownload(answeredQuestion.QuestionListId) as QuestionList;

	        foreach (var answer in answeredQuestion.Answers)
            {
		        string qAnswer = answer.QuestionAnswer;

		        var ai = ql.ListItems.FirstOrDefault(n => n.ItemId == answer.QuestionId) as QuestionItem;

		        var qType = ai?.QuestionType ?? QuestionTypes.Unknown;
                if (qType == QuestionTypes.YesNo)
                {
                    if (qAnswer == "Y")
                    {
                        qAnswer = "Yes";
                    }
                    else if (qAnswer == "N")
                    {
                        qAnswer = "No";
                    }
                }

                if (qType == QuestionTypes.DropDown)
                {
                    try
                    {
                        // Non-numeric text makes ToInt32 throw; the catch below keeps the raw
                        // answer text. Likewise, an id with no matching item keeps the number as
                        // text.
                        int listItemID = System.Convert.ToInt32(qAnswer);

                        var ilist = _listModel.GetListNoDownload(ai.ListId);
                        if (ilist != null)
                        {
                            var item = ilist.ListItems.FirstOrDefault(n => n.ItemId == listItemID);
                            if ( item != null)
                            {
                                qAnswer = item.Name;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // swallow exception
                    }
                }

                var existing =
		            caq.Answers.FirstOrDefault(n => n.QuestionId == answer.QuestionId);

                // Merging happens only when an entry for this question already exists and its
                // metadata says multi-select. Otherwise a second, separate entry is added.
                if (existing != null && ai?.MultiSelect == true)
                {
                    existing.QuestionAnswer = string.Format("{0}\n{1}", existing.QuestionAnswer, qAnswer);
                }
                else
                {
                    CachedAnswer ca = new CachedAnswer
                    {
                        QuestionAnswer = qAnswer,
                        QuestionId = answer.QuestionId,
                        Question = ai?.Name,
				        QuestionType = qType
			        };
			        
			        if (qType == QuestionTypes.Photo)
			        {
				        // Photo bytes are copied only for photo questions; other types drop any
				        // photo data.
				        ca.Photo = (byte[]) answer.Photo?.Clone();
			        }

			        ca.ConditionalAnsweredQuestions = Convert(answer.ConditionalAnsweredQuestions);

			        caq.Answers.Add(ca);
		        }
            }

            return caq;
        }

        /// <summary>
        /// Always returns an object, which stays empty when incident is null. The asset name comes
        /// from one of three sources. A positive AssetListItemId picks a trackable asset item.
        /// Otherwise, VehicleId 0 means the prime mover, named by the profile or "Prime Mover". Any
        /// other vehicle is a trailer matched on fleet and vehicle id, and its name stays null when
        /// none is found.
        /// </summary>
        private CachedIncident Convert(UnitCreatedIncident incident)
        {
            CachedIncident ci = new CachedIncident();

            if (incident != null)
            {
                CurrentProfileService profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
                ci.Answers = Convert(incident.Answers);
                ci.Description = incident.Description;
                ci.TemplateListItemId = incident.TemplateListItemId;

                ListId listId = new ListId(profile.IncidentTemplateListId, -1);
                var list = _listModel.GetListNoDownload(listId);
                // The incident type name is taken from the profile's incident template list by
                // template item id.
                ci.IncidentType = list.ListItems.FirstOrDefault(n => n.ItemId == incident.TemplateListItemId)?.Name;

                if (incident.AssetListItemId > 0)
                {
                    ci.Asset = _listModel.GetTrackableAssetListsByType()
                                                .SelectMany(n => n.Value)
                                                .SelectMany(n => n.ListItems)
                                                .FirstOrDefault(n => n.ItemId == incident.AssetListItemId)?.Name ?? string.Empty;
                }
                else if (incident.VehicleId == 0)
                {
                    string vehicle = profile?.VehicleDisplayName ?? "Prime Mover";
                    ci.Asset = vehicle;
                }
                else
                {
                    var trailers = safeJourneyModel?.Trailers;
                    if (trailers != null)
                    {
                        var trailer = trailers.FirstOrDefault(n =>
                            n.FleetID == incident.FleetId && n.VehicleID == incident.VehicleId);
                        ci.Asset = trailer?.Name;
                    }
                }
            }
            return ci;
        }

        /// <summary>
        /// Restores state for the current profile and mode. The first matching PreTripData row
        /// supplies the question list and, when its id is positive, the template, both resolved
        /// from local lists only. Both can be restored together, and ResetAnswers then prefers the
        /// template. Cached submissions within the retention window are deserialized into memory;
        /// older ones are deleted along with their item rows.
        /// </summary>
        private async Task LoadPreTripFromFile()
		{
	        int profileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
			SQLiteAsyncConnection conn = Database.GetConnection();

            List<PreTripData> list = await conn.Table<PreTripData>().Where(c => c.ProfileId == profileId && c.IsPreTrip == _preTrip).ToListAsync();
			if (list.Count > 0)
			{
				_data = list[0];
			    _questionList =
			        _listModel.GetListNoDownload(new ListId(_data.QuestionListId, _data.QuestionListVersion)) as
			            QuestionList;

			    // SavePreTripToFile writes -1 when no template is active, so any non-positive id
			    // means none.
			    if (_data.TripTemplateId > 0)
				{
					TripTemplate = _listModel.GetListNoDownload(new ListId(_data.TripTemplateId, _data.TripTemplateVersion)) as List;
				}
				else
				{
					TripTemplate = null;
				}
			}
			else
			{
				_data = null;
				_questionList = null;
				TripTemplate = null;
			}

			ResetAnswers();

			List<CachedTripTemplateAnswer> cachedList = await conn.Table<CachedTripTemplateAnswer>().Where(c => c.ProfileId == profileId).ToListAsync();
		    // The in-memory cache is rebuilt from the database, which replaces anything added
		    // earlier in memory.
		    _cachedTripAnswers.Clear();
			if (cachedList?.Count > 0)
			{
				DataContractSerializer serializer = new DataContractSerializer(typeof(CachedTripTemplateItemAnswer));
                // With the default of 7 days, anything stamped more than seven days before now
                // (UTC) is treated as old.
                DateTime allowedTime = DateTime.UtcNow.AddDays(-1*_daysToKeepPretrip);
                
                // Rows of the other mode are neither loaded nor deleted here.
                var filtered = cachedList.Where(n => n.Timestamp >= allowedTime && n.PreTrip == _preTrip);
                foreach (CachedTripTemplateAnswer dt in filtered)
                {
                    dt.Answers = new List<CachedTripTemplateItemAnswer>();
                    var ttias = await conn.Table<CachedTripTemplateItemAnswerRow>().Where(n => n.ProfileId == profileId && n.TripTemplateAnswerId == dt.Id).ToListAsync();

                    foreach (CachedTripTemplateItemAnswerRow ttiar in ttias)
                    {
                        using (MemoryStream ms = new MemoryStream(ttiar.Data))
                        {
                            try
                            {
                                // A blob that fails to deserialize is logged and skipped, and the
                                // rest of that trip still loads.
                                var ttia = serializer.ReadObject(ms) as CachedTripTemplateItemAnswer;
                                dt.Answers.Add(ttia);
                            }
                            catch (Exception e)
                            {
                                _log.Error(e.Message, e);
                            }
                        }
                    }
                    _cachedTripAnswers.Add(dt);
                }

                var oldTrips =
                    cachedList.Where(n => n.Timestamp < allowedTime && n.PreTrip == _preTrip);

                foreach (CachedTripTemplateAnswer dt in oldTrips)
                {
                    var ttias = await conn.Table<CachedTripTemplateItemAnswerRow>().Where(n => n.ProfileId == profileId && n.TripTemplateAnswerId == dt.Id).ToListAsync();

                    foreach (var ttia in ttias)
                    {
                        // Item rows are deleted one at a time with a short pause between deletes,
                        // and the parent row goes last.
                        await conn.DeleteAsync(ttia);
                        await Task.Delay(50);
                    }

                    await conn.DeleteAsync(dt);
                }
            }
		}

		/// <summary>
		/// Records the active list and template ids and versions, with -1 for none. On the first
		/// save it creates the row, tagged with the profile and mode. It updates when the row has a
		/// positive Id and inserts otherwise. Neither write is awaited.
		/// </summary>
		private void SavePreTripToFile()
		{
			if (_data == null)
			{
				_data = new PreTripData();
			    _data.ProfileId = ((CurrentProfileService) ServicesList.Instance["CurrentProfile"]).CurrentProfileId;
				_data.IsPreTrip = _preTrip;
			}

			// Store the reference to the appropriate question list
			if (_questionList != null)
			{
				_data.QuestionListId = _questionList.Id.Id;
				_data.QuestionListVersion = _questionList.Id.Version;
			}
			else
			{
				_data.QuestionListId = -1;
				_data.QuestionListVersion = -1;
			}

			// Store the reference to the appropriate trip template
			if (TripTemplate != null)
			{
				_data.TripTemplateId = TripTemplate.Id.Id;
				_data.TripTemplateVersion = TripTemplate.Id.Version;
			}
			else
			{
				_data.TripTemplateId = -1;
				_data.TripTemplateVersion = -1;
			}
			if (_data.Id > 0)
			{
				Database.GetConnection().UpdateAsync(_data);
			}
			else
			{
				Database.GetConnection().InsertAsync(_data);
			}
		}

		/// <summary>
		/// Subscribes to the pre-trip or post-trip events according to _preTrip, so Initialise must
		/// have run first. ProfileUpdated runs before LoadPreTripFromFile, so the retention days
		/// are already set when old answers are pruned. The load is started without awaiting, and
		/// the safe-journey model is fetched after it starts.
		/// </summary>
		public void Run()
		{
			// Register to received messages
			InterfaceCommsService commsService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
			 if (_preTrip)
			 {
				 commsService.DataHandler.OnPreTrip += OnTripQuestionsChanged;
				 commsService.DataHandler.OnPreTripTemplate += OnTripTemplateChanged;
			 }
			 else
			 {
				 commsService.DataHandler.OnPostTrip += OnTripQuestionsChanged;
				 commsService.DataHandler.OnPostTripTemplate += OnTripTemplateChanged;
			 }
			ModelList modelList = (ServicesList.Instance["Models"] as ModelList);
			_listModel = (modelList.GetModel("Lists") as ListModel);
			_listModel.CheckListBeingUsed += listModel_CheckListBeingUsed;

			((CurrentProfileService) ServicesList.Instance["CurrentProfile"]).OnProfileConfigChanged+=ProfileUpdated;
			ProfileUpdated();
            LoadPreTripFromFile();
            safeJourneyModel = modelList.GetModel<SafeJourneyModel>("SafeJourney");
		}
        /// <summary>
        /// Re-reads the retention days (default 7) and drops in-memory cached submissions of this
        /// mode that are older than the window. Database rows are pruned only on the next load.
        /// </summary>
        private void ProfileUpdated()
        {
            CurrentProfileService profile = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
            _daysToKeepPretrip = profile.GetOverrideInt("PreTripHistoryNumOfDays", 7);
            DateTime allowedTime = DateTime.UtcNow.AddDays(-1 * _daysToKeepPretrip);
			CachedTripAnswers.RemoveAll(n =>n.Timestamp < allowedTime && n.PreTrip == _preTrip);


		}
	}
}
