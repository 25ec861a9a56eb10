/*
 * A device that reports readings: temperature, humidity, pressure and air quality.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Air quality readings of a sensor.
    /// </summary>
    public class SOLNOTECAirQuality
    {
        /// <summary>True when CO2 is measured</summary>
        public bool hasCarbonDioxide { get; set; }
        /// <summary>CO2 in ppm</summary>
        public long carbonDioxide { get; set; }
    }

    /// <summary>
    /// Sensor device.
    /// </summary>
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        /// <summary>Temperature is in Celsius</summary>
        public bool isCelsius { get; set; }
        /// <summary>Units of pressure</summary>
        public string pressureUnits { get; set; } = string.Empty;
        /// <summary>The sensor takes no commands</summary>
        public bool isReadOnly { get; set; }
        /// <summary>Temperature is measured</summary>
        public bool hasTemperature { get; set; }
        /// <summary>Humidity is measured</summary>
        public bool hasHumidity { get; set; }
        /// <summary>Pressure is measured</summary>
        public bool hasPressure { get; set; }
        /// <summary>Temperature</summary>
        public double temperature { get; set; }
        /// <summary>Relative humidity in percent</summary>
        public long humidity { get; set; }
        /// <summary>Pressure</summary>
        public double pressure { get; set; }
        /// <summary>Air quality readings</summary>
        public SOLNOTECAirQuality airQuality { get; } = new SOLNOTECAirQuality();
    }
}
