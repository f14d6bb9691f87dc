/*
 * Turns one point-of-interest list entry and its category settings into a waypoint that raises an
 * on-screen and spoken alert when the vehicle enters the point's area, and withdraws it on
 * leaving. The constructor copies every value it needs from the list item and the category item,
 * so later changes to those objects do not reach the waypoint. Arrived and Departed share no state
 * except ListId. Arrived stores ListId as the alert's AlertData, and Departed finds the alerts to
 * cancel by matching that same value. Both methods look up the model services by name through
 * ServicesList on every call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using log4net;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Config;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Poi
{
    public class PoiWayPoint : ICheckWaypoint
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(PoiWayPoint));
        /// <summary>
        /// Every field is set once from the list and category items in the constructor. Most of
        /// them have public setters, but ListId and the area have none.
        /// </summary>
        ListId _listId;
        string _description;
        string _textToSpeech;
        int _duration;
        bool _autoDismiss;
        Area _location;
        string _poiName;
        CategoryTypes _categoryType;
        bool _massDeclaration;
        bool _fuelStation;
        bool _phoneCall;
        bool _alert;

        public PoiWayPoint(ListId listId, PoiListItem poiListItem, CategoryItem categoryItem)
        {
            _listId = listId;
            _description = poiListItem.Description;
            _textToSpeech = categoryItem.AlertTextToSpeech;
            _autoDismiss = categoryItem.AlertAutoDismiss;
            _duration = categoryItem.AlertDuration;
            // The Area wraps the item's location and is given this waypoint. ArrivedArea returns
            // it, and Location, Latitude and Longitude all read through it.
            _location = new Area(poiListItem.Location, this);
            _poiName = poiListItem.Name;
            _categoryType = categoryItem.CategoryType;
            _massDeclaration = categoryItem.MassDeclaration;
            _fuelStation = categoryItem.FuelStation;
            _phoneCall = categoryItem.PhoneCall;
            _alert = categoryItem.Alert;
        }

        public ListId ListId
        {
            get { return this._listId; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string TextToSpeech
        {
            get { return _textToSpeech; }
            set { _textToSpeech = value; }
        }

        public int Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public bool AutoDismiss
        {
            get { return _autoDismiss; }
            set { _autoDismiss = value; }
        }

        public string PoiName
        {
            get { return _poiName; }
            set { _poiName = value; }
        }

        public Location Location
        {
            get { return _location.Location; }
        }

        public CategoryTypes CategoryType
        {
            get { return _categoryType; }
            set { _categoryType = value; }
        }

        public bool MassDeclaration
        {
            get { return _massDeclaration; }
            set { _massDeclaration = value; }
        }

        public bool FuelStation
        {
            get { return _fuelStation; }
            set { _fuelStation = value; }
        }

        public bool PhoneCall
        {
            get { return _phoneCall; }
            set { _phoneCall = value; }
        }

        public bool Alert
        {
            get { return _alert; }
            set { _alert = value; }
        }

        public void Approach()
        {
            // Not used
        }

        public void Arrived() 
        {
            _log.InfoFormat("Arrived: {0}", _poiName);

            IModelList modelList = ServicesList.Instance["Models"] as IModelList;

            ListModel listmodel = modelList.GetModel<ListModel>("Lists");

            AlertModel alertModel = modelList.GetModel<AlertModel>("Alert");

            // Only a missing list model stops the alert here and gets logged. Apart from this
            // check, listmodel is not read in this method.
            if (listmodel != null)
            {

                // When the category's Alert flag is off, arrival does nothing beyond the log line
                // above.
                if (_alert)
                {
                    // Enable Cancel button
                    List<Alert.Button> btnTypes = new List<Alert.Button> { new Alert.Button(Models.Alert.ButtonTypes.Cancel) };

                    // Cancel is always the first button and Fuel, when added, comes next. The
                    // order matters because the last button becomes the timeout default below.
                    if (_fuelStation)
                    {
                        // Enable Fuel button
                        btnTypes.Add(new Alert.Button(Models.Alert.ButtonTypes.Fuel));
                    }

                    // Phone and Mass buttons are offered only on Xelio_2 hardware, and at most one
                    // of them. When a category has both PhoneCall and MassDeclaration set, Phone
                    // is added and Mass is not.
                    if (ServiceContainer.Hardware == HardwareType.Xelio_2)
                    {
                        if (_phoneCall)
                        {
                            // Enable Phone button
                            btnTypes.Add(new Alert.Button(Models.Alert.ButtonTypes.Phone));
                        }
                        else if (_massDeclaration)
                        {
                            // Enable Mass button
                            btnTypes.Add(new Alert.Button(Models.Alert.ButtonTypes.Mass));
                        }
                    } 
                    
                    Alert.AlertTypes alertType;

                    // Only these six categories produce an alert. Any other category returns here
                    // with the buttons already built but no alert added.
                    switch (CategoryType)
                    {
                        case CategoryTypes.Farm:
                            alertType = Models.Alert.AlertTypes.ArrivePoiFarm;
                            break;
                        case CategoryTypes.Hazard:
                            alertType = Models.Alert.AlertTypes.ArrivePoiHazard;
                            break;
                        case CategoryTypes.LevelCrossing:
                            alertType = Models.Alert.AlertTypes.ArrivePoilevelCrossing;
                            break;
                        case CategoryTypes.Mine:
                            alertType = Models.Alert.AlertTypes.ArrivePoiMine;
                            break;
                        case CategoryTypes.Rest:
                            alertType = Models.Alert.AlertTypes.ArrivePoiRestStop;
                            break;
                        case CategoryTypes.Fuel:
                            alertType = Models.Alert.AlertTypes.ArrivePoiFuelStation;
                            break;
                        default:
                            return;
                    }

                    // The last button in the list is the default when the message times out. For
                    // example, a fuel-station category with PhoneCall set on Xelio_2 gives Cancel,
                    // Fuel, Phone, so Phone is the default; with neither extra it is Cancel. The
                    // timeout is on only when AutoDismiss is set and Duration is above zero, so
                    // AutoDismiss with Duration 0 leaves the message up.
                    Alert alert = new Alert()
                    {
                        AlertType = alertType,
                        MessageMain = PoiName,
                        MessageSupp = Description,
                        Buttons = btnTypes,
                        MessageScreenTimedout = (AutoDismiss && (Duration > 0)),
                        MessageScreenTimeoutSeconds = Duration,
                        MessageScreenTimeoutDefaultButton = btnTypes[btnTypes.Count - 1].ButtonType,
                        ActionFlags = Models.Alert.AlertActionFlags.PlaySpeech 
                                        | Models.Alert.AlertActionFlags.ShowMessage
                                        | Models.Alert.AlertActionFlags.LoginRequired
                                        | Models.Alert.AlertActionFlags.BringToFront,
                        AlertData = ListId,
                        Speech = _textToSpeech
                    };

                    // Add Alert
                    alertModel.AddAlert(alert, true);
                }
            }
            else
            {
                _log.InfoFormat("Opening {0} failed: ListModel is null", _poiName);
            }
        }

        /// <summary>
        /// Cancels each POI alert whose AlertData is a ListId equal by == to this waypoint's
        /// ListId, which removes the alerts Arrived raised for the same list entry. Unlike Arrived,
        /// it does not check Alert or CategoryType, so the search runs on every departure.
        /// </summary>
        public void Departed()
        {
            IModelList modelList = ServicesList.Instance["Models"] as IModelList;

            ListModel listmodel = modelList.GetModel<ListModel>("Lists");

            AlertModel alertModel = modelList.GetModel<AlertModel>("Alert");

            List<Alert> poiAlerts = alertModel.FindPoiAlerts();

            // ToList takes a snapshot of the matches before any AlertCancelled call, so cancelling
            // does not walk the filtered sequence itself. An exception is swallowed, and any
            // matches after the failing one stay uncancelled.
            try
            {
                // We want to remove the alert if exists
                poiAlerts
                    .Where(a => ((a.AlertData != null) && (a.AlertData is ListId)) && ((a.AlertData as ListId) == ListId)).ToList().ForEach(a =>
                    {
                        // Remove alert
                        a.AlertCancelled(true);
                    });
            }
            catch
            {
                // At the moment if could possibly throw an InvalidOperation Exception
                // as we are modifying the collection which isnt thread safe
            }
        }

        /// <summary>
        /// No approach stage is used: ApproachRequired is None, ApproachArea is null and
        /// ApproachDistance is 0, so ArrivedArea is the only area that triggers anything.
        /// </summary>
        public ApproachNotification ApproachRequired
        {
            get { return ApproachNotification.None; }
        }

        public Area ApproachArea
        {
            get { return null; }
        }

        public int ApproachDistance
        {
            get { return 0; }
        }

        /// <summary>
        /// Latitude and Longitude give the centre point of the POI area.
        /// </summary>
        public double Latitude
        {
            get { return _location.Location.CentrePoint.Latitude; }
        }

        public double Longitude
        {
            get { return _location.Location.CentrePoint.Longitude; }
        }

        public Area ArrivedArea
        {
            get { return _location; }
        }

        public string WaypointName
        {
            get { return _poiName; }
        }

        /// <summary>
        /// Two waypoints are equal only when all twelve stored values match. Strings compare by
        /// value, ListId through its own Equals and Location with ==.
        /// </summary>
        public override bool Equals(object obj)
        {
            PoiWayPoint other = obj as PoiWayPoint;

            if (other == null)
            {
                return false;
            }
            else
            {
                return  other.ListId.Equals(ListId) &&
                        other.Description == Description &&
                        other.TextToSpeech == TextToSpeech &&
                        other.Duration == Duration &&
                        other.AutoDismiss == AutoDismiss &&
                        other.PoiName == PoiName &&
                        other.CategoryType == CategoryType &&
                        other.MassDeclaration == MassDeclaration && 
                        other.FuelStation == FuelStation &&
                        other.PhoneCall == PhoneCall &&
                        other.Location == Location && 
                        other.Alert == Alert;
            }
        }

        /// <summary>
        /// Combines the same twelve values that Equals compares, with null or empty strings
        /// contributing 0. Because XOR cancels, matching values can offset each other: with
        /// MassDeclaration and FuelStation both true, their hashes of 1 each XOR to 0, the same as
        /// both false.
        /// </summary>
        public override int GetHashCode()
        {
            return (ListId == null ? 0 : ListId.GetHashCode()) ^
                   (string.IsNullOrEmpty(Description) ? 0 : Description.GetHashCode()) ^
                   (string.IsNullOrEmpty(TextToSpeech) ? 0 : TextToSpeech.GetHashCode()) ^
                   (Duration.GetHashCode()) ^
                   (AutoDismiss.GetHashCode()) ^
                   (string.IsNullOrEmpty(PoiName) ? 0 : PoiName.GetHashCode()) ^
                   (Location == null ? 0 : Location.GetHashCode()) ^
                   (CategoryType.GetHashCode()) ^
                   (MassDeclaration.GetHashCode()) ^
                   (FuelStation.GetHashCode()) ^
                   (PhoneCall.GetHashCode()) ^
                   (Alert.GetHashCode());
        }
    }
}
