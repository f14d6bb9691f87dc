/*
 * Pairs one asset pickup or drop action with its completed-action record so a list can show and
 * edit it. Completion is read from and written to the completed record, and each write also asks
 * the resolved TrackableAssetsViewModel to complete the action (true) or cancel it (false or
 * null). Inspect derives the inspection state from any existing inspection, then the action's own
 * flag, then LegAssetsViewModel's pickup or drop settings. IsValid combines completion and
 * inspection state into HasError.
 */
namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
    using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
    using MelbeMex.Transport.Mobile.Logistics.Utilities;

    public class AssetDisplayItem
    {
        /// <summary>
        /// Set only by DropNotAllowedAsNoAssetOnBoard and never cleared, so a blocked drop stays
        /// blocked for this item's lifetime; pickups ignore it.
        /// </summary>
        private bool _dropNotAllowedAsAssetNotOnBoard;

        public TrackableAssetLegAction AssetAction { get; set; }

        public TrackableAssetCompletedLegAction AssetCompletedAction { get; set; }

        public bool IsPickup
        {
            get
            {
                if (AssetAction.LegActionType != LegActionTypes.AssociateAsset)
                    return false;

                return true;
            }
        }

        public string AssetName
        {
            get { return AssetAction.Name; }
        }

        public bool? ActionCompleted
        {
            get { return AssetCompletedAction.CompletedSuccessfully; }
            set
            {
                AssetCompletedAction.CompletedSuccessfully = value;
                if (value != null && value.Value)
                {
                    ServiceContainer.Resolve<TrackableAssetsViewModel>()
                                    .CompleteJobAssetAction(this);
                }
                else
                {
                    ServiceContainer.Resolve<TrackableAssetsViewModel>()
                                    .CancelJobAssetAction(this);
                }
            }
        }

        public bool IsActionAllowed
        {
            get { return IsPickup || !_dropNotAllowedAsAssetNotOnBoard; }
        }

        public AssetInspectionType Inspect
        {
            get
            {
                // An existing inspection takes priority, so once one is started the item reports
                // Started or Complete even where no inspection is required.
                if (AssetCompletedAction.Inspection != null)
                {
                    if (AssetCompletedAction.Inspection.InspectionComplete)
                        return AssetInspectionType.Complete;
                    else
                        return AssetInspectionType.Started;
                }

                if (AssetAction.InspectionRequired)
                    return AssetInspectionType.Required;

                if (IsPickup && ServiceContainer.Resolve<LegAssetsViewModel>().InspectionRequiredForPickup)
                    return AssetInspectionType.Required;

                if (IsPickup == false && ServiceContainer.Resolve<LegAssetsViewModel>().InspectionRequiredForDrop)
                    return AssetInspectionType.Required;

                return AssetInspectionType.NotRequired;
            }
        }

        public override string ToString()
        {
            return AssetName;
        }

        public bool HasError { get; private set; }

        public bool IsValid()
        {
            HasError = false;

            // Null means unanswered and is an error; false passes, and true fails while an
            // inspection is Required or still Started.
            if (ActionCompleted == null)
                HasError = true;

            else if (ActionCompleted.Value)
            {
                if (Inspect == AssetInspectionType.Required || Inspect == AssetInspectionType.Started)
                    HasError = true;
            }

            return !HasError;
        }

        public void DropNotAllowedAsNoAssetOnBoard()
        {
            // False rather than null, so IsValid accepts the item without any driver input.
            AssetCompletedAction.CompletedSuccessfully = false;
            _dropNotAllowedAsAssetNotOnBoard = true;
        }
    }
}
