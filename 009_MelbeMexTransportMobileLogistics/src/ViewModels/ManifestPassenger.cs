/*
 * Wraps one passenger on a stop leg, holding the leg, the planned leg action, an optional
 * completed record and a display name. Setting ActionCompleted records or removes attendance on
 * the job held by the PassengerJobViewModel resolved from ServiceContainer, and keeps the action's
 * status and completed record in step. After a non-None value it also closes the leg once none of
 * its actions is Outstanding or InProgress. IsValid reads ActionCompleted back to decide whether
 * the choice is acceptable.
 */
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class ManifestPassenger
    {
        public PassengerStopLeg PassengerLeg { get; set; }

        public PassengerStopLegAction PassengerAction { get; set; }

        public PassengerStopCompletedLegAction PassengerCompletedAction { get; set; }

        public string PassengerName { get; set; }

        public override string ToString()
        {
            // Needs PassengerLeg and its Location to be set; a passenger named A at 1 Main St
            // gives "A - 1 Main St".
            return string.Format ("{0} - {1}", PassengerName, PassengerLeg.Location.Address);
        }

        public PassengerStopAction ActionCompleted {
            get 
            {
                // With no completed record yet, the passenger reads as None, that is, not yet
                // marked.
                return this.PassengerCompletedAction != null ? this.PassengerCompletedAction.PassengerStopAction : PassengerStopAction.None;
            }  
            set 
            { 
                ShellPassengerJob attendanceJob = ServiceContainer.Resolve <PassengerJobViewModel> ().PassengerJob;
                // Setting None removes the attendance from the job and resets an existing
                // completed record to None instead of discarding it. The action goes back to
                // Outstanding, and the early return skips the leg check, so the leg's status is
                // left as it was.
                if (value == PassengerStopAction.None) {
                    attendanceJob.RemoveAttendance (PassengerAction.LegActionId);

                    // Remove completed punch attendance record.
                    if (PassengerCompletedAction != null) {
                        this.PassengerCompletedAction.PassengerStopAction = value;
                    }
                    PassengerAction.Status = GenericProtocol.Logistics.Jobs.LegActionStatus.Outstanding;
                    return;
                } else {
                    attendanceJob.RecordAttendace (PassengerAction.LegActionId);
                }

                if (PassengerCompletedAction == null) {

                    // A newly created record leaves this action Completed. Completed is not Outstanding
                    // or InProgress, so it still counts as closed in the leg check below.
                    PassengerAction.Status = GenericProtocol.Logistics.Jobs.LegActionStatus.Completed;

                    // Record new punch attendance record.  We do not need to remove because the stop does not exist yet.
                    attendanceJob.CreateAttendanceAction (PassengerName, PassengerLeg, PassengerAction, value);
                    // The new record is read back from the leg by LegActionId; the "as" cast gives
                    // null if the entry found is not a PassengerStopCompletedLegAction.
                    PassengerCompletedAction = PassengerLeg.GetCompletedLegActionWithId (PassengerAction.LegActionId) as PassengerStopCompletedLegAction;

                } else if (value != this.PassengerCompletedAction.PassengerStopAction) {

                    // Update completed punch attendance record changed.
                    this.PassengerCompletedAction.PassengerStopAction = value;

                    if (this.PassengerAction.Status == GenericProtocol.Logistics.Jobs.LegActionStatus.Completed) {
                        this.PassengerAction.Status = GenericProtocol.Logistics.Jobs.LegActionStatus.Outstanding;
                    }

                    this.PassengerAction.Status = GenericProtocol.Logistics.Jobs.LegActionStatus.Completed;

                }


                // Example: with actions Completed, Completed and Outstanding the flag ends false;
                // once the last is marked, the leg becomes Completed.
                if (!this.PassengerLeg.IsLegComplete) {
                    bool allComplete = true;
                    // Find if all leg actions are not completed.
                    foreach (var action in PassengerLeg) {
                        if (action.Status == GenericProtocol.Logistics.Jobs.LegActionStatus.Outstanding || action.Status == GenericProtocol.Logistics.Jobs.LegActionStatus.InProgress) {
                            allComplete = false;
                        }
                    }

                    // If no leg actions remain open then we may as well complete the leg.
                    if (allComplete) {
                        PassengerLeg.Status = GenericProtocol.Logistics.Jobs.LegStatus.Completed;
                    }
                }

            }
        }


        /// <summary>
        /// Keeps the result of the latest IsValid call and stays false until IsValid runs.
        /// </summary>
        public bool HasError { get; private set; }
        public bool IsValid()
        {
            this.HasError = false;
            // Any value not listed below leaves HasError false, so IsValid returns true for it.
            switch (this.ActionCompleted) {
            case PassengerStopAction.None:
            case PassengerStopAction.CancelledNotShow:
                this.HasError = true;
                break;
            case PassengerStopAction.AbsentShow:
            case PassengerStopAction.PresentShow:
                this.HasError = false;
                break;
            }

            return !this.HasError;
        }
    }
}
