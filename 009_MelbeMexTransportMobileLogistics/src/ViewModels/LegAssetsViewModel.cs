/*
 * Builds and validates the asset pickup and drop list for the selected leg of the selected job.
 * InititialiseAssets turns the jobs view model's asset actions into AssetDisplayItem entries,
 * creating and attaching an empty completed-action record to the leg where none is found. Assets
 * the driver adds or removes on the spot become new leg actions already marked completed, after
 * which the list is rebuilt and an "AssetsUpdated" change is raised. Inspections run through
 * CurrentItem: StartInspection sets it, InspectionComplete marks it done, and StopWork sends the
 * association and inspection for it.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;

    using MelbeMex.Sys.Services;
    using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
    using MelbeMex.Transport.GenericProtocol.Logistics.TrackableAsset;
    using MelbeMex.Transport.Mobile.Logistics.Data;
    using MelbeMex.Transport.Mobile.Logistics.Services;
    using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    public class LegAssetsViewModel : ViewModelBase
    {
        /// <summary>
        /// Leg id the AssetItems list was last built for; AssetsCompleteForCurrentLeg compares it
        /// with the selected leg to decide whether the built list can be reused.
        /// </summary>
        private int _currentLeg;

        /// <summary>
        /// These view models are resolved once, when this view model is constructed, and reused
        /// afterwards.
        /// </summary>
        private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();

        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        private readonly InspectionViewModel _inspectionViewModel = ServiceContainer.Resolve<InspectionViewModel>();

        private readonly TrackableAssetsViewModel _assetsViewModel = ServiceContainer.Resolve<TrackableAssetsViewModel>();

        public LegAssetsViewModel()
        {
            AssetItems = new List<AssetDisplayItem>();
        }

        public AssetDisplayItem CurrentItem { get; private set; }

        public List<AssetDisplayItem> AssetItems { get; private set; }

        /// <summary>
        /// True if the selected job asks for inspection on pickup; otherwise falls back to the
        /// profile override "InspectOnAssociation", defaulting to false.
        /// </summary>
        public bool InspectionRequiredForPickup
        {
            get
            {
                // Any job type other than ShellDelivery is cast to ShellPalletJob, so the selected
                // job must be one of these two types.
                if (_jobsViewModel.SelectedJob.Job.JobType == JobTypes.ShellDelivery)
                {
                    if (((ShellDeliveryJob)_jobsViewModel.SelectedJob).InspectAssetOnPickup)
                    {
                        return true;
                    }
                }
                else
                {
                    if (((ShellPalletJob)_jobsViewModel.SelectedJob).InspectAssetOnPickup)
                    {
                        return true;
                    }
                }

                return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideBool("InspectOnAssociation", false);
            }
        }

        /// <summary>
        /// Same rules as InspectionRequiredForPickup, using the job's drop flag and the
        /// "InspectOnDissociation" override.
        /// </summary>
        public bool InspectionRequiredForDrop
        {
            get
            {
                if (_jobsViewModel.SelectedJob.Job.JobType == JobTypes.ShellDelivery)
                {
                    if (((ShellDeliveryJob)_jobsViewModel.SelectedJob).InspectAssetOnDrop)
                    {
                        return true;
                    }
                }
                else
                {
                    if (((ShellPalletJob)_jobsViewModel.SelectedJob).InspectAssetOnDrop)
                    {
                        return true;
                    }
                }

                return ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).GetOverrideBool("InspectOnDissociation", false);
            }
        }

        /// <summary>
        /// Clears and rebuilds AssetItems from the selected leg's asset actions; a missing
        /// completed record is created and added to the leg's CompletedActions, and the item holds
        /// that same object, so edits made through the item land on the leg's record.
        /// </summary>
        public void InititialiseAssets()
        {
            _currentLeg = _jobsViewModel.SelectedLeg.LegId;

            AssetItems.Clear();

            // Drops are listed before pickups.
            foreach (var drop in _jobsViewModel.AssetActions.Where(a => a.LegActionType == LegActionTypes.DisAssociateAsset))
            {
                var completedAction = _jobsViewModel.SelectedLeg.GetCompletedLegActionWithId(drop.LegActionId) as TrackableAssetCompletedLegAction;

                if (completedAction == null)
                {
                    completedAction = new TrackableAssetCompletedLegAction
                    {
                        LegActionId = drop.LegActionId,
                        LegActionType = drop.LegActionType
                    };

                    _jobsViewModel.SelectedLeg.CompletedActions.Add(completedAction);
                }

                var assetItem = new AssetDisplayItem
                {
                    AssetAction = drop,
                    AssetCompletedAction = completedAction
                };

                AssetItems.Add(assetItem);

                // Only an unanswered drop whose asset is not on board is blocked; a drop already
                // answered keeps its recorded state.
                if (completedAction.CompletedSuccessfully == null
                    && _assetsViewModel.IsAssetOnBoardForAction(drop) == false)
                    assetItem.DropNotAllowedAsNoAssetOnBoard();
            }

            foreach (var pickup in _jobsViewModel.AssetActions.Where(a => a.LegActionType == LegActionTypes.AssociateAsset))
            {
                var completedAction = _jobsViewModel.SelectedLeg.GetCompletedLegActionWithId(pickup.LegActionId) as TrackableAssetCompletedLegAction;

                if (completedAction == null)
                {
                    completedAction = new TrackableAssetCompletedLegAction
                    {
                        LegActionId = pickup.LegActionId,
                        LegActionType = pickup.LegActionType
                    };

                    _jobsViewModel.SelectedLeg.CompletedActions.Add(completedAction);
                }

                var assetItem = new AssetDisplayItem
                {
                    AssetAction = pickup,
                    AssetCompletedAction = completedAction
                };

                AssetItems.Add(assetItem);
            }
        }

        /// <summary>
        /// If the list was built for the selected leg it is validated directly; otherwise temporary
        /// items are built from the leg's stored records, without adding anything to the leg.
        /// </summary>
        public bool AssetsCompleteForCurrentLeg()
        {
            if (_jobsViewModel.SelectedLeg.LegId == _currentLeg)
                return AssetsComplete();

            foreach (var pickup in _jobsViewModel.AssetActions)
            {
                var completedAction = _jobsViewModel.SelectedLeg.GetCompletedLegActionWithId(pickup.LegActionId) as TrackableAssetCompletedLegAction;

                // Any asset action, pickup or drop, with no completed record yet makes the leg
                // incomplete.
                if (completedAction == null)
                    return false;

                var assetItem = new AssetDisplayItem
                {
                    AssetAction = pickup,
                    AssetCompletedAction = completedAction
                };

                if (!assetItem.IsValid())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Validates every item instead of stopping at the first failure, so each item's HasError
        /// is refreshed for display.
        /// </summary>
        public bool AssetsComplete()
        {
            bool complete = true;

            foreach (var a in AssetItems)
            {
                if (a.IsValid() == false)
                    complete = false;
            }

            return complete;
        }

        /// <summary>
        /// Reuses an existing inspection so a resumed inspection keeps its items; a new one takes
        /// the asset's defect template, or the current profile's when the asset has none.
        /// </summary>
        public void StartInspection(AssetDisplayItem asset)
        {
            CurrentItem = asset;

            if (asset.AssetCompletedAction.Inspection == null)
            {
                // The asset found for this action supplies the defect template key and becomes the
                // inspection's selected asset.
                var asoa = _assetsViewModel.FindAssetForAction(asset.AssetAction);

                var inspection = asset.AssetCompletedAction;

                inspection.Inspection = new InspectionDisplay
                {
                    DefectTemplateUniqueKey = asoa.DefectTemplateUniqueKey ?? _logisticsViewModel.Logistics.CurrentProfile.DefectTemplateUniqueKey,
                    InspectedAssetUniqueKey = asset.AssetAction.TrackableAssetUniqueKey,
                    InspectedFleetId = asset.AssetAction.SlaveFleetId,
                    InspectedVehicleId = asset.AssetAction.SlaveVehicleId,
                    InspectedItems = new List<InspectionItem>(),
                    SelectedAsset = asoa
                };
            }

            ServiceContainer.Resolve<InspectionViewModel>().StartInspection(asset.AssetCompletedAction.Inspection as InspectionDisplay, true);
        }

        /// <summary>
        /// Records a pickup the driver made outside the planned actions: a new AssociateAsset leg
        /// action plus a completed record carrying a Begin association.
        /// </summary>
        public void AssetAdded(AssetOnBoard asset, int terminalCreationId)
        {
            var pickupAction = new TrackableAssetLegAction
            {
                InspectionRequired = InspectionRequiredForPickup,
                LegActionId = _jobsViewModel.JobsModel.NewJobItemId,
                LegActionNumber = _jobsViewModel.SelectedLeg.ActionsCount,
                LegId = _jobsViewModel.SelectedLeg.LegId,
                LegActionType = LegActionTypes.AssociateAsset,
                SlaveFleetId = asset.SlaveFleetId,
                SlaveVehicleId = asset.SlaveVehicleId,
                TrackableAssetListId = asset.AssetListId,
                TrackableAssetUniqueKey = asset.AssetUniqueId,
                Name = asset.Name
            };
            // Already CompletedSuccessfully and DriverCreated, so the rebuilt item counts as done
            // and only its inspection state can still make it invalid.
            var completedAction = new TrackableAssetCompletedLegAction
            {
                CompletedSuccessfully = true,
                DriverCreated = true,
                LegActionId = pickupAction.LegActionId,
                LegActionType = LegActionTypes.AssociateAsset
            };
            completedAction.Association = new Association
            {
                AssetListId = asset.AssetListId,
                AssetUniqueId = asset.AssetUniqueId,
                AssociationType = AssociationTypes.Begin,
                TerminalCreationId = terminalCreationId,
                SlaveVehicleId = asset.SlaveVehicleId,
                DispatchId = _jobsViewModel.SelectedJob.Job.DispatchId,
                LegActionId = pickupAction.LegActionId
            };

            // Defects and incidents are requested for added assets; AssetRemoved makes no such
            // request.
            _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsDefects(
                                                                asset.AssetUniqueId, asset.SlaveFleetId, asset.SlaveVehicleId);

            _logisticsViewModel.Logistics.Mcc.DataHandler.RequestAssetsIncidents(
                                                                asset.AssetUniqueId, asset.SlaveFleetId, asset.SlaveVehicleId);

            // All three additions come before InititialiseAssets, which reads AssetActions and the
            // leg's completed actions to rebuild the list.
            _jobsViewModel.SelectedJob.AddUserCreatedLegAction(_jobsViewModel.SelectedLeg, pickupAction, null);

            _jobsViewModel.SelectedLeg.CompletedActions.Add(completedAction);

            _jobsViewModel.AssetActions.Add(pickupAction);

            InititialiseAssets();

            OnPropertyChanged("AssetsUpdated");
        }

        /// <summary>
        /// Mirror of AssetAdded for a drop: a DisAssociateAsset action with an End association,
        /// using the drop inspection setting.
        /// </summary>
        public void AssetRemoved(AssetOnBoard asset, int terminalCreationId)
        {
            var dropAction = new TrackableAssetLegAction
            {
                InspectionRequired = InspectionRequiredForDrop,
                LegActionId = _jobsViewModel.JobsModel.NewJobItemId,
                LegActionNumber = _jobsViewModel.SelectedLeg.ActionsCount,
                LegId = _jobsViewModel.SelectedLeg.LegId,
                LegActionType = LegActionTypes.DisAssociateAsset,
                SlaveFleetId = asset.SlaveFleetId,
                SlaveVehicleId = asset.SlaveVehicleId,
                TrackableAssetListId = asset.AssetListId,
                TrackableAssetUniqueKey = asset.AssetUniqueId,
                Name = asset.Name
            };

            var completedAction = new TrackableAssetCompletedLegAction
            {
                CompletedSuccessfully = true,
                DriverCreated = true,
                LegActionId = dropAction.LegActionId,
                LegActionType = LegActionTypes.DisAssociateAsset
            };

            completedAction.Association = new Association
            {
                AssetListId = asset.AssetListId,
                AssetUniqueId = asset.AssetUniqueId,
                AssociationType = AssociationTypes.End,
                TerminalCreationId = terminalCreationId,
                SlaveVehicleId = asset.SlaveVehicleId,
                DispatchId = _jobsViewModel.SelectedJob.Job.DispatchId,
                LegActionId = dropAction.LegActionId
            };

            _jobsViewModel.SelectedJob.AddUserCreatedLegAction(_jobsViewModel.SelectedLeg, dropAction, null);

            _jobsViewModel.SelectedLeg.CompletedActions.Add(completedAction);

            _jobsViewModel.AssetActions.Add(dropAction);

            InititialiseAssets();

            OnPropertyChanged("AssetsUpdated");

        }

        /// <summary>
        /// AssetsComplete is called only to set each item's HasError so errors show; its result is
        /// discarded.
        /// </summary>
        public void InititialiseAssetsAndShowErrors()
        {
            InititialiseAssets();

            AssetsComplete();
        }

        /// <summary>
        /// Marks the current item's inspection done and revalidates only if the item had already
        /// failed, so an error cleared by the inspection disappears.
        /// </summary>
        public void InspectionComplete()
        {
            // Does nothing when no inspection was started through StartInspection.
            if (CurrentItem != null)
            {
                CurrentItem.AssetCompletedAction.Inspection.InspectionComplete = true;
                if (CurrentItem.HasError)
                    CurrentItem.IsValid();
            }
        }

        /// <summary>
        /// Sends the current item's association as a start for pickups or an end for drops, then
        /// sends its inspection with a flag that is true for drops.
        /// </summary>
        public void StopWork()
        {
            if (CurrentItem != null)
            {
                if (CurrentItem.IsPickup)
                    _logisticsViewModel.Logistics.Mcc.DataHandler.StartAssociation(CurrentItem.AssetCompletedAction.Association);
                else
                    _logisticsViewModel.Logistics.Mcc.DataHandler.EndAssociation(CurrentItem.AssetCompletedAction.Association);

                ServiceContainer.Resolve<DefectReportViewModel>()
                                .DefectReportModel.SendInspection(CurrentItem.AssetCompletedAction.Inspection as InspectionDisplay, true, CurrentItem.AssetAction.LegActionType == LegActionTypes.DisAssociateAsset);
            }
        }
    }
}
