/*
 * Holds one safe journey plan per profile. Status and amend flags are stored as byte columns
 * behind enum properties. The plan also keeps address and question ids, time and distance
 * estimates, and a derived end time and average speed. Address objects, trailers and tasks are
 * ignored by the SQLite mapping, so they are not saved with this row. After a load the addresses
 * are null and the constructor leaves both lists empty, so callers can add to them without null
 * checks.
 */
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.SafeJourney;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney
{
    public class SafeJourneyPlan
    {
        public SafeJourneyPlan()
        {
            Trailers = new List<SafeJourneyTrailer>();
            Tasks = new List<SafeJourneyTask>();
        }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int SjpId { get; set; }
        public int ProfileId { get; set; }
        /// <summary>
        /// Stored form of Status. The cast accepts any byte, so a value with no enum name reads
        /// back unchanged and shows as "Unknown".
        /// </summary>
        public byte StatusByte { get; set; }
        [Ignore]
        public SafeJourneyStatus Status
        {
            get { return (SafeJourneyStatus)StatusByte; }
            set { StatusByte = (byte)value; }
        }
        
        public string Comments { get; set; }

        [Ignore]
        public string StatusDisplayString
        {
            get
            {
                // Several statuses share one label: NotDisplayed, New and Displayed all show
                // "Open", and Loading shows "Declared".
                switch (Status)
                {
                    case SafeJourneyStatus.NotDisplayed:
                    case SafeJourneyStatus.New:
                    case SafeJourneyStatus.Displayed:
                        return "Open";
                    case SafeJourneyStatus.Loading:
                    case SafeJourneyStatus.Declared:
                        return "Declared";
                    case SafeJourneyStatus.AmendmentAcknowledged:
                        return "Amendment Acknowledged";
                    case SafeJourneyStatus.Completed:
                        return "Completed";
                    case SafeJourneyStatus.Rejected:
                        return "Rejected";
                    case SafeJourneyStatus.Cancelled:
                        return "Cancelled";
                    default:
                        return "Unknown";
                }
            }
        }
        
        public byte AllowedAmendFlagByte { get; set; } // just for unfinished plans before amend flag exists
        /// <summary>
        /// Stores the enum through a byte cast, so only values from 0 to 255 round-trip.
        /// </summary>
        [Ignore]
        public SafeJourneyAmendFlag AllowedAmendFlag
        {
            get { return (SafeJourneyAmendFlag)AllowedAmendFlagByte; }
            set { AllowedAmendFlagByte = (byte)value; }
        }
        
        public byte ActualAmendFlagByte { get; set; }
        [Ignore]
        public SafeJourneyAmendFlag ActualAmendFlag
        {
            get { return (SafeJourneyAmendFlag)ActualAmendFlagByte; }
            set { ActualAmendFlagByte = (byte)value; }
        }

        public int DriverID { get; set; }

        /// <summary>
        /// Only the id is stored. The matching ignored Consignee object, like the other address
        /// objects below, is null after a load until it is set.
        /// </summary>
        public int? ConsigneeID { get; set; }
        [Ignore]
        public SafeJourneyPlanAddress Consignee { get; set; }
        public int? ConsignorID { get; set; }
        [Ignore]
        public SafeJourneyPlanAddress Consignor { get; set; }
        public int? ContractorID { get; set; }
        [Ignore]
        public SafeJourneyPlanAddress Contractor { get; set; }
        public int? PickupAddressID { get; set; }
        [Ignore]
        public SafeJourneyPlanAddress PickupAddress { get; set; }
        public int? DeliveryAddressID { get; set; }
        [Ignore]
        public SafeJourneyPlanAddress DeliveryAddress { get; set; }

        public int? StartQuestionID { get; set; }
        public int? StartQuestionVersion { get; set; }
        public int? EndQuestionID { get; set; }
        public int? EndQuestionVersion { get; set; }

        public int DrivingMinsEstimate { get; set; }
        public short NonDrivingWorkMinsEstimat { get; set; }
        public short LongRestMinEstimate { get; set; }
        public short ShortRestMinEstimate { get; set; }
        public System.DateTime StartEstimate { get; set; }
        [Ignore]
        public System.DateTime EndEstimate { 
            get
            {
                // Adds all four minute estimates to StartEstimate. For example, 120 driving + 30
                // work + 15 short rest + 30 long rest from 08:00 gives 11:15.
                return this.StartEstimate.AddMinutes(this.NonDrivingWorkMinsEstimat + this.DrivingMinsEstimate + this.ShortRestMinEstimate + this.LongRestMinEstimate);
            }
        }

        public int DistanceMetresEstimate { get; set; }
        [Ignore]
        public decimal? AverageSpeedKmnEstimate
        {
            get
            {
                // Returns null rather than dividing by zero when no driving time is estimated.
                if (DrivingMinsEstimate == 0)
                    return null;

                // Converts metres per minute to km/h: 90,000 m over 60 minutes gives 60 × 90000 /
                // 60000 = 90.
                return (60m * DistanceMetresEstimate) / (DrivingMinsEstimate * 1000m); // 1000 m in km.
            }
        }

        [Ignore]
        public List<SafeJourneyTrailer> Trailers { get; set; }
        [Ignore]
        public List<SafeJourneyTask> Tasks { get; set; }
    }
}
