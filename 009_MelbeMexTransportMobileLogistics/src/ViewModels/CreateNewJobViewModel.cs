/*
 * Runs a question-by-question flow that builds a new job, or adds a leg to the job currently
 * selected in the jobs view model, using the shared logistics view model and jobs model.
 * AskSingleQuestion builds one question and hands it to the questions view model. The answer comes
 * back through SingleQuestionAnswered, which stores the value in the matching draft property and,
 * for multi-step answers, sets QuestionToAsk to the follow-up question. Choosing a template resets
 * the draft and loads the lists that template points to. ValidateNewJobTemplate returns the first
 * missing value as a message, and CreateNewJob then sends the draft through the jobs model. The
 * jobs model reference is attached when the logistics state becomes Running and dropped when it
 * becomes Stopped, and the template list is rebuilt whenever the attached model reports template
 * changes.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Holds a single draft, a job or a leg, in instance fields shared by the question, answer and
    /// send methods, so each instance works on one draft at a time.
    /// </summary>
    public class CreateNewJobViewModel : ViewModelBase
    {
        /// <summary>
        /// Resolved once in the constructor; supplies the list model used for every list lookup and
        /// the state that decides whether a jobs model is attached.
        /// </summary>
        LogisticsViewModel _logisticsViewModel;
        /// <summary>
        /// Null until the logistics state is Running, and set back to null on Stopped through
        /// InitialiseModel; the template getter, CreateNewJob and the leg builders all need it
        /// attached.
        /// </summary>
        JobsModel _jobsModel;
        /// <summary>
        /// Item id that marks a customer typed in by the driver rather than picked from a list; it
        /// is the id of the "New Customer" list entry and of the AddressItem built by the name and
        /// address setters.
        /// </summary>
        int NEW_CUSTOMER_ID = -2;

        /// <summary>
        /// Built lazily on first read and replaced with a new list each time the attached jobs
        /// model raises OnJobTemplatesChanged.
        /// </summary>
        List<JobTemplateItem> _templates;
        public List<JobTemplateItem> JobTemplates
        {
            get
            {
                // The first read builds the list from the attached jobs model, so the jobs model
                // must be attached (logistics Running) by then.
                if(_templates == null)
                {
                    InitialiseJobTemplates(_jobsModel);
                }
                return _templates;
            }
        }

        JobTemplateItem _selectedJobTemplate;
        public JobTemplateItem SelectedJobTemplate
        {
            get { return _selectedJobTemplate; }
            set
            {
                // Stored before any check; assigning null keeps every other draft value as it was,
                // while any non-null template resets the whole draft below.
                _selectedJobTemplate = value;

                if (_selectedJobTemplate != null)
                {
                    // Maps the job type to the job field id looked up in the template by
                    // GetListFormJobTemplate: Delivery uses 1, Pickup 3 and Pallets 2; any other
                    // type keeps -1, which skips the lookup and leaves the placeholder customer
                    // list.
                    int listId = -1;
                    switch (_selectedJobTemplate.JobType)
                    {
                        case JobTypes.Delivery:
                            listId = 1;
                            break;
                        case JobTypes.Pickup:
                            listId = 3;
                            break;
                        case JobTypes.Pallets:
                            listId = 2;
                            break;
                    }

                    // Clearing the customer lets the name and address setters create a fresh
                    // typed-in customer; they ignore input while a list customer is held.
                    _newJobCustomer = null;
                    

                    NewJobTitle = string.Empty;
                    NewJobTitleList = null;

                    // Only a positive title list id loads a list; with a list the title question
                    // becomes a pick list, otherwise free text.
                    if (_selectedJobTemplate.GenericInfo.TitleListId.Id > 0)
                    {
                        // The as-cast gives null when the list model returns something other than
                        // a List, which leaves the title as a free-text answer.
                        NewJobTitleList = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(_selectedJobTemplate.GenericInfo.TitleListId) as List;
                    }

                    NewJobReference = string.Empty;
                    NewJobReferenceInt = 0;
                    NewJobDocketNumber = string.Empty;

                    // Placeholder with id (-1,-1) so NewJobCustomerList is never null after a
                    // template is chosen; the customer question and the non-pallet branch of
                    // CreateNewJob read it directly.
                    NewJobCustomerList = new List(ListTypes.CustomersList);
                    NewJobCustomerList.Id = new ListId(-1, -1);
                    if (listId >= 0)
                    {
                        var list = GetListFormJobTemplate(listId);
                        if (list != null)
                        {
                            NewJobCustomerList = list;
                        }
                    }

                    NewJobDivisionList = null;
                    NewJobDivision = null;

                    NewJobPalletsList = null;
                    _pallets = null;

                    // For pallet templates the pallets list comes from the template's first list
                    // id, regardless of JobFieldIds. A non-null pallets list makes validation
                    // demand at least one pickup item, and the fresh empty list collects the items
                    // added by AddPickupItem and PickupItemName answers.
                    if (_selectedJobTemplate.JobType == JobTypes.Pallets)
                    {
                        NewJobPalletsList = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(_selectedJobTemplate.ListIds[0]) as List;
                        _pallets = new List<PalletLoad>();

                        // A non-null division list makes a division answer required by
                        // ValidateNewJobTemplate and is what the Division question lists.
                        if(_selectedJobTemplate.PalletJobTemplateInfo.SelectDivision)
                        {
                            NewJobDivisionList = _jobsModel.Divisions;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the selected template without a null check, so call it only once a template is
        /// chosen; Delivery, Pickup and Pallets need a customer, while PalletsWithDelivery and the
        /// two template job types return false.
        /// </summary>
        public bool IsCustomerRequiredForJobTemplate
        {
            get
            {
                switch(_selectedJobTemplate.JobType)
                {
                    case JobTypes.Pallets:
                    case JobTypes.Pickup:
                    case JobTypes.Delivery:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public string NewJobTitle { get; set; }
        public List NewJobTitleList { get; set; }
        public string NewJobReference { get; set; }
        public int NewJobReferenceInt { get; set; }
        public string NewJobDocketNumber { get; set; }
        /// <summary>
        /// Chosen or typed-in customer, null when none yet; cleared on template change and when
        /// "New Customer" is picked, and used by CreateNewJob and every leg builder.
        /// </summary>
        AddressItem _newJobCustomer { get; set; }

        public string NewJobCustomerName
        {
            get
            {
                if(_newJobCustomer != null)
                {
                    return _newJobCustomer.Name;
                }
                return string.Empty;
            }
            set
            {
                // Three cases: a typed-in customer (id -2) is renamed; no customer creates a new
                // typed-in one with an empty address and raises NewCustomerChanged; a list
                // customer ignores the value. For example, picking "New Customer" then answering a
                // name creates item -2, and the later address answer edits that same item.
                if(_newJobCustomer != null && _newJobCustomer.ItemId == NEW_CUSTOMER_ID)
                {
                    _newJobCustomer.Name = value;
                }
                else if(_newJobCustomer == null)
                {
                    // The customer gets the sentinel id -2, the typed name and an empty address;
                    // the remaining arguments are fixed values.
                    _newJobCustomer = new AddressItem(NEW_CUSTOMER_ID, value, string.Empty, string.Empty, -1, -1, 0);
                    OnPropertyChanged("NewCustomerChanged");
                }
            }
        }

        public string NewJobCustomerAddress
        {
            get
            {
                if (_newJobCustomer != null)
                {
                    return _newJobCustomer.Address;
                }
                return string.Empty;
            }
            set
            {
                // Same three cases as the name setter; when the address comes first, the new
                // customer starts with an empty name.
                if (_newJobCustomer != null && _newJobCustomer.ItemId == NEW_CUSTOMER_ID)
                {
                    _newJobCustomer.Address = value;
                }
                else if(_newJobCustomer == null)
                {
                    _newJobCustomer = new AddressItem(NEW_CUSTOMER_ID, string.Empty, value, string.Empty, -1, -1, 0);
                    OnPropertyChanged("NewCustomerChanged");
                }
            }
        }

        /// <summary>
        /// True only for a typed-in customer; a list customer or no customer at all is read-only.
        /// </summary>
        public bool IsNewJobCustomerAddressEditable
        {
            get
            {
                if(_newJobCustomer != null && _newJobCustomer.ItemId == NEW_CUSTOMER_ID)
                {
                    return true;
                }
                return false;
            }
        }

        public List NewJobCustomerList { get; set; }
        public List NewJobDivisionList { get; set; }
        IListItem _newJobDivision;
        public IListItem NewJobDivision
        {
            get {
                return _newJobDivision;
            }
            set
            {
                _newJobDivision = value;
                // Unlike the other draft properties, the division raises a change notification
                // under its own name.
                OnPropertyChanged("NewJobDivision");
            }
        }
        public List NewJobPalletsList { get; set; }

        /// <summary>
        /// Null unless the selected template is Pallets; reset on every template change.
        /// </summary>
        List<PalletLoad> _pallets;
        PalletLoad _newJobPallet;
        public List<PalletLoad> NewJobPallets
        {
            get
            {
                return _pallets;
            }
        }

        /// <summary>
        /// Has no value until the setter runs, and reading Value of an empty nullable throws
        /// InvalidOperationException, so the ChooseLegType answer must come before any read.
        /// </summary>
        bool? _isNewLegPickup;
        public bool IsNewLegPickup
        {
            get
            {
                return _isNewLegPickup.Value;
            }
            // Setting the leg type also swaps in the matching pickup or delivery customer list of
            // the selected job. Job types other than Pallets, Delivery and PalletsWithDelivery, or a list
            // that cannot be loaded, get the empty (-1,-1) placeholder list.
            set
            {
                _isNewLegPickup = value;
                List list = null;
                // The job is taken from the jobs view model at the moment of setting; CreateNewLeg
                // later reads the same property, so the selection should not change in between.
                var selectedJob = ServiceContainer.Resolve<JobsViewModel>().SelectedJob;
                ListId listId = null;
                switch (selectedJob.Job.JobType)
                {
                    case JobTypes.Pallets:
                        var palletJob = selectedJob as ShellPalletJob;
                        // Picks the pickup list when the new leg is a pickup and the delivery list
                        // otherwise; the same choice is made for delivery jobs below.
                        listId = (_isNewLegPickup.Value == true) ? palletJob.PickupCustomersListId : palletJob.DeliveryCustomersListId;
                        break;
                    case JobTypes.Delivery:
                    case JobTypes.PalletsWithDelivery:
                        var deliveryJob = selectedJob as ShellDeliveryJob;
                        listId = (_isNewLegPickup.Value == true) ? deliveryJob.PickupCustomerListId : deliveryJob.DeliveryCustomerListId;
                        break;
                }
                if(listId != null)
                {
                    list = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(listId) as List;
                }

                if (list != null)
                {
                    NewJobCustomerList = list;
                }
                else
                {
                    NewJobCustomerList = new List(ListTypes.CustomersList);
                    NewJobCustomerList.Id = new ListId(-1, -1);
                }
            }
        }

        /// <summary>
        /// Set to false when the template question is asked and to true once it is answered, even
        /// if no template matched the answer.
        /// </summary>
        public bool JobTemplatedSelected { get; set; }
        /// <summary>
        /// Reset to None by every AskSingleQuestion call; answers set the follow-ups: "New
        /// Customer" leads to CustomerName or LegCustomerName, then the matching address question,
        /// ChooseLegType leads to LegCustomer, and "New Item" leads to PickupItemName.
        /// </summary>
        public CreateNewJobQuestions QuestionToAsk { get; set; }

        /// <summary>
        /// Must be set before the PickupItemCount question is asked, because that answer writes its
        /// count straight into this item.
        /// </summary>
        public PalletLoad SelectedPickupItem { get; set; }
        public int LastScrollerYPosition { get; set; }

        /// <summary>
        /// Attaches the jobs model at once if logistics is already Running, so an instance created
        /// after startup does not wait for the next state change.
        /// </summary>
        public CreateNewJobViewModel()
        {
            QuestionToAsk = CreateNewJobQuestions.None;

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(LogisticsViewModelPropertyChanged);

            if (_logisticsViewModel.CurrentLogisticsState == MelbeMex.Transport.Mobile.Logistics.ViewModels.LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseModel(_logisticsViewModel.Logistics.JobsModel as JobsModel);
            }
        }

        /// <summary>
        /// Reads the selected template without a null check; call it only after
        /// ValidateNewJobTemplate has returned null.
        /// </summary>
        public void CreateNewJob()
        {
            // A blank or whitespace-only reference is sent as an empty string, for example "   "
            // becomes "".
            string reference = "";

            if(!string.IsNullOrWhiteSpace(NewJobReference))
            {
                reference = NewJobReference;
            }

            List<int> selectedPalletIds = new List<int>();

            // The pallet branch looks up the lists for job fields 2 to 5; each falls back to id
            // (-1,-1) when the field is absent, its list id is not positive or the list is not
            // loaded, and they are sent in the fixed order pallet, location, job templates, docket
            // job templates.
            if (_selectedJobTemplate.JobType == JobTypes.Pallets)
            {
                var palletList = GetListFormJobTemplate(2);
                var palletListId = palletList == null ? new ListId(-1, -1) : palletList.Id;
                var locationList = GetListFormJobTemplate(3);
                var locationListId = locationList == null ? new ListId(-1, -1) : locationList.Id;
                var jobTemplatesList = GetListFormJobTemplate(4);
                var jobTemplatesListId = jobTemplatesList == null ? new ListId(-1, -1) : jobTemplatesList.Id;
                var docketJobTemplatesList = GetListFormJobTemplate(5);
                var docketJobTemplatesListId = docketJobTemplatesList == null ? new ListId(-1, -1) : docketJobTemplatesList.Id;
                var divisionListId = NewJobDivisionList == null ? new ListId(-1, -1) : NewJobDivisionList.Id;
                // Division item id -1 means no division was chosen.
                var divisionItemId = NewJobDivision == null ? -1 : NewJobDivision.ItemId;
                var palletsListId = NewJobPalletsList == null ? new ListId(-1, -1) : NewJobPalletsList.Id;

                _jobsModel.SendCreateNewJob(_selectedJobTemplate,
                                            reference,
                                            NewJobReferenceInt,
                                            NewJobDocketNumber,
                                            NewJobTitle,
                                            _newJobCustomer,
                                            new ListId[] { palletListId, locationListId, jobTemplatesListId, docketJobTemplatesListId },
                                            selectedPalletIds,
                                            divisionItemId,
                                            divisionListId,
                                            NewJobPallets,
                                            palletsListId);
            }
            else
            {
                // Non-pallet templates send only the current customer list id, no division and no
                // pallet loads or pallets list id.
                _jobsModel.SendCreateNewJob(SelectedJobTemplate,
                                            reference,
                                            NewJobReferenceInt,
                                            NewJobDocketNumber,
                                            NewJobTitle,
                                            _newJobCustomer,
                                            new ListId[] { NewJobCustomerList.Id }, 
                                            selectedPalletIds,
                                            -1,//division item id
                                            new ListId(-1, -1));//division list id
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure's message is returned; null means the
        /// draft is complete. For example, with a required reference left blank and a required
        /// docket also blank, only the reference message comes back.
        /// </summary>
        public string ValidateNewJobTemplate()
        {
            if(SelectedJobTemplate == null)
            {
                return "No Job Template selected";
            }

            if(string.IsNullOrWhiteSpace(NewJobTitle))
            {
                return "Please enter a job title";
            }

            if (_selectedJobTemplate.GenericInfo.RefRequired == RefRequiredEnum.Required && string.IsNullOrWhiteSpace(NewJobReference))
            {
                return "Please enter a job reference";
            }

            // Zero counts as missing, so a required integer reference can never be satisfied by
            // the value 0.
            if (_selectedJobTemplate.GenericInfo.RefIntRequired == RefRequiredEnum.Required && NewJobReferenceInt == 0)
            {
                return "Please enter a job reference Int";
            }

            if (_selectedJobTemplate.GenericInfo.DocketNumberRequired == RefRequiredEnum.Required && string.IsNullOrWhiteSpace(NewJobDocketNumber))
            {
                return "Please enter a docket number";
            }

            // A division is required only when a division list was loaded, which happens for
            // pallet templates with SelectDivision set.
            if (NewJobDivisionList != null && NewJobDivision == null)
            {
                return "Please enter a division";
            }

            if(IsCustomerRequiredForJobTemplate)
            {
                if(_newJobCustomer == null)
                {
                    return "Please enter a customer";
                }
            }
            // The pallets list exists only for pallet templates, so only they need at least one
            // pickup item.
            if (NewJobPalletsList != null )
            {
                if (NewJobPallets == null || NewJobPallets.Count == 0)
                {
                    return "Please add a pickup item";
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the pallets list items whose ItemId matches the PalletType of no added load; for
        /// example, items 4, 5 and 6 with one load of type 5 give 4 and 6. Both the pallets list
        /// and the loads must exist, so this applies to pallet templates only.
        /// </summary>
        public List<IListItem> ItemsNotOnPickup()
        {
            var result = new List<IListItem>();

            foreach (var item in NewJobPalletsList.ListItems)
            {
                if(NewJobPallets.Find(p=> p.PalletType == item.ItemId) == null)
                {
                    result.Add(item);
                }
            }

            return result;
        }

        public void AskSingleQuestion(CreateNewJobQuestions jobQuestionType)
        {
            // Cleared first so a follow-up set by an earlier answer is not seen again; the answer
            // handler may set a new one.
            QuestionToAsk = CreateNewJobQuestions.None;
            QuestionItem singleQuestion = null;
            string title = null;
            OnAdditionalValidationRequired validation = null;
            QuestionList list = null;
            bool hideDecimalPoint = false;
            switch (jobQuestionType)
            {
                case CreateNewJobQuestions.SelectTemplate:
                    // Each question's id is its enum value cast to int, which
                    // SingleQuestionAnswered casts back to choose its case.
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please select the job template?", QuestionTypes.List);
                    title = "Choose Job Template";
                    list = new QuestionList();
                    list.ListItems.AddRange(JobTemplates);
                    JobTemplatedSelected = false;
                    break;
                case CreateNewJobQuestions.JobTitle:
                    title = "Job Title";
                    // With a title list the answer is an item id, resolved to its name in the
                    // answer handler; without one it is free text.
                    if(NewJobTitleList != null)
                    {
                        singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the job's title?", QuestionTypes.List);
                        list = new QuestionList();
                        list.ListItems.AddRange(NewJobTitleList.ListItems);
                    }
                    else
                    {
                        singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the job's title?", QuestionTypes.Text);
                    }
                    break;
                case CreateNewJobQuestions.JobRef:
                    title = "Job Reference";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the job's reference?", QuestionTypes.Text);
                    break;
                case CreateNewJobQuestions.JobRefInt:
                    title = "Job Reference Int";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the job's reference int?", QuestionTypes.Number);
                    // Hides the decimal point because the answer is read with int.Parse.
                    hideDecimalPoint = true;
                    break;
                case CreateNewJobQuestions.Docket:
                    title = "Docket Number";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the job's docket number?", QuestionTypes.Text);
                    break;
                case CreateNewJobQuestions.Division:
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please select the division?", QuestionTypes.List);
                    title = "Choose Division";
                    list = new QuestionList();
                    // Needs NewJobDivisionList, so ask this only when the template selects a
                    // division.
                    list.ListItems.AddRange(NewJobDivisionList.ListItems);
                    break;
                case CreateNewJobQuestions.JobCustomer:
                    title = "Customer";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please select the customer?", QuestionTypes.List);
                    list = new QuestionList();
                    list.ListItems.AddRange(NewJobCustomerList.ListItems);
                    // The "New Customer" entry carries id -2 and sits after the list customers;
                    // picking it starts the name and address questions.
                    list.ListItems.Add(new ListItem(NEW_CUSTOMER_ID, "New Customer"));
                    break;
                case CreateNewJobQuestions.CustomerName:
                case CreateNewJobQuestions.LegCustomerName:
                    title = "Customer Name";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the customer's name?", QuestionTypes.Text);
                    break;
                case CreateNewJobQuestions.CustomerAddress:
                case CreateNewJobQuestions.LegCustomerAddress:
                    title = "Customer Address";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the customer's address?", QuestionTypes.Text);
                    break;
                case CreateNewJobQuestions.ChooseLegType:
                    title = "Choose Leg Type";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the new leg's type?", QuestionTypes.List);
                    list = new QuestionList();
                    // Ids 1 and 2 come back as the answer; the handler treats 1 as pickup and any
                    // other value as delivery.
                    list.ListItems.Add(new ListItem(1, "Pickup"));
                    list.ListItems.Add(new ListItem(2, "Delivery"));
                    break;
                case CreateNewJobQuestions.LegCustomer:
                    title = "Choose Delivery Customer";
                    // Reads IsNewLegPickup, so the leg type question must have been answered
                    // first.
                    if(IsNewLegPickup)
                    {
                        title = "Choose Pickup Customer";
                    }
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please select the customer?", QuestionTypes.List);
                    list = new QuestionList();
                    list.ListItems.AddRange(NewJobCustomerList.ListItems);
                    list.ListItems.Add(new ListItem(NEW_CUSTOMER_ID, "New Customer"));
                    break;
                case CreateNewJobQuestions.AddPickupItem:
                    title = "Add Pickup Item";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please select the pickup item?", QuestionTypes.List);
                    list = new QuestionList();
                    // Only items not already added are offered; a "New Item" entry with id -1 is
                    // appended when the template allows driver ad hoc items.
                    list.ListItems.AddRange(ItemsNotOnPickup());
                    if(SelectedJobTemplate != null && SelectedJobTemplate.PalletJobTemplateInfo.DriverAdhocItems)
                    {
                        list.ListItems.Add(new ListItem(-1, "New Item"));
                    }
                    break;
                case CreateNewJobQuestions.PickupItemCount:
                    title = "Pickup Item";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the amount picked up?", QuestionTypes.Number);
                    hideDecimalPoint = true;
                    break;
                case CreateNewJobQuestions.PickupItemName:
                    title = "New Item";
                    singleQuestion = new QuestionItem((int)jobQuestionType, "Please enter the item name?", QuestionTypes.Text);
                    break;

            }
            // A question type with no case, such as None, leaves singleQuestion null and nothing
            // is asked.
            if (singleQuestion != null)
            {
                var qtag = new QuestionTag(singleQuestion, null);
                qtag.QuestionTitle = title;
                qtag.AdditionalValidationRequired = validation;
                qtag.StandaloneQuestionList = list;
                qtag.HideDecimalPoint = hideDecimalPoint;

                // The answer arrives through the SingleQuestionAnswered callback.
                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(qtag, new OnSingleQuestionAnswered(SingleQuestionAnswered), null);
            }
        }

        /// <summary>
        /// Keeps only Delivery, PalletsWithDelivery, PalletJobTemplate, DeliveryJobTemplate and
        /// Pallets templates; any other type, Pickup included, is left out. Runs lazily from the
        /// getter and again on each OnJobTemplatesChanged, and each run replaces the list with a
        /// new one.
        /// </summary>
        private void InitialiseJobTemplates(JobsModel jobsModel)
        {
            _templates = new List<JobTemplateItem>();

            foreach(JobTemplateItem item in jobsModel.JobTemplates.ListItems)
            {
                switch(item.JobType)
                {
                    case JobTypes.Delivery:
                    case JobTypes.PalletsWithDelivery:
                    case JobTypes.PalletJobTemplate:
                    case JobTypes.DeliveryJobTemplate:
                    case JobTypes.Pallets:
                        _templates.Add(item);
                        break;
                }
            }
        }

        void LogisticsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only changes to CurrentLogisticsState matter; states other than Running and Stopped
            // keep the attached model as it is.
            if(args.PropertyName.Equals("CurrentLogisticsState"))
            {
                if (_logisticsViewModel.CurrentLogisticsState == MelbeMex.Transport.Mobile.Logistics.ViewModels.LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseModel(_logisticsViewModel.Logistics.JobsModel as JobsModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == MelbeMex.Transport.Mobile.Logistics.ViewModels.LogisticsViewModel.LogisticsStates.Stopped)
                {
                    InitialiseModel(null);
                }
            }
        }

        void InitialiseModel(JobsModel model)
        {
            // Unsubscribing the old model first stops its template events from rebuilding this
            // list, and avoids a second subscription when the same model is attached again.
            if (_jobsModel != null)
            {
                _jobsModel.OnJobTemplatesChanged -= InitialiseJobTemplates;
            }
            _jobsModel = model;
            if (_jobsModel != null)
            {

                _jobsModel.OnJobTemplatesChanged += InitialiseJobTemplates;
            }
        }

        /// <summary>
        /// JobFieldIds and ListIds are read as parallel lists by index, and the first matching
        /// field wins. A non-positive list id stops the search and gives null, as does no match at
        /// all; for example, JobFieldIds [1, 2] with ListIds[1].Id equal to 0 returns null for
        /// field 2.
        /// </summary>
        List GetListFormJobTemplate(int jobField)
        {
            for (int i = 0; i < _selectedJobTemplate.JobFieldIds.Count; i++)
            {
                if (_selectedJobTemplate.JobFieldIds[i] == jobField)
                {
                    if (_selectedJobTemplate.ListIds[i].Id <= 0)
                    {
                        break;
                    }

                    return _logisticsViewModel.Logistics.ListModel.GetListNoDownload(_selectedJobTemplate.ListIds[i]) as List;
                }
            }

            return null;
        }

        #region Create New Leg
        /// <summary>
        /// Only Pallets, Delivery and PalletsWithDelivery jobs get a leg. For other types nothing is added
        /// and NewLegAdded is not raised. A customer must be set before this runs.
        /// </summary>
        void CreateNewLeg()
        {
            // The leg is added to whichever job is selected when this runs, the same source the
            // IsNewLegPickup setter used to pick the customer list.
            var selectedJob = ServiceContainer.Resolve<JobsViewModel>().SelectedJob;
            ILeg newLeg = null;
            switch (selectedJob.Job.JobType)
            {
                case JobTypes.Pallets:
                    if (_isNewLegPickup.Value)
                    {
                        newLeg = CreateNewPalletPickupLeg(selectedJob as ShellPalletJob);
                    }
                    else
                    {
                        newLeg = CreateNewPalletDeliveryLeg(selectedJob as ShellPalletJob);
                    }
                    break;
                case JobTypes.Delivery:
                case JobTypes.PalletsWithDelivery:
                    newLeg = CreateNewDeliveryLeg(selectedJob as ShellDeliveryJob);
                    break;
            }
            if (newLeg != null)
            {
                // Passes the customer's item id, -2 for a typed-in customer, and the id of the
                // customer list chosen when the leg type was set.
                selectedJob.AddUserCreatedLeg(newLeg, _newJobCustomer.ItemId, NewJobCustomerList.Id);
                // NewLegAdded is raised as a property name to signal that the leg was added.
                OnPropertyChanged("NewLegAdded");
            }
        }

        /// <summary>
        /// Builds a leg with two actions: action 0 is a pickup-only or drop-only items action and
        /// action 1 asks the job's pickup or delivery question list.
        /// </summary>
        Leg CreateNewDeliveryLeg(ShellDeliveryJob selectedJob)
        {
            Leg newLeg = new Leg();
            newLeg.DispatchId = selectedJob.Job.DispatchId;
            // The leg and each of its actions take their ids from the jobs model's NewJobItemId.
            newLeg.LegId = _jobsModel.NewJobItemId;
            // The number is the current leg count, so a job with 3 legs gets a new leg numbered 3.
            newLeg.LegNumber = selectedJob.Job.LegsCount;

            LegLocation location = new LegLocation();
            // The leg's location and title are copied from the chosen or typed-in customer, so a
            // customer must be set before this runs.
            location.Address = _newJobCustomer.Address;
            location.Location = _newJobCustomer.Location;
            location.Name = _newJobCustomer.Name;
            
            newLeg.Location = location;
            newLeg.Title = location.Name;

            //action number 0
            ItemsLegAction deliveryAction = new ItemsLegAction();
            deliveryAction.LegActionId = _jobsModel.NewJobItemId;
            deliveryAction.LegActionNumber = 0;
            if(IsNewLegPickup)
            {
                deliveryAction.LegActionType = LegActionTypes.DeliveryPickupOnlyLeg;
            }
            else
            {
                deliveryAction.LegActionType = LegActionTypes.DeliveryDropOnlyLeg;
            }
            deliveryAction.LegId = newLeg.LegId;

            newLeg.AddLegAction(deliveryAction);

            //action number 1
            var questionAction = new QuestionAction();
            questionAction.LegActionId = _jobsModel.NewJobItemId;
            questionAction.LegActionNumber = 1;
            questionAction.LegId = newLeg.LegId;
            if(IsNewLegPickup)
            {
                questionAction.QuestionListId = selectedJob.PickupQuestionListId;
            }
            else
            {
                questionAction.QuestionListId = selectedJob.DeliveryQuestionListId;
            }
            newLeg.AddLegAction(questionAction);

            return newLeg;
        }

        /// <summary>
        /// Builds a pallet pickup leg: action 0 collects pallets and action 1 asks the pickup
        /// questions. When the job has no pickup question list, action 1 is left out and action 0
        /// is told to skip its pallet questions instead.
        /// </summary>
        Leg CreateNewPalletPickupLeg(ShellPalletJob selectedJob)
        {
            PalletsPickupLeg newLeg = new PalletsPickupLeg();
            newLeg.DispatchId = selectedJob.Job.DispatchId;
            newLeg.LegId = _jobsModel.NewJobItemId;
            newLeg.LegNumber = selectedJob.Job.LegsCount;

            LegLocation location = new LegLocation();
            location.Address = _newJobCustomer.Address;
            location.Location = _newJobCustomer.Location;
            location.Name = _newJobCustomer.Name;

            newLeg.Location = location;
            newLeg.Title = location.Name;

            //action number 0
            PalletsPickupAction pickupAction = new PalletsPickupAction();
            pickupAction.LegActionId = _jobsModel.NewJobItemId;
            pickupAction.LegActionNumber = 0;
            pickupAction.LegId = newLeg.LegId;

            newLeg.AddLegAction(pickupAction);

            //action number 1
            if (selectedJob.PickupQuestionsId == null)
            {
                pickupAction.SkipPalletQuestions = true;
            }
            else
            {
                var questionAction = new PalletsQuestionAction();
                questionAction.LegActionId = _jobsModel.NewJobItemId;
                questionAction.LegActionNumber = 1;
                questionAction.LegId = newLeg.LegId;
                questionAction.QuestionListId = selectedJob.PickupQuestionsId;
                newLeg.AddLegAction(questionAction);
            }

            return newLeg;
        }
        /// <summary>
        /// Builds a pallet delivery leg in the same two-action shape as the pickup leg, using the
        /// delivery question list.
        /// </summary>
        Leg CreateNewPalletDeliveryLeg(ShellPalletJob selectedJob)
        {
            PalletsDeliveryLeg newLeg = new PalletsDeliveryLeg();
            newLeg.DispatchId = selectedJob.Job.DispatchId;
            newLeg.LegId = _jobsModel.NewJobItemId;
            newLeg.LegNumber = selectedJob.Job.LegsCount;

            LegLocation location = new LegLocation();
            location.Address = _newJobCustomer.Address;
            location.Location = _newJobCustomer.Location;
            location.Name = _newJobCustomer.Name;

            newLeg.Location = location;
            newLeg.Title = location.Name;

            //action number 0
            PalletsDeliveryAction deliveryAction = new PalletsDeliveryAction();
            deliveryAction.LegActionId = _jobsModel.NewJobItemId;
            deliveryAction.LegActionNumber = 0;
            deliveryAction.LegId = newLeg.LegId;

            // For templates with a single pickup-delivery leg, the delivery starts with the
            // pallets of the first PalletsPickup action on leg 0, copied into a new list;
            // otherwise it starts without preset pallets.
            if(selectedJob.PalletJobTemplateInfo != null && selectedJob.PalletJobTemplateInfo.SinglePickupDeliveryLeg
                && selectedJob.Job.LegsCount > 0 && selectedJob.Job[0].ActionsCount > 0)
            {
                for(int i=0; i<selectedJob.Job[0].ActionsCount; i++)
                {
                    if(selectedJob.Job[0][i].LegActionType == LegActionTypes.PalletsPickup)
                    {
                        deliveryAction.Pallets = new List<PalletLoad>((selectedJob.Job[0][i] as PalletsPickupAction).Pallets);
                        break;
                    }
                }
            }

            newLeg.AddLegAction(deliveryAction);

            //action number 1
            if (selectedJob.DeliveryQuestionsId == null)
            {
                deliveryAction.SkipPalletQuestions = true;
            }
            else
            {
                var questionAction = new PalletsQuestionAction();
                questionAction.LegActionId = _jobsModel.NewJobItemId;
                questionAction.LegActionNumber = 1;
                questionAction.LegId = newLeg.LegId;
                questionAction.QuestionListId = selectedJob.DeliveryQuestionsId;
                newLeg.AddLegAction(questionAction);
            }

            return newLeg;
        }
        #endregion


        /// <summary>
        /// Answers arrive as strings; list answers hold the chosen item id and are read with
        /// int.Parse, as are number answers.
        /// </summary>
        private void SingleQuestionAnswered(Answer answer)
        {
            switch ((CreateNewJobQuestions)answer.QuestionId)
            {
                case CreateNewJobQuestions.SelectTemplate:
                    // When no template matches, Find returns null; the setter then stores null
                    // without resetting the draft, yet the flag below is still set.
                    SelectedJobTemplate = JobTemplates.Find(x => x.ItemId == int.Parse(answer.QuestionAnswer));
                    JobTemplatedSelected = true;
                    break;
                case CreateNewJobQuestions.JobTitle:
                    if(NewJobTitleList != null)
                    {
                        NewJobTitle = NewJobTitleList.ListItems.Find(x => x.ItemId == int.Parse(answer.QuestionAnswer)).Name;
                    }
                    else
                    {
                        NewJobTitle = answer.QuestionAnswer;
                    }
                    break;
                case CreateNewJobQuestions.JobRef:
                    NewJobReference = answer.QuestionAnswer;
                    break;
                case CreateNewJobQuestions.JobRefInt:
                    NewJobReferenceInt = int.Parse(answer.QuestionAnswer);
                    break;
                case CreateNewJobQuestions.Docket:
                    NewJobDocketNumber = answer.QuestionAnswer;
                    break;
                case CreateNewJobQuestions.Division:
                    NewJobDivision = NewJobDivisionList.ListItems.Find(x => x.ItemId == int.Parse(answer.QuestionAnswer));
                    break;
                case CreateNewJobQuestions.JobCustomer:
                case CreateNewJobQuestions.LegCustomer:
                    // Handles both the job customer and the leg customer: -2 starts the typed-in
                    // customer questions, and any other id picks the matching item from the
                    // current customer list.
                    var customerId = int.Parse(answer.QuestionAnswer);
                    if(customerId == NEW_CUSTOMER_ID)
                    {
                        // Cleared so the following name answer creates a new typed-in customer
                        // instead of being ignored for a list customer.
                        _newJobCustomer = null;
                        if(answer.QuestionId == (int)CreateNewJobQuestions.JobCustomer)
                        {
                            QuestionToAsk = CreateNewJobQuestions.CustomerName;
                        }
                        else
                        {
                            QuestionToAsk = CreateNewJobQuestions.LegCustomerName;
                        }
                     }
                    else
                    {
                        // The as-cast gives null when the matching item is not an AddressItem, or
                        // when no item matches.
                        _newJobCustomer = NewJobCustomerList.ListItems.Find(x =>x.ItemId == customerId) as AddressItem;

                        if(answer.QuestionId == (int)CreateNewJobQuestions.LegCustomer)
                        {
                            // A list customer completes a leg at once; a job customer waits for
                            // CreateNewJob.
                            CreateNewLeg();
                        }
                    }
                    break;
                case CreateNewJobQuestions.CustomerName:
                    NewJobCustomerName = answer.QuestionAnswer;
                    // After the name, the address question follows; its answer completes the
                    // typed-in job customer.
                    QuestionToAsk = CreateNewJobQuestions.CustomerAddress;
                    break;
                case CreateNewJobQuestions.CustomerAddress:
                    NewJobCustomerAddress = answer.QuestionAnswer;
                    break;
                case CreateNewJobQuestions.ChooseLegType:
                    int pickLegType = int.Parse(answer.QuestionAnswer);
                    if(pickLegType == 1)
                    {
                        // Setting the leg type also swaps the customer list offered by the
                        // LegCustomer question asked next.
                        IsNewLegPickup = true;
                    }
                    else
                    {
                        IsNewLegPickup = false;
                    }
                    QuestionToAsk = CreateNewJobQuestions.LegCustomer;
                    break;
                case CreateNewJobQuestions.LegCustomerName:
                    NewJobCustomerName = answer.QuestionAnswer;
                    QuestionToAsk = CreateNewJobQuestions.LegCustomerAddress;
                    break;
                case CreateNewJobQuestions.LegCustomerAddress:
                    NewJobCustomerAddress = answer.QuestionAnswer;
                    // The leg is built as soon as the typed-in customer's address is known.
                    CreateNewLeg();
                    break;
                case CreateNewJobQuestions.AddPickupItem:
                    int palletId = int.Parse(answer.QuestionAnswer);
                    // Id -1 is the "New Item" entry and leads to the name question; any other id
                    // adds a load of count 1 named after the matching pallets list item.
                    if(palletId == -1)
                    {
                        _newJobPallet = null;
                        QuestionToAsk = CreateNewJobQuestions.PickupItemName;
                    }
                    else
                    {
                        string name = string.Empty;
                        foreach(var item in NewJobPalletsList.ListItems)
                        {
                            // Scans the whole list, so the last matching item's name wins, and the
                            // name stays empty when no item matches.
                            if (palletId == item.ItemId)
                            {
                                name = item.Name;
                            }
                        }
                        _pallets.Add(new PalletLoad(palletId, 1, NewJobPalletsList.Id) { Name = name });
                    }
                    break;
                case CreateNewJobQuestions.PickupItemCount:
                    // Overwrites the count of the item chosen earlier rather than adding to it.
                    SelectedPickupItem.Count = int.Parse(answer.QuestionAnswer);
                    break;
                case CreateNewJobQuestions.PickupItemName:
                    // An ad hoc item gets id -1, count 1 and list id (-1,-1), with the typed name.
                    _pallets.Add(new PalletLoad(-1, 1, new ListId(-1, -1)) { Name = answer.QuestionAnswer});
                    break;
            }
        }

        /// <summary>
        /// Values serve as question ids and are cast both to and from int, so each value must stay
        /// unique; None is never asked.
        /// </summary>
        public enum CreateNewJobQuestions
        {
            None = -1,
            SelectTemplate = 0,
            JobTitle = 1,
            JobRef = 2,
            JobRefInt = 3,
            Docket = 4,
            Division = 5,
            JobCustomer = 6,
            CustomerName = 7,
            CustomerAddress = 8,
            ChooseLegType = 9,
            LegCustomer = 10,
            LegCustomerName = 11,
            LegCustomerAddress = 12,
            AddPickupItem = 13,
            PickupItemCount = 14,
            PickupItemName = 15
        }
    }
}
