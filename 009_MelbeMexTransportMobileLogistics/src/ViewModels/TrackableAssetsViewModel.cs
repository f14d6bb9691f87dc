/*
 * Lets the driver put trackable assets and fleet trailers on the vehicle or take them off, and
 * records asset pickups and drops for job leg actions. Adding an asset takes two questions.
 * AskSingleQuestion builds a standalone list of asset types or of assets for QuestionsViewModel,
 * and SingleQuestionAnswered stores the choice or starts the association on the shared
 * TrackableAssetsModel. Candidates come from the model's asset lists and from the SafeJourney
 * trailers, minus whatever is already on board. The model reference is attached when the logistics
 * state becomes Running and dropped when it becomes Inactive, and its change event is passed on as
 * OnAssetsChanged.
 */
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using TrackableAsset = MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;
using MelbeMex.Transport.Mobile.Logistics.Services;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Class represent the view model for tracking inventory items available for use with this load.
    /// E.g products, pallets, empty containers, unloading racks, empty pallets etc.
    /// </summary>
    public class TrackableAssetsViewModel : ViewModelBase
	{
        #region Enums

        /// <summary>
        /// The integer values double as QuestionItem ids, and SingleQuestionAnswered casts
        /// answer.QuestionId back to this enum to tell which question was answered.
        /// </summary>
        public enum TrackableAssetsQuestions
        {
            None = -1,
            AddAssetType = 0,
            AddAsset
        }

        #endregion

        #region Delegates

        public delegate void TrackableAssetsEvent();
        /// <summary>
        /// Raised with no arguments each time the attached TrackableAssetsModel reports that its
        /// assets changed.
        /// </summary>
        public event TrackableAssetsEvent OnAssetsChanged;
        #endregion

        #region Fields

        private readonly LogisticsViewModel _logisticsViewModel;
        private TripViewModel _tripViewModel;

        /// <summary>
        /// Stays null until the logistics state is Running, and is set back to null when the state
        /// becomes Inactive; Assets and most methods below dereference it without a null check.
        /// </summary>
        private TrackableAssetsModel _trackableAssetModel;

        /// <summary>
        /// Candidate assets built by the most recent GetUnusedAssets call; an AddAsset answer with
        /// a positive id is looked up here, so it must match the list that was shown.
        /// </summary>
        private List<AssetOnBoard> _tempAssets;
        /// <summary>
        /// Asset types from the last GetUnusedAssetTypes call, each with its position in that list
        /// as its ItemId.
        /// </summary>
        private List<ListItem> _assetTypes;
        /// <summary>
        /// Type name chosen in the AddAssetType answer; it selects what the following AddAsset
        /// question offers.
        /// </summary>
        private string _selectedAssetType;

        #endregion

        #region Properties

        /// <summary>
        /// Set to AddAsset once an asset type has been chosen, and reset to None at the start of
        /// each AskSingleQuestion call.
        /// </summary>
        public TrackableAssetsQuestions QuestionToAsk { get; set; }

        public List<AssetOnBoard> Assets
        {
            get { return _trackableAssetModel.Assets; }
        }

        /// <summary>
        /// When true, association changes are reported to LegAssetsViewModel, unless the trip is in
        /// the AssetDec stage, which takes priority.
        /// </summary>
        public bool JobActionInProgress { get; set; }
	    #endregion

        #region Constructors

        /// <summary>
        /// default
        /// </summary>
        public TrackableAssetsViewModel()
        {
            QuestionToAsk = TrackableAssetsQuestions.None;

            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;
            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                // The field is set here and passed to InitialiseModel, whose unsubscribe then
                // removes nothing before subscribing, so the model ends up with one handler.
                _trackableAssetModel = _logisticsViewModel.Logistics.TrackableAssetsModel;
                InitialiseModel(_logisticsViewModel.Logistics.TrackableAssetsModel);
            }

            _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Ends an association
        /// </summary>
        /// <param name="asset"></param>
        public async void EndAssociation(AssetOnBoard asset)
        {
            // The trip's asset declaration stage comes first: the model call passes false, and the
            // trip view model records the removal with the returned terminal creation id.
            if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.AssetDec)
            {
                int terminalCreationId = await _trackableAssetModel.EndAssociation(asset, false);
                _tripViewModel.RemoveAsset(asset, terminalCreationId);
            }
            else if (JobActionInProgress)
            {
                int terminalCreationId = await _trackableAssetModel.EndAssociation(asset, false);
                ServiceContainer.Resolve<LegAssetsViewModel>().AssetRemoved(asset, terminalCreationId);
            }
            else
            {
				// With the InspectOnDissociation profile override set, an inspection of the asset
				// is selected and a StartInspection alert is raised before the association is
				// ended.
				if (((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideBool("InspectOnDissociation", false))
				{
					ServiceContainer.Resolve<InspectionViewModel>().SelectAssetOnBoard(asset.Id, true, true);
					var alert = new Alert()
					{
						AlertType = Alert.AlertTypes.StartInspection,
						ActionFlags = Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.ShowAppScreen
					};
					_logisticsViewModel.Logistics.AlertModel.AddAlert(alert, true);
				}
                await _trackableAssetModel.EndAssociation(asset, true);
            }
        }

        public bool HasUnusedAsset()
        {
            // Builds the full type list, which also replaces _assetTypes as a side effect.
            return GetUnusedAssetTypes().ListItems.Count > 0;
        }


        public void AskSingleQuestion(TrackableAssetsQuestions questionType)
        {
            // Blank state
            QuestionToAsk = TrackableAssetsQuestions.None;

            QuestionItem question = null;

            string questionTitle = null;
            string questionText = null;
            OnAdditionalValidationRequired additionalValidation = null;
            QuestionList standAloneQuestionList = null;
            bool hideDecimalPoint = false;

            // Question types other than the two listed leave question null, so nothing is shown.
            switch (questionType)
            {
                case TrackableAssetsQuestions.AddAssetType:

                    // The title
                    questionTitle = "Asset Type";
                    questionText = "Please choose the Asset Type";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.StandAloneList);

                    // List for the standalone list
                    standAloneQuestionList = GetUnusedAssetTypes();
                    break;

                case TrackableAssetsQuestions.AddAsset:

                    // The title
                    questionTitle = "Asset";
                    questionText = "Please choose the Asset to add";
                    question = new QuestionItem((int)questionType, questionText, QuestionTypes.StandAloneList);

                    // Uses _selectedAssetType from the previous AddAssetType answer, and refills
                    // _tempAssets as it builds the list.
                    var ual = GetUnusedAssets(_selectedAssetType);
                    standAloneQuestionList = new QuestionList();
                    standAloneQuestionList.ListItems.AddRange(ual);
                    break;

            }

            if (question != null)
            {
                var newQt = new QuestionTag(question)
                {
                    QuestionTitle = questionTitle,
                    AdditionalValidationRequired = additionalValidation,
                    StandaloneQuestionList = standAloneQuestionList,
                    HideDecimalPoint = hideDecimalPoint
                };

                ServiceContainer.Resolve<QuestionsViewModel>().AnswerSingleQuestion(newQt, SingleQuestionAnswered);
            }
        }
        
        private async void SingleQuestionAnswered(Answer answer)
		{
			// Each answer carries the id of the question it belongs to, so one callback serves
			// both questions.
			var questionAnswer = (TrackableAssetsQuestions)answer.QuestionId;
			switch (questionAnswer)
			{
				case TrackableAssetsQuestions.AddAssetType:
				    // The answer is the chosen ItemId, which is the type's index in _assetTypes; a
				    // type that is not found leaves _selectedAssetType null.
				    int assetType = int.Parse(answer.QuestionAnswer);
				    var sAssetType = _assetTypes.Find(n => n.ItemId == assetType);
				    _selectedAssetType = sAssetType?.Name;

					QuestionToAsk = TrackableAssetsQuestions.AddAsset;
					break;
				case TrackableAssetsQuestions.AddAsset:
				    int itemId = int.Parse(answer.QuestionAnswer);
					AssetOnBoard asset = null;	
                    
                    // Positive ids are asset list items matched in _tempAssets. Negative ids are
                    // trailers whose Id was negated when the list was built, so -7 finds the
                    // trailer with Id 7. An id of 0 matches nothing.
                    if (itemId > 0)
                    {
                        asset = _tempAssets.Find(n => n.AssetId == itemId);
                    }
				    else if (itemId < 0)
				    {
				        //If < 0 then its a carrier
				        var fleetTrailer = _logisticsViewModel?.Logistics?.SafeJourneyModel?.Trailers?.Find(n => n.Id == itemId*-1);
				        if (fleetTrailer != null)
				            asset = new AssetOnBoard(fleetTrailer);
				    }

					// An unknown id or a missing trailer ends the answer without any association.
					if(asset==null)
						break;

					// The routing is the same as in EndAssociation: trip declaration stage, then
					// job action, then a direct association with true.
					if (_tripViewModel.CurrentTripStage == TripViewModel.TripStage.AssetDec)
					{
						int terminalCreationId = await _trackableAssetModel.StartAssociation(asset, false);
						_tripViewModel.AddAsset(asset, terminalCreationId);
					}
					else
					{
						if (JobActionInProgress)
						{
							int terminalCreationId = await _trackableAssetModel.StartAssociation(asset, false);
							ServiceContainer.Resolve<LegAssetsViewModel>().AssetAdded(asset, terminalCreationId);
						}
						else
						{
							// Only this direct path checks InspectOnAssociation, and it does so
							// after the association has been awaited.
							await _trackableAssetModel.StartAssociation(asset, true);
							
                            // If the profile has inspect on asset association then trigger up an inspection on this asset
							if (((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideBool("InspectOnAssociation", false))
							{
                                ServiceContainer.Resolve<InspectionViewModel>().SelectAssetOnBoard(asset.Id, true, false);

                                var alert = new Alert()
                                {
                                    AlertType = Alert.AlertTypes.StartInspection,
                                    ActionFlags = Alert.AlertActionFlags.LoginRequired | Alert.AlertActionFlags.ShowAppScreen
                                };
                                _logisticsViewModel.Logistics.AlertModel.AddAlert(alert, true);
							}
						}
					}
                    break;
		    }
         }

	    /// <summary>
	    /// Any exception while the types are gathered is swallowed, and an empty list is returned.
	    /// </summary>
	    private QuestionList GetUnusedAssetTypes()
	    {
	        var unusedAssetTypes = new QuestionList();

	        try
	        {

	            // Keeps only the asset list types for which HasUnusedAsset finds an item that is
	            // not on board.
	            var availableAssetLists =
	                _trackableAssetModel.GetTrackableAssetListsByType()
	                    .Where(n => HasUnusedAsset(n.Key))
	                    .ToList();

	            var trailers = GetUnusedTrailers();
	            var listKeys = availableAssetLists.Select(n => n.Key.ToString());
	            // Trailers with no VehicleType are grouped under "Other".
	            var trailerKeys = trailers.Select(n => n.VehicleType ?? "Other");
	            // Union already drops duplicates, so a type found in both sources appears once.
	            // For example, list types A and B with trailer types Other and B give A, B, Other.
	            var allTypes = listKeys.Union(trailerKeys).Distinct().ToList();
	            // IndexOf gives each name its position, so A, B, Other become ids 0, 1, 2. ToList
	            // forces this while allTypes is unchanged.
	            var items = allTypes.Select(n => new ListItem(allTypes.IndexOf(n), n));
                
                _assetTypes = items.ToList();

                unusedAssetTypes.ListItems.AddRange(_assetTypes);
            }
            catch
            {
            }

            return unusedAssetTypes;
	    }

	    /// <summary>
	    /// Starts from an empty _tempAssets, so an earlier list's candidates can't be chosen.
	    /// </summary>
	    private List<ListItem> GetUnusedAssets(string assetTypeName)
        {
            TrackableAssetListTypes assetType;

            var unusedAssets = new List<ListItem>();

            _tempAssets = new List<AssetOnBoard>();

            // The case-insensitive parse matches list type names, which came from enum ToString; a
            // name such as "Other" that is not an enum member skips the asset lists and offers
            // only trailers.
            if (Enum.TryParse(assetTypeName, true, out assetType))
            {
                var unusedListItemAssets = GetUnusedAssetItems(assetType);

                unusedAssets.AddRange(unusedListItemAssets);
            }

            
                // Trailers are matched on the same VehicleType name, with "Other" for none, as in
                // GetUnusedAssetTypes, so each type shows the trailers it was listed for.
                var trailers = GetUnusedTrailers().Where(n => (n.VehicleType ?? "Other") == assetTypeName);
                var unusedTrailers = trailers.Select(n => new ListItem(n.Id*-1, n.Name));
                unusedAssets.AddRange(unusedTrailers);

            return unusedAssets;
	    }

	    private List<FleetTrailer> GetUnusedTrailers()
	    {
            var trailers = _logisticsViewModel?.Logistics?.SafeJourneyModel?.Trailers;
            var assetsOnBoard = _trackableAssetModel.Assets;

            // A trailer counts as used when any on-board asset has the same FleetID and VehicleID
            // pair in its slave ids.
            var unusedTrailers = trailers?.Where(n => !assetsOnBoard.Any(aob => aob.SlaveFleetId == n.FleetID && aob.SlaveVehicleId == n.VehicleID));

	        // If any link in the SafeJourney chain is null, the result is an empty list rather
	        // than null.
	        return unusedTrailers?.ToList() ?? new List<FleetTrailer>();
	    }

	    private List<ListItem> GetUnusedAssetItems(TrackableAssetListTypes type)
	    {
	        var assetByType =
	            _trackableAssetModel.GetTrackableAssetListsByType()[type].OfType<TrackableAssetList>();
	        var unusedAssets = new List<ListItem>();

	        foreach (var al in assetByType)
	        {
	            // Keeps the list items whose UniqueKey matches no on-board asset's AssetUniqueId.
	            var noLongerOnBoard =
	                al.ListItems.OfType<TrackableAssetListItem>()
	                    .Where(item => !(_trackableAssetModel.Assets.Any(ta => ta.AssetUniqueId == item.UniqueKey)));
	            unusedAssets.AddRange(noLongerOnBoard);

	            // Adds an AssetOnBoard for each offered item, built from its list's id and defect
	            // template, so that a chosen item can be associated.
	            _tempAssets.AddRange(
	                noLongerOnBoard.Select(
	                    n => new AssetOnBoard(n, al.Id.Id, al.DefectTemplateUniqueKey)));
	        }
	        return unusedAssets;
	    }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {

                // Other states leave the current model and its subscription as they are.
                if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
                {
                    InitialiseModel(_logisticsViewModel.Logistics.TrackableAssetsModel);
                }
                else if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Inactive)
                {
                    InitialiseModel(null);
                }
            }
        }

        /// <summary>
        /// Moves the OnAssetsChanged subscription from the old model to the new one, so a dropped
        /// model no longer raises events here; passing null just detaches.
        /// </summary>
        private void InitialiseModel(TrackableAssetsModel model)
        {
            if (_trackableAssetModel != null)
            {
                _trackableAssetModel.OnAssetsChanged -= Model_OnAssetsChanged;
            }

            _trackableAssetModel = model;

            if (_trackableAssetModel != null)
            {
                _trackableAssetModel.OnAssetsChanged += Model_OnAssetsChanged;
            }
        }

        private void Model_OnAssetsChanged(TrackableAssetsModel assetsModel)
        {
            if (OnAssetsChanged != null)
                OnAssetsChanged();
        }

        /// <summary>
        /// Returns true at the first item of the given type whose ItemId equals no on-board asset's
        /// AssetId; a null or empty group returns false.
        /// </summary>
        private bool HasUnusedAsset(TrackableAssetListTypes type)
        {
            var listByType =
                _trackableAssetModel.GetTrackableAssetListsByType()[type];

            if (listByType != null && listByType.Count > 0)
            {
                foreach (var list in listByType)
                {
                    foreach (var item in list.ListItems)
                    {
                        var noLongerOnBoard = _trackableAssetModel.Assets.Any(ta => ta.AssetId == item.ItemId);
                        if (!noLongerOnBoard)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// For a pickup, the found asset is associated and the type is PickupLeg. Otherwise the
        /// association is ended and the type stays at its default value 0. The result is stored on
        /// the action together with the selected job's dispatch id.
        /// </summary>
        public async void CompleteJobAssetAction(AssetDisplayItem asset)
        {
            var aob = FindAssetForAction(asset.AssetAction);
            if (aob != null)
            {
                int terminalCreationId = -1;
                TrackableAsset.AssociationTypes associationType = 0;

                if (asset.IsPickup)
                {
                    terminalCreationId = await _trackableAssetModel.StartAssociation(aob, false);
                    associationType = TrackableAsset.AssociationTypes.PickupLeg;
                }
                else
                {
                    terminalCreationId = await _trackableAssetModel.EndAssociation(aob, false);
                }

                asset.AssetCompletedAction.Association = new TrackableAsset.Association()
                {
                    AssetListId = aob.AssetListId,
                    AssetUniqueId = aob.AssetUniqueId,
                    AssociationType = associationType,
                    TerminalCreationId = terminalCreationId,
                    SlaveVehicleId = aob.SlaveVehicleId,
                    DispatchId = ServiceContainer.Resolve<JobsViewModel>().SelectedJob.Job.DispatchId,
                    LegActionId = ((LegAction)asset.AssetAction).LegActionId
                };

                // When dealing with a pickup, check for any outstanding asset defects on the asset after it's picked up for potential reporting in Job Rejection
                if (asset.IsPickup)
                {
                    // After a pickup, defects and incidents for the asset are requested from the
                    // data handler.
                    _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsDefects(aob.AssetUniqueId, aob.SlaveFleetId, aob.SlaveVehicleId);
                    _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsIncidents(aob.AssetUniqueId, aob.SlaveFleetId, aob.SlaveVehicleId);
                }
            }
        }

        /// <summary>
        /// Reverses what CompleteJobAssetAction did: a recorded pickup is ended and a recorded drop
        /// is started again. The stored association and inspection are cleared even when no asset
        /// is found.
        /// </summary>
        public async void CancelJobAssetAction(AssetDisplayItem asset)
        {
            var aob = FindAssetForAction(asset.AssetAction);
            if (aob != null)
            {
                if (asset.IsPickup && asset.AssetCompletedAction.Association != null)
                {
                    await _trackableAssetModel.EndAssociation(aob, false);
                }
                else if (!asset.IsPickup && asset.AssetCompletedAction.Association != null)
                {
                    if(aob != null)
                        await _trackableAssetModel.StartAssociation(aob, false);
                }
            }
            asset.AssetCompletedAction.Association = null;
            asset.AssetCompletedAction.Inspection = null;
        }

        /// <summary>
        /// Finds asset that matched the action, looks on the vehicle and the assets lists for a match
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public AssetOnBoard FindAssetForAction(TrackableAssetLegAction action)
        {
            // A positive TrackableAssetUniqueKey means a list asset; otherwise the action names a
            // trailer by its fleet and vehicle ids.
            AssetOnBoard foundAsset = null;

            if (action.TrackableAssetUniqueKey > 0)
            {
                foundAsset = _trackableAssetModel.Assets.FirstOrDefault(a => a.AssetUniqueId == action.TrackableAssetUniqueKey);

                // An asset that is not on board is built from its list entry, so the result may
                // not yet be on the vehicle.
                if (foundAsset == null)
                {
                    var tal = _trackableAssetModel.GetTrackableAssetLists().FirstOrDefault(l => l.Id.Id == action.TrackableAssetListId) as TrackableAssetList;
                    if (tal != null)
                    {
                        var item = tal.ListItems.FirstOrDefault(a => a.UniqueKey == action.TrackableAssetUniqueKey) as TrackableAssetListItem;
                        if (item != null)
                        {
                            foundAsset = new AssetOnBoard(item, tal.Id.Id, tal.DefectTemplateUniqueKey);
                        }
                    }
                }
            }
            else
            {
                // Trailers are matched on board by slave ids first, then in the SafeJourney
                // trailers; null is returned when neither source has a match.
                foundAsset = _trackableAssetModel.Assets.FirstOrDefault(a => a.SlaveFleetId == action.SlaveFleetId && a.SlaveVehicleId == action.SlaveVehicleId);

                if (foundAsset == null)
                {
                    var trailers = _logisticsViewModel?.Logistics?.SafeJourneyModel?.Trailers;
                    var fleetTrailer = trailers?.FirstOrDefault(n => n.FleetID == action.SlaveFleetId && n.VehicleID == action.SlaveVehicleId);
                    if(fleetTrailer!=null)
                    {
                        foundAsset = new AssetOnBoard(fleetTrailer);
                    }
                }
            }

            return foundAsset;
        }

        /// <summary>
        /// Makes the same on-board lookups as FindAssetForAction but without the fallbacks, so it
        /// is true only for assets that are already on the vehicle.
        /// </summary>
        public bool IsAssetOnBoardForAction(TrackableAssetLegAction action)
        {
            if (action.TrackableAssetUniqueKey > 0)
            {
                if (_trackableAssetModel.Assets.FirstOrDefault(a => a.AssetUniqueId == action.TrackableAssetUniqueKey) != null)
                    return true;
            }
            else
            {
                if (_trackableAssetModel.Assets.FirstOrDefault(a => a.SlaveFleetId == action.SlaveFleetId && a.SlaveVehicleId == action.SlaveVehicleId) != null)
                    return true;
            }
            return false;
        }

	    #endregion
	}
}
