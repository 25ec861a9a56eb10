/*
 * Pairs a sensor device (an air monitor) with the driver platform. onUpdate copies the device's
 * temperature, humidity, pressure, CO2 and availability into what the panel shows.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Paired-device wrapper for a sensor device.
    /// </summary>
    public class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Underlying sensor
        /// </summary>
        private SOLNOTECSensorDevice Driver { get; set; }
        /// <summary>Temperature shown</summary>
        public double Temperature { get; private set; }
        /// <summary>Humidity shown</summary>
        public long Humidity { get; private set; }
        /// <summary>Pressure shown</summary>
        public double Pressure { get; private set; }
        /// <summary>CO2 shown</summary>
        public long CarbonDioxide { get; private set; }
        /// <summary>Availability shown</summary>
        public bool Available { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            Driver = device;
            _module = "CPLLCSDKPairedSensor";
            isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            return $"CPLLCSDKPairedSensor: '{Driver.Name}'";
        }

        /// <summary>What the panel shows</summary>
        public override string Display =>
            $"{Temperature} °, {Humidity} %, {Pressure} {Driver.pressureUnits}, CO2 {CarbonDioxide} ppm{(Available ? string.Empty : ", unavailable")}";

        /// <summary>
        /// Update the underlying device
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedSensor.updateDevice() '{Driver.Name}'");
            // The cast throws InvalidCastException if device is not a sensor.
            Driver = (SOLNOTECSensorDevice)device;
            Device = device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedSensor.Link() '{Driver.Name}', testing = {isTesting}");
            _name = Driver.Name;
        }

        /// <summary>
        /// Show the device at initialization time
        /// </summary>
        public override void onInitialize()
        {
            onUpdate();
        }

        /// <summary>
        /// Show the device's current state
        /// </summary>
        public override void onUpdate()
        {
            onConsole?.Invoke($"CPLLCSDKPairedSensor.onUpdate() '{Driver.Name}'");
            _name = Driver.Name;
            Temperature = Driver.hasTemperature ? Driver.temperature : 0;
            Humidity = Driver.hasHumidity ? Driver.humidity : 0;
            Pressure = Driver.hasPressure ? Driver.pressure : 0;
            CarbonDioxide = Driver.airQuality.hasCarbonDioxide ? Driver.airQuality.carbonDioxide : 0;
            Available = Driver.isAvailable;
        }
    }
}
