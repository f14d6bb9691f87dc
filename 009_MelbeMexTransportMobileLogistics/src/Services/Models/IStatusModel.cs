using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Sys;
using MelbeMex.Sys.Threading;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public delegate void MuteChanged(bool mute);
    /// <summary>
    /// ecmOdo is the engine odometer as an int, while gpsOdo is a decimal from GPS.
    /// </summary>
    public delegate void OdometerChanged(int ecmOdo, decimal gpsOdo);
    /// <summary>
    /// Uses TriStateStatus, so a disconnected ignition line can be told apart from off.
    /// </summary>
    public delegate void IgnitionStatusChanged(TriStateStatus ignition);
    public delegate void DistanceSettingChanged(DistanceSpeed setting);
    public delegate void CurrencySettingChanged(Currency setting);
    /// <summary>
    /// One count per overspeed zone, in zone order.
    /// </summary>
    public delegate void OverSpeedAlertCountsChanged(int[] counts);

    /// <summary>
    /// Whether the ignition is on, off or not conected
    /// </summary>
    public enum TriStateStatus
    {
        /// <summary>
        /// Disconnected is 0, so an unset value means no ignition signal, not off.
        /// </summary>
        Disconnected,
        Connected_Off,
        Connected_On,
        Connected,
        Connecting,
        RxOnly
    };

    /// <summary>
    /// For the watchlist and speed limit source display purposes
    /// </summary>
    public enum OverSpeedZone
    {
        /// <summary>
        /// NotUsed is -1, so Zone1 is 0 and a zone value can index the overspeed counts directly.
        /// </summary>
        NotUsed = -1,
        Zone1,
        Zone2,
        Zone3,
        Zone4
    }

    /// <summary>
    /// Determines how the distance is shown on the mdt, it only
    /// gets stored internally in meters
    /// </summary>
    public enum DistanceSpeed
    {
        /// <summary>
        /// Only chooses display units; distances stay stored in meters.
        /// </summary>
        Km,
        Miles
    }

    /// <summary>
    /// How currency should be shwon
    /// </summary>
    public enum Currency
    {
        /// <summary>
        /// Only chooses the display symbol; amounts are not converted.
        /// </summary>
        Dollar,
        Pound,
        Euro
    }

    /// <summary>
    /// For those services that use the status data to control
    /// the display - or metric particulars
    /// </summary>
    public interface IStatusModel : IModel, IVersion
    {
        /// <summary>
        /// Serial number of the unit
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Setting as to how distance/speed is used on the
        /// MDT, only stored internally in meters for backward compatibility,
        /// but translates when shown
        /// </summary>
        DistanceSpeed DistanceSetting { get; set; }

        /// <summary>
        /// Monetary value to display
        /// </summary>
        Currency CurrencySetting { get; set; }

        /// <summary>
        /// Build numbers are writable so they can be set at startup, while BuildName is read only.
        /// </summary>
        int BuildMajor { get; set; }
        int BuildMinor { get; set; }
        string BuildName { get; }

        /// <summary>
        /// Total fuel, used by both the amber scan and the warning messages
        /// </summary>
        int TotalFuel { get; }

        /// <summary>
        /// Odometer according as sent from the M16, although this should also be
        /// stored back so that the GPS odo can always find out what the best happening
        /// odometer is if no ecm data is available, it is probably better to just ask the
        /// GPS odometer instead of this one.
        /// </summary>
        int Odometer { get; }

        /// <summary>
        /// Always return true GPS odometer value
        /// </summary>
        decimal GPSOdometer { get; }

        /// <summary>
        /// Current ignition status
        /// </summary>
        TriStateStatus Ignition { get; }

        /// <summary>
        /// Sound is completely disabled
        /// </summary>
        bool IsSoundDisabled { get; }

        /// <summary>
        /// The screens are full-on dimmed and do not do
        /// any brightness changes at all
        /// </summary>
        bool IsScreenDisabled { get; }

        /// <summary>
        /// Sound effects are disabled at this stage as well
        /// if mute is set, but the volume is out short term
        /// </summary>
        bool Mute { get; set; }

        /// <summary>
        /// Determines when mute gets activated if the user
        /// sets it
        /// </summary>
        MuteModes MuteMode { get; }

        /// <summary>
        /// The 16MK4M keeps track of the count by the following
        /// zones
        /// </summary>
        int[] OverSpeedCounts { get; }

        /// <summary>
        /// Minimum alert volumen allowed from the M16 settings
        /// </summary>
        int MinimumAlertVolumn { get; }

        /// <summary>
        /// Minimum brightness value allowed from the M16 settings
        /// </summary>
        int MinimumBrightness { get; }

        /// <summary>
        /// OnOdometerChanged reports both the engine and GPS odometers together.
        /// </summary>
        event IgnitionStatusChanged OnIgnitionChanged;
        event DistanceSettingChanged OnDistanceSettingChanged;
        event CurrencySettingChanged OnCurrencySettingChanged;
        event MuteChanged OnMuteChanged;
        event OdometerChanged OnOdometerChanged;
        event OverSpeedAlertCountsChanged OnOverSpeedCountsChanged;
    }

    /// <summary>
    /// Off is the default. BreaksOnly and IgnitionOff limit muting to those conditions.
    /// </summary>
    public enum MuteModes
    {
        Off,
        Full,
        BreaksOnly,
        IgnitionOff
    }

}
