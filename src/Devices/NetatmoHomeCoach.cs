/*
 * Represents one indoor air-quality monitor as a read-only sensor device. The constructor fixes
 * its identity and capabilities. apply copies the name, firmware, reachability and latest readings
 * from a station payload. Most fields the payload lacks keep their previous values, while a
 * missing reachable flag counts as available.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Netatmo indoor air-quality monitor - observe only (temperature, humidity,
    /// pressure, CO2). The device is read-only.
    /// </summary>
    public class NetatmoHomeCoach : SOLNOTECSensorDevice, INetatmoDevice
    {
        private SOLNOTECNetatmo netatmo;

        public NetatmoHomeCoach(string id)
        {
            ID = id;
            SerialNumber = id;
            // The MAC is the ID with the "06:00:00:" prefix removed and then upper-cased, so an ID
            // without that prefix is only upper-cased.
            MAC = id.Replace("06:00:00:", string.Empty).ToUpperInvariant();
            Name = "Clickboard";
            Manufacturer = "Netatmo";
            Model = "HealthyHome(Healthy Home Coach)";
            isCelsius = true;
            pressureUnits = "mbar";
            isReadOnly = true;
            hasTemperature = true;
            hasHumidity = true;
            hasPressure = true;
            airQuality.hasCarbonDioxide = true;
        }


        /// <summary>Interface accessor for INetatmoDevice</summary>
        public SOLNOTECBaseDevice asBase { get { return this; } }
        /// <summary>The owning cloud object</summary>
        public SOLNOTECNetatmo owner { get { return netatmo; } set { netatmo = value; } }

        /// <summary>Full display string for logging and snapshots</summary>
        public override string ToString()
        {
            return string.Format("ID:{0} Name:{1} Temperature:{2} Humidity:{3} Pressure:{4} CO2:{5} Available:{6} LastSeen:{7}",
                ID, Name, temperature, humidity, pressure, airQuality.carbonDioxide, isAvailable, lastSeen.Ticks);
        }

        /// <summary>
        /// Hydrate from a station payload. Observe-only - there is no command path here.
        /// </summary>
        public void apply(JObject d, string unused = null)
        {
            onConsole?.Invoke("Clickboard " + Name + " apply");
            // The station name is preferred over the generic name, and an empty result keeps the
            // current Name rather than blanking it.
            string n = NetatmoJson.text(d["station_name"]);
            if (n == string.Empty) n = NetatmoJson.text(d["name"]);
            if (n != string.Empty) Name = n;
            string f = NetatmoJson.text(d["firmware_version"]);
            if (f != string.Empty) FirmwareVersion = f;

            // A missing or unparseable reachable flag counts as reachable; only an explicit false
            // marks the device unavailable.
            bool? reachable = NetatmoJson.flag(d["reachable"]);
            isAvailable = !reachable.HasValue || reachable.Value;

            // Without a dashboard_data object, the readings and lastSeen keep their previous
            // values.
            JObject r = NetatmoJson.obj(d["dashboard_data"]);
            if (r == null) return;
            double? t = NetatmoJson.number(r["Temperature"]);
            double? h = NetatmoJson.number(r["Humidity"]);
            double? p = NetatmoJson.number(r["Pressure"]);
            double? c = NetatmoJson.number(r["CO2"]);
            if (t.HasValue) temperature = t.Value;
            // Humidity is clamped to 0..100 and then rounded with the default midpoint-to-even
            // rule, so 101.6 becomes 100 and 55.5 becomes 56.
            if (h.HasValue) humidity = (long)Math.Round(Math.Max(0, Math.Min(100, h.Value)));
            if (p.HasValue) pressure = p.Value;
            // CO2 is floored at zero but has no upper bound; 412.5 rounds to 412.
            if (c.HasValue) airQuality.carbonDioxide = (long)Math.Round(Math.Max(0, c.Value));

            // time returns DateTime.MinValue for a missing or non-positive timestamp, and this
            // check keeps such a value from overwriting lastSeen.
            DateTime ts = NetatmoJson.time(r["time_utc"]);
            if (ts > DateTime.MinValue) lastSeen = ts;
        }

    }
}
