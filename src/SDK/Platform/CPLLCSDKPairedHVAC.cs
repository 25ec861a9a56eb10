/*
 * Pairs a climate device (a heated room) with the driver platform as a thermostat. onUpdate copies
 * the device's mode, smart mode, set point, temperature, humidity and availability into what the
 * panel shows; the panel's mode, smart mode, set point and sync commands go to the device.
 */
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Paired-device wrapper for a climate device.
    /// </summary>
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Underlying climate device
        /// </summary>
        private CPLLCHVACDevice Driver { get; set; }
        /// <summary>Mode shown</summary>
        public string Mode { get; private set; } = string.Empty;
        /// <summary>Smart mode shown</summary>
        public string SmartMode { get; private set; } = string.Empty;
        /// <summary>Set point shown</summary>
        public double SetPoint { get; private set; }
        /// <summary>Temperature shown</summary>
        public double Temperature { get; private set; }
        /// <summary>Humidity shown</summary>
        public double Humidity { get; private set; }
        /// <summary>Availability shown</summary>
        public bool Available { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            Driver = device;
            _module = "CPLLCSDKPairedHVAC";
            isTesting = testing;
            UxCategory = DeviceUxCategory.Thermostat;
        }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            return $"CPLLCSDKPairedHVAC: '{Driver.Name}'";
        }

        /// <summary>What the panel shows</summary>
        public override string Display =>
            $"{Mode}, {SmartMode}, set {SetPoint}, {Temperature} °, {Humidity} %{(Available ? string.Empty : ", unavailable")}";

        /// <summary>The modes the panel offers</summary>
        public string[] Modes => Driver.modes.Keys.ToArray();
        /// <summary>The smart modes the panel offers</summary>
        public string[] SmartModes => Driver.smartModes.Keys.ToArray();

        /// <summary>
        /// Update the underlying device
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.updateDevice() '{Driver.Name}'");
            // The cast throws InvalidCastException if device is not a climate device.
            Driver = (CPLLCHVACDevice)device;
            Device = device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.Link() '{Driver.Name}', testing = {isTesting}");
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
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.onUpdate() '{Driver.Name}'");
            _name = Driver.Name;
            Mode = Driver.currentMode;
            SmartMode = Driver.currentSmart;
            // A single set point is held in the auto range.
            SetPoint = Driver.useSingleSetPoint ? Driver.auto.value : Driver.heat.value;
            Temperature = Driver.hasCurrentTemp ? Driver.currentTemp : 0;
            Humidity = Driver.hasHumidity ? Driver.humidity : 0;
            Available = Driver.isAvailable;
        }

        /// <summary>
        /// The panel's mode command
        /// </summary>
        public void sendModeCommand(string mode)
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.sendModeCommand() '{Driver.Name}' = {mode}");
            Driver.sendModeCommand(mode);
        }

        /// <summary>
        /// The panel's smart mode command
        /// </summary>
        public void sendSmartCommand(string smart)
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.sendSmartCommand() '{Driver.Name}' = {smart}");
            Driver.sendSmartCommand(smart);
        }

        /// <summary>
        /// The panel's set point
        /// </summary>
        public void setSetPoint(double temp)
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.setSetPoint() '{Driver.Name}' = {temp}");
            if (Driver.useSingleSetPoint)
            {
                Driver.setAutoTemp(temp);
            }
            else
            {
                Driver.setHeatTemp(temp);
            }
        }

        /// <summary>
        /// The panel's sync command
        /// </summary>
        public void sync()
        {
            onConsole?.Invoke($"CPLLCSDKPairedHVAC.sync() '{Driver.Name}'");
            if (Driver.hasSync)
            {
                Driver.sync();
            }
        }
    }
}
