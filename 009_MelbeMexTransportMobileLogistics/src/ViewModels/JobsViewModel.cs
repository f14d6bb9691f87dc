/*
 * Connects the driver's job and message screens to the jobs model that LogisticsViewModel
 * supplies, and swaps that model in or out whenever the logistics state becomes Running or
 * Initialising. It tracks the selected job, leg and driver message, and moves event subscriptions
 * from the old item to the new one each time a selection changes. Question dialogs go through
 * QuestionsViewModel: multi-question job actions listen to its PropertyChanged, while single and
 * email questions pass a callback that switches on the question id. Leg completion runs
 * speed-rule, pallet and asset checks on the calling thread. A background task then encodes
 * signatures, attaches photos and finally marks the leg AwaitingConfirmation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Pallets;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using System.Threading.Tasks;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
  /// <summary>
  /// The constructor resolves LogisticsViewModel from ServiceContainer, so that service must be
  /// registered before this view model is created.
  /// </summary>
  public class JobsViewModel : ViewModelBase
  {
    private ILog _log = LogManager.GetLogger(typeof(JobsViewModel));

    /// <summary>
    /// Set by JobCompletedEvent, JobDeletedEvent and JobsChangedEvent just before they raise their
    /// notification, so a screen handling that notification can read the matching text here.
    /// </summary>
    public string JobMessage { get; set; }

    private ShellJob _selectedJob;
    public ShellJob SelectedJob
    {
      get => _selectedJob;
      set
      {
        // A passenger manifest job is refused while the jobs model reports incomplete passenger
        // jobs for its dispatch id. An alert is queued if an alert model exists, and the setter
        // returns without changing the selection or raising PropertyChanged. Null and
        // non-passenger values never reach this check because the `as` cast yields null for them.
        var unreadPassengerJob = value as ShellPassengerJob;
        if (unreadPassengerJob != null && unreadPassengerJob.PassengerManifestJob &&_jobsModel.IncompletePassengerJobs(value.Job.DispatchId))
        {
          var alertModel = _logisticsViewModel.Logistics.AlertModel;
          if (alertModel != null)
          {
            var alert = new Alert
            {
              AlertType = Alert.AlertTypes.PassengerJobIncomplete,
              MessageMain = "Cannot start a job until all previous jobs are complete.",
              Buttons = {new Alert.Button(Alert.ButtonTypes.Ok)},
              AlertData = null,
              ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp| Alert.AlertActionFlags.LoginRequired
            };
            alertModel.AddAlert(alert);
          }
          return;
          
        }


        // Handlers are detached from the outgoing job and its legs before the field is
        // overwritten, so a deselected job can no longer raise leg or status notifications here.
        if (_selectedJob != null)
        {
          foreach (var l in _selectedJob.Job)
          {
            l.OnLegStatusChanged -= LegStatusChanged;
          }

          _selectedJob.OnJobStatusChanged -= SelectedJob_OnJobStatusChanged;
        }
        _selectedJob = value;
        // The notification is raised before CurrentJob, the typed view models and the leg handlers
        // below are updated for the new job.
        OnPropertyChanged("SelectedJob");
        if (_selectedJob != null)
        {
          // Bus and passenger jobs are also handed to their own view models. The jobs model's
          // CurrentJob is assigned only when it differs from the new selection.
          if (_selectedJob.Job.JobType == JobTypes.BusRun)
          {
            ServiceContainer.Resolve<BusJobViewModel>().BusJob = _selectedJob as ShellBusJob;
            if (_jobsModel.CurrentJob != _selectedJob)
            {
              _jobsModel.CurrentJob = _selectedJob;
            }
          }
          else if (_selectedJob.Job.JobType == JobTypes.PassengerTrip)
          {
            ServiceContainer.Resolve<PassengerJobViewModel>().PassengerJob = _selectedJob as ShellPassengerJob;
            if (_jobsModel.CurrentJob != _selectedJob)
            {
              _jobsModel.CurrentJob = _selectedJob;
            }
          }
          // Iterating the job yields its legs. Each leg's status change is routed to
          // LegStatusChanged, which in turn raises the leg notifications.
          foreach (var l in _selectedJob.Job)
          {
            l.OnLegStatusChanged += LegStatusChanged;
          }

          // General jobs auto-select their first leg, so such a job is expected to hold at least
          // one leg.
          if (_selectedJob.Job.JobType == JobTypes.General)
          {
            SelectedLeg = _selectedJob.Job[0];
          }

          _selectedJob.OnJobStatusChanged += SelectedJob_OnJobStatusChanged;
        }

      }
    }

    private ILeg _selectedLeg;
    public ILeg SelectedLeg
    {
      get => _selectedLeg;
      set
      {
        _selectedLeg = value;
        // Completed-action records are created only for a leg that has actions but no completed
        // actions yet. Re-selecting the leg later skips this step, which keeps any answers already
        // recorded.
        if (_selectedLeg !=null && _selectedLeg.ActionsCount > 0 && _selectedLeg.CompletedActions.Count == 0)
        {
          SelectedJob.CreateCompleteActions(_selectedLeg);
        }

        // Rebuilds the per-leg caches from scratch on every selection. IsMassActionAvailable,
        // CurrentMass, HasMassDecBeenMade, AssetsRequired and CompleteSelectedLeg all read these
        // caches.
        _massCompletedAction = null;
        _assetActions.Clear();
        foreach (var a in _selectedLeg)
        {
          switch (a.LegActionType)
          {
            case LegActionTypes.MassCompleted:
              // The mass figure lives on the completed record that shares the action's id. The
              // `as` cast leaves the cache null if that record is of another type.
              _massCompletedAction = _selectedLeg.GetCompletedLegActionWithId(a.LegActionId) as MassCompletedLegAction; 
              break;

            case LegActionTypes.TrackableAsset:
            case LegActionTypes.TrackableAssetNonBlocking:
              // Blocking and non-blocking asset actions share one cache. CompleteSelectedLeg tells
              // them apart again by LegActionType.
              _assetActions.Add(a as TrackableAssetLegAction);
              break;
          }
        }
        OnPropertyChanged("SelectedLeg");
      }
    }

    private JobsModel _jobsModel;
    /// <summary>
    /// Replaced only through InitialiseJobsModel. It stays null until the logistics state is
    /// Running, and is set back to null when the state returns to Initialising.
    /// </summary>
    public JobsModel JobsModel { get { return _jobsModel; } }

    /// <summary>
    /// These count and flag getters return 0 or false both when no jobs model is loaded and when
    /// the model throws, so a binding never receives an exception from them.
    /// </summary>
    public int JobsCount
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.JobsCount;
          }
          return 0;
        }
        catch
        {
          return 0;
        }
      }
    }

    public int UnreadJobsCount
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.UnreadJobsCount;
          }
          return 0;
        }
        catch
        {
          return 0;
        }
      }
    }

    /// <summary>
    /// Only valid once a jobs model is loaded; unlike the counts, this getter has no null guard.
    /// </summary>
    public ShellJob FirstUnreadJob => _jobsModel.FirstUnreadJob;

    private DriverMessage _selectedMessage;
    /// <summary>
    /// The reply handler follows the selection, so "MessageReplied" is raised only for replies to
    /// the message that is currently selected.
    /// </summary>
    public DriverMessage SelectedMessage
    {
      get => _selectedMessage;
      set
      {
        if (_selectedMessage != null)
        {
          _selectedMessage.OnMessageReplied -= MessageReplied;
        }
        _selectedMessage = value;
        OnPropertyChanged("SelectedMessage");
        if (_selectedMessage != null)
        {
          _selectedMessage.OnMessageReplied += MessageReplied;
        }
      }
    }

    /// <summary>
    /// Container numbers gathered for a container request job. AddRequestJobContainer fills it, and
    /// CreateContainerRequestJob sends the list and then clears it.
    /// </summary>
    public List<string> RequestJobContainers { get; set; }

    /// <summary>
    /// Only meaningful while a pallet job is selected; for any other job type the `as` cast yields
    /// null.
    /// </summary>
    public bool RequiresDelayReason => (SelectedJob as ShellPalletJob).LegRequiresDelayReason(_selectedLeg);

    /// <summary>
    /// For pallet jobs the job's own reject-question list is preferred when the list model has it
    /// with an id above zero. For example, a list id of 0 falls back to the jobs model's general
    /// reject reasons, as do all other job types.
    /// </summary>
    public ListId RejectedReasonListId
    {
      get
      {
        if (_selectedJob.Job.JobType == JobTypes.Pallets)
        {
          var pj = (ShellPalletJob)_selectedJob;
          var listId = _logisticsViewModel.Logistics.ListModel.GetListNoDownload(pj.RejectItemsQuestionListId).Id;
          if (listId != null && listId.Id > 0) return listId;
        }
        return _jobsModel.RejectReasons.Id;

      }
    }

    private readonly LogisticsViewModel _logisticsViewModel;

    private IDriverPoints _driverPointsModel;
    /// <summary>
    /// These rules are picked out of the driver-points rules by type in
    /// _driverPointsModel_OnMdtRulesChanged. A null rule switches the matching speed check off.
    /// </summary>
    private MDTRule _completeLegMdtRule;
    private MDTRule _driverMessageMdtRule;

    /// <summary>
    /// Records which job action the open multi-question dialog belongs to; QuestionsPropertyChanged
    /// reads it back when Save is pressed.
    /// </summary>
    private JobActionTypes _jobActionTypeQuestionsInProgress;

    private IMassModel _massModel;
    private MassCompletedLegAction _massCompletedAction;

    /// <summary>
    /// Holds the addresses offered by the last SelectEmail question. EmailQuestionAnswered maps the
    /// chosen item id back to an address through this list.
    /// </summary>
    private QuestionList StandaloneList;


    /// <summary>
    /// Each value is used as the QuestionItem id and is cast back from Answer.QuestionId in
    /// SingleQuestionAnswered, so the values must stay unique and match that switch. None is only
    /// used as the reset value of QuestionToAsk.
    /// </summary>
    public enum JobQuestions
    {
      None = -1,
      RequestNewContainer = 0,
      AddContainer = 1,
      AddContainerList = 2,
      PickupTotalWeight = 3,
      DeliveryTotalWeight = 4,
      ConfirmContainersForRequest = 5,
      ConfirmContainersForLeg = 6,
      ConfirmRejects = 7,
      ConfirmAcceptStatus = 8,
      ConfirmFullDelivery = 9,
      ConfirmBulkRun = 10,
      ConfirmDeleteMessages = 11,
      ConfirmPalletTransfer = 12,
      SelectBarCodeJob = 13
    }

    /// <summary>
    /// Both this and SelectedPredefinedMessageIndex start at -1 in the constructor, which means no
    /// value has been stored yet.
    /// </summary>
    public int LastMessagesScrollerY { get; set; }

    public int SelectedPredefinedMessageIndex { get; set; }

    /// <summary>
    /// Needs a loaded jobs model.
    /// </summary>
    public bool AnyPredefinedMessages => _jobsModel.PredefinedMessages.ListItems.Count > 0;

    public List PredefinedMessages => _jobsModel.PredefinedMessages;

    public enum MassRequired
    {
      No = 0,
      Yes = 1,
      Optional = 2
    }

    /// <summary>
    /// The CurrentProfile service is read on every call, and with the Mass app disabled the result
    /// is always No. A mass-completed action already cached for the leg forces Yes for any job
    /// type. For delivery jobs, Full and Single need the leg to contain the matching declaration
    /// action, Maximum is always Yes, and Optional gives Optional. Every other value, and every
    /// non-delivery job, gives No.
    /// </summary>
    public MassRequired IsMassActionAvailable
    {
      get
      {
        var profiles = (CurrentProfileService)ServicesList.Instance["CurrentProfile"];
        if (profiles.IsAppEnabled(AppNames.Mass))
        {
          if (_massCompletedAction != null)
          {
            return MassRequired.Yes;
          }
          var deliveryJob = _selectedJob as ShellDeliveryJob;
          if (deliveryJob != null)
          {
            switch (deliveryJob.MassDecRequired)
            {
              case MassDeclarationRequired.Full:
                if (FindLegAction(LegActionTypes.MassDeclaration)  != null)
                {
                  return MassRequired.Yes;
                }
                break;

              case MassDeclarationRequired.Single:
                if (FindLegAction(LegActionTypes.MassDeclarationSingle) != null)
                {
                  return MassRequired.Yes;
                }
                break;

              case MassDeclarationRequired.Maximum:
                return MassRequired.Yes;

              case MassDeclarationRequired.Optional:
                return MassRequired.Optional;
            }
          }
        }
        return MassRequired.No;
      }
    }

    /// <summary>
    /// TotalMass is held in thousandths of a tonne and shown in tonnes with up to three decimals.
    /// For example, 12345 displays as "12.345 TN" and 12000 as "12 TN". A zero total, or no mass
    /// action, keeps the default text.
    /// </summary>
    public string CurrentMass
    {
      get
      {
        var mass = "No Declaration done";
        if (_massCompletedAction != null)
        {
          if (_massCompletedAction.TotalMass > 0)
          {
            var totalMassInTonnes = _massCompletedAction.TotalMass / 1000f;
            mass = string.Format("{0:0.###} TN", totalMassInTonnes);
          }
        }

        return mass;
      }
    }

    /// <summary>
    /// Returns false only when a declaration is required (Yes) and none has been recorded. A cached
    /// total of 0 counts as not declared, while Optional and No always return true.
    /// </summary>
    public bool HasMassDecBeenMade
    {
      get
      {
        if (IsMassActionAvailable == MassRequired.Yes)
        {
          if(_massCompletedAction == null || _massCompletedAction.TotalMass == 0)
          {
            return false;
          }
        }
        return true;

      }
    }

    public int UnreadMessagesCount
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.UnreadMessagesCount;
          }
          return 0;
        }
        catch
        {
          return 0;
        }
      }
    }

    public int ReceivedMessagesCount
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.ReceivedMessagesCount;
          }
          return 0;
        }
        catch
        {
          return 0;
        }
      }
    }

    /// <summary>
    /// Drives the two-step email flow. AskEmail resets SendEmailQuestion to None, and
    /// EmailQuestionAnswered sets it to Message after an address is picked, leaving the caller to
    /// ask next. It becomes Complete after the email is sent.
    /// </summary>
    public enum SendEmailQuestions
    {
      None,
      SelectEmail,
      Message,
      Complete
    }
    public SendEmailQuestions SendEmailQuestion { get; set; }
    public string SelectedEmail { get; set; }
    public string EmailMessage { get; set; }

    public bool ShowCreateJobs
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.ShowCreateJobs;
          }
          return false;
        }
        catch
        {
          return false;
        }
      }
    }

    public bool ShowCreateRequestJob
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.ShowCreateRequestJob;
          }
          return false;
        }
        catch
        {
          return false;
        }
      }
    }

    public bool ShowPayinSlip
    {
      get
      {
        try
        {
          if (_jobsModel != null)
          {
            return _jobsModel.ShowPayinSlip;
          }
          return false;
        }
        catch
        {
          return false;
        }
      }
    }

    public event JobsModel.JobsModelEvent OnDriverMessagesUpdated;
    public event JobsModel.JobsModelEvent OnJobsModelInitialised;

    public delegate void OnQuestionAnswer(JobsViewModel.JobQuestions jobQuestion, string answer);
    /// <summary>
    /// Raised at the end of SingleQuestionAnswered for every answered single question, after the
    /// built-in handling for that question has run.
    /// </summary>
    public event OnQuestionAnswer OnQuestionAnswered;

      
    public bool IsPalletTransferRequired
    {
      get
      {
        // The && stops the cast from running for non-pallet jobs. A selected job must exist before
        // this is read.
        return SelectedJob.Job.JobType == JobTypes.Pallets && ((ShellPalletJob) SelectedJob).PalletTransferUsed;
      }
    }

    public JobQuestions QuestionToAsk { get; set; }

    /// <summary>
    /// Created once in the constructor and cleared and refilled by the SelectedLeg setter.
    /// AssetActions exposes this same instance, so callers see it change whenever the leg changes.
    /// </summary>
    private readonly List<TrackableAssetLegAction> _assetActions;
    public bool AssetsRequired
    {
      get {
        if (_assetActions.Count > 0 || DriverCanAddAsset)
        {
          return true;
        }
        return false;
      }
    }
    public List<TrackableAssetLegAction> AssetActions => _assetActions;
    /// <summary>
    /// Only delivery and pallet jobs carry this flag; any other job, or no selected job, returns
    /// false.
    /// </summary>
    public bool DriverCanAddAsset
    {
      get
      {
        if (SelectedJob is ShellDeliveryJob)
        { 
          return ((ShellDeliveryJob) SelectedJob).TrackableAssetLegActionsEnabled;
        }

        if (SelectedJob is ShellPalletJob)
        {
          return ((ShellPalletJob)SelectedJob).TrackableAssetLegActionsEnabled;
        }
        return false;
      }
    }
    #region secondaries

    /// <summary>
    /// The constructor subscribes to LogisticsViewModel before checking its state. A jobs model is
    /// then loaded either now, if logistics is already Running, or later by
    /// LogisticsViewModelPropertyChanged.
    /// </summary>
    public JobsViewModel() 
    {
      QuestionToAsk = JobQuestions.None;
      LastMessagesScrollerY = -1;
      SelectedPredefinedMessageIndex = -1;
      _assetActions = new List<TrackableAssetLegAction>();

      RequestJobContainers = new List<string>();

      _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
      _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
      if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
      {
        _log.Debug("initialise jobs model");
        InitialiseJobsModel(_logisticsViewModel.Logistics.JobsModel as JobsModel);
      }
    }
    #endregion

    #region action methods
    /// <summary>
    /// Clears the selection through the property so the reply handler is also detached from the
    /// deleted message.
    /// </summary>
    public void DeleteSelectedMessage()
    {
      if (_selectedMessage != null)
      {
        _jobsModel.DeleteDriverMessage(_selectedMessage);
        SelectedMessage = null;
      }
    }

    /// <summary>
    /// Sends the list's id, version and the chosen item id, records the item's name as a sent
    /// message that is not a reply, and then runs the driving-speed rule. The index must lie within
    /// the list's items.
    /// </summary>
    public void SendPredefinedMessage(int index)
    {
      var cs = ServicesList.Instance["Mcc"] as InterfaceCommsService;
      var list = _jobsModel.PredefinedMessages;
      cs.DataHandler.SendPreDefined(list.Id.Id, list.Id.Version, list.ListItems[index].ItemId);
      _jobsModel.SaveSentMessage(list.ListItems[index].Name, false);
      CheckDriverMessageMDTRule();
    }

    /// <summary>
    /// Follows the same order as SendPredefinedMessage: send, record as a non-reply, then check the
    /// speed rule.
    /// </summary>
    public void SendMessage(string message)
    {
      var cs = ServicesList.Instance["Mcc"] as InterfaceCommsService;
      cs.DataHandler.SendMessage(message);
      _jobsModel.SaveSentMessage(message, false);
      CheckDriverMessageMDTRule();
    }

    /// <summary>
    /// Unlike the message methods, an email is neither stored as a sent message nor checked against
    /// the speed rule.
    /// </summary>
    public void SendEmail(string emailAdress, string message)
    {
      var cs = ServicesList.Instance["Mcc"] as InterfaceCommsService;
      cs.DataHandler.SendEmail(emailAdress, message);
    }

    /// <summary>
    /// Does nothing when no message is selected. The reply is recorded with the reply flag set, and
    /// IsReply on the original message is cleared.
    /// </summary>
    public void ReplyToMessage(string reply)
    {
      if (_selectedMessage != null)
      {
        var cs = ServicesList.Instance["Mcc"] as InterfaceCommsService;
        cs.DataHandler.ReplyToMessage(_selectedMessage.MessageId, reply);
        _jobsModel.SaveSentMessage(reply, true);
        _selectedMessage.IsReply = false;
        CheckDriverMessageMDTRule();
      }
    }

    /// <summary>
    /// Runs the checks and data changes on the calling thread, then hands signature encoding, photo
    /// attachment and the status change to a background task that is not awaited. The method
    /// therefore returns before the leg reaches AwaitingConfirmation.
    /// </summary>
    public void CompleteSelectedLeg()
    {
      if (_selectedLeg == null) return;

      //  Check the MDT rules
      if (_completeLegMdtRule != null)
      {
        // Speed stays 0 without a GPS fix. The fractional part is truncated: for example, 12.7
        // km/h becomes 12, and against a rule limit of 5 that records a one-off break. Completion
        // carries on either way.
        var speed = 0;
        if (_logisticsViewModel.Logistics != null &&
            _logisticsViewModel.Logistics.Gps != null &&
            _logisticsViewModel.Logistics.Gps.LastLocation != null)
        {
          speed = (int)_logisticsViewModel.Logistics.Gps.LastLocation.SpeedAsKmh;
        }
        if (_completeLegMdtRule.Speed < speed)
        {
          _completeLegMdtRule.OneOffRuleBreak();
        }
      }

      //  Check the rejected pallets for a reject leg
      if (_selectedJob.Job.JobType == JobTypes.Pallets && ((ShellPalletJob)_selectedJob).UseRejectLeg)
      {
        // For pallet jobs that use a reject leg, any delivery action whose completed record has
        // rejected pallets marks the job as awaiting a new leg. The cast expects that record to be
        // a PalletsDeliveryCompletedAction.
        foreach (ILegAction a in _selectedLeg)
        {
          if (a.LegActionType == LegActionTypes.PalletsDelivery)
          {
            if (((PalletsDeliveryCompletedAction)_selectedLeg.GetCompletedLegActionWithId(a.LegActionId)).RejectedPallets.Count > 0)
            {
              _selectedJob.AwaitingNewLeg = true;
            }
          }
        }
      }

      //  Check for return rejects leg
      var returnRejects = _selectedLeg as PalletsDeliveryLeg;
      // On a return-rejected-items leg, the completed pallet list is cleared and refilled from the
      // action's listed pallets, so every listed pallet is recorded.
      if (returnRejects != null && returnRejects.IsReturnRejectedItemsLeg)
      {
        foreach (ILegAction a in _selectedLeg)
        {
          if (a.LegActionType == LegActionTypes.PalletsDelivery)
          {
            var completedPallets = (PalletsDeliveryCompletedAction)_selectedLeg.GetCompletedLegActionWithId(a.LegActionId);
            completedPallets.Pallets.Clear();
            var deliveryAction = a as PalletsDeliveryAction;
            completedPallets.Pallets.AddRange(deliveryAction.Pallets);
          }
        }
      }

      //  Process the asset actions that were completed successfully
      foreach (var tla in AssetActions)
      {
        // Blocking asset actions that completed successfully with an inspection send that
        // inspection. Non-blocking ones that completed successfully clear the asset's defects and
        // incidents. Records with no CompletedSuccessfully value trigger neither step.
        var complete = _selectedLeg.GetCompletedLegActionWithId(tla.LegActionId) as TrackableAssetCompletedLegAction;
        if (tla.LegActionType == LegActionTypes.TrackableAsset)
        {
          if (complete.CompletedSuccessfully.HasValue)
          {
            if (complete.CompletedSuccessfully.Value && complete.Inspection != null)
            {
              ServiceContainer.Resolve<DefectReportViewModel>().DefectReportModel.SendInspection(complete.Inspection as InspectionDisplay, false);
              continue;
            }
          }
        }

        if (tla.LegActionType == LegActionTypes.TrackableAssetNonBlocking)
        {
          if (complete.CompletedSuccessfully.HasValue)
          {
            if (complete.CompletedSuccessfully.Value)
            {
              ServiceContainer.Resolve<DefectReportViewModel>().DefectReportModel.RemoveDefectsForAsset(tla.TrackableAssetUniqueKey, tla.SlaveVehicleId);
              ServiceContainer.Resolve<IncidentReportViewModel>().IncidentReportModel.RemoveIncidentsForAsset(tla.TrackableAssetUniqueKey, tla.SlaveVehicleId);
            }
          }
        }
      }

      //task factory used to slow things down enough to  get this ui thread back asap
      ILeg currentLeg = _selectedLeg;
      // Leg and job are captured in locals so the task keeps working on them even if the selection
      // changes or is cleared before it runs.
      ShellJob currentJob = _selectedJob;
      Task.Factory.StartNew(() =>
      {
              //  Encode any ink signatures
              foreach (var action in currentLeg.CompletedActions)
              {
                // Each completed action type keeps its answers in a different place. For pallet
                // pickup and delivery, each pallet's rejected answers are encoded one by one
                // before the action-level rejected answers. An encoding error is logged and the
                // loop moves on to the rest.
                AnsweredQuestions answers = null;
                if (action.LegActionType == LegActionTypes.Questions)
                {
                  answers = ((QuestionCompletedAction)action).AnsweredQuestions;
                }
                else if (action.LegActionType == LegActionTypes.PalletsQuestions)
                {
                  answers = ((PalletsQuestionCompletedAction)action).AnsweredQuestions;
                }
                else if (action.LegActionType == LegActionTypes.PalletsPickup)
                {
                  var pickupCompleted = action as PalletsPickupCompletedAction;
                  answers = pickupCompleted.RejectedAnswers;
                  foreach (var pallet in pickupCompleted.Pallets)
                  {
                    if (pallet.RejectedAnswers != null)
                    {
                      try
                      {
                        pallet.RejectedAnswers.EncodeSignatures();
                      }
                      catch (Exception ex)
                      {
                        _log.Error("Error encoding signature", ex);
                      }
                    }
                  }
                }
                else if (action.LegActionType == LegActionTypes.PalletsDelivery)
                {
                  var deliveryCompleted = action as PalletsDeliveryCompletedAction;
                  answers = deliveryCompleted.RejectedAnswers;
                  foreach (var pallet in deliveryCompleted.Pallets)
                  {
                    if (pallet.RejectedAnswers != null)
                    {
                      try
                      {
                        pallet.RejectedAnswers.EncodeSignatures();
                      }
                      catch (Exception ex)
                      {
                        _log.Error("Error encoding signature", ex);
                      }
                    }
                  }
                }
                if (answers != null)
                {
                  try
                  {
                    answers.EncodeSignatures();
                  }
                  catch (Exception ex)
                  {
                    _log.Error("Error encoding signature", ex);
                  }
                }
              }

        try
        {
          // Each photo for the leg becomes a new TakePhoto leg action that is already Complete and
          // has a fresh id from the jobs model. A completed action holding the image is stored
          // under that same id. A failure on one photo is logged and the loop continues, while the
          // outer catch covers the GetPhotosForLeg call itself.
          foreach (var pi in currentJob.GetPhotosForLeg(currentLeg.LegId))
          {
            try
            {
              var taskLeg = new LegAction
              {
                LegId = currentLeg.LegId,
                LegActionId = _jobsModel.NewJobItemId,
                LegActionType = LegActionTypes.TakePhoto,
                Status = LegActionStatus.Complete
              };
              currentLeg.AddLegAction(taskLeg);

              var take = new PhotoCompletedLegAction
              {
                LegActionId = taskLeg.LegActionId,
                LegActionType = taskLeg.LegActionType,
                Image = pi.Image
              };
              currentLeg.CompletedActions.Add(take);
            }
            catch (Exception ex)
            {
              _log.Error(ex);
            }
          }
        }
        catch (Exception ex)
        {
          _log.Error(ex);
        }

        // Set only after the signature and photo steps above have run.
        currentLeg.Status = LegStatus.AwaitingConfirmation;
      }); 
    }

    /// <summary>
    /// Does nothing for non-container jobs. Like the other container methods, it raises a
    /// notification name that acts as a signal to screens rather than naming a property.
    /// </summary>
    public void AcceptContainerJob()
    {
      var containerJob = _selectedJob as ShellContainerJob;
      if (containerJob != null)
      {
        containerJob.JobAccepted = true;
        OnPropertyChanged("ContainerJobAccepted");
      }
    }

    public void AddNewContainer(ContainerData data)
    {
      var containerJob = _selectedJob as ShellContainerJob;
      if (containerJob != null)
      {
        containerJob.NewContainers.Add(data);
        OnPropertyChanged("JobContainersChanged");
      }
    }

    public void ConfirmContainersForLeg(int legId)
    {
      var containerJob = _selectedJob as ShellContainerJob;
      if (containerJob != null)
      {
        containerJob.ContainerConfirmedForLeg(legId);
        OnPropertyChanged("JobContainersConfirmed");
      }
    }

    public void AddRequestJobContainer(string container)
    {
      // No duplicate check is made, so the same container number can be added twice.
      RequestJobContainers.Add(container);
      OnPropertyChanged("RequestJobContainersChanged");
    }

    public void CreateContainerRequestJob()
    {
      //  Create cr hack
      (ServicesList.Instance["Mcc"] as InterfaceCommsService).DataHandler.SendCreateContainerJobRequest(-1, new ListId(-1, -1), RequestJobContainers);
      RequestJobContainers.Clear();
    }

    /// <summary>
    /// Builds a Confirmed job action numbered by the job's current action count, with a fresh id,
    /// and adds it together with its answers. The task reads _selectedJob when it runs, so the
    /// action goes to whichever job is selected at that moment.
    /// </summary>
    private void CreateJobQuestionAction(JobActionTypes actionType, string title, AnsweredQuestions answers)
    {
      if (_selectedJob == null)
      {
        return;
      }
      Task.Factory.StartNew(()=>
      {
        answers.EncodeSignatures();
        var action = new QuestionsJobAction
        {
          DispatchId = _selectedJob.Job.DispatchId,
          JobActionId = _jobsModel.NewJobItemId,
          JobActionNumber = _selectedJob.Job.JobActionCount,
          JobActionType = actionType,
          Title = title,
          QuestionListId = answers.QuestionListId,
          Status = JobActionStatus.Confirmed
        };
        var completed = new QuestionsCompletedJobAction(action.JobActionId, answers, action.JobActionType);
        _selectedJob.AddUserCreatedJobAction(action, completed);
      });
    }

    private void CompleteJobQuestionAction(IJobAction jobAction, AnsweredQuestions answers)
    {
      if (_selectedJob == null)
      {
        return;
      }
      // Done when answered: the screens read it at once (JobStarted), the MCC is told in the background.
      jobAction.Status = JobActionStatus.Completed;
      // As in CreateJobQuestionAction, the task reads _selectedJob only when it runs.
      Task.Factory.StartNew(() =>
      {
        answers.EncodeSignatures();
        _selectedJob.CompleteJobAction(jobAction, answers);
      });
    }

    /// <summary>
    /// Throws when no job is selected or any leg is not complete. A job with no legs passes
    /// straight to AwaitingConfirmation.
    /// </summary>
    public void CompleteJob()
    {
      if (_selectedJob == null)
      {
        throw new Exception("No Job selected");
      }
      foreach (var b in _selectedJob.Job)
      {
        if (!b.IsLegComplete)
        {
          throw new Exception("You must complete all legs before you can complete the job");
        }
      }
      _selectedJob.Job.Status = JobStatus.AwaitingConfirmation;
    }

    /// <summary>
    /// A null list returns before subscribing. Otherwise each call adds a PropertyChanged
    /// subscription that QuestionsPropertyChanged removes only on Save or Cancel, so a second call
    /// made before then attaches the handler twice.
    /// </summary>
    public void StartJobActionQuestions(JobActionTypes actionType, QuestionList list)
    {
      if (list == null)
      {
        return;
      }
      var questionModel = ServiceContainer.Resolve<QuestionsViewModel>();
      questionModel.PropertyChanged += QuestionsPropertyChanged;

      var answers = new AnsweredQuestions
      {
        QuestionListId = list.Id
      };
      questionModel.InitialiseNewQuestions(list, answers, true, false, true);
      _jobActionTypeQuestionsInProgress = actionType;
      switch (_jobActionTypeQuestionsInProgress)
      {
        case JobActionTypes.Delay:
          questionModel.ActionTitleBarName = "Delay Job";
          questionModel.SaveButtonName = "Delay";
          break;

        case JobActionTypes.Reject:
          questionModel.ActionTitleBarName = "Reject Job";
          questionModel.SaveButtonName = "Reject";
          break;

        case JobActionTypes.Start:
          questionModel.ActionTitleBarName = "Start Job";
          questionModel.SaveButtonName = "Start";
          // Only Start and Finish turn on answer checking; Delay and Reject accept the answers as
          // given.
          questionModel.CheckAnswers = true;
          break;

        case JobActionTypes.Finish:
          questionModel.ActionTitleBarName = "Finish Job";
          questionModel.SaveButtonName = "Finish";
          questionModel.CheckAnswers = true;
          break;
      }
    }

    /// <summary>
    /// QuestionToAsk is reset first. The question id is the JobQuestions value itself, and
    /// SingleQuestionAnswered is passed as the callback. A value with no case here, such as None,
    /// leaves question null and nothing is asked.
    /// </summary>
    public void AskSingleQuestion(JobQuestions jobQuestionType)
    {
      QuestionToAsk = JobQuestions.None;
      QuestionItem question = null;
      string title = null;
      OnAdditionalValidationRequired validation = null;
      QuestionList standaloneListItems = null;

      switch (jobQuestionType)
      {
        case JobQuestions.RequestNewContainer:
          question = new QuestionItem((int)jobQuestionType, "Please enter the Container Number?", QuestionTypes.Text);
          title = "Add Container";
          break;

        case JobQuestions.AddContainer:
          question = new QuestionItem((int)jobQuestionType, "Please enter the Container Number?", QuestionTypes.Text);
          title = "Add Container";
          // Only the typed AddContainer question is validated; RequestNewContainer accepts any
          // text.
          validation = CheckContainerLength;
          break;

        case JobQuestions.AddContainerList:
          // Offers the selected leg's ContainerRequest actions, using their action ids as item
          // ids. SingleQuestionAnswered looks the chosen id up in the leg again to get the
          // container title.
          question = new QuestionItem((int)jobQuestionType, "Please select the Container?", QuestionTypes.List);
          title = "Add Container";
          standaloneListItems = new QuestionList();
          foreach (var a in SelectedLeg)
          {
            if (a.LegActionType == LegActionTypes.ContainerRequest)
            {
              standaloneListItems.ListItems.Add(new ListItem(a.LegActionId, a.Title));
            }
          }
          break;

        case JobQuestions.PickupTotalWeight:
          question = new QuestionItem((int)jobQuestionType, "Please enter the total pickup weight (TN)?", QuestionTypes.Decimal);
          title = "Total Pickup Weight";
          break;

        case JobQuestions.DeliveryTotalWeight:
          question = new QuestionItem((int)jobQuestionType, "Please enter the total delivery weight (TN)?", QuestionTypes.Decimal);
          title = "Total Delivery Weight";
          break;

        case JobQuestions.ConfirmContainersForRequest:
          // The count is fixed into the text when the question is built, so containers added
          // afterwards are not shown in it.
          question = new QuestionItem((int) jobQuestionType,
            string.Format("Confirm {0} container(s) for this Request Job?", RequestJobContainers.Count),
            QuestionTypes.YesNo);
          title = "Confirmation Required";
          break;

        case JobQuestions.ConfirmContainersForLeg:
          question = new QuestionItem((int) jobQuestionType, "Confirm Container(s)?", QuestionTypes.YesNo);
          title = "Confirmation Required";
          break;

        case JobQuestions.ConfirmRejects:
          question = new QuestionItem((int) jobQuestionType, "Comfirm you want to Reject job?", QuestionTypes.YesNo);
          title = "Confirmation Required";
          break;

        case JobQuestions.ConfirmAcceptStatus:
          question = new QuestionItem((int) jobQuestionType, "Comfirm Accept Status?", QuestionTypes.YesNo);
          title = "Confirmation Required";
          break;

        case JobQuestions.ConfirmFullDelivery:
          question = new QuestionItem((int)jobQuestionType, "Delivery In Full?", QuestionTypes.YesNo);
          title = "Full Delivery";
          break;

        case JobQuestions.ConfirmBulkRun:
          question = new QuestionItem((int)jobQuestionType, "Continue Bulk Run?", QuestionTypes.YesNo);
          title = "Bulk Run";
          break;

        case JobQuestions.ConfirmDeleteMessages:
          question = new QuestionItem((int) jobQuestionType, "Do you want to delete all messages on the list?", QuestionTypes.YesNo);
          title = "Deleting All Messages";
          break;

        case JobQuestions.ConfirmPalletTransfer:
          question = new QuestionItem((int) jobQuestionType, "Is a Pallet Transfer Required?", QuestionTypes.YesNo);
          title = "Pallet Transfer";
          break;

        case JobQuestions.SelectBarCodeJob:
          question = new QuestionItem((int) jobQuestionType, "Please select a job to add passengers to?",
            QuestionTypes.List);
          title = "Select Job";
          standaloneListItems = new QuestionList();
        
          // Only jobs that accept bar codes are offered, each keyed by its dispatch id.
          foreach (ShellJob j in _jobsModel)
          {
            if (j.AcceptBarCode)
            {
              standaloneListItems.ListItems.Add(new ListItem(j.Job.DispatchId, j.Job.Title));
            }
          }
          // Item id 0 stands for "Create New Job". SingleQuestionAnswered treats an id of 0 as a
          // request to create a job.
          standaloneListItems.ListItems.Add(new ListItem(0, "Create New Job"));
            
          break;
      }

      if (question != null)
      {
        var tag = new QuestionTag(question, null)
        {
          QuestionTitle = title,
          AdditionalValidationRequired = validation,
          StandaloneQuestionList = standaloneListItems
        };
        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(tag, SingleQuestionAnswered, null, null);
      }
    }
      
    /// <summary>
    /// Only SelectEmail and Message ask a question; None and Complete just reset SendEmailQuestion.
    /// </summary>
    public void AskEmail(SendEmailQuestions questionType)
    {
      QuestionItem question = null;
      string title = null;
      SendEmailQuestion = SendEmailQuestions.None;

      switch (questionType)
      {
        case SendEmailQuestions.SelectEmail:
          SelectedEmail = null;
          EmailMessage = null;
          question = new QuestionItem((int)questionType, "Please select email address", QuestionTypes.List);
          title = "Email Address";
          // Fleet addresses are listed before driver addresses, and any missing list is skipped.
          // An exception while copying is swallowed, which can leave the list partly filled.
          StandaloneList = new QuestionList();
          try
          {
            if (_jobsModel != null && _jobsModel.FleetEmailAddressList != null &&
                _jobsModel.FleetEmailAddressList.ListItems != null)
            {
              StandaloneList.ListItems.AddRange(_jobsModel.FleetEmailAddressList.ListItems);
            }
            if (_jobsModel != null && _jobsModel.DriverEmailAddressList != null &&
                _jobsModel.DriverEmailAddressList.ListItems != null)
            {
              StandaloneList.ListItems.AddRange(_jobsModel.DriverEmailAddressList.ListItems);
            }
          }
          catch (Exception)
          {
          }
          break;

        case SendEmailQuestions.Message:
          question = new QuestionItem((int)questionType, "Please enter email message", QuestionTypes.Text);
          title = "Message";
          break;
      }

      if (question != null)
      {
        // The Message step passes on whatever StandaloneList was built by the previous SelectEmail
        // step.
        var tag = new QuestionTag(question, null)
        {
          QuestionTitle = title,
          AdditionalValidationRequired = null,
          StandaloneQuestionList = StandaloneList
        };
        ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(tag, EmailQuestionAnswered, null, null);
      }
    }

    public void StartMassDecForLeg()
    {
      // MassDeclared later acts only when its leg id equals this selected leg's id. Both the mass
      // model and a selected leg must exist before this is called.
      _massModel.LegId = SelectedLeg.LegId;
    }

    /// <summary>
    /// Only passenger manifest jobs are checked: for other jobs the null-conditional gives null,
    /// and `!= true` skips them. The first manifest job that is not Active, or is already read by
    /// the driver, blocks logout and queues an alert.
    /// </summary>
    public bool CanDriverLogout()
    {
        foreach (ShellJob j in _jobsModel)
        {
            var job = j as ShellPassengerJob;
            if (job?.PassengerManifestJob!=true) continue;

            if (j.Job.Status != JobStatus.Active || job.IsJobReadByDriver)
            {
                var alertModel = _logisticsViewModel.Logistics.AlertModel;
                if (alertModel != null)
                {
                    var alert = new Alert
                    {
                        AlertType = Alert.AlertTypes.LogoutNotAllowed,
                        MessageMain = "All attendance has not been marked.",
                        Buttons = {new Alert.Button(Alert.ButtonTypes.Ok)},
                        AlertData = null,
                        ActionFlags = Alert.AlertActionFlags.ShowMessage | Alert.AlertActionFlags.DeviceWakeUp | Alert.AlertActionFlags.LoginRequired
                    };
                    alertModel.AddAlert(alert);
                }
                return false;
            }
        }
        return true;
    }
    #endregion

    #region event callbacks
    //  Job events

    private void JobCompletedEvent(string message, int dispatchId)
    {
      // Reacts only to the selected job. "JobCompleted" is raised before the selection is cleared,
      // so handlers can still read the job and JobMessage.
      if (_selectedJob != null && _selectedJob.Job.DispatchId == dispatchId)
      {
        JobMessage = message;
        OnPropertyChanged("JobCompleted");
        SelectedJob = null;
      }
    }

    private void JobDeletedEvent(string message, int dispatchId)
    {
      // A dispatch id of -1 raises "JobDeleted" and clears the selection even when no job is
      // selected.
      if ((_selectedJob != null && _selectedJob.Job.DispatchId == dispatchId) || dispatchId == -1)
      {
        JobMessage = message;
        OnPropertyChanged("JobDeleted");
        SelectedJob = null;
      }
    }

    // Leg events
    private void LegStatusChanged(ILeg leg)
    {
      // "SelectedLegStatusChanged" is raised only for the selected leg, while "LegStatusChanged"
      // is raised for any leg of the selected job.
      if (_selectedLeg != null)
      {
        if (_selectedLeg.LegId == leg.LegId)
        {
          OnPropertyChanged("SelectedLegStatusChanged");
        }
      }
      OnPropertyChanged("LegStatusChanged");
    }

    // Driver messages
    private void MessageReplied(DriverMessage message)
    {
      if (_selectedMessage != null)
      {
        if (_selectedMessage.MessageId == message.MessageId)
        {
          OnPropertyChanged("MessageReplied");
        }
      }
    }

    // View model events
    private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      _log.DebugFormat("prop changed event {0}", args.PropertyName);
      // Running installs the logistics' jobs model and Initialising drops it; every other state
      // leaves the current model in place. The `as` cast gives null when the logistics model is
      // not a JobsModel, which then acts as a drop.
      if (args.PropertyName.Equals("CurrentLogisticsState"))
      {
        if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
        {
          _log.Debug("initialise jobs model");
          InitialiseJobsModel(_logisticsViewModel.Logistics.JobsModel as JobsModel);
        }
        else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Initialising)
        {
          _log.Debug("initialise jobs model to null");
          InitialiseJobsModel(null);
        }
      }
    }

    /// <summary>
    /// Handlers on the old jobs, driver-points and mass models are removed before the swap, so the
    /// old jobs model stops calling in. The selection is cleared while the old model is still in
    /// place.
    /// </summary>
    private void InitialiseJobsModel(JobsModel model)
    {
      if (_jobsModel != null)
      {
        _jobsModel.OnJobCompleted -= JobCompletedEvent;
        _jobsModel.OnJobDeleted -= JobDeletedEvent;
        _jobsModel.OnJobsChanged -= JobsChangedEvent;
      }
      if (_driverPointsModel != null)
      {
        _driverPointsModel.OnMdtRulesChanged -= _driverPointsModel_OnMdtRulesChanged;
      }
      if (_massModel != null)
      {
        _massModel.OnMassDeclared -= MassDeclared;
      }

      SelectedJob = null;
      _jobsModel = model;
      if (_jobsModel != null)
      {
        _jobsModel.OnJobCompleted += JobCompletedEvent;
        _jobsModel.OnJobDeleted += JobDeletedEvent;
        _jobsModel.OnJobsChanged += JobsChangedEvent;

        if (_logisticsViewModel.Logistics.DriverPoints != null)
        {
          _driverPointsModel = _logisticsViewModel.Logistics.DriverPoints;
          _driverPointsModel.OnMdtRulesChanged += _driverPointsModel_OnMdtRulesChanged;
          // The handler is called once with the current rules, so the cached MDT rules are filled
          // at once instead of waiting for the first change.
          _driverPointsModel_OnMdtRulesChanged(_driverPointsModel.MdtRules);
        }

        if (_logisticsViewModel.Logistics.MassModel != null)
        {
          _massModel = _logisticsViewModel.Logistics.MassModel;
          _massModel.OnMassDeclared += MassDeclared;
        }

        // Raised only when a non-null model has been installed.
        if (OnJobsModelInitialised != null)
        {
          OnJobsModelInitialised(_jobsModel);
        }
      }
    }

    private void _driverPointsModel_OnMdtRulesChanged(List<MDTRule> mdtRules)
    {
      // Both rules are cleared first, so a rule missing from the new list switches its check off.
      // If two rules share a type, the last one in the list wins.
      _completeLegMdtRule = null;
      _driverMessageMdtRule = null;
      foreach (var mdtRule in mdtRules)
      {
        if (mdtRule.RuleType == MDTRuleType.JobLegCompletationWhilstMoving)
        {
          _completeLegMdtRule = mdtRule;
        }
        else if (mdtRule.RuleType == MDTRuleType.DriverMessageSentWhilstMoving)
        {
          _driverMessageMdtRule = mdtRule;
        }
      }
    }

    private void JobsChangedEvent(IJobsModel model, int dispatchId)
    {
      if (_selectedJob != null)
      {
        var id = _selectedJob.Job.DispatchId;
        // A negative dispatch id is resolved through FindJob, and the found job's id is compared
        // instead. For example, if the selected job has id -3 and FindJob(-3) returns a job with
        // id 1200, an update for 1200 reloads it.
        if (id < 0)
        {
          var job = _jobsModel.FindJob(id);
          if (job != null)
          {
            id = job.Job.DispatchId;
          }
        }
        if (id == dispatchId)
        {
          JobMessage = "The Job has been updated, reloading";
          OnPropertyChanged("JobReloaded");
        }
      }
    }

      /// <summary>
      /// Uses the same truncated-speed test as CompleteSelectedLeg, but against the driver-message
      /// rule.
      /// </summary>
      private void CheckDriverMessageMDTRule()
      {
        if (_driverMessageMdtRule != null)
        {
          var speed = 0;
          if (_logisticsViewModel.Logistics != null &&
              _logisticsViewModel.Logistics.Gps != null &&
              _logisticsViewModel.Logistics.Gps.LastLocation != null)
          {
            speed = (int)_logisticsViewModel.Logistics.Gps.LastLocation.SpeedAsKmh;
          }
          if (_driverMessageMdtRule.Speed < speed)
          {
            _driverMessageMdtRule.OneOffRuleBreak();
          }
        }
      }

    //  Job actions
    private void QuestionsPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName.Equals("SavePressed"))
      {
        var questionModel = ServiceContainer.Resolve<QuestionsViewModel>();
        // The handler is detached before acting, so one Save is handled once per
        // StartJobActionQuestions call.
        questionModel.PropertyChanged -= QuestionsPropertyChanged;

        switch (_jobActionTypeQuestionsInProgress)
        {
          case JobActionTypes.Delay:
            CreateJobQuestionAction(_jobActionTypeQuestionsInProgress, "Job Delayed", questionModel.Answers as AnsweredQuestions);
            break;

          case JobActionTypes.Reject:
            CreateJobQuestionAction(_jobActionTypeQuestionsInProgress, "Job Rejected", questionModel.Answers as AnsweredQuestions);
            break;

          case JobActionTypes.Start:
          case JobActionTypes.Finish:
            IJobAction action = null;
            // Start and Finish complete an existing job action of that type; if several match, the
            // last one found is used. "JobStarted" is raised even when no Start action exists.
            foreach (var j in _selectedJob.Job.JobActions)
            {
              if (j.JobActionType == _jobActionTypeQuestionsInProgress)
              {
                action = j;
              }
            }
            if (action != null)
            {
              CompleteJobQuestionAction(action, questionModel.Answers as AnsweredQuestions);
            }
            if (_jobActionTypeQuestionsInProgress == JobActionTypes.Start)
            {
              OnPropertyChanged("JobStarted");
            }
            break;
        }
      }
      else if (args.PropertyName.Equals("CancelQuestionsPressed"))
      {
        var questionModel = ServiceContainer.Resolve<QuestionsViewModel>();
        questionModel.PropertyChanged -= QuestionsPropertyChanged;
      }
    }

    //  Single questions
    private void EmailQuestionAnswered(Answer a)
    {
      var id = (SendEmailQuestions)a.QuestionId;
      switch (id)
      {
        case SendEmailQuestions.SelectEmail:
          // The answer is the chosen item's id as text, and that id must be present in
          // StandaloneList. The next step is not asked here; the caller reads SendEmailQuestion to
          // continue.
          var emailID = Convert.ToInt32(a.QuestionAnswer);
          var item = StandaloneList.ListItems.Where(n => n.ItemId == emailID).FirstOrDefault();
          SelectedEmail = item.Name;
          SendEmailQuestion= SendEmailQuestions.Message;
          break;
        case SendEmailQuestions.Message:
          EmailMessage = a.QuestionAnswer;
          SendEmail(SelectedEmail,EmailMessage);
          SendEmailQuestion= SendEmailQuestions.Complete;
          break;
      }
    }

    /// <summary>
    /// Yes/no answers are compared exactly with "Y" and "N"; any other text leaves state unchanged
    /// for those cases.
    /// </summary>
    private void SingleQuestionAnswered(Answer a)
    {
      ILegAction legAction = null;
      var id = (JobQuestions)a.QuestionId;
      switch (id)
      {
        case JobQuestions.RequestNewContainer:
          AddRequestJobContainer(a.QuestionAnswer);
          break;

        case JobQuestions.AddContainer:
          var d = new ContainerData {Container = a.QuestionAnswer};
          AddNewContainer(d);
          break;

        case JobQuestions.AddContainerList:
          var data = new ContainerData();
          var iListItem = Convert.ToInt32(a.QuestionAnswer);
          // The answer is the leg action id that AskSingleQuestion used as the list item id.
          data.Container = SelectedLeg.GetLegActionWithId(iListItem).Title;
          AddNewContainer(data);
          break;

        case JobQuestions.PickupTotalWeight:
          legAction = FindLegAction(LegActionTypes.LoadItems);
          if (legAction != null)
          {
            var itemsCompleted = SelectedLeg.GetCompletedLegActionWithId(legAction.LegActionId) as ItemsCompletedLegAction;
            if (itemsCompleted != null)
            {
              // The answer is in tonnes and is stored multiplied by 1000 and truncated, so "2.5"
              // becomes 2500. float.Parse reads the keypad's point with the invariant culture and
              // throws on text it cannot read.
              itemsCompleted.TotalWeight =
                (int)(float.Parse(a.QuestionAnswer, System.Globalization.CultureInfo.InvariantCulture) * 1000);
            }
          }
          break;

        case JobQuestions.DeliveryTotalWeight:
          legAction = FindLegAction(LegActionTypes.UnloadItems);
          if (legAction != null)
          {
            var itemsCompleted = SelectedLeg.GetCompletedLegActionWithId(legAction.LegActionId) as ItemsCompletedLegAction;
            if (itemsCompleted != null)
            {
              // Uses the same conversion as the pickup weight: for example, "0.75" is stored as
              // 750.
              itemsCompleted.TotalWeight =
                (int) (float.Parse(a.QuestionAnswer, System.Globalization.CultureInfo.InvariantCulture)*1000);
            }
          }
          break;

        case JobQuestions.ConfirmContainersForRequest:
          if (a.QuestionAnswer.Equals("Y"))
          {
            CreateContainerRequestJob();
          }
          break;

        case JobQuestions.ConfirmContainersForLeg:
          if (a.QuestionAnswer.Equals("Y"))
          {
            ConfirmContainersForLeg(SelectedLeg.LegId);
          }
          break;

        case JobQuestions.ConfirmRejects:
          if (a.QuestionAnswer.Equals("Y"))
          {
            ((ShellContainerJob) SelectedJob).Rejected = true;
            SelectedJob.Job.Status = JobStatus.AwaitingConfirmation;
          }
          break;

        case JobQuestions.ConfirmAcceptStatus:
          if (a.QuestionAnswer.Equals("Y"))
          {
            AcceptContainerJob();
          }
          break;

        case JobQuestions.ConfirmBulkRun:
          if (a.QuestionAnswer.Equals("Y"))
          {
            // "Y" completes the leg and resets the bulk run on the job. "N" completes both the leg
            // and the job.
            SelectedLeg.Status = LegStatus.AwaitingConfirmation;
            ((ShellContainerJob) SelectedJob).ResetBulkRun();
          }
          else if(a.QuestionAnswer.Equals("N"))
          {
            SelectedLeg.Status = LegStatus.AwaitingConfirmation;
            SelectedJob.Job.Status = JobStatus.AwaitingConfirmation;
          }
          break;

        case JobQuestions.ConfirmDeleteMessages:
          if (a.QuestionAnswer.Equals("Y"))
          {
            _jobsModel.DeleteAllDriverMessages();
          }
          break;

        case JobQuestions.ConfirmPalletTransfer:
          if (a.QuestionAnswer.Equals("Y"))
          {
            // "Y" starts a pallet transfer and does not complete the leg here; any other answer
            // completes the leg at once.
            var palletTransferModel = ServiceContainer.Resolve<PalletTransferViewModel>();
            palletTransferModel.StartNewPalletTransfer();
          }
          else
          {
            CompleteSelectedLeg();
          }
          break;

        case JobQuestions.SelectBarCodeJob:
          // The answer is a dispatch id, and 0 means create a new job. With exactly one template,
          // that template is selected directly; otherwise the driver is asked to choose one.
          int dispatchId = Convert.ToInt32(a.QuestionAnswer);
          if (dispatchId != 0)
          {
            _jobsModel.CurrentJob = _jobsModel.FindJob(dispatchId);
          }
          else
          {
            var createJob = ServiceContainer.Resolve<CreateNewJobViewModel>();
            if (createJob.JobTemplates.Count == 1)
            {
              createJob.SelectedJobTemplate = createJob.JobTemplates[0];
            }
            else
            {
              createJob.AskSingleQuestion(CreateNewJobViewModel.CreateNewJobQuestions.SelectTemplate);
            }
          }
          break;
      }

      if (OnQuestionAnswered != null)
      {
        // Runs after the built-in handling, so listeners see the state it left behind.
        OnQuestionAnswered((JobQuestions)a.QuestionId, a.QuestionAnswer);
      }
    }

    /// <summary>
    /// Returns the error text to show, or null when the answer is valid. For example, "  AB " trims
    /// to "AB", which has length 2 and is rejected.
    /// </summary>
    private string CheckContainerLength(Answer a)
    {
      if (a.QuestionAnswer.Trim().Length < 3)
      {
        return "Container number must be at least 3 characters long";
      }
      return null;
    }

    /// <summary>
    /// Acts only for the selected leg. The first declaration creates a MassCompleted leg action,
    /// numbered after the leg's existing actions, together with its completed record; later
    /// declarations only update the total. screenRevealed is set to true only when the leg matched.
    /// </summary>
    private void MassDeclared(float totalMass, int legId, ref bool screenRevealed)
    {
      if (SelectedLeg != null && legId == SelectedLeg.LegId)
      {
        if (_massCompletedAction == null)
        {
          var legAction = new LegAction();
          legAction.LegActionId = _jobsModel.NewJobItemId;
          legAction.LegActionNumber = SelectedLeg.ActionsCount;
          legAction.LegActionType = LegActionTypes.MassCompleted;
          legAction.LegId = SelectedLeg.LegId;

          _massCompletedAction = new MassCompletedLegAction();
          _massCompletedAction.LegActionId = legAction.LegActionId;

          SelectedJob.AddUserCreatedLegAction(SelectedLeg, legAction, null);
          SelectedLeg.CompletedActions.Add(_massCompletedAction);

        }
        // Tonnes are rounded to two decimals and stored in thousandths. For example, 12.346
        // becomes 12.351, then 1235.1, which truncates to 1235 and is stored as 12350, shown as
        // "12.35 TN".
        _massCompletedAction.TotalMass = (int)((totalMass + .005) * 100) * 10;
        screenRevealed= true;
      }
    }

    /// <summary>
    /// Returns the first action of the given type in the selected leg, or null when there is none;
    /// a selected leg is required.
    /// </summary>
    private ILegAction FindLegAction(LegActionTypes legActionType)
    {
      foreach (var action in SelectedLeg)
      {
        if (action.LegActionType == legActionType)
        {
          return action;
        }
      }
      return null;
    }
    #endregion

    private void SelectedJob_OnJobStatusChanged(ShellJob job)
    {
      // The job is compared with the current selection, so "AllLegsCompleted" is raised only while
      // that job is still selected.
      if (job.Job.Status == JobStatus.AllLegsCompleted)
      {
        if (_selectedJob == job)
        {
          OnPropertyChanged("AllLegsCompleted");
        }
      }
    }
  }
}
