/*
 * Holds a declared vehicle as ordered sections plus either per-section masses or a manual total,
 * and mirrors each change into SQLite. Sections come from SelectCombination, from AddSection, or
 * from LoadSectionFromDB when restoring. Section mass events arrive through SectionMassChanged,
 * which drops any manual total and raises OnMassChanged. TotalMass returns the manual total when
 * that flag is set and otherwise sums the section groups; IsVehicleValid checks it against
 * per-section and overall limits. The copy constructor inserts a fresh row and takes over the
 * source's event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using SQLite;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;


namespace MelbeMex.Transport.Mobile.Logistics.Data.Mass
{
    public class VehicleMass
    {
        #region delegates

        public delegate void VehicleMassChanged(VehicleMass mass);
        /// <summary>
        /// Raised when the section list changes or Name is set, whether or not any mass changed.
        /// </summary>
        public event VehicleMassChanged OnSectionChanged;
        /// <summary>
        /// Raised when the effective total may have moved: a manual total is set, a section reports
        /// a mass change, Reset runs, a combination is chosen, or a section carrying mass is added
        /// or removed.
        /// </summary>
        public event VehicleMassChanged OnMassChanged;
        public event EventHandler SchemeChanged;
        public event EventHandler TotalMassManuallySetChanged;

        #endregion

        #region members

        /// <summary>
        /// Id stays 0 until the first insert fills it. SaveVehicleMass relies on that to choose
        /// between insert and update.
        /// </summary>
        [SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        private List<VehicleSection> _sections;
        /// <summary>
        /// The wrapper is a view over the live list, so callers see later changes. Changes must go
        /// through AddSection or RemoveSection so that the database rows and event hooks stay in
        /// step.
        /// </summary>
        public ReadOnlyCollection<VehicleSection> Sections { get { return _sections.AsReadOnly(); } }
        public int CountSections { get { return _sections.Count; } }

        /// <summary>
        /// When true, TotalMass reports _totalMassManual instead of summing the sections. A mass
        /// event from any section clears it.
        /// </summary>
        private bool _totalMassManuallySet;
        private decimal _totalMassManual;

        private string _lastValidationWarning;

        private string _name;
        private decimal _totalLimit;
        private int _massSchemeID;
        private int _massSchemeUniqueKey;
        private int _totalAxleCount;
        private string _externalRef;

        /// <summary>
        /// Plain storage: setting this raises no event and saves nothing. The TotalMass setter is
        /// the path that also flags, saves and notifies.
        /// </summary>
        public decimal TotalMassManual
        {
            get { return _totalMassManual; }
            set { _totalMassManual = value; }
        }

        /// <summary>
        /// Not a column; what gets stored is TotalMassManual plus each section's own row.
        /// </summary>
        [Ignore]
        public decimal TotalMass
        {
            get
            {
                if (_totalMassManuallySet) return _totalMassManual;

                // For example, sections of 6.5 + 0 and 17 + 20 give 43.5.
                return _sections.Sum(x => x.MassFirstGroup + x.MassSecondGroup);

            }
            set
            {
                // Assigning the value already reported does nothing, so no save and no event.
                if (TotalMass != value)
                {
                    _totalMassManual = value;
                    TotalMassManuallySet = true;
                    ScalesType = MassDeclarationData.ScaleType.Manual;

                    // Each section is marked as manually declared with zero manual masses and
                    // saved to its own row before the vehicle row is saved.
                    foreach (var section in _sections)
                    {
                        section.FirstGroupManualDeclare = true;
                        section.SecondGroupManualDeclare = true;
                        section.MassFirstGroupManual = 0M;
                        section.MassSecondGroupManual = 0M;
                        section.SaveToDB();
                    }

                    SaveVehicleMass();

                    if (OnMassChanged != null) OnMassChanged(this);
                }
            }
        }

        public bool TotalMassManuallySet
        {
            get { return _totalMassManuallySet; }
            set
            {
                // The event fires only on a real change. SectionMassChanged, Reset and
                // RemoveSection write the field directly and raise nothing.
                if (_totalMassManuallySet != value)
                {
                    _totalMassManuallySet = value;
                    if (TotalMassManuallySetChanged != null) TotalMassManuallySetChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Returns Valid or Warnings and fills LastValidationWarning. A blocking problem is thrown
        /// as an exception carrying the reason, so callers must catch it. Warnings are all
        /// collected, while checking stops at the first error.
        /// </summary>
        public MassValidations IsVehicleValid
        {
            get
            {
                MassValidations valid = MassValidations.Valid;

                try
                {
                    // Cleared first so that a thrown error leaves no warning text from an earlier
                    // call.
                    _lastValidationWarning = string.Empty;
                    StringBuilder warnings = new StringBuilder();
                    // Ensure that we have at least one section declared
                    if (_sections.Count == 0)
                    {
                        throw new Exception("There are no sections in the Vehicle");
                    }

                    // Ensure that the vehicle begins with a rigid or a prime mover
                    if (!(_sections[0].IsRigidSection || _sections[0].IsPrimeMoverSection))
                    {
                        throw new Exception("Vehicle must start with a Prime Mover or Rigid");
                    }

                    // Ensure that the mass has been declared
                    if (this.TotalMass == 0.0M)
                    {
                        throw new Exception("Total Mass not declared");
                    }

                    // With a manual total, only the overall limit check below applies.
                    if (!_totalMassManuallySet)
                    {
                        for (int x = 0; x < _sections.Count; x++)
                        {
                            string sectionValue = null;
                            VehicleSection section = _sections[x];

                            //check mass has been declared.

                            if (section.MassFirstGroup == 0.0M || (section.TwoAxleGroup && section.MassSecondGroup == 0.0M))
                            {
                                switch (x)
                                {
                                    case 0: sectionValue = "1st"; break;
                                    case 1: sectionValue = "2nd"; break;
                                    case 2: sectionValue = "3rd"; break;
                                    default: sectionValue = (x + 1) + "th"; break;
                                }
                                throw new Exception(string.Format("Mass not declared for {0} section {1}", sectionValue, section.GetErrorStringName()));
                            }

                            // In a two-group section the first group is the steer axle.
                            // Single-group sections use x directly as the trailer ordinal, so
                            // index 1 is the "1st" trailer after the leading section.
                            if (!section.IsFirstGroupWithinWaitLimit)
                            {
                                if (section.TwoAxleGroup)
                                {
                                    warnings.Append(String.Format("Steer axle weight limit on {0} of {1} tonne is exceed\n", section.GetErrorStringName(), section.MassLimitFirstGroup));
                                    valid = MassValidations.Warnings;
                                }
                                else
                                {
                                    switch (x)
                                    {
                                        case 1: sectionValue = "1st"; break;
                                        case 2: sectionValue = "2nd"; break;
                                        case 3: sectionValue = "3rd"; break;
                                        default: sectionValue = x + "th"; break;
                                    }
                                    warnings.Append(String.Format("{0} weight limit on {1} trailer of {2} tonne is exceed\n", section.GetErrorStringName(), sectionValue, section.MassLimitFirstGroup));
                                    valid = MassValidations.Warnings;
                                }
                            }

                            if (!section.IsSecondGroupWithinWaitLimit)
                            {
                                warnings.Append(String.Format("Drive axles weight limit on {0} of {1} tonne is exceed\n", section.GetErrorStringName(), section.MassLimitSecondGroup));
                                valid = MassValidations.Warnings;
                            }

                        }
                    }

                    // Do the total mass validation

                    decimal localLimit = TotalMassWeightLimit;
                    // TotalMassWeightLimit returns NO_WEIGHT_LIMIT when a needed section limit is
                    // missing, and that skips this check. For example, a limit of 42.5 with
                    // TotalMass 43.5 adds "Weight Limit for vehicle is 42.5T".
                    if (localLimit != VehicleSection.NO_WEIGHT_LIMIT)
                    {
                        if (TotalMass > localLimit)
                        {
                            warnings.Append(String.Format("Weight Limit for vehicle is {0}T\n", localLimit));
                            valid = MassValidations.Warnings;
                        }
                    }

                    _lastValidationWarning = warnings.ToString();
                }
                catch (Exception e)
                {
                    valid = MassValidations.Error;
                    throw e;
                }

                return valid;
            }
        }

        /// <summary>
        /// Summed from the current sections on every read.
        /// </summary>
        public Int32 TotalAxleCount
        {
            get
            {
                Int32 total = 0;

                foreach (VehicleSection section in _sections)
                {
                    total += section.AxleCount;
                }
                return total;
            }
        }

        /// <summary>
        /// Classifies the layout from the first section's kind and the section count; indexing an
        /// empty list throws. For example, prime mover, semi 5th wheel, semi gives "B Double". A
        /// prime-mover layout that matches no named pattern falls through to the semi count below.
        /// </summary>
        public string IapDescription
        {
            get
            {
                if (_sections[0].IsRigidSection)
                {
                    return "Rigid Truck";
                }

                if (_sections[0].IsPrimeMoverSection)
                {
                    if (CountSections == 1)
                    {
                        return "Prime Mover";
                    }

                    if (CountSections == 2)
                    {
                        return "Semi Trailer";
                    }

                    if (CountSections == 3)
                    {
                        if (_sections[1].IsSemi5thWheelSection && _sections[2].IsSemiSection)
                        {
                            return "B Double";
                        }
                    }

                    if (CountSections == 4)
                    {
                        if (_sections[1].IsSemi5thWheelSection && _sections[2].IsSemi5thWheelSection && _sections[3].IsSemiSection)
                        {
                            return "B Triple";
                        }
                    }

                    if (CountSections == 5)
                    {
                        if (_sections[1].IsSemiSection && _sections[2].IsDollySection && _sections[3].IsSemi5thWheelSection && _sections[4].IsSemiSection)
                        {
                            return "AB Triple";
                        }
                    }

                    // Otherwise it might be a road train
                    int numSemis = 0;

                    foreach (VehicleSection section in _sections)
                    {
                        if (section.IsSemi5thWheelSection || section.IsSemiSection)
                        {
                            numSemis++;
                        }
                    }

                    if (numSemis == 2)
                    {
                        return "Road Train Double";
                    }

                    if (numSemis == 3)
                    {
                        return "Road Train Triple";
                    }
                }

                // Reached by any prime-mover layout not matched above and by any first section
                // that is neither rigid nor prime mover.
                throw new Exception("Unknown IAP configuration");
            }
        }

        /// <summary>
        /// A nonzero defined scheme limit wins. Otherwise the section group limits are summed,
        /// counting the second group only for two-group sections. For example, 6.5 and 17 + 20 give
        /// 43.5. If any limit needed for the sum is NO_WEIGHT_LIMIT, the result is NO_WEIGHT_LIMIT.
        /// </summary>
        public decimal TotalMassWeightLimit
        {
            get
            {
                if (_totalLimit == 0)
                {
                    decimal sum;

                    sum = 0.0M;

                    foreach (VehicleSection section in _sections)
                    {
                        if (section.MassLimitFirstGroup != VehicleSection.NO_WEIGHT_LIMIT)
                        {
                            sum += section.MassLimitFirstGroup;
                        }
                        else
                        {
                            return VehicleSection.NO_WEIGHT_LIMIT;
                        }

                        if (section.TwoAxleGroup)
                        {
                            if (section.MassLimitSecondGroup != VehicleSection.NO_WEIGHT_LIMIT)
                            {
                                sum += section.MassLimitSecondGroup;
                            }
                            else
                            {
                                return VehicleSection.NO_WEIGHT_LIMIT;
                            }
                        }
                    }

                    return sum;
                }

                return _totalLimit;
            }
        }

        /// <summary>
        /// The raw stored limit, where 0 means "derive from the sections". Unlike
        /// TotalMassWeightLimit, this never sums.
        /// </summary>
        public decimal TotalDefinedMassLimit
        {
            get
            {
                return _totalLimit;
            }
            set
            {
                _totalLimit = value;
            }
        }

        public string LastValidationWarning { get { return _lastValidationWarning; } }
        public string Name
        {
            get
            {
                return _name;
            }
            // Every assignment raises OnSectionChanged, even when the value is unchanged.
            set
            {
                _name = value;
                if (OnSectionChanged != null) OnSectionChanged(this);
            }
        }

        public int MassSchemeID
        {
            get
            {
                return _massSchemeID;
            }
            // SchemeChanged fires only on a real change. SelectCombination assigns through this
            // property but sets the other scheme fields directly.
            set
            {
                if (_massSchemeID != value)
                {
                    _massSchemeID = value;
                    if (SchemeChanged != null) SchemeChanged(this, EventArgs.Empty);
                }
            }
        }
        public int MassSchemeUniqueKey { get { return _massSchemeUniqueKey; } set { _massSchemeUniqueKey = value; } }
        public string ExternalRef { get { return _externalRef; } set { _externalRef = value; } }
        public MassDeclarationData.ScaleType ScalesType { get; set; }


        #endregion

        #region constructors
        public VehicleMass()
        {
            _sections = new List<VehicleSection>();
            _totalMassManuallySet = false;
            _name = string.Empty;
        }

        /// <summary>
        /// Copies the scalar state, inserts itself to get a new Id, and then clones each source
        /// section into that new row. Finally it moves the event subscribers from the source to the
        /// copy, leaving the source with none.
        /// </summary>
        public VehicleMass(VehicleMass mass)
        {
            Id = 0;
            ProfileId = mass.ProfileId;  //no internal reference
            _sections = new List<VehicleSection>();
            _totalMassManuallySet = mass._totalMassManuallySet;
            _totalMassManual = mass._totalMassManual;
            _lastValidationWarning = mass._lastValidationWarning;
            _name = mass.Name;
            _massSchemeID = mass._massSchemeID;
            _massSchemeUniqueKey = mass._massSchemeUniqueKey;
            _externalRef = mass._externalRef;
            _totalAxleCount = mass.TotalAxleCount;
            _totalLimit = mass._totalLimit;
            // Must run before the section loop, because the insert fills Id and AddSection stamps
            // that Id onto each section as VehicleMassId.
            MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(this).Wait();
            foreach (VehicleSection section in mass.Sections)
            {
                VehicleSection newSection = new VehicleSection(section);
                AddSection(newSection);
            }

            // Subscribers are moved only after the sections are added, so none of them hear the
            // AddSection events raised during the copy.
            OnSectionChanged = mass.OnSectionChanged;
            OnMassChanged = mass.OnMassChanged;
            TotalMassManuallySetChanged = mass.TotalMassManuallySetChanged;

            mass.OnSectionChanged = null;
            mass.OnMassChanged = null;
            mass.TotalMassManuallySetChanged = null;
        }

        #endregion

        #region member functions

        /// <summary>
        /// Links the section to this vehicle and profile before inserting it, so Id should already
        /// be set. OnMassChanged fires only if the section already carries mass.
        /// </summary>
        public void AddSection(VehicleSection section)
        {
            _sections.Add(section);
            section.VehicleMassId = this.Id;
            section.ProfileId = this.ProfileId;
            MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(section).Wait();
            section.OnMassChanged += new VehicleSection.SectionMassChanged(SectionMassChanged);
            if (OnSectionChanged != null) OnSectionChanged(this);

            if (section.MassFirstGroup > 0 || section.MassSecondGroup > 0)
            {
                if (OnMassChanged != null) OnMassChanged(this);
            }
        }

        /// <summary>
        /// Restore path: no insert and no events. The section is only attached so that its later
        /// mass changes propagate.
        /// </summary>
        public void LoadSectionFromDB(VehicleSection section)
        {
            _sections.Add(section);
            section.OnMassChanged += new VehicleSection.SectionMassChanged(SectionMassChanged);
        }

        /// <summary>
        /// Removing the first section clears every section and drops the manual total; removing any
        /// other section drops only that one. OnMassChanged fires only if a removed section held
        /// mass.
        /// </summary>
        public void RemoveSection(VehicleSection selectedSection)
        {
            bool changed = false;

            if (selectedSection.Equals(_sections[0]))
            {
                foreach (VehicleSection section in _sections)
                {
                    // A new delegate for the same method on the same instance compares equal, so
                    // -= does detach the handler that AddSection attached.
                    section.OnMassChanged -= new VehicleSection.SectionMassChanged(SectionMassChanged);
                    if (section.MassFirstGroup > 0 || section.MassSecondGroup > 0)
                    {
                        changed = true;
                    }

                    // The delete is not awaited, unlike the inserts in AddSection.
                    MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().DeleteAsync(section);
                }
                _sections.Clear();

                _totalMassManuallySet = false;
                _totalMassManual = 0M;
            }
            else
            {
                selectedSection.OnMassChanged -= new VehicleSection.SectionMassChanged(SectionMassChanged);

                if (selectedSection.MassFirstGroup > 0 || selectedSection.MassSecondGroup > 0)
                {
                    changed = true;
                }

                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().DeleteAsync(selectedSection);

                _sections.Remove(selectedSection);

            }

            if (OnSectionChanged != null) OnSectionChanged(this);

            if (changed && OnMassChanged != null) OnMassChanged(this);
        }

        /// <summary>
        /// Replaces the current layout with the combination's. Scheme fields are set first, so
        /// SchemeChanged may fire, and removing the first section clears the old sections. Each
        /// combination section is then added with this vehicle's Id; these are the combination's
        /// own instances, not copies.
        /// </summary>
        public void SelectCombination(Combination combo, string name)
        {
            MassSchemeID = combo.MassSchemeID;
            _massSchemeUniqueKey = combo.MassSchemeUniqueKey;
            _totalAxleCount = combo.TotalAxleCount;
            _externalRef = combo.ExternalRef;
            if (_sections != null && _sections.Count > 0)
            {
                RemoveSection(_sections[0]);
            }
            _name = name;
            _totalLimit = combo.TotalLimit;
            foreach (VehicleSection section in combo.Sections)
            {
                AddSection(section);
            }
            // The vehicle row is saved after the sections so that it holds the new name and limit.
            SaveVehicleMass();

            if (OnMassChanged != null) OnMassChanged(this);
        }
        /// <summary>
        /// An Id of 0 means the row was never inserted; a positive Id means update the existing
        /// row.
        /// </summary>
        public void SaveVehicleMass()
        {
            if (Id > 0)
            {
                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().UpdateAsync(this).Wait();
            }
            else
            {
                MelbeMex.Transport.Mobile.Logistics.Data.Database.GetConnection().InsertAsync(this).Wait();
            }
        }

        /// <summary>
        /// Clears every manual declaration on the sections and the vehicle, saving each one. The
        /// flag is written directly, so TotalMassManuallySetChanged does not fire.
        /// </summary>
        public void Reset()
        {
            foreach (var section in _sections)
            {
                section.MassFirstGroupManual = 0M;
                section.MassSecondGroupManual = 0M;
                section.FirstGroupManualDeclare = false;
                section.SecondGroupManualDeclare = false;
                section.SaveToDB();
            }

            _totalMassManual = 0M;
            _totalMassManuallySet = false;
            SaveVehicleMass();

            if (OnMassChanged != null) OnMassChanged(this);
        }

        /// <summary>
        /// Any section mass change discards the manual total, so TotalMass goes back to summing the
        /// sections without raising TotalMassManuallySetChanged.
        /// </summary>
        private void SectionMassChanged(VehicleSection section)
        {
            _totalMassManuallySet = false;

            if (OnMassChanged != null) OnMassChanged(this);
        }
        #endregion
    }
}
