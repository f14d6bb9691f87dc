/*
 * Decodes a binary engine-status payload into an ordered list of named text readings, picking one
 * of two field layouts from the firmware version given to the constructor. Parse clears the list
 * and walks the payload with a ByteStreamReader. While it does so, it keeps the odometer, GPS
 * odometer, total fuel, speed and last odometer as numbers and records where their entries sit in
 * the list. UpdateZeroReadingsFromLastPacket and SetDistanceFormat use those stored positions to
 * rewrite entries in place, so both must come after Parse on the same instance. A 4-byte engine
 * fault block becomes an ErrorCode and is listed near the end of each layout.
 */
using System;
using System.Collections.Generic;
using MelbeMex.Sys.IO;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using System.Diagnostics;
using System.Text;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
    public class EngineData
    {
        /// <summary>
        /// Set once in the constructor, so TimeStamp reports when the object was created, not when
        /// Parse ran.
        /// </summary>
        DateTime _time;
        int _m16Major;
        int _m16Minor;

        List<EngineInfo> _engineInfo;

        int _odometer;
        /// <summary>
        /// Index of the Odometer entry. Parse adds VehicleSpeed and LastStatusReportOdometer
        /// straight after it, and SetDistanceFormat writes to this index plus 1 and plus 2 on that
        /// basis.
        /// </summary>
        int _odometerIndexInEngineInfo;
        decimal _gpsOdometer;
        /// <summary>
        /// Null until a GPS odometer is parsed, which happens only for firmware 10.27 and later.
        /// Code that touches the GPS entry checks HasValue first.
        /// </summary>
        int? _gpsOdometerIndexInEngineInfo;
        /// <summary>
        /// Keeps the fraction of the raw value divided by 256, while the list entry shows only the
        /// truncated whole part.
        /// </summary>
        float _vehicleSpeed;
        int _lastOdometer;

        int _totalFuel;
        int _totalFuelIndexInEngineInfo;

        ErrorCode _engineErrorCode;

        static readonly ILog _log = LogManager.GetLogger(typeof(EngineData));


        public static readonly int MAX_RPM_SPEED_ELEMENTS = 4;
        public static readonly int UNKNOWN_GEAR = -125;
        public static readonly int PARKED = 125;

        #region Properties

        public DateTime TimeStamp
        {
            get { return _time; }
        }

        public int TotalFuel
        {
            get { return _totalFuel; }
        }

        public int Odometer
        {
            get { return _odometer; }
        }

        public decimal GpsOdometer
        {
            get { return _gpsOdometer; }
        }

        public List<EngineInfo> EngineInfo
        {
            get { return _engineInfo; }
        }

        #endregion

        /// <summary>
        /// The version pair decides which layout Parse uses. The list starts empty and the fault
        /// code null until Parse runs.
        /// </summary>
        public EngineData( int m16Major, int m16Minor )
        {
            _time = DateTime.Now;
            _m16Major = m16Major;
            _m16Minor = m16Minor;
            _engineInfo = new List<Services.Comms.M16.EngineInfo>();
            _engineErrorCode = null;
        }

        /// <summary>
        /// Call this function after all current values are parsed.
        /// </summary>
        /// <param name="oldData"></param>
        public void UpdateZeroReadingsFromLastPacket( EngineData oldData )
        {
            // Odometer, GPS odometer and total fuel are each carried over only when the new
            // reading is exactly zero and the old one is positive. For example, a new odometer of
            // 0 and an old one of 15432 give 15432 in both the field and its list entry. Speed and
            // last odometer are never carried over, and because entries are rewritten by stored
            // index this must follow Parse.
            if( oldData != null )
            {
                if( _odometer == 0 && oldData.Odometer > 0 )
                {
                    _odometer = oldData.Odometer;
                    _engineInfo[_odometerIndexInEngineInfo].Value = _odometer.ToString();
                }

                if( _gpsOdometer == 0 && oldData.GpsOdometer > 0 )
                {
                    _gpsOdometer = oldData.GpsOdometer;
                    // The field is carried over either way, but the list is touched only when a
                    // GPS entry was actually parsed.
                    if( _gpsOdometerIndexInEngineInfo.HasValue )
                        _engineInfo[_gpsOdometerIndexInEngineInfo.Value].Value = ( (int)_gpsOdometer ).ToString();
                }

                if( _totalFuel == 0 && oldData.TotalFuel > 0 )
                {
                    _totalFuel = oldData.TotalFuel;
                    _engineInfo[_totalFuelIndexInEngineInfo].Value = _totalFuel.ToString();
                }

            }
        }

        public void Parse( byte[] payload )
        {
            ByteStreamReader reader = new ByteStreamReader( payload );

            // Clearing makes a repeated Parse on the same instance rebuild the list rather than
            // append to it. The indices are set again as entries are added.
            _engineInfo.Clear();

            // Firmware before 6.80 uses the older layout: 5.99 and 6.79 go to ParseVersion1, while
            // 6.80 and 7.0 go to ParseVersion6_80.
            if( _m16Major < 6 || ( _m16Major == 6 && _m16Minor < 80 ) )
                this.ParseVersion1( reader );
            else
                this.ParseVersion6_80( reader );
        }

        /// <summary>
        /// Rewrites the odometer, speed and last-odometer entries, and the GPS entry if present,
        /// from the stored numbers rather than from the list text. Switching formats back and forth
        /// therefore never compounds a conversion. Must follow Parse, since it relies on the stored
        /// indices.
        /// </summary>
        public void SetDistanceFormat(DistanceSpeed setting)
        {
            if (setting == DistanceSpeed.Km)
            {
                _engineInfo[_odometerIndexInEngineInfo].Value = _odometer.ToString();
                _engineInfo[_odometerIndexInEngineInfo+1].Value = ((int)_vehicleSpeed).ToString();
                _engineInfo[_odometerIndexInEngineInfo + 2].Value = _lastOdometer.ToString();
                if (_gpsOdometerIndexInEngineInfo.HasValue)
                    _engineInfo[_gpsOdometerIndexInEngineInfo.Value].Value = ((int)_gpsOdometer).ToString();
            }
            else
            {
                // metric to imperial
                var convertedOdometer = (int)(_odometer * 0.621371);
                // Values are scaled by 0.621371 and truncated toward zero: an odometer of 100000
                // becomes 62137, and a speed of 80.9 becomes 50.
                _engineInfo[_odometerIndexInEngineInfo].Value = convertedOdometer.ToString();

                convertedOdometer = (int)(_vehicleSpeed * 0.621371);
                _engineInfo[_odometerIndexInEngineInfo + 1].Value = convertedOdometer.ToString();

                convertedOdometer = (int)(_lastOdometer * 0.621371);
                _engineInfo[_odometerIndexInEngineInfo + 2].Value = convertedOdometer.ToString();

                if (_gpsOdometerIndexInEngineInfo.HasValue)
                    _engineInfo[_gpsOdometerIndexInEngineInfo.Value].Value = ((int)(_gpsOdometer * 0.621371m)).ToString();
            }
        }

        /// <summary>
        /// Reads fields in the fixed order of the older layout. Every read advances the reader, so
        /// reads whose results are discarded must stay to keep later fields aligned.
        /// </summary>
        private void ParseVersion1( ByteStreamReader reader )
        {
            // Integer division drops the fraction, so a raw 570 shows as 28.
            int n_value = reader.Read2ByteInteger() / 20;
            _engineInfo.Add( new EngineInfo( "BatteryVoltage", "Battery Voltage", n_value.ToString() ) );

            // A raw byte of 250 shows as 100.
            float f_value = reader.ReadByte() / 2.5f;
            _engineInfo.Add( new EngineInfo( "CoolantLevel", "Coolant Level", f_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "CoolantTemp", "Coolant Temp", n_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            // A raw zero stays 0 instead of becoming -273. Otherwise a raw 11200 gives 350 - 273 =
            // 77.
            if( n_value != 0 )
                n_value = ( n_value / 32 ) - 273;
            _engineInfo.Add( new EngineInfo( "OilTemp", "Oil Temp", n_value.ToString() ) );

            n_value = reader.ReadByte() * 4;
            _engineInfo.Add( new EngineInfo( "OilPressure", "Oil Pressure", n_value.ToString() ) );

            // The byte is offset by 125, and results outside -28..28 become text: byte 125 gives
            // 0, byte 96 gives -29 (Unknown), and byte 154 gives 29 (Park).
            n_value = reader.ReadByte() - 125;
            if( n_value < -28 )
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", "Unknown" ) );
            else if( n_value > 28 )
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", "Park" ) );
            else
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", n_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "MaxRPM", "Max RPM", n_value.ToString() ) );

            n_value = reader.ReadByte();
            _engineInfo.Add( new EngineInfo( "MaxRPM_Divided", "Max RPM Divided", n_value.ToString() ) );



            /* RPM SPEED - read but not used.
             * There are always 4 potential elements, even when not all of them are full.
             */
            for( int i = 0; i < MAX_RPM_SPEED_ELEMENTS; i++ )
            {
                n_value = reader.ReadByte();
            }

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "BrakeApplications", "Brake Applications", n_value.ToString() ) );

            // A byte of exactly 1 is listed as Off, and any other value as On.
            if( reader.ReadByte() == 1 )
                _engineInfo.Add( new EngineInfo( "BrakePedal", "Brake Pedal", "Off" ) );
            else
                _engineInfo.Add( new EngineInfo( "BrakePedal", "Brake Pedal", "On" ) );

            n_value = reader.ReadByte();

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "BrakePedalTiming", "Brake Pedal Timing", n_value.ToString() ) );

            n_value = reader.ReadByte();
            _engineInfo.Add( new EngineInfo( "GFront", "G Front", n_value.ToString() ) );

            n_value = reader.ReadByte();
            _engineInfo.Add( new EngineInfo( "GBack", "G Back", n_value.ToString() ) );

            n_value = reader.ReadByte();
            _engineInfo.Add( new EngineInfo( "GLeftRight", "G Left Right", n_value.ToString() ) );

            n_value = reader.Read4ByteInteger();
            _engineInfo.Add( new EngineInfo( "TotalEngineHours", "Total Engine Hours", n_value.ToString() ) );

            n_value = reader.Read4ByteInteger();

            // The raw value is in tenths, so 125 shows as 12.5.
            f_value = reader.Read4ByteInteger() / 10f;
            _engineInfo.Add( new EngineInfo( "FuelEconomy", "Fuel Economy", f_value.ToString() ) );


            this._totalFuel = reader.Read4ByteInteger();
            // The index is taken before Add, so it points at the entry about to be added.
            _totalFuelIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add( new EngineInfo( "TotalFuel", "Total Fuel", _totalFuel.ToString() ) );


            // The odometer is read here, but its entry is added only after speed and last odometer
            // are read, so the three entries end up adjacent.
            _odometer = reader.Read4ByteInteger();


            /* ENGINE ERROR CODES - 4 bytes, any byte of 255 means no error code. */
            _engineErrorCode = ReadErrorCode( reader.ReadBytes( 4 ) );



            // A raw 20480 gives a speed of 80.0.
            _vehicleSpeed = reader.Read2ByteInteger() / 256f;

            _lastOdometer = reader.Read4ByteInteger();

            _odometerIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add( new EngineInfo( "Odometer", "Odometer", _odometer.ToString() ) );
            _engineInfo.Add( new EngineInfo( "VehicleSpeed", "Vehicle Speed", ( (int)_vehicleSpeed ).ToString() ) );
            _engineInfo.Add( new EngineInfo( "LastStatusReportOdometer", "Last Status Report Odometer", _lastOdometer.ToString() ) );


            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            // The trailing block is optional: it is read only if bytes remain, and any exception
            // inside it is swallowed. Entries added before a failure stay, and the rest are left
            // out.
            try
            {
                if( reader.RemainingLength > 0 )
                {
                    n_value = reader.ReadByte() * 2;
                    _engineInfo.Add( new EngineInfo( "TurboPressure", "Turbo Pressure", n_value.ToString() ) );

                    // The result is truncated: byte 250 gives 100, and byte 3 gives 1.
                    n_value = (int)( reader.ReadByte() * 0.4 );
                    _engineInfo.Add( new EngineInfo( "ThrottlePosition", "Throttle Position", n_value.ToString() ) );

                    n_value = reader.ReadByte() - 125;
                    _engineInfo.Add( new EngineInfo( "EngineDemandActualPercentage", "Engine Demand Actual Percentage", n_value.ToString() ) );

                    n_value = reader.ReadByte() - 125;
                    _engineInfo.Add( new EngineInfo( "EngineDemandDriverPercentage", "Engine Demand Driver Percentage", n_value.ToString() ) );

                    if( reader.ReadByte() == 1 )
                        _engineInfo.Add( new EngineInfo( "CruiseControl", "Cruise Control", "On" ) );
                    else
                        _engineInfo.Add( new EngineInfo( "CruiseControl", "Cruise Control", "Off" ) );

                    // Unlike oil temperature, a raw zero is not special-cased here and gives -273.
                    n_value = ( reader.Read2ByteInteger() / 32 ) - 273;
                    _engineInfo.Add( new EngineInfo( "ExhaustGasTemperature", "Exhaust Gas Temperature", n_value.ToString() ) );
                    n_value = reader.ReadByte();
                    n_value = reader.ReadByte();
                }
            }
            catch { }
            


            // A null code (some byte was 255) and an all-zero code both produce a single None
            // entry. Otherwise three entries are added, the first with an empty value.
            if( _engineErrorCode != null && !_engineErrorCode.NoCode )
            {
                _engineInfo.Add( new EngineInfo( "EngineErrorCode", "Engine Error Code", string.Empty ) );
                _engineInfo.Add( new EngineInfo( "SuspectParameter", "Suspect Parameter", _engineErrorCode.SuspectParameter.ToString() ) );
                _engineInfo.Add( new EngineInfo( "FailureModeId", "Failure Mode Id", _engineErrorCode.FailureModeIdentifier.ToString() ) );
            }
            else
            {
                _engineInfo.Add( new EngineInfo( "EngineErrorCode", "Engine Error Code", "None" ) );     
            }
                
        }

        /// <summary>
        /// Reads the same leading fields as the older layout, with these differences: no RPM/speed
        /// bytes, the three acceleration bytes are discarded instead of listed, and fuel economy is
        /// scaled. It also appends air temperature, signed X/Y/Z acceleration and, from firmware
        /// 10.27, a GPS odometer.
        /// </summary>
        private void ParseVersion6_80( ByteStreamReader reader )
        {


            int n_value = reader.Read2ByteInteger() / 20;
            _engineInfo.Add( new EngineInfo( "BatteryVoltage", "Battery Voltage", n_value.ToString() ) );

            float f_value = reader.ReadByte() / 2.5f;
            _engineInfo.Add( new EngineInfo( "CoolantLevel", "Coolant Level", f_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "CoolantTemp", "Coolant Temperature", n_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            if( n_value != 0 )
                n_value = ( n_value / 32 ) - 273;
            _engineInfo.Add( new EngineInfo( "OilTemp", "Oil Temperature", n_value.ToString() ) );

            n_value = reader.ReadByte() * 4;
            _engineInfo.Add( new EngineInfo( "OilPressure", "Oil Pressure", n_value.ToString() ) );

            n_value = reader.ReadByte() - 125;
            if( n_value < -28 )
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", "Unknown" ) );
            else if( n_value > 28 )
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", "Park" ) );
            else
                _engineInfo.Add( new EngineInfo( "Gear", "Gear", n_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "MaxRPM", "Max RPM", n_value.ToString() ) );

            n_value = reader.ReadByte();
            _engineInfo.Add( new EngineInfo( "MaxRPM_Divided", "Max RPM Divided", n_value.ToString() ) );

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "BrakeApplications", "Brake Applications", n_value.ToString() ) );

            if( reader.ReadByte() == 1 )
                _engineInfo.Add( new EngineInfo( "BrakePedal", "Brake Pedal", "Off" ) );
            else
                _engineInfo.Add( new EngineInfo( "BrakePedal", "Brake Pedal", "On" ) );

            n_value = reader.ReadByte();

            n_value = reader.Read2ByteInteger();
            _engineInfo.Add(new EngineInfo("BrakePedalTiming", "Brake Pedal Timing", n_value.ToString()));

            // Forward acceleration
            n_value = reader.ReadByte();
            // Lateral acceleration
            n_value = reader.ReadByte();
            // Longitudinal acceleration      
            n_value = reader.ReadByte();

            n_value = reader.Read4ByteInteger();
            _engineInfo.Add( new EngineInfo( "TotalEngineHours", "Total Engine Hours", n_value.ToString() ) );

            n_value = reader.Read4ByteInteger();

            f_value = reader.Read4ByteInteger() / 10f;
			// Multiply by 512 rather than 738 value cited in documentation.
			// By trials having test vehicle driven down a road, a 738 scaling value based the conversion (mg/ms) to (ml/s)
			// results in a value 44% higher than what is proven by calculated averages.
			f_value *= 512f;
            // For example, a raw 25 becomes 2.5 and then 1280.
            _engineInfo.Add( new EngineInfo( "FuelEconomy", "Fuel Economy", f_value.ToString() ) );

            this._totalFuel = reader.Read4ByteInteger();
            _totalFuelIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add( new EngineInfo( "TotalFuel", "Total Fuel", _totalFuel.ToString() ) );

            _odometer = reader.Read4ByteInteger();


            /* ENGINE ERROR CODES - 4 bytes, any byte of 255 means no error code. */
            byte[] errorCode = reader.ReadBytes( 4 );
            _engineErrorCode = ReadErrorCode( errorCode );



            _vehicleSpeed = reader.Read2ByteInteger() / 256f;

            _lastOdometer = reader.Read4ByteInteger();

            _odometerIndexInEngineInfo = _engineInfo.Count;
            _engineInfo.Add( new EngineInfo( "Odometer", "Odometer", _odometer.ToString() ) );
            _engineInfo.Add( new EngineInfo( "VehicleSpeed", "Vehicle Speed", ( (int)_vehicleSpeed ).ToString() ) );
            _engineInfo.Add( new EngineInfo( "LastStatusReportOdometer", "Last Status Report Odometer", _lastOdometer.ToString() ) );

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            n_value = reader.ReadByte();

            /* G Force */
            _engineInfo.Add( new EngineInfo( "GForceSensor", "G Force Sensor", "" ) );
            n_value = reader.Read2ByteInteger();
            _engineInfo.Add( new EngineInfo( "AirTemp", "Air Temperature", n_value.ToString() ) );
            n_value = reader.Read2ByteInteger();
            // The low 16 bits of the reading are reinterpreted as a signed value and divided by
            // 100; GetBytes puts those bits first on a little-endian platform. A raw 0xFF9C
            // (65436) gives -1, and a raw 250 gives 2.5.
            f_value = System.BitConverter.ToInt16( System.BitConverter.GetBytes( n_value ), 0 ) / 100f;
            _engineInfo.Add( new EngineInfo( "AccX", "Acceleration X", f_value.ToString() ) );
            n_value = reader.Read2ByteInteger();
            f_value = System.BitConverter.ToInt16( System.BitConverter.GetBytes( n_value ), 0 ) / 100f;
            _engineInfo.Add( new EngineInfo( "AccY", "Acceleration Y", f_value.ToString() ) );
            n_value = reader.Read2ByteInteger();
            f_value = System.BitConverter.ToInt16( System.BitConverter.GetBytes( n_value ), 0 ) / 100f;
            _engineInfo.Add( new EngineInfo( "AccZ", "Acceleration Z", f_value.ToString() ) );

            if( _engineErrorCode != null && !_engineErrorCode.NoCode )
            {
                _engineInfo.Add( new EngineInfo( "EngineErrorCode", "Engine Error Code", string.Empty ) );
                _engineInfo.Add( new EngineInfo( "SuspectParameter", "Suspect Parameter", _engineErrorCode.SuspectParameter.ToString() ) );
                _engineInfo.Add( new EngineInfo( "FailureModeId", "Failure Mode Id", _engineErrorCode.FailureModeIdentifier.ToString() ) );
            }
            else
            {
                _engineInfo.Add( new EngineInfo( "EngineErrorCode", "Engine Error Code", "None" ) );     
            }
            
            /* GPS ODOMETER */
            if( _m16Major > 10 ||
                ( _m16Major == 10 && _m16Minor >= 27 ) )
            {
                // Firmware 10.27 or later (10.27 or 11.0, but not 10.26) carries this field. A raw
                // 36000 gives 36000 / 3600 * 1.852 = 18.52, listed as 18. If the payload ends
                // early the read throws before the index is set, so the failure is logged and the
                // GPS odometer stays 0 with no entry.
                try
                {
                    n_value = reader.Read4ByteInteger();
                    _gpsOdometer = ( (decimal)n_value / 3600 ) * 1.852m;
                    _gpsOdometerIndexInEngineInfo = _engineInfo.Count;
                    _engineInfo.Add( new EngineInfo( "GPSOdometer", "GPS Odometer", ( (int)_gpsOdometer ).ToString() ) );
                }
                catch( ByteStreamReaderException ex )
                {
                    _log.Debug("ParsingGPSOdometer " + ex.Message );
                    _gpsOdometer = 0;
                }
                catch( Exception ex )
                {
                    _log.Error( "ParsingGPSOdometer " + ex.Message );
                    _gpsOdometer = 0;
                }
            }
        }

        /// <summary>
        /// Returns null if any of the four bytes is 255. Otherwise the suspect parameter is bytes 0
        /// and 1 taken low byte first, the failure mode is the low 5 bits of byte 3, and byte 2 is
        /// ignored. For example, {0x34, 0x12, 0x00, 0x25} gives 0x1234 = 4660 and 0x25 &amp; 0x1F =
        /// 5.
        /// </summary>
        private ErrorCode ReadErrorCode( byte[] errorCode )
        {
            foreach( byte b in errorCode )
            {
                if( b == 255 )
                    return null;
            }

            ErrorCode retValue = new ErrorCode();
            int spn = 0;
            
            //SPN
            spn = errorCode[1];
            spn <<= 8;
            spn += errorCode[0];

            retValue.SuspectParameter = spn;

            //FMI
            retValue.FailureModeIdentifier = errorCode[3] & 0x1f;

            return retValue;
        }
    }

    /// <summary>
    /// Holds a decoded fault. NoCode is true only when both numbers are zero, which the parsers
    /// treat the same as no fault at all.
    /// </summary>
    public class ErrorCode
    {
        public int SuspectParameter;
        public int FailureModeIdentifier;

        public bool NoCode
        {
            get
            {
                if( SuspectParameter == 0 && FailureModeIdentifier == 0 )
                    return true;

                return false;
            }
        }
    }

    /// <summary>
    /// One reading: Name is the key, DisplayName the label, and Value the text set by the parsers
    /// and later rewritten in place. For example, ToString gives "Battery Voltage = 28".
    /// </summary>
    [DebuggerDisplay( "{DisplayName} = {Value}" )]
    public class EngineInfo
    {
        public string Name;
        public string DisplayName;
        public string Value;

        public EngineInfo(string name, string displayName, string value)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.Value = value;
        }

        public override string ToString()
        {
            return string.Format("{0} = {1}", DisplayName, Value);
        }
    }


    /// <summary>
    /// Passes 172 to the IDPGeneralPacket constructor and adds nothing else.
    /// </summary>
    public class IDPACKPacket : IDPGeneralPacket
    {
        public IDPACKPacket() : base(172) { }
    }
}
