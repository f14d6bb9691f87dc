/*
 * Models one section of a vehicle combination for mass checks and stores it with SQLite. Each of
 * up to two axle groups has a manual mass and a scales mass, and the ManualDeclare flags decide
 * which one MassFirstGroup and MassSecondGroup read and write. The Section type alone drives the
 * axle count, whether a second group exists, the family flags and both display strings. Limits
 * taken from a MassVehicleSection are divided by 1000, with -1 meaning no limit, and the
 * within-limit checks compare them to the chosen masses.
 */
using System;
using System.Linq;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using System.IO.Compression;
using System.Threading;
using SQLite;
using MelbeMex.Transport.GenericProtocol.Logistics;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    public class VehicleSection : INotifyPropertyChanged
    {
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(VehicleSection));
        /// <summary>
        /// Sentinel for an unset limit: the within-limit checks skip the comparison when a limit
        /// equals it, and the MassVehicleSection constructor stores it for any negative source
        /// limit.
        /// </summary>
        public static readonly decimal NO_WEIGHT_LIMIT = -1m;

        /// <summary>
        /// Handlers receive the section whose manual mass changed, so one handler can serve several
        /// sections.
        /// </summary>
        public delegate void SectionMassChanged(VehicleSection section);

        public event SectionMassChanged OnMassChanged;

        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int VehicleMassId { get; set; }
        /// <summary>
        /// Every derived flag, count and label below is recomputed from this value on each read, so
        /// changing it changes them all.
        /// </summary>
        public MassVehicleSectionTypes Section { get; set; }

        //Mass of first axle group
        private decimal _massFirstGroupManual;
        public decimal MassFirstGroupManual 
        { 
            get => _massFirstGroupManual; 
            set 
            { 
                // Writing the value it already holds raises no events, so a handler that writes
                // the same mass back does not trigger itself again.
                if (_massFirstGroupManual != value)
                {
                    _massFirstGroupManual = value;
                    // OnMassChanged fires before PropertyChanged, so mass handlers already see the
                    // new value when bound views are told.
                    OnMassChanged?.Invoke(this);
                    OnPropertyChanged("MassFirstGroupManual");
                }
            } 
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Only the two manual mass setters call this; the scales masses, flags and limits raise
        /// nothing when set.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// SQLite ignores this because it only routes to a stored column: FirstGroupManualDeclare
        /// picks MassFirstGroupManual, otherwise MassFirstGroupScales.
        /// </summary>
        [Ignore]
        public decimal MassFirstGroup 
        { 
            get => this.FirstGroupManualDeclare ? this.MassFirstGroupManual : this.MassFirstGroupScales; 
            set
            {
                // For example, with the flag false, setting 12.5 stores it in MassFirstGroupScales
                // without any event and leaves the manual mass unchanged.
                if(this.FirstGroupManualDeclare)
                {
                    this.MassFirstGroupManual = value;
                }
                else
                { this.MassFirstGroupScales = value; }
            }
        }


        //Mass of second axle group
        private decimal _massSecondGroupManual;
        /// <summary>
        /// Follows the same change check and event order as the first group's manual mass.
        /// </summary>
        public decimal MassSecondGroupManual
        {
            get =>_massSecondGroupManual;
            set
            {
                if (_massSecondGroupManual != value)
                {
                    _massSecondGroupManual = value;
                    OnMassChanged?.Invoke(this);
                    OnPropertyChanged("MassSecondGroupManual");
                }
            }
        }
        /// <summary>
        /// Routes by SecondGroupManualDeclare in the same way MassFirstGroup routes by its own
        /// flag.
        /// </summary>
        [Ignore]
        public decimal MassSecondGroup
        {
            get => this.SecondGroupManualDeclare ? this.MassSecondGroupManual : this.MassSecondGroupScales;
            set
            {
                if (this.SecondGroupManualDeclare)
                {
                    this.MassSecondGroupManual = value;
                }
                else
                { this.MassSecondGroupScales = value; }
            }
        }


        public bool TwoAxleGroup    //calculated from section while IAP only sends section
        {
            get
            {
                // True for the split dog trailers, prime movers and rigid trucks listed first. The
                // combined-axle prime movers, pig and semi trailers, dollies and any unlisted
                // value all return false, so only their first group limit is checked.
                switch (this.Section)
                {
                    case MassVehicleSectionTypes.DogTrailer1Dash1:
                    case MassVehicleSectionTypes.DogTrailer1Dash2:
                    case MassVehicleSectionTypes.DogTrailer2Dash2:
                    case MassVehicleSectionTypes.DogTrailer2Dash3:
                    case MassVehicleSectionTypes.DogTrailer3Dash3:
                    case MassVehicleSectionTypes.DogTrailer3Dash4:
                    case MassVehicleSectionTypes.PrimeMover1Dash1:
                    case MassVehicleSectionTypes.PrimeMover1Dash2:
                    case MassVehicleSectionTypes.PrimeMover2Dash2:
                    case MassVehicleSectionTypes.PrimeMover2Dash3_TwinSteer:
                    case MassVehicleSectionTypes.RigidTruck1Dash1:
                    case MassVehicleSectionTypes.RigidTruck1Dash2:
                    case MassVehicleSectionTypes.RigidTruck1Dash3:
                    case MassVehicleSectionTypes.RigidTruck2Dash2:
                    case MassVehicleSectionTypes.RigidTruck2Dash3:
                        return true;
                    case MassVehicleSectionTypes.PigTrailer1:
                    case MassVehicleSectionTypes.PigTrailer2:
                    case MassVehicleSectionTypes.PigTrailer3:
                    case MassVehicleSectionTypes.SemiTrailer2:
                    case MassVehicleSectionTypes.SemiTrailer2_fifthWheel :
                    case MassVehicleSectionTypes.SemiTrailer3:
                    case MassVehicleSectionTypes.SemiTrailer3_fifthWheel:
                    case MassVehicleSectionTypes.SemiTrailer4_fifthWheel:
                    case MassVehicleSectionTypes.Dolly2:
                    case MassVehicleSectionTypes.Dolly3:
                    case MassVehicleSectionTypes.DolllyTrailer1:
                    case MassVehicleSectionTypes.SemiTrailer1:
                    case MassVehicleSectionTypes.SemiTrailer4:
                    case MassVehicleSectionTypes.PrimeMover1dash1_CombinedAxleGrp:
                    case MassVehicleSectionTypes.PrimeMover1Dash2_CombinedAxleGrp:
                    case MassVehicleSectionTypes.PrimeMover2Dash2_CombinedAxleGrp:
                    case MassVehicleSectionTypes.PrimeMover2Dash3_CombinedAxleGrp:
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Total axles across both groups, read from the section's pattern: DogTrailer1Dash2 gives
        /// 1+2 = 3 and PrimeMover2Dash3_TwinSteer gives 2+3 = 5. Each combined-axle variant returns
        /// the same count as its split form.
        /// </summary>
        public int AxleCount
        {
            get
            {
                switch (this.Section)
                {
                    case MassVehicleSectionTypes.DolllyTrailer1:
                    case MassVehicleSectionTypes.SemiTrailer1:
                    case MassVehicleSectionTypes.PigTrailer1:
                        return 1;
                    case MassVehicleSectionTypes.DogTrailer1Dash1:
                    case MassVehicleSectionTypes.PrimeMover1Dash1:
                    case MassVehicleSectionTypes.RigidTruck1Dash1:
                    case MassVehicleSectionTypes.SemiTrailer2:
                    case MassVehicleSectionTypes.SemiTrailer2_fifthWheel:
                    case MassVehicleSectionTypes.Dolly2:
                    case MassVehicleSectionTypes.PigTrailer2:
                    //Combined Axle Group
                    case MassVehicleSectionTypes.PrimeMover1dash1_CombinedAxleGrp:
                        return 2;
                    case MassVehicleSectionTypes.DogTrailer1Dash2:
                    case MassVehicleSectionTypes.PrimeMover1Dash2:
                    case MassVehicleSectionTypes.RigidTruck1Dash2:
                    case MassVehicleSectionTypes.SemiTrailer3:
                    case MassVehicleSectionTypes.SemiTrailer3_fifthWheel:
                    case MassVehicleSectionTypes.Dolly3:
                    case MassVehicleSectionTypes.PigTrailer3:
                    //Combined Axle Group
                    case MassVehicleSectionTypes.PrimeMover1Dash2_CombinedAxleGrp:
                        return 3;
                    case MassVehicleSectionTypes.DogTrailer2Dash2:
                    case MassVehicleSectionTypes.PrimeMover2Dash2:
                    case MassVehicleSectionTypes.RigidTruck1Dash3:
                    case MassVehicleSectionTypes.RigidTruck2Dash2:
                    case MassVehicleSectionTypes.SemiTrailer4:
                    case MassVehicleSectionTypes.SemiTrailer4_fifthWheel:
                    //Combined Axle Group
                    case MassVehicleSectionTypes.PrimeMover2Dash2_CombinedAxleGrp:
                        return 4;
                    case MassVehicleSectionTypes.DogTrailer2Dash3:
                    case MassVehicleSectionTypes.RigidTruck2Dash3:
                    case MassVehicleSectionTypes.PrimeMover2Dash3_TwinSteer:
                    //Combined Axle Group
                    case MassVehicleSectionTypes.PrimeMover2Dash3_CombinedAxleGrp:
                        return 5;
                    case MassVehicleSectionTypes.DogTrailer3Dash3:
                        return 6;
                    case MassVehicleSectionTypes.DogTrailer3Dash4:
                        return 7;
                    // Any section not listed yields 0 rather than an error.
                    default:
                        return 0;
                }
            }
        }

        //useful utility methods to save repeating the lists everywhere
        public bool IsDogSection
        {
            // Covers all six dog trailer types; no section matches more than one of these family
            // flags.
            get =>  this.Section == MassVehicleSectionTypes.DogTrailer1Dash1 ||
                    this.Section == MassVehicleSectionTypes.DogTrailer1Dash2 ||
                    this.Section == MassVehicleSectionTypes.DogTrailer2Dash3 ||
                    this.Section == MassVehicleSectionTypes.DogTrailer3Dash3 ||
                    this.Section == MassVehicleSectionTypes.DogTrailer3Dash4 ||
                    this.Section == MassVehicleSectionTypes.DogTrailer2Dash2; 
        }

        /// <summary>
        /// Counts DolllyTrailer1 as a dolly alongside Dolly2 and Dolly3.
        /// </summary>
        public bool IsDollySection
        {
            get => this.Section == MassVehicleSectionTypes.Dolly2 ||
                this.Section == MassVehicleSectionTypes.DolllyTrailer1 ||
                this.Section == MassVehicleSectionTypes.Dolly3;
        }

        public bool IsPigSection
        {
            get => this.Section == MassVehicleSectionTypes.PigTrailer1 ||
                    this.Section == MassVehicleSectionTypes.PigTrailer2 ||
                    this.Section == MassVehicleSectionTypes.PigTrailer3; 
        }

        /// <summary>
        /// Includes the twin-steer prime mover and all four combined-axle ones as well as the split
        /// ones.
        /// </summary>
        public bool IsPrimeMoverSection
        {
            get => this.Section == MassVehicleSectionTypes.PrimeMover1Dash1 ||
                    this.Section == MassVehicleSectionTypes.PrimeMover1Dash2 ||
                    this.Section == MassVehicleSectionTypes.PrimeMover2Dash3_TwinSteer ||
                    this.Section == MassVehicleSectionTypes.PrimeMover1dash1_CombinedAxleGrp ||
                    this.Section == MassVehicleSectionTypes.PrimeMover1Dash2_CombinedAxleGrp ||
                    this.Section == MassVehicleSectionTypes.PrimeMover2Dash2_CombinedAxleGrp ||
                    this.Section == MassVehicleSectionTypes.PrimeMover2Dash3_CombinedAxleGrp ||
                    this.Section == MassVehicleSectionTypes.PrimeMover2Dash2; 
        }

        public bool IsRigidSection
        {
            get => this.Section == MassVehicleSectionTypes.RigidTruck1Dash1 ||
                   this.Section == MassVehicleSectionTypes.RigidTruck1Dash2 ||
                   this.Section == MassVehicleSectionTypes.RigidTruck2Dash2 ||
                   this.Section == MassVehicleSectionTypes.RigidTruck1Dash3 ||
                   this.Section == MassVehicleSectionTypes.RigidTruck2Dash3;

        }

        /// <summary>
        /// Only semis without a fifth wheel; the fifth-wheel types answer to IsSemi5thWheelSection,
        /// so code that wants every semi must test both flags.
        /// </summary>
        public bool IsSemiSection
        {
            get => this.Section == MassVehicleSectionTypes.SemiTrailer1 ||
                    this.Section == MassVehicleSectionTypes.SemiTrailer2 ||
                    this.Section == MassVehicleSectionTypes.SemiTrailer3 ||
                    this.Section == MassVehicleSectionTypes.SemiTrailer4;

        }
        public bool IsSemi5thWheelSection
        {
            get => this.Section == MassVehicleSectionTypes.SemiTrailer2_fifthWheel ||
                this.Section == MassVehicleSectionTypes.SemiTrailer3_fifthWheel ||
                this.Section == MassVehicleSectionTypes.SemiTrailer4_fifthWheel;

        }


        /// <summary>
        /// Holds the first group limit, or NO_WEIGHT_LIMIT for none. The setter stores any value as
        /// given and raises no events, and a negative value other than -1 is compared like any
        /// other limit.
        /// </summary>
        private decimal _massLimitFirstGroup;
        public decimal MassLimitFirstGroup
        {
            get
            {
                return _massLimitFirstGroup;
            }
            set
            {
                _massLimitFirstGroup = value;
            }
        }

        private decimal _massLimitSecondGroup;
        /// <summary>
        /// Follows the same rules as the first group limit, but IsSecondGroupWithinWaitLimit
        /// ignores it unless TwoAxleGroup is true.
        /// </summary>
        public decimal MassLimitSecondGroup
        {
            get
            {
                return _massLimitSecondGroup;
            }
            set
            {
                _massLimitSecondGroup = value;
            }
        }

        public bool IsFirstGroupWithinWaitLimit
        {
            // Fails only when a set limit is strictly below the chosen mass: with a limit of 9.0,
            // a mass of 9.0 passes and 9.1 fails. A limit of -1 passes any mass, while a limit of
            // 0 fails any positive mass.
            get
            {
                //limit set to -1 if not set (including our dogs)
                if (_massLimitFirstGroup != NO_WEIGHT_LIMIT && _massLimitFirstGroup < MassFirstGroup)
                    return false;
                return true;
            }
        }

        public bool IsSecondGroupWithinWaitLimit
        {
            get
            {
                // Single-group sections always pass, whatever the second mass or limit holds.
                if (TwoAxleGroup)
                {
                    //limit set to -1 if not set (including our dogs)
                    if (_massLimitSecondGroup != NO_WEIGHT_LIMIT && _massLimitSecondGroup < MassSecondGroup)
                        return false;
                }
                return true;
            }
        }

        //Vehicle can have a combination of highway camera/Scale declared or manual declared.
        public bool FirstGroupManualDeclare { get; set; }
        /// <summary>
        /// Both flags default to false, so a new section reads its masses from the scales
        /// properties.
        /// </summary>
        public bool SecondGroupManualDeclare { get; set; }

        /// <summary>
        /// Plain auto properties, so setting a scales mass raises neither OnMassChanged nor
        /// PropertyChanged.
        /// </summary>
        public decimal MassFirstGroupScales { get; set; }
        public decimal MassSecondGroupScales { get; set; }

        /// <summary>
        /// SQLite needs this constructor to build rows when reading. Limits start at 0, not -1, so
        /// they count as a real zero limit until set.
        /// </summary>
        public VehicleSection()
        {

        }

        /// <summary>
        /// Copies the section type, flags, masses and limits through the backing fields, so no
        /// events fire during the copy. Id, ProfileId, VehicleMassId and event handlers stay at
        /// their defaults, so the copy is not tied to the source row.
        /// </summary>
        public VehicleSection(VehicleSection vs)
        {
            this.Section = vs.Section;

            this.FirstGroupManualDeclare = vs.FirstGroupManualDeclare;
            this.SecondGroupManualDeclare = vs.SecondGroupManualDeclare;

            this._massFirstGroupManual = vs._massFirstGroupManual;
            this._massSecondGroupManual = vs._massSecondGroupManual;
            this._massLimitFirstGroup = vs._massLimitFirstGroup;
            this._massLimitSecondGroup = vs._massLimitSecondGroup;

            //Scale Readings
            this.MassFirstGroupScales = vs.MassFirstGroupScales;
            this.MassSecondGroupScales = vs.MassSecondGroupScales;
        }

        /// <summary>
        /// Builds a section from a MassVehicleSection with no manual declaration and zero manual
        /// masses; the scales masses stay 0 until set.
        /// </summary>
        public VehicleSection(MassVehicleSection mvs)
        {
            this.Section = mvs.SectionType;
            this.FirstGroupManualDeclare = false;
            this.SecondGroupManualDeclare = false;
            this._massFirstGroupManual = 0;
            this._massSecondGroupManual = 0;
            // A non-negative limit is divided by 1000, so 9000 becomes 9.0 and 0 stays 0; any
            // negative source limit becomes -1, the no-limit sentinel.
            this._massLimitFirstGroup = mvs.FrontAxleWeightLimit >= 0 ? (decimal)mvs.FrontAxleWeightLimit / 1000.0m : -1.0m;
            this._massLimitSecondGroup = mvs.RearAxleWeightLimit >= 0 ? (decimal)mvs.RearAxleWeightLimit / 1000.0m : -1.0m;
        }

        /// <summary>
        /// Returns the detailed label from the static ToString, such as "Dog Trailer (1+2)".
        /// </summary>
        public override string ToString()
        {
            return ToString(this.Section);
        }

        /// <summary>
        /// Returns a family name rather than the detailed label. Dogs, dollies, pigs, prime movers
        /// and rigid trucks each share one name per family, while semis are named by axle count and
        /// share that name with their fifth-wheel form, so SemiTrailer3_fifthWheel gives "Tri (3)
        /// axle".
        /// </summary>
        public string GetErrorStringName()
        {
            switch (this.Section)
            {
                case MassVehicleSectionTypes.DogTrailer1Dash1:
                case MassVehicleSectionTypes.DogTrailer1Dash2:
                case MassVehicleSectionTypes.DogTrailer2Dash2:
                case MassVehicleSectionTypes.DogTrailer2Dash3:
                case MassVehicleSectionTypes.DogTrailer3Dash3:
                case MassVehicleSectionTypes.DogTrailer3Dash4:
                    return "Dog Trailer";
                case MassVehicleSectionTypes.Dolly2:
                case MassVehicleSectionTypes.Dolly3:
                case MassVehicleSectionTypes.DolllyTrailer1:
                    return "Dolly";
                case MassVehicleSectionTypes.PigTrailer1:
                case MassVehicleSectionTypes.PigTrailer2:
                case MassVehicleSectionTypes.PigTrailer3:
                    return "Pig Trailer";
                case MassVehicleSectionTypes.PrimeMover1Dash1:
                case MassVehicleSectionTypes.PrimeMover1Dash2:
                case MassVehicleSectionTypes.PrimeMover2Dash2:
                case MassVehicleSectionTypes.PrimeMover2Dash3_TwinSteer:
                case MassVehicleSectionTypes.PrimeMover1dash1_CombinedAxleGrp:
                case MassVehicleSectionTypes.PrimeMover1Dash2_CombinedAxleGrp:
                case MassVehicleSectionTypes.PrimeMover2Dash2_CombinedAxleGrp:
                case MassVehicleSectionTypes.PrimeMover2Dash3_CombinedAxleGrp:
                    return "Prime Mover";
                case MassVehicleSectionTypes.RigidTruck1Dash1:
                case MassVehicleSectionTypes.RigidTruck1Dash2:
                case MassVehicleSectionTypes.RigidTruck1Dash3:
                case MassVehicleSectionTypes.RigidTruck2Dash2:
                case MassVehicleSectionTypes.RigidTruck2Dash3:
                    return "Rigid Truck";
                case MassVehicleSectionTypes.SemiTrailer1:
                    return "Single (1) axle";
                case MassVehicleSectionTypes.SemiTrailer2:
                case MassVehicleSectionTypes.SemiTrailer2_fifthWheel:
                    return "Dual (2) axle";
                case MassVehicleSectionTypes.SemiTrailer3:
                case MassVehicleSectionTypes.SemiTrailer3_fifthWheel:
                    return "Tri (3) axle";
                case MassVehicleSectionTypes.SemiTrailer4:
                case MassVehicleSectionTypes.SemiTrailer4_fifthWheel:
                    return "Quad (4) axle";
                // Unlisted sections get the same fallback text as the static ToString.
                default:
                    return "Unknown Vehcile Section";
            }
        }

        /// <summary>
        /// Writes this section's current columns to the row matching its Id. The update task is not
        /// awaited, so the method returns before the write completes and callers cannot assume the
        /// row is stored on return.
        /// </summary>
        public void SaveToDB()
        {
            var db = Database.GetConnection(CancellationToken.None);
            // The update matches by primary key, so a section whose Id does not belong to a stored
            // row, such as a fresh copy with Id 0, updates no row.
            db.UpdateAsync(this);
        }

#region utilities
        /// <summary>
        /// Static so a label can be shown for a section type without an instance. Each label spells
        /// out the axle split, and the combined-axle and twin-steer prime movers are labelled apart
        /// from the plain ones.
        /// </summary>
        public static string ToString(MassVehicleSectionTypes section)
        {
            switch (section)
            {
                case MassVehicleSectionTypes.DogTrailer1Dash1:
                    return "Dog Trailer (1+1)";
                case MassVehicleSectionTypes.DogTrailer1Dash2:
                    return "Dog Trailer (1+2)";
                case MassVehicleSectionTypes.DogTrailer2Dash2:
                    return "Dog Trailer (2+2)";
                case MassVehicleSectionTypes.Dolly2:
                    return "Dolly (2)";
                case MassVehicleSectionTypes.Dolly3:
                    return "Dolly (3)";
                case MassVehicleSectionTypes.PigTrailer1:
                    return "Pig Trailer (1)";
                case MassVehicleSectionTypes.PigTrailer2:
                    return "Pig Trailer (2)";
                case MassVehicleSectionTypes.PigTrailer3:
                    return "Pig Trailer (3)";
                case MassVehicleSectionTypes.PrimeMover1Dash1:
                    return "Prime Mover (1+1)";
                case MassVehicleSectionTypes.PrimeMover1Dash2:
                    return "Prime Mover (1+2)";
                case MassVehicleSectionTypes.RigidTruck1Dash1:
                    return "Rigid Truck (1+1)";
                case MassVehicleSectionTypes.RigidTruck1Dash2:
                    return "Rigid Truck (1+2)";
                case MassVehicleSectionTypes.RigidTruck1Dash3:
                    return "Rigid Truck (1+3)";
                case MassVehicleSectionTypes.RigidTruck2Dash2:
                    return "Rigid Truck (2+2)";
                case MassVehicleSectionTypes.RigidTruck2Dash3:
                    return "Rigid Truck (2+3)";
                case MassVehicleSectionTypes.SemiTrailer1:
                    return "Semi Trailer (1)";
                case MassVehicleSectionTypes.SemiTrailer2:
                    return "Semi Trailer (2)";
                case MassVehicleSectionTypes.SemiTrailer2_fifthWheel:
                    return "Semi Trailer (2) With 5th Wheel";
                case MassVehicleSectionTypes.SemiTrailer3:
                    return "Semi Trailer (3)";
                case MassVehicleSectionTypes.SemiTrailer3_fifthWheel:
                    return "Semi Trailer (3) With 5th Wheel";
                case MassVehicleSectionTypes.SemiTrailer4_fifthWheel:
                    return "Semi Trailer (4) With 5th Wheel";
                case MassVehicleSectionTypes.SemiTrailer4:
                    return "Semi Trailer (4)";
                // PrimeMover2Dash2 is labelled as twin steer although its name has no such suffix,
                // while PrimeMover2Dash2_CombinedAxleGrp keeps its own combined-axle label.
                case MassVehicleSectionTypes.PrimeMover2Dash2:
                    return "Prime Mover (2+2) Twin Steer";
                case MassVehicleSectionTypes.DogTrailer2Dash3:
                    return "Dog Trailer (2+3)";
                case MassVehicleSectionTypes.DogTrailer3Dash3:
                    return "Dog Trailer (3+3)";
                case MassVehicleSectionTypes.DogTrailer3Dash4:
                    return "Dog Trailer (3+4)";
                case MassVehicleSectionTypes.DolllyTrailer1:
                    return "Dolly Trailer (1)";
                case MassVehicleSectionTypes.PrimeMover1dash1_CombinedAxleGrp:
                    return "Prime Mover (1+1) Combined Axle";
                case MassVehicleSectionTypes.PrimeMover1Dash2_CombinedAxleGrp:
                    return "Prime Mover (1+2) Combined Axle";
                case MassVehicleSectionTypes.PrimeMover2Dash2_CombinedAxleGrp:
                    return "Prime Mover (2+2) Combined Axle";
                case MassVehicleSectionTypes.PrimeMover2Dash3_TwinSteer:
                    return "Prime Mover (2+3) Twin Steer";
                case MassVehicleSectionTypes.PrimeMover2Dash3_CombinedAxleGrp:
                    return "Prime Mover (2+3) Combined Axle";
                default:
                    return "Unknown Vehcile Section";
            }
        }


        #endregion
    }
}
