/*
 * Turns bytes from a serial device into NMEA 0183 sentences and keeps one shared GPRMCPosition up
 * to date from them. The constructor hooks serialIO_rxHandler onto the ISerialIO. Each received
 * chunk is split into CR LF lines, and every non-empty line raises RawValue. Lines that pass the
 * checksum, '$' and sentence-type checks also raise NMEARawValue and are routed by their
 * five-letter tag: GPRMC fills time, coordinates, speed, heading, date, magnetic variation and
 * mode into the position, GPGGA updates only the satellite count, and GPZDA is only forwarded raw.
 * Exceptions thrown while handling received data are caught in serialIO_rxHandler and reported
 * through the Error event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelbeMex.Sys.IO.Serial;

namespace MelbeMex.Sys.GPS
{
    /// <summary>
    /// Defines methods required to implement a GPSModel component.
    /// </summary>
    public class GPSModel : IDisposable, IGPSRaw, IGPSProcessed
    {
        const int BUFFER_SIZE = 1024;
        private byte[] _buffer = new byte[BUFFER_SIZE];
        private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(GPSModel));

        private ISerialIO _serialIO;
        private GPRMCPosition _position = new GPRMCPosition();
        /// <summary>
        /// Three-letter sentence types accepted by IsValidNMEACommand; it compares characters 3 to
        /// 5 only, so the two-letter talker ID after the '$' is not checked there.
        /// </summary>
        private List<string> _validNMEA = PrepareNMEAStrings();
        private MelbeMex.Sys.IO.DataLineParser _lineParser;
        /// <summary>
        /// While false, IsValidNMEACommand requires a matching checksum before any other check;
        /// when true the checksum step is skipped.
        /// </summary>
        private bool _ignoreChecksum;

        /// <summary>
        /// Occurs when an error occurs.
        /// </summary>
        public event ErrorCallbackDelegate Error;

        /// <summary>
        /// A reference to the current GPS position.
        /// </summary>
        public GPRMCPosition Position
        {
            // Returns the same instance that parsing mutates in place and that GPRMCReceived and
            // ValidChanged pass out, so anyone holding it sees later sentences overwrite its
            // fields.
            get { return _position; }
        }

        /// <summary>
        /// Constructs a new instance of a GPS Receiver object.
        /// </summary>
        /// <param name="serialIO">An implementation of a ISerialIO. Data will be received at any baud rate.</param>
        public GPSModel(ISerialIO serialIO)
        {
			// Lines are delimited by the byte pair 13, 10 (CR LF). The parser is created before
			// the handlers are attached because serialIO_rxHandler uses it as soon as data
			// arrives.
			_lineParser = new MelbeMex.Sys.IO.DataLineParser(new byte[]{(byte)13, (byte)10 });
            _serialIO = serialIO;
            // Serial errors are forwarded as Error events tagged "SerialIOError"; received chunks
            // go to serialIO_rxHandler.
            _serialIO.ErrorHandler = new SerialIOErrorHandler(serialIO_ErrorHandler);
            _serialIO.RxHandler = new SerialIORxHandler(serialIO_rxHandler);
        }

        void serialIO_ErrorHandler(ISerialIO sender, Exception ex)
        {
            OnError("SerialIOError", ex);
        }

        /// <summary>
        /// Called with each chunk of bytes from the serial device. The parser yields complete
        /// lines, each decoded as ASCII, and empty lines are dropped before OnReceivedString. The
        /// try covers every parser and event handler below, including subscribers' code, so an
        /// exception stops the remaining lines yielded for this chunk and is reported as Error
        /// "GPSReadCallback".
        /// </summary>
        void serialIO_rxHandler(ISerialIO sender, byte[] data)
        {
            try
            {
                // Must search for positional data, in case device response is 
                // mode AT and GPS configured output 
				foreach (byte[] line in _lineParser.Parse(data))
				{
					String data2 = Encoding.ASCII.GetString(line, 0, line.Length );
					if (data2 != null && data2.Length > 0)
					{
						OnReceivedString(data2);
					}
				}
            }
            catch (Exception e)
            {
                OnError("GPSReadCallback", e);
            }
        }

        /// <summary>
        /// Occurs when raw data is received.
        /// </summary>
        public event GPSRawValueChanged RawValue;

        /// <summary>
        /// Occurs when a NMEA sentence is received.
        /// </summary>
        public event GPSRawValueChanged NMEARawValue;

        /// <summary>
        /// Occurs when a GPRMCPosition reading is received.
        /// </summary>
        public event GPSRawValueChanged GPRMCRawValue;

        /// <summary>
        /// Occurs when a Position Detail reading is received.
        /// </summary>
        public event GPSRawValueChanged GPGGARawValue;

        /// <summary>
        /// Occurs when a GPZDA reading is received.
        /// </summary>
        public event GPSRawValueChanged GPZDARawValue;

        /// <summary>
        /// Occurs when a valid GPRMC reading is received.
        /// </summary>
        public event GPSValueChanged GPRMCReceived;

        /// <summary>
        /// Occurs when the validity of the position information changes
        /// </summary>
        public event GPSValueChanged ValidChanged;


        /// <summary>
        /// Every non-empty line raises RawValue, even text that is not NMEA; only lines accepted by
        /// IsValidNMEACommand go further.
        /// </summary>
        private void OnReceivedString(string dataText)
        {
            if (RawValue != null)
            {
                RawValue(this, dataText);
            }

            if (IsValidNMEACommand(dataText))
            {
                OnNMEAStringReceived(dataText);
            }
        }

        private void OnNMEAStringReceived(string dataText)
        {
            if (NMEARawValue != null)
            {
                NMEARawValue(this, dataText);
            }

            // Characters 1 to 5 are the talker ID plus the sentence type, so only GP-prefixed
            // sentences are parsed further; for example "$GNRMC,..." passes IsValidNMEACommand
            // through its RMC type but matches no case here and raises only NMEARawValue.
            switch (dataText.Substring(1, 5))
            {
                case "GPZDA":
                    OnGPZDAReceived(dataText);
                    break;
                case "GPGGA":
                    OnGPGGAReceived(dataText);
                    break;
                case "GPRMC":
                    OnGPRMCReceived(dataText);
                    break;
            }
        }

        /// <summary>
        /// GPZDA is not parsed; it is only forwarded through GPZDARawValue.
        /// </summary>
        private void OnGPZDAReceived(string dataText)
        {
            if (GPZDARawValue != null)
            {
                GPZDARawValue(this, dataText);
            }
        }

        /// <summary>
        /// Field 7 of a GGA sentence, counting "$GPGGA" as field 0, is the number of satellites in
        /// use. An empty or non-numeric field makes Convert throw, which is swallowed, so the
        /// previous count stays. GPGGARawValue is raised after the update whether or not it
        /// succeeded.
        /// </summary>
        private void OnGPGGAReceived(string dataText)
        {
            string[] values = dataText.Split(',');
            if (values.Length > 7 && _position != null)
            {
                try
                {
                    _position._satelliteCount = Convert.ToUInt32(values[7]);
                }
                catch { }
            }

            if (GPGGARawValue != null)
            {
                GPGGARawValue(this, dataText);
            }
        }

        private string GetNextCommaValue(ref string nmeaData)
        {
            return GetNextSplitValue(ref nmeaData, ',');
        }

        /// <summary>
        /// Returns the text before the first splitChar and removes it, together with the separator,
        /// from nmeaData; for "$GPRMC,123519,A" with ',' it returns "$GPRMC" and leaves "123519,A".
        /// Without a separator the whole remainder is returned and nmeaData becomes empty. Reading
        /// past the last field therefore yields empty strings, which the On...Changed methods treat
        /// as no value.
        /// </summary>
        private string GetNextSplitValue(ref string nmeaData, char splitChar)
        {
            string value = null;
            int commaPos = nmeaData.IndexOf(splitChar);
            if (commaPos >= 0)
            {
                value = nmeaData.Substring(0, commaPos);
                nmeaData = nmeaData.Substring(commaPos + 1, nmeaData.Length - commaPos - 1);
            }
            else
            {
                value = nmeaData;
                nmeaData = string.Empty;
            }
            return value;
        }

        /// <summary>
        /// Parses and removes the last maxByteCount characters of text, or all of it when it is
        /// shorter. For "093015" with 2 it returns 15 and leaves "0930"; for "48" with 3 it returns
        /// 48 and leaves "". An empty text makes int.Parse throw, which every caller here catches.
        /// </summary>
        private int GetLastBytesAsInteger(ref string text, int maxByteCount)
        {
            int value = 0;
            if (text.Length < maxByteCount)
            {
                value = int.Parse(text);
                text = string.Empty;
            }
            else
            {
                string value2 = text;
                value = int.Parse(value2.Substring(value2.Length - maxByteCount, maxByteCount));
                text = text.Substring(0, text.Length - maxByteCount);
            }
            return value;
        }

        /// <summary>
        /// Parses hhmmss[.fff] into the position time, reading seconds, minutes and hours from the
        /// right of the part before the '.'. For "093015.25" it sets 9:30:15 with _millisecond 25,
        /// because the fraction digits are converted as an integer. The fields are assigned only
        /// after all parsing succeeded, so a failure returns false and leaves the whole previous
        /// time in place.
        /// </summary>
        private bool OnUTCTimeChanged(string utcValue)
        {
            bool changed = false;
            if (utcValue != null && utcValue.Length > 0)
            {
                try
                {
                    string seconds = GetNextSplitValue(ref utcValue, '.');
                    int millisecond = 0;
                    if (utcValue.Length > 0)
                    {
                        millisecond = Convert.ToInt32(utcValue);
                    }
                    int second = GetLastBytesAsInteger(ref seconds, 2);
                    int minute = GetLastBytesAsInteger(ref seconds, 2);
                    int hour = GetLastBytesAsInteger(ref seconds, 2);

                    _position._millisecond = millisecond;
                    _position._second = second;
                    _position._minute = minute;
                    _position._hour = hour;
                    changed = true;
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Sets _fix to 0 and raises ValidChanged only on a transition, so repeated void sentences
        /// stay silent; the other position fields keep their last valid values.
        /// </summary>
        private void OnGPRMCInvalid(string dataText)
        {
            if (_position._fix != 0)
            {
                _position._fix = 0; // Invalid
                if (ValidChanged != null)
                {
                    ValidChanged(this, _position);
                }
            }
        }

        /// <summary>
        /// Marks the fix valid and raises ValidChanged only when _fix was at or below zero, so a
        /// run of valid sentences raises it once.
        /// </summary>
        private void OnGPRMCValid(string dataText)
        {
            if (_position._fix <= 0)
            {
                _position._fix = 1;
                if (ValidChanged != null)
                {
                    ValidChanged(this, _position);
                }
            }
        }

        /// <summary>
        /// Splits an NMEA ddmm.mmmm or dddmm.mmmm value at the '.', turns the fractional minutes
        /// into seconds, then reads two minute digits and up to three degree digits from the right.
        /// For "4807.038" the seconds are 38 * 60 / 10^3 = 2.28, the minutes 7 and the degrees 48,
        /// so _degreesAndDecimalMinutes = 48 + 7/60 + 2.28/3600 ≈ 48.1173. The value written here
        /// carries no sign; OnCoordinateDirectionChanged, called next, applies it. Nothing is
        /// written unless degrees, minutes or seconds differ, and parse failures are swallowed with
        /// a false result.
        /// </summary>
        private bool OnCoordinateChanged(string coordinateValue, GPSAxis axis)
        {
            bool changed = false;
            if (coordinateValue != null && coordinateValue.Length > 0)
            {
                try
                {
                    string minuteText = GetNextSplitValue(ref coordinateValue, '.');
                    double seconds = 0.0;
                    if (coordinateValue != null && coordinateValue.Length > 0)
                    {
                        seconds = Convert.ToInt32(coordinateValue) * 60 / Math.Pow(10, coordinateValue.Length);
                    }
                    int minutes = GetLastBytesAsInteger(ref minuteText, 2);
                    int degrees = GetLastBytesAsInteger(ref minuteText, 3);
                    if (axis._degrees != degrees || axis._minutes != minutes || axis._seconds != seconds)
                    {
                        axis._degrees = degrees;
                        axis._minutes = minutes;
                        axis._seconds = seconds;
                        axis._degreesAndDecimalMinutes = (degrees + (minutes / 60.0) + (seconds / 3600.0));
                        changed = true;
                    }
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Sets the axis direction from N, S, E or W and makes the sign of
        /// _degreesAndDecimalMinutes match it: positive for North and East, negative for South and
        /// West. The sign is tested as well as the stored direction because OnCoordinateChanged
        /// rewrites the magnitude without a sign. For example, a new "3930.1732" after an earlier S
        /// stores about +39.5029, and the S case then negates it even though Direction is already
        /// South. Any other letter changes nothing.
        /// </summary>
        private bool OnCoordinateDirectionChanged(string coordinateValue, GPSAxis axis)
        {
            bool changed = false;
            if (coordinateValue != null && coordinateValue.Length > 0)
            {
                try
                {
                    switch (coordinateValue)
                    {
                        case "N":
                            if ((axis.Direction != GPSAxis.CardinalPoint.North || (axis._degreesAndDecimalMinutes < 0.0)))
                            {
                                axis._direction = GPSAxis.CardinalPoint.North;
                                if (axis._degreesAndDecimalMinutes < 0.0)
                                {
                                    axis._degreesAndDecimalMinutes = -axis._degreesAndDecimalMinutes;
                                }
                                changed = true;
                            }
                            break;

                        case "S":
                            if ((axis.Direction != GPSAxis.CardinalPoint.South || (axis._degreesAndDecimalMinutes > 0.0)))
                            {
                                axis._direction = GPSAxis.CardinalPoint.South;
                                if (axis._degreesAndDecimalMinutes > 0.0)
                                {
                                    axis._degreesAndDecimalMinutes = -axis._degreesAndDecimalMinutes;
                                }
                                changed = true;
                            }
                            break;

                        case "E":
                            if ((axis.Direction != GPSAxis.CardinalPoint.East || (axis._degreesAndDecimalMinutes < 0.0)))
                            {
                                axis._direction = GPSAxis.CardinalPoint.East;
                                if (axis._degreesAndDecimalMinutes < 0.0)
                                {
                                    axis._degreesAndDecimalMinutes = -axis._degreesAndDecimalMinutes;
                                }
                                changed = true;
                            }
                            break;

                        case "W":
                            if ((axis.Direction != GPSAxis.CardinalPoint.West || (axis._degreesAndDecimalMinutes > 0.0)))
                            {
                                axis._direction = GPSAxis.CardinalPoint.West;
                                if (axis._degreesAndDecimalMinutes > 0.0)
                                {
                                    axis._degreesAndDecimalMinutes = -axis.DegreesDecimalMinutes;
                                }
                                changed = true;
                            }
                            break;
                    }
                }
                catch { }
            }
            return changed;
        }

        /// <summary>
        /// Parses doubleText after replacing '.' with the current culture's currency decimal
        /// separator, since double.Parse reads the text in the current culture. It writes and
        /// returns true only when the number differs, and an empty field leaves value untouched.
        /// There is no try here, so a malformed number throws up to serialIO_rxHandler and the rest
        /// of that sentence is not processed.
        /// </summary>
        private bool OnDoubleChanged(string doubleText, ref Double value)
        {
            bool changed = false;
            if (doubleText != null && doubleText.Length > 0)
            {
                doubleText = doubleText.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                double newValue = double.Parse(doubleText);
                if (newValue != value)
                {
                    value = newValue;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Updates the position date from a date field.
        /// </summary>
        /// <param name="dateText">The date as DDMMYY or DDMMYYYY.</param>
        /// <returns>Returns true if the date changed.</returns>
        public bool OnDateChanged(string dateText)
        {
            // More than six characters are read as DDMMYYYY; otherwise the year has two digits and
            // is taken as 20YY, so "211005" gives day 21, month 10 and year 2005. Parse failures
            // are swallowed and return false, keeping the previous date.
            bool changed = false;
            if (dateText != null && dateText.Length > 0)
            {
                try
                {
                    int year = 0;
                    if (dateText.Length > 6) // DDMMYYYY
                    {
                        year = GetLastBytesAsInteger(ref dateText, 4);
                    }
                    else
                    {	// Gps returns two digits for the year.
                        year = 2000 + GetLastBytesAsInteger(ref dateText, 2);
                    }
                    int month = GetLastBytesAsInteger(ref dateText, 2);
                    int day = GetLastBytesAsInteger(ref dateText, 2);

                    if (_position.Year != year || _position.Month != month || _position.Day != day)
                    {
                        _position._year = year;
                        _position._month = month;
                        _position._day = day;
                        changed = true;
                    }
                }
                catch { }
            }

            return changed;
        }

        /// <summary>
        /// Anything other than "E" (case-insensitive), such as "W" or an unexpected letter, is
        /// stored as West; an empty field changes nothing.
        /// </summary>
        private bool OnMagVariationDirectionChanged(string variationText)
        {
            bool changed = false;
            if (variationText != null && variationText.Length > 0)
            {
                GPSAxis.CardinalPoint direction = GPSAxis.CardinalPoint.West; // This is the default
                if (string.Compare(variationText, "E", true) == 0)
                {
                    direction = GPSAxis.CardinalPoint.East;
                }
                if (_position._magneticVariationDirection != direction)
                {
                    _position._magneticVariationDirection = direction;
                    changed = true;
                }
            }
            return changed;
        }

        private void OnModeIndicatorChanged(string modeIndicator)
        {
            // The mode is reset to Unknown first, so an empty or unrecognised letter leaves
            // Unknown rather than the previous mode.
            _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.Unknown;
            if (modeIndicator != null && modeIndicator.Length > 0)
            {
                try
                {
                    switch (modeIndicator)
                    {
                        case "A":
                            _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.Autonomous;
                            break;
                        case "D":
                            _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.Differential;
                            break;
                        case "E":
                            _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.Estimated;
                            break;
                        case "N":
                            _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.DataNotValid;
                            break;
                        default:
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Fields are consumed left to right in GPRMC order: tag, UTC time, status, latitude, N/S,
        /// longitude, E/W, speed in knots, course, date, magnetic variation, its direction, and an
        /// optional mode indicator before the '*'. Only status "A" updates the position; any other
        /// status just clears the fix. GPRMCReceived is raised in both cases with the shared
        /// position.
        /// </summary>
        private void OnGPRMCReceived(string dataText)
        {
            if (GPRMCRawValue != null)
            {
                GPRMCRawValue(this, dataText);
            }

            string nmeaData = dataText;
            string tag = GetNextCommaValue(ref nmeaData);
            string utc = GetNextCommaValue(ref nmeaData);
            string valid = GetNextCommaValue(ref nmeaData);
            if (valid != "A")
            {
                OnGPRMCInvalid(dataText);
            }
            else
            {
                OnUTCTimeChanged(utc);
                OnCoordinateChanged(GetNextCommaValue(ref nmeaData), _position._latitude);
                OnCoordinateDirectionChanged(GetNextCommaValue(ref nmeaData), _position._latitude);
                OnCoordinateChanged(GetNextCommaValue(ref nmeaData), _position._longitude);
                OnCoordinateDirectionChanged(GetNextCommaValue(ref nmeaData), _position._longitude);
                // Km/h is recomputed only when the knot value changed; 10 knots gives 18.52 km/h.
                if( OnDoubleChanged(GetNextCommaValue(ref nmeaData), ref _position._speedAsKnots ))
                {
                    _position._speedAsKmh = _position.SpeedAsKnots * 1.852;     // 1 nm = 1.852 km
                }
                OnDoubleChanged(GetNextCommaValue(ref nmeaData), ref _position._heading);
                OnDateChanged(GetNextCommaValue(ref nmeaData));
                OnDoubleChanged(GetNextCommaValue(ref nmeaData), ref _position._magneticVariation);
                // The variation direction ends at the next ',' when a mode indicator follows, or
                // at the '*' in shorter sentences, so for "E*58" it is "E". If neither character
                // is found, Substring throws and the exception reaches serialIO_rxHandler, so
                // OnGPRMCValid and GPRMCReceived are not reached for that line.
                int mvdStart = nmeaData.IndexOf(",");
                if (mvdStart < 0) mvdStart = nmeaData.IndexOf("*");
                OnMagVariationDirectionChanged(nmeaData.Substring(0, mvdStart));
                nmeaData = nmeaData.Substring(mvdStart + 1);

                // After the direction is removed, a remainder of "A*" plus the checksum yields
                // mode "A", cut at the '*'. In a sentence without a mode field the remainder is
                // only the checksum digits, which contain neither character, so the mode becomes
                // Unknown.
                int newMidStart = nmeaData.IndexOf(",");
                if (newMidStart < 0) newMidStart = nmeaData.IndexOf("*");
                if (newMidStart < 0)
                {
                    _position._modeIndicator = GPRMCPosition.ModeIndicatorTypes.Unknown;
                }
                else
                {
                    OnModeIndicatorChanged(nmeaData.Substring(0, newMidStart));	// E.g. A change between A and DGPS occurs when the amount of SV's reaches 4.
                }

                OnGPRMCValid(dataText);	// Wait until all data has been processed before sending ValidCallback.
            }

            if (GPRMCReceived != null)
            {
                GPRMCReceived(this, _position);
            }
        }

        /// <summary>
        /// Called prior to raising an Error event.
        /// </summary>
        /// <param name="message">The method name where the error occurred.</param>
        /// <param name="ex">The exception that occurred.</param>
        private void OnError(string message, Exception ex)
        {
            // message is the tag chosen by the caller, which in this class is "SerialIOError" or
            // "GPSReadCallback".
            if (Error != null)
            {
                Error(this, message, ex);
            }
        }

        /// <summary>
        /// Builds the sentence types accepted by IsValidNMEACommand. Only RMC, GGA and ZDA have
        /// handlers in OnNMEAStringReceived; the other types are forwarded through RawValue and
        /// NMEARawValue only.
        /// </summary>
        private static List<string> PrepareNMEAStrings()
        {
            List<string> validNMEA = new List<string>();

            validNMEA.Add("GLL");
            validNMEA.Add("GGA");
            validNMEA.Add("VTG");
            validNMEA.Add("RMC");
            validNMEA.Add("GSA");
            validNMEA.Add("GSV");
            validNMEA.Add("ZDA");
            validNMEA.Add("MSS");
            validNMEA.Add("AAM");
            validNMEA.Add("RMB");
            validNMEA.Add("BWC");

            return validNMEA;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure: the checksum (unless
        /// _ignoreChecksum), the leading '$', then the three-letter type at index 3. A line shorter
        /// than six characters that gets past the first two checks makes Substring throw, which
        /// serialIO_rxHandler catches.
        /// </summary>
        private bool IsValidNMEACommand(string NMEAString)
        {
            bool isValidNMEA = true;

            if (!_ignoreChecksum)
            {
                isValidNMEA = ValidateCheckSum(NMEAString);
            }
            if (isValidNMEA)
            {
                isValidNMEA = (NMEAString.Substring(0, 1) == "$");
            }
            if (isValidNMEA)
            {
                string commandPrefix = NMEAString.Substring(3, 3);
                isValidNMEA = _validNMEA.IndexOf(commandPrefix) >= 0;
            }
            return isValidNMEA;
        }

        /// <summary>
        /// Given an NMEA string, calculate the check sum pass back the result.
        /// </summary>
        /// <param name="NMEAString">A string containing the NMEA sentence.</param>
        /// <returns>Returns the calculated checksum. Returns false if the checksum is not correct.</returns>
        public static bool ValidateCheckSum(string NMEAString)
        {
            try
            {
                // The NMEA String will be $GPRMC,170451,V,3930.1732,S,17407.0967,E,,,211005,11.8,E*58
                // So we must extract the string between the $, and * not included in this string, and the
                // final check two body (* 58 bytes). Then ox 58 to an int.

                int pgmChar = NMEAString.IndexOf("*");
                // Everything after the star is read as hexadecimal, and Convert.ToInt32 with base
                // 16 accepts the added 0x prefix, so trailing characters such as a space or
                // nothing at all make the parse throw and the result false. The part before the
                // star, including the '$', goes to CalculateNMEACheckSum, which skips index 0. A
                // null string also ends in the catch.
                if (pgmChar >= 0)
                {
                    // Two bytes following *
                    string nmeaCheckSum = NMEAString.Substring(pgmChar + 1, NMEAString.Length - pgmChar - 1);

                    return (CalculateNMEACheckSum(NMEAString.Substring(0, pgmChar)) == Convert.ToInt32("0x" + nmeaCheckSum, 16));
                }

                // No _log entry, because this routine could be used to search valid NMEA sentences 
                // from an stream of NMEA sentences, which may, or may not be corrupted.

                return false;
            }
            catch
            {
                // No _log entry, because this routine could be used to search valid NMEA sentences 
                // from an stream of NMEA sentences, which may, or may not be corrupted.

                return false;
            }
        }

        /// <summary>
        /// Given an NMEA string, calculate the check sum pass back the result.
        /// </summary>
        /// <param name="NMEAString">A string containing the NMEA sentence starting with a $ (excluded from checksum calculation) and terminating with an *.</param>
        /// <returns>Returns the calculated checksum.</returns>
        public static int CalculateNMEACheckSum(string NMEAString)
        {
            if (NMEAString == null)
            {
                return 0;
            }

            // XORs the character codes from index 1 up to the first '*' or the end, so index 0,
            // the '$', is never included; for "$AB" the result is 0x41 ^ 0x42 = 0x03. A string
            // shorter than two characters makes NMEAString[1] throw.
            int calculatedCheckSum = Convert.ToInt32(NMEAString[1]);
            for (int index = 2; index < NMEAString.Length; index++)
            {
                if (NMEAString[index] == '*')
                {
                    // Check sum doesn't contain star * or $
                    return calculatedCheckSum;
                }

                calculatedCheckSum ^= Convert.ToInt32(NMEAString[index]);
            }

            return calculatedCheckSum;
        }

        /// <summary>
        /// Releases the serial IO.
        /// </summary>
        public void Dispose()
        {
            // Disposes the ISerialIO passed to the constructor, so this object owns it; the
            // handlers set on it are not removed here.
            if (_serialIO != null)
            {
                _serialIO.Dispose();
            }
        }
    }
}
