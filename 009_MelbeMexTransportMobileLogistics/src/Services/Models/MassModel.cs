/*
 * Loads the current profile's vehicle mass, its sections and its past declarations from the SQLite
 * database, and keeps one current vehicle in memory that the driver edits and then declares over
 * the M16 comms service. Initialise has to run first, because it loads the data and hooks the
 * vehicle's events. Run then subscribes to driver-point rules, M16 waypoint arrive/depart and
 * scales readings, and the Mcc mass scheme list. Scales readings are posted through SyncContext to
 * UpdateScalesValues, which copies axle-group masses onto the vehicle sections in order. Each
 * declaration is added to the history in memory and in the database, and entries older than
 * HistoryDays are pruned whenever the history is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using System.Collections.ObjectModel;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Sys.Services;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
  /// <summary>
  ///   This class manages reading vehicle mass data from the database and saving changes back, also works out which validations have been broken, and declares the current mass when the driver confirms it at the weighbridge.
  /// </summary>

  public class MassModel : BaseModel, IRunnable, IMassModel
  {
    /// <summary>
    /// Handlers get the model itself, so they can read History or CurrentVehicle straight after
    /// OnHistoryChanged fires.
    /// </summary>
    public delegate void MassModelChanged(MassModel model);

    #region Fields

    private static readonly ILog _log = LogManager.GetLogger(typeof(MassModel));

    /// <summary>
    /// -1 means no leg is attached. DeclareVehicleMass sends this value and then resets it to -1,
    /// so each leg has to be set again through LegId before the next declaration.
    /// </summary>
    private int _legId;

    /// <summary>
    /// The one VehicleMass row for the profile that has no matching HistoricVehicleMass. After a
    /// declaration it is replaced by a copy of itself.
    /// </summary>
    private VehicleMass _currentVehicle;
    private List<HistoricVehicleMass> _history;
    /// <summary>
    /// Age limit in days used by RemoveOldDeclarations to build its cut-off.
    /// </summary>
    private int _historyDays;
    /// <summary>
    /// Kept in tonnes, while the config values are in kilograms; ValidateVehicleMass compares
    /// TotalMass against both bounds.
    /// </summary>
    private decimal _minMassAllowed;
    private decimal _maxMassAllowed;
    /// <summary>
    /// The last rule of type NoMassDeclarationWhenAtWaypoint in the latest rule list. While it is
    /// null, ArriveDepartWaypoint tracks nothing.
    /// </summary>
    private MDTRule _massMdtRule;
    /// <summary>
    /// Message number of the waypoint the vehicle is at, or -1 when none is being tracked.
    /// </summary>
    private int _currentWaypoint;
    /// <summary>
    /// Cleared on arrival at a tracked waypoint and set by DeclareVehicleMass; checked on departure
    /// to decide whether the rule was broken.
    /// </summary>
    private bool _massDeclared;

    private string _extraErrorMessage;

    /// <summary>
    /// Null until a scheme list arrives from the server or a saved MassSchemeData row is found by
    /// LoadFromDatabase.
    /// </summary>
    private ListId _massSchemeListID;

#pragma warning disable 0067

    /// <summary>
    /// While this is null, M16 scales readings are ignored.
    /// </summary>
    private SynchronizationContext _syncContext = null;

    #endregion Fields

    #region Properties

    /// <summary>
    ///   The vehicle loaded on the profile service at the moment.
    /// </summary>
    public VehicleMass CurrentVehicle
    {
      get
      {
        return _currentVehicle;
      }
    }

    /// <summary>
    ///   The mass declarations made by the driver in the past Settings.HistoryDays days.
    /// </summary>
    public ReadOnlyCollection<HistoricVehicleMass> History
    {
      get
      {
        // Blocks the caller until old rows are deleted. It then returns a new, newest-first copy,
        // so callers cannot change _history through it.
        RemoveOldDeclarations().Wait();
        return _history.OrderByDescending(x => x.DeclaredDate).ToList().AsReadOnly();
      }
    }

    /// <summary>
    ///   Retrieved from the database, the valid mass schemes for this unit.
    /// </summary>
    public List<MassSchemeItem> MassSchemes { get; protected set; }

    #endregion Properties

    #region Events

    /// <summary>
    ///   This event is raised when the declaration history has changed
    /// </summary>
    public event MassModelChanged OnHistoryChanged;

    /// <summary>
    ///   This event is raised whenever the server sends mass scheme list data
    /// </summary>
    public event EventHandler MassSchemeListChanged;
    /// <summary>
    ///   Fired when the current vehicle type changes
    /// </summary>
    public event EventHandler MassSchemeChanged;

    /// <summary>
    /// Public message when scales data has been updated
    /// </summary>
    public event EventHandler<ScalesValuesUpdatedEventArgs> ScalesValuesUpdated;

#pragma warning restore 0067
    #endregion Events

    #region Constructors

    /// <summary>
    /// All setup happens in Initialise, not here.
    /// </summary>
    public MassModel()
    {
    }

    #endregion Constructors

    #region Protected methods

    /// <summary>
    ///   Read the current and historic vehicle mass declarations out of the database, setting up IDs if we are set up for the first time
    /// </summary>
    public override async void Initialise(String name, IConfigSection configSection)
    {
      // Base setup runs before any config values are read.
      base.Initialise(name, configSection);

      _history = new List<HistoricVehicleMass>();
      _legId = -1;

      _log.Info("Initialising mass model - read saved file");

      // Example with the defaults: MaxMassAllowedKg 500000 / 1000 gives a 500 t upper bound, and
      // MinMassAllowedKg 0 gives a 0 t lower bound.
      _historyDays = configSection["HistoryDays", 7];
      _minMassAllowed = (decimal)(configSection["MinMassAllowedKg", 0] / 1000);
      _maxMassAllowed = (decimal)(configSection["MaxMassAllowedKg", 500000] / 1000);
      _extraErrorMessage = configSection["ExtraErrorMessage", String.Empty];

      // Loading sets _currentVehicle, creating and inserting a blank one if none exists, so it has
      // to finish before the handlers below are attached to it.
      await LoadFromDatabase();
      await RemoveOldDeclarations();

      _currentVehicle.OnMassChanged += CurrentVehicleChanged;
      _currentVehicle.OnSectionChanged += CurrentVehicleChanged;
      _currentVehicle.SchemeChanged += _currentVehicle_SchemeChanged;
      // Starts with no waypoint tracked, so the first arrival after setup can be recorded.
      _currentWaypoint = -1;
    }

    /// <summary>
    /// Re-raises the vehicle's scheme change as this model's MassSchemeChanged, with the vehicle as
    /// sender.
    /// </summary>
    private void _currentVehicle_SchemeChanged(object sender, EventArgs e)
    {
      if (MassSchemeChanged != null)
      {
        this.MassSchemeChanged(sender, e);
      }
    }

    #endregion Protected methods

    #region Public methods

    /// <summary>
    ///   Validate the current vehicle mass to see if it contravenes any rules
    /// </summary>
    /// <returns> the loaded vehicle mass showing which rules it contravenes </returns>
    public MassValidations ValidateVehicleMass()
    {
      // The rule flags are taken first, but a total outside the configured range throws instead of
      // returning flags. With a 500 t maximum, a 501 t total throws "above 500t" followed by
      // ExtraErrorMessage.
      MassValidations result = _currentVehicle.IsVehicleValid;

      if (_currentVehicle.TotalMass < _minMassAllowed)
      {
        throw new Exception(String.Format("Total Mass is below {0}t, the minimum mass allowed. {1}", _minMassAllowed, _extraErrorMessage));
      }
      if (_currentVehicle.TotalMass > _maxMassAllowed)
      {
        throw new Exception(String.Format("Total Mass is above {0}t, the maximum mass allowed. {1}", _maxMassAllowed, _extraErrorMessage));
      }

      return result;
    }

    /// <summary>
    ///   Send the mass declaration to server, add it to the current vehicle and add the current vehicle to the history, save both
    /// </summary>
    /// <returns>A flag that tells Position Model whether to redraw logistics markers</returns>
    public bool DeclareVehicleMass()
    {
      // Captured before sending, so the history record carries the moment the driver declared
      // rather than the time of saving.
      var localTime = DateTime.Now;

      #region Compile and send declaration to server

      // Every declaration built here reports scales state OK and an empty ticket id.
      MassDeclarationData data = new MassDeclarationData();
      data.ScalesType = _currentVehicle.ScalesType;
      data.ScalesState = MassDeclarationData.ScaleState.OK;
      data.TotalMass = (float)_currentVehicle.TotalMass;
      data.TicketId = string.Empty;

      // Each section adds one axle-group entry, or two when it has a second group, and both carry
      // the same section type. Example: two sections, the second with two groups, give three
      // entries in section order.
      foreach (VehicleSection section in _currentVehicle.Sections)
      {
        var axleData = new MassDeclarationData.AxleGroupMass()
        {
          MassAxleGroup = (float)section.MassFirstGroup,
          AxleGroupType = section.Section,
        };

        data.AxleGroups.Add(axleData);

        if (section.TwoAxleGroup)
        {
          axleData = new MassDeclarationData.AxleGroupMass()
          {
            MassAxleGroup = (float)section.MassSecondGroup,
            AxleGroupType = section.Section,
          };

          data.AxleGroups.Add(axleData);
        }
      }

      // Still -1 if no leg was set through LegId.
      data.LegId = _legId;
      data.MassSchemeItemID = this.MassSchemeItemID;
      data.OverWeight = this.OverWeight;

      // Without a registered M16 service nothing is sent, but the declaration is still recorded in
      // history below.
      var comms = ServicesList.Instance["M16"] as IM16Service;
      if (comms != null)
      {
        comms.SendMassDeclaration(data);
      }

      bool updateMapMarkers = false;
      // Subscribers decide through the ref parameter whether map markers need redrawing. With no
      // subscriber the method returns false.
      if (OnMassDeclared != null)
      {
        OnMassDeclared((float)_currentVehicle.TotalMass, _legId, ref updateMapMarkers);
      }

      // Reset after sending and after subscribers have seen the leg, so the next declaration
      // starts with no leg.
      _legId = -1;
      // Marks the tracked waypoint as declared, so leaving it does not count as a rule break.
      _massDeclared = true;

      #endregion Compile and send declaration to server

      #region Add declaration to history

      string historyGeocodeAddress = null;
            // Position is optional. Without a GPS service or a last fix, latitude and longitude
            // stay null in the history record.
            IGpsService gps = (IGpsService)MelbeMex.Sys.Services.ServicesList.Instance["GPS"];
      double? lat = null;
      double? lon = null;
      if(gps != null && gps.LastLocation != null)
      {
        lat = gps.LastLocation.Latitude;
        lon = gps.LastLocation.Longitude;
      }
      // The stored address is this fixed text for every declaration.
      historyGeocodeAddress = "No mapping provider";

      var newHistory = new HistoricVehicleMass(localTime, _currentVehicle, lat, lon, historyGeocodeAddress);
      // Added in memory straight away, so History shows it even before the database insert below
      // completes.
      _history.Add(newHistory);

      var conn = Database.GetConnection();
      // The insert is started but not awaited, so this method returns without waiting for the row
      // to be written.
      conn.InsertAsync(newHistory);

      #endregion Add declaration to history

      //Reset the current vehicle in the profile - after resetting history in case of exceptions in the _currentVehicle setter.
      _currentVehicle = new VehicleMass(_currentVehicle);

      // Raised after the current vehicle has been replaced, so handlers see both the new history
      // entry and the fresh vehicle.
      if (OnHistoryChanged != null)
      {
        OnHistoryChanged(this);
      }

      return updateMapMarkers;
    }

    /// <summary>
    ///   Set up the current vehicle mass from an historic vehicle, normally used when no declarations available
    /// </summary>
    /// <param name="historyMass"> Historical mass to get vehicle mass from </param>
    public void SetCurrentVehicleFromHistory(VehicleMass historyMass)
    {
      //ensure the selected mass scheme is in the list
      MassSchemeItem ms = this.MassSchemes.FirstOrDefault(x => ((MelbeMex.Transport.GenericProtocol.Logistics.Lists.ListItem)x).UniqueKey == historyMass.MassSchemeUniqueKey);

      // The scheme is matched by UniqueKey, not ItemId, against MassSchemes, which must already be
      // set. A history entry whose scheme has left the list throws SchemeNotFoundException before
      // the vehicle is changed.
      if (ms == null)
      {
        throw new SchemeNotFoundException("Historic mass declaration cannot be used because the scheme is no longer assigned to this unit");
      }

      // Selecting the combination labels the vehicle "State, Scheme, Name" from the matched scheme
      // item.
      Combination schemeType = new Combination(ms);

      if (schemeType != null)
      {
        _currentVehicle.SelectCombination(schemeType, string.Format("{0}, {1}, {2}", ms.State, ms.Scheme, ms.Name));
      }

      // A manually set total is copied alone. Otherwise section masses are copied by position up
      // to the shorter section list. Example: three historic sections and two current ones copy
      // only the first two.
      if (historyMass.TotalMassManuallySet)
      {
        _currentVehicle.TotalMass = historyMass.TotalMass;
      }
      else
      {
        for (int i = 0; i < historyMass.Sections.Count && i < _currentVehicle.Sections.Count; i++)
        {
          VehicleSection cSection = _currentVehicle.Sections[i];
          VehicleSection hSection = historyMass.Sections[i];

          // Values go into the manual fields and are flagged as manual declarations, so they are
          // kept apart from scales readings.
          cSection.MassFirstGroupManual = hSection.MassFirstGroup;
          cSection.FirstGroupManualDeclare = true;

          if (cSection.TwoAxleGroup)
          {
            cSection.MassSecondGroupManual = hSection.MassSecondGroup;
            cSection.SecondGroupManualDeclare = true;
          }

          // Each section row is saved as it is copied, and the vehicle itself is saved once after
          // the loop.
          cSection.SaveToDB();
        }
      }

      // Persists the scheme change or the total, whichever branch ran.
      _currentVehicle.SaveVehicleMass();
    }

    #endregion Public methods

    #region Private methods

    /// <summary>
    ///   Remove history records more than Settings.HistoryDays old. historical records are saved in the database whenever the run data is saved, so no need to save here.
    /// </summary>
    private async Task RemoveOldDeclarations()
    {
      // The cut-off is now minus HistoryDays. With 7 days, an entry declared 8 days ago is removed
      // from memory and its row deleted. The loop walks backwards so removing an entry does not
      // skip the one after it.
      var conn = Database.GetConnection();

      DateTime cutOff = DateTime.Now.AddDays(_historyDays * -1);
      for (int i = _history.Count - 1; i >= 0; i--)
      {
        HistoricVehicleMass mass = _history[i];
        if (mass.DeclaredDate < cutOff)
        {
          _history.Remove(mass);
          await conn.DeleteAsync(mass).ConfigureAwait(false);
        }
      }
    }

    /// <summary>
    ///   Raise the data changed event when the current vehicle changes
    /// </summary>
    /// <param name="mass"> Vehicle that has changed </param>
    private void CurrentVehicleChanged(VehicleMass mass)
    {
    }

    /// <summary>
    ///   If the MDT rules have changed, look to see if one is a mass declaration one, and remember it if it is
    /// </summary>
    private void OnMdtRulesChanged(List<MDTRule> mdtRules)
    {
      // Cleared before the scan, so a rule list without a matching rule turns waypoint tracking
      // off. If several rules match, the last one is kept.
      _massMdtRule = null;

      foreach (MDTRule rule in mdtRules)
      {
        if (rule.RuleType == MDTRuleType.NoMassDeclarationWhenAtWaypoint)
        {
          _massMdtRule = rule;
        }
      }
    }

    /// <summary>
    ///   Called when the driver arrives at or departs from a waypoint
    /// </summary>
    /// <param name="arrived"> true if arrived, false if departed </param>
    /// <param name="id"> message number of waypoint </param>
    private void ArriveDepartWaypoint(bool arrived, int id, int flags)
    {
      // Waypoint tracking happens only while a NoMassDeclarationWhenAtWaypoint rule is held.
      if (_massMdtRule != null)
      {
        // Only the first arrival is tracked. Arrivals at other waypoints while one is tracked are
        // ignored until that one is departed.
        if (arrived && _currentWaypoint == -1)
        {
          _currentWaypoint = id;
          _massDeclared = false;
          _log.InfoFormat("waypoint {0} arrived", id);
        }

        // A departure counts only when its id matches the tracked waypoint, and it ends tracking.
        if (!arrived && _currentWaypoint == id)
        {
          _currentWaypoint = -1;

          _log.InfoFormat("waypoint {0} departed, mass dec = {1}, flags {2}", id, _massDeclared, flags);

          // The rule break is reported once per visit, and only when no declaration was made since
          // arrival and bit 0x40 of flags is set.
          if (!_massDeclared && ((flags & 0x40) != 0))
          {
            _massMdtRule.OneOffRuleBreak();
          }
        }
      }
    }

    #endregion Private methods

    #region IRunnable Members

    public void Run()
    {
      // The model list must be registered. The driver-points model is optional, and its current
      // rules are applied at once so the rule is known before any change event arrives.
      IModelList models = ServicesList.Instance["Models"] as IModelList;
      IDriverPoints driverPoints = models.GetModel("DriverPoints") as IDriverPoints;
      if (driverPoints != null)
      {
        driverPoints.OnMdtRulesChanged += OnMdtRulesChanged;
        OnMdtRulesChanged(driverPoints.MdtRules);
      }

      // The M16 and Mcc services are used without a null check, so both must be registered before
      // Run is called.
      IM16Service comms = ServicesList.Instance["M16"] as IM16Service;
      comms.OnArriveDepart += ArriveDepartWaypoint;
      comms.OnMassDeclarationMade += M16_OnMassDeclarationMade;

      //Subscribe to mass scheme list data
      var mccService = ServicesList.Instance["Mcc"] as InterfaceCommsService;
      mccService.DataHandler.OnMassSchemeList += MassSchemeListReceived;

      //Add listdata model for mass scheme list
      IListModel schemeModel = models.GetModel("Lists") as IListModel;
      // A list ID restored by LoadFromDatabase lets the schemes be filled from the local list
      // without a download.
      if (schemeModel != null && _massSchemeListID != null)
      {
        MelbeMex.Transport.GenericProtocol.Logistics.Lists.List schemeList = schemeModel.GetListNoDownload(_massSchemeListID) as MelbeMex.Transport.GenericProtocol.Logistics.Lists.List;
        this.SetMassSchemesList(schemeList);
      }
    }

    /// <summary>
    /// Called from the comms side. The update and the event are handed to the sync context instead
    /// of running on the caller's thread.
    /// </summary>
    void M16_OnMassDeclarationMade(MassDeclarationData.ScaleType scales, double mass, int vehicleCategory, List<MassDeclarationData.AxleGroupMass> axleGroups)
    {
      if (_syncContext == null)
      {
        return;
      }

      // Post queues the work asynchronously, so this handler returns before the sections are
      // updated.
      _syncContext.Post(o =>
      {
        // Subscribers receive the error text, which is empty when the readings matched the
        // vehicle.
        var err = this.UpdateScalesValues(scales, mass, vehicleCategory, axleGroups);

        if (ScalesValuesUpdated != null)
        {
          ScalesValuesUpdated.Invoke(this, new ScalesValuesUpdatedEventArgs(err));
        }
      }, null);
    }

    /// <summary>
    /// Copies one scales reading onto the current vehicle's sections, consuming the axle-group list
    /// in order with a cursor. It returns an empty string on success or a mismatch message.
    /// Exceptions are logged and leave the result empty.
    /// </summary>
    private string UpdateScalesValues(MassDeclarationData.ScaleType scales, double mass, int vehicleCategory, List<MassDeclarationData.AxleGroupMass> axleGroups)
    {
      // Set when any scales value in the current section changed. It is reset after each section
      // save, so only changed sections are written.
      bool dbUpdpateRequired = false;
      string err = string.Empty;

      _log.DebugFormat("Scale {0} Mass {1} Category {2} Count {3}", scales, mass, vehicleCategory, axleGroups == null ? "null" : axleGroups.Count.ToString());

      if (axleGroups != null && axleGroups.Count > 0)
      {
        foreach (var axle in axleGroups)
        {
          _log.DebugFormat("\tType: {0} Mass: {1}", axle.AxleGroupType, axle.MassAxleGroup);
        }
      }

      // Only Tramanco and the four Load scale types are handled. Any other type changes nothing
      // and returns an empty string.
      switch (scales)
      {
        case MassDeclarationData.ScaleType.Tramanco:
          try
          {
            // The category number from the scales is read as a Tramanco vehicle configuration to
            // choose the mapping below.
            TramancoVehicleConfiguration config = (TramancoVehicleConfiguration)vehicleCategory;
            bool overflow = false;
            VehicleMass currentVehicle = this.CurrentVehicle;
            int axleGroup = 0;
            double d;
            double totalMass = 0;
            if (axleGroups != null && currentVehicle != null)
            {
              // Truck-and-dog: each axle group, in section order, takes the next reading
              // unchanged.
              if (config == TramancoVehicleConfiguration.TRUCK_DOG)
              {
                foreach (var section in currentVehicle.Sections)
                {
                  if (axleGroup < axleGroups.Count)
                  {

                    _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.FirstGroupManualDeclare);

                    // The cursor advances after reading, so the next group takes the next reading.
                    d = axleGroups[axleGroup++].MassAxleGroup;
                    decimal pd = Convert.ToDecimal(d);
                    // Only a changed value marks the section for saving.
                    if (section.MassFirstGroupScales != pd)
                    {
                      section.MassFirstGroupScales = pd;
                      dbUpdpateRequired = true;
                    }

                    totalMass += d;
                  }
                  else
                  {
                    // Running out of readings sets the error and stops, leaving later sections
                    // untouched.
                    overflow = true;
                    break;
                  }

                  if (section.TwoAxleGroup)
                  {
                    if (axleGroup < axleGroups.Count)
                    {
                      _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.SecondGroupManualDeclare);

                      d = axleGroups[axleGroup++].MassAxleGroup;
                      decimal pd = Convert.ToDecimal(d);
                      if (section.MassSecondGroupScales != pd)
                      {
                        section.MassSecondGroupScales = pd;
                        dbUpdpateRequired = true;
                      }

                      totalMass += d;
                    }
                    else
                    {
                      overflow = true;
                      break;
                    }
                  }

                  if (dbUpdpateRequired)
                  {
                    section.SaveToDB();
                    dbUpdpateRequired = false;
                  }
                }
              }
              else
              {
                // Other configurations map readings the same way, except that a two-group prime
                // mover section takes a single reading and splits it.
                foreach (var section in currentVehicle.Sections)
                {
                  if (section.IsPrimeMoverSection && section.TwoAxleGroup)
                  {
                    if (axleGroup < axleGroups.Count)
                    {

                      _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.FirstGroupManualDeclare);

                      d = axleGroups[axleGroup++].MassAxleGroup;

                      // The split puts up to 2 in the first group and the rest in the second.
                      // Example: 5.5 gives 2 and 3.5, while 1.8 gives 1.8 and 0.
                      if (d <= 2)
                      {
                        decimal pd = Convert.ToDecimal(d);
                        if (section.MassFirstGroupScales != pd)
                        {
                          section.MassFirstGroupScales = pd;
                          dbUpdpateRequired = true;
                        }

                        if (section.MassSecondGroupScales != 0)
                        {
                          section.MassSecondGroupScales = 0;
                          dbUpdpateRequired = true;
                        }
                      }
                      else
                      {
                        if (section.MassFirstGroupScales != 2)
                        {
                          section.MassFirstGroupScales = 2;
                          dbUpdpateRequired = true;
                        }

                        decimal pd = Convert.ToDecimal(d) - 2;
                        if (section.MassSecondGroupScales != pd)
                        {
                          section.MassSecondGroupScales = pd;
                          dbUpdpateRequired = true;
                        }
                      }

                      totalMass += d;
                    }
                    else
                    {
                      overflow = true;
                      break;
                    }
                  }
                  else
                  {
                    // Sections other than a two-group prime mover take one reading per group, as
                    // in the truck-and-dog path.
                    if (axleGroup < axleGroups.Count)
                    {

                      _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.FirstGroupManualDeclare);

                      d = axleGroups[axleGroup++].MassAxleGroup;
                      decimal pd = Convert.ToDecimal(d);
                      if (section.MassFirstGroupScales != pd)
                      {
                        section.MassFirstGroupScales = pd;
                        dbUpdpateRequired = true;
                      }

                      totalMass += d;
                    }
                    else
                    {
                      overflow = true;
                      break;
                    }

                    if (section.TwoAxleGroup)
                    {
                      if (axleGroup < axleGroups.Count)
                      {

                        _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.SecondGroupManualDeclare);

                        d = axleGroups[axleGroup++].MassAxleGroup;
                        decimal pd = Convert.ToDecimal(d);
                        if (section.MassSecondGroupScales != pd)
                        {
                          section.MassSecondGroupScales = pd;
                          dbUpdpateRequired = true;
                        }

                        totalMass += d;
                      }
                      else
                      {
                        overflow = true;
                        break;
                      }
                    }
                  }

                  if (dbUpdpateRequired)
                  {
                    section.SaveToDB();
                    dbUpdpateRequired = false;
                  }
                }
              }
            }
            // A total that differs from the scales total is only logged and does not produce an
            // error.
            if (totalMass != mass)
            {

              _log.DebugFormat("\t TotalMass: {0}, Mass: {1}", totalMass, mass);
              _log.DebugFormat("\t totalMass != mass");
            }
            // err starts empty, so without overflow it stays empty.
            if (overflow)
            {
              err = String.Format("Vehicle section does not match {0} data", scales);
            }
            else if (err != String.Empty)
            {
              err = String.Empty;
            }
            // The scales type is recorded and the vehicle saved even when the readings did not
            // fit.
            currentVehicle.ScalesType = scales;
            currentVehicle.SaveVehicleMass();
          }
          catch (Exception ex)
          {
            _log.Error(ex.Message, ex);
          }

          break;

        // The Load scale types fill every section. A missing reading becomes 0 and sets overflow,
        // instead of stopping the loop.
        case MassDeclarationData.ScaleType.LoadSMART:
        case MassDeclarationData.ScaleType.LoadMan:
        case MassDeclarationData.ScaleType.LoadMaxx:
        case MassDeclarationData.ScaleType.LoadSMARTOBM:
          try
          {
            bool overflow = false;
            int axleGroup = 0;
            VehicleMass currentVehicle = this.CurrentVehicle;
            double d;
            double totalMass = 0;
            if (axleGroups != null && currentVehicle != null)
            {
              foreach (var section in currentVehicle.Sections)
              {
                if (axleGroup < axleGroups.Count)
                {
                  _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.FirstGroupManualDeclare);
                }
                else
                {
                  _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, 0, section.FirstGroupManualDeclare);
                }

                if (axleGroup < axleGroups.Count)
                {
                  d = axleGroups[axleGroup++].MassAxleGroup;
                }
                else
                {
                  // Example: three single-group sections and two readings give the third section 0
                  // and report a mismatch.
                  overflow = true;
                  _log.DebugFormat("1 overflow = true; axleGroup = {0}", axleGroup);
                  d = 0;
                }

                decimal pd = Convert.ToDecimal(d);
                if (section.MassFirstGroupScales != pd)
                {
                  section.MassFirstGroupScales = pd;
                  dbUpdpateRequired = true;
                }

                totalMass += d;

                if (section.TwoAxleGroup)
                {
                  if (axleGroup < axleGroups.Count)
                  {
                    _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.FirstGroupManualDeclare);
                  }
                  else
                  {
                    _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, 0, section.FirstGroupManualDeclare);
                  }

                  if (axleGroup < axleGroups.Count)
                  {
                    _log.DebugFormat("\t AxleGroup: {0}, Mass: {1}, Manual: {2}", axleGroup, axleGroups[axleGroup].MassAxleGroup, section.SecondGroupManualDeclare);
                  }
                  if (axleGroup < axleGroups.Count)
                  {
                    d = axleGroups[axleGroup++].MassAxleGroup;
                  }
                  else
                  {
                    overflow = true;
                    _log.DebugFormat("2 overflow = true; axleGroup = {0}", axleGroup);
                    d = 0;
                  }

                  pd = Convert.ToDecimal(d);
                  if (section.MassSecondGroupScales != pd)
                  {
                    section.MassSecondGroupScales = pd;
                    dbUpdpateRequired = true;
                  }

                  totalMass += d;
                }

                if (dbUpdpateRequired)
                {
                  section.SaveToDB();
                  dbUpdpateRequired = false;
                }
              }
            }

            // Readings left over after the last section also count as a mismatch. Example: two
            // single-group sections and three readings leave the cursor at 2 of 3.
            if (axleGroup < axleGroups.Count)
            {
              _log.DebugFormat("overflow = true; axleGroup = {0} axleGroups.Count", axleGroup, axleGroups.Count);
              overflow = true;
            }

            if (totalMass != mass)
            {
              _log.DebugFormat("\t TotalMass: {0}, Mass: {1}", totalMass, mass);
              _log.DebugFormat("\t totalMass != mass");
            }
            if (overflow)
            {
              err = String.Format("Vehicle section does not match {0} data", scales);
            }
            else if (err != String.Empty)
            {
              err = String.Empty;
            }
            currentVehicle.ScalesType = scales;
            currentVehicle.SaveVehicleMass();
          }
          catch (Exception ex)
          {
            _log.Error(ex.Message, ex);
          }
          break;
      }

      return err;
    }

    /// <summary>
    /// A list with a new ID is saved as MassSchemeData and applied. A list with the same ID is
    /// applied only if no schemes are loaded yet. Data that is not a List reaches
    /// SetMassSchemesList as null and changes nothing.
    /// </summary>
    private void MassSchemeListReceived(Object data)
    {
      bool newList = false;

      var massSchemeList = data as MelbeMex.Transport.GenericProtocol.Logistics.Lists.List;

      if (massSchemeList != null && !massSchemeList.Id.Equals(_massSchemeListID))
      {
        _massSchemeListID = massSchemeList.Id;

        newList = true;
        var schemeData = new MassSchemeData();
        schemeData.ListId = massSchemeList.Id.Id;
        schemeData.Version = massSchemeList.Id.Version;
        // Saved so LoadFromDatabase can restore the list ID on the next start.
        schemeData.Save();
      }

      if (newList || this.MassSchemes == null)
      {
        this.SetMassSchemesList(massSchemeList);
      }
    }

    /// <summary>
    /// A null list leaves MassSchemes unchanged and raises no event.
    /// </summary>
    private void SetMassSchemesList(MelbeMex.Transport.GenericProtocol.Logistics.Lists.List massSchemeList)
    {
      if (massSchemeList == null)
      {
        return;
      }

      // Every list item must be a MassSchemeItem, or the cast throws.
      this.MassSchemes = massSchemeList.ListItems.Cast<MassSchemeItem>().ToList();

      // for SA site, if there is a list and the current vehicleMass is not in it, clear the vehicle
      if (this.MassSchemes.FirstOrDefault(x => x.ItemId == _currentVehicle.MassSchemeID) == null)
      {
        // If the vehicle's scheme is not in the new list, a list with exactly one scheme selects
        // that scheme. Otherwise the scheme identity and name are cleared and Sections[0] is
        // passed to RemoveSection.
        if (MassSchemes.Count == 1)
        {
          MassSchemeItem textMass = this.MassSchemes[0];
          Combination schemeType = new Combination(textMass);
          if (schemeType != null)
          {
            _currentVehicle.SelectCombination(schemeType, string.Format("{0}, {1}, {2}", textMass.State, textMass.Scheme, textMass.Name));
          }
        }
        else
        {
          _currentVehicle.MassSchemeUniqueKey = 0;
          _currentVehicle.MassSchemeID = 0;
          _currentVehicle.Name = string.Empty;
          if (_currentVehicle.CountSections > 0)
          {
            _currentVehicle.RemoveSection(_currentVehicle.Sections[0]);
          }
        }

        // Saved only when the vehicle's scheme was missing from the list, since it is unchanged
        // otherwise.
        _currentVehicle.SaveVehicleMass();
      }

      // Raised for every non-null list applied, whether or not the vehicle changed.
      if (this.MassSchemeListChanged != null)
      {
        this.MassSchemeListChanged(this, System.EventArgs.Empty);
      }
    }

    /// <summary>
    /// Reads only the current profile's rows. Sections are attached to their parent VehicleMass by
    /// VehicleMassId, and sections without a matching parent are skipped.
    /// </summary>
    private async Task LoadFromDatabase()
    {
      int profileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

      //Load from database
      var conn = Database.GetConnection();
      var allDeclarations = await conn.Table<VehicleMass>().Where(x => x.ProfileId == profileId).ToListAsync();
      var allVehicleSections = await conn.Table<VehicleSection>().Where(x => x.ProfileId == profileId).ToListAsync();
      var allHistoryRecords = await conn.Table<HistoricVehicleMass>().Where(x => x.ProfileId == profileId).ToListAsync();

      foreach (var vs in allVehicleSections)
      {
        VehicleMass vm = allDeclarations.FirstOrDefault(x => x.Id == vs.VehicleMassId);
        if (vm != null)
        {
          vm.LoadSectionFromDB(vs);
        }
      }

      // A VehicleMass whose Id matches a history row belongs to that declaration. One with no
      // match is the current vehicle, and if several have no match the last one wins.
      foreach (VehicleMass vm in allDeclarations)
      {
        HistoricVehicleMass hm = allHistoryRecords.FirstOrDefault(x => x.Id == vm.Id);
        if (hm == null)
        {
          _currentVehicle = vm; //The vm without a HistoricVehicleMass is the current vehicle.
        }
        else
        {
          hm.DeclaredVehicleMass = vm; //The HistoricVehicleMass objects don't have their DeclaredVehicleMass fully set up. Fix it now.
        }
      }

      // History comes from the database as stored. Pruning by age is left to
      // RemoveOldDeclarations.
      _history = allHistoryRecords;

      // On first use for a profile, a blank vehicle is created and inserted, so it exists as a row
      // before any edit.
      if (_currentVehicle == null)
      {
        _currentVehicle = new VehicleMass();
        _currentVehicle.ProfileId = profileId;
        await conn.InsertAsync(_currentVehicle);
      }

      // the mass scheme list data 
      var schemeData = await conn.Table<MassSchemeData>().Where(x => x.ProfileId == profileId).ToListAsync();

      // Only the first stored scheme row is used to restore the list ID.
      MassSchemeData latestScheme = schemeData.FirstOrDefault();

      // it is possible that mass schemes already have been downloaded. In that case, create the listId here
      if(latestScheme != null)
      {
        _massSchemeListID = new MelbeMex.Transport.GenericProtocol.Logistics.Lists.ListId(latestScheme.ListId, latestScheme.Version);
      }
    }

    #endregion IRunnable Members

    #region IMassModel Members
    /// <summary>
    /// The mass declaration leg id
    /// </summary>
    public int LegId
    {
      // Set by the caller before DeclareVehicleMass, which sends it and then resets it to -1.
      get
      {
        return _legId;
      }
      set
      {
        _legId = value;
      }
    }

    /// <summary>
    /// An event to declare the mass
    /// </summary>
    public event MassDeclared OnMassDeclared;

    /// <summary>
    ///  Yuk mass scheme item ID set by the server
    /// </summary>
    public int MassSchemeItemID
    {
      get
      {
        // Returns 0 when there is no current vehicle, and OverWeight treats 0 as no scheme
        // selected.
        if (_currentVehicle != null)
        {
          return _currentVehicle.MassSchemeID;
        }
        return 0;
      }
    }

    /// <summary>
    /// Yuk mass scheme item unique key set by the server
    /// </summary>
    public int MassSchemeUniqueKey
    {
      get
      {
        if (_currentVehicle != null)
        {
          return _currentVehicle.MassSchemeUniqueKey;
        }
        return 0;
      }
    }

    /// <summary>
    ///    The mass scheme list ID
    /// </summary>
    public ListId MassSchemeListID
    {
      get
      {
        // Never returns null: an empty ListId is created on each call while no list is known.
        return _massSchemeListID == null ? new ListId() : _massSchemeListID;
      }
    }

    /// <summary>
    /// Whether the vehicle is overweight
    /// </summary>
    public bool OverWeight
    {
      get
      {
        // Reports overweight only when a scheme is selected (ID above 0) and the vehicle breaks at
        // least one validation. With ID 0 it is false whatever the mass.
        if (MassSchemeItemID > 0 && CurrentVehicle.IsVehicleValid != MassValidations.NONE)
        {
          return true;
        }
        return false;
      }
    }
    #endregion

    #region IRunnable Members


    /// <summary>
    /// Must be set before scales readings arrive, because they are dropped while this is null and
    /// run on this context once set.
    /// </summary>
    public SynchronizationContext SyncContext
    {
      get
      {
        return _syncContext;
      }
      set
      {
        _syncContext = value;
      }
    }
    #endregion
  }
}
