/*
 * Holds a GPS reading in memory: position, time, altitude, heading, satellite count, speed,
 * accuracy, provider and a fix flag. The type is not in the database's table list.
 */
using System;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Services;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class GpsLocation
    {
        public Double Latitude { get; set; }

        public Double Longitude { get; set; }

        public DateTime Time { get; set; }

        public double Altitude { get; set; }

        public Double Heading { get; set; }

        public Double SatelliteCount { get; set; }

        public float Speed { get; set; }

        public float SpeedAsKnots
        {
            // Speed multiplied by 1.943844492, so a Speed of 10 gives about 19.44.
            get { return Speed*(float) 1.943844492; }
        }

        public float SpeedAsKmh
        {
            // Speed multiplied by 3.6, so a Speed of 10 gives 36.
            get { return Speed*(float) 3.6; }
        }

        public float Accuracy { get; set; }

        public string Provider { get; set; }
        
        public bool Fix { get; set; }
    }
}
