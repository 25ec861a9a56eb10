/*
 * A heating and cooling device: modes, smart modes, set point ranges and readings. The command
 * methods keep the requested state here; a driver overrides them to send it to the device.
 */
using System.Collections.Generic;
using SOLNOTEC.Support;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// HVAC device.
    /// </summary>
    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        /// <summary>Temperatures are in Celsius</summary>
        public bool isCentigrade { get; set; }
        /// <summary>The device has a set point</summary>
        public bool hasThermostat { get; set; }
        /// <summary>The device can be synced on request</summary>
        public bool hasSync { get; set; }
        /// <summary>One set point serves every mode</summary>
        public bool useSingleSetPoint { get; set; }
        /// <summary>The current temperature is measured</summary>
        public bool hasCurrentTemp { get; set; }
        /// <summary>Measured temperature</summary>
        public double currentTemp { get; set; }
        /// <summary>Humidity is measured</summary>
        public bool hasHumidity { get; set; }
        /// <summary>Relative humidity</summary>
        public double humidity { get; set; }
        /// <summary>True while the device runs</summary>
        public bool isOn { get; set; }
        /// <summary>Current mode display name</summary>
        public string currentMode { get; set; } = string.Empty;
        /// <summary>Current operating mode</summary>
        public string acMode { get; set; } = string.Empty;
        /// <summary>Current smart mode display name</summary>
        public string currentSmart { get; set; } = string.Empty;
        /// <summary>Mode display name to device value</summary>
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        /// <summary>Smart mode display name to device value</summary>
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();
        /// <summary>Heating set point</summary>
        public SOLNOTECRange heat { get; } = new SOLNOTECRange();
        /// <summary>Automatic set point</summary>
        public SOLNOTECRange auto { get; } = new SOLNOTECRange();

        /// <summary>
        /// Select a mode.
        /// </summary>
        public virtual void sendModeCommand(string mode)
        {
            onConsole?.Invoke($"CPLLCHVACDevice.sendModeCommand() '{Name}' {mode}");
            currentMode = mode;
            acMode = mode;
        }

        /// <summary>
        /// Select a smart mode.
        /// </summary>
        public virtual void sendSmartCommand(string command)
        {
            onConsole?.Invoke($"CPLLCHVACDevice.sendSmartCommand() '{Name}' {command}");
            currentSmart = command;
        }

        /// <summary>
        /// Set the heating set point.
        /// </summary>
        public virtual void setHeatTemp(double temp)
        {
            onConsole?.Invoke($"CPLLCHVACDevice.setHeatTemp() '{Name}' {temp}");
            heat.value = temp;
        }

        /// <summary>
        /// Set the automatic set point.
        /// </summary>
        public virtual void setAutoTemp(double temp)
        {
            onConsole?.Invoke($"CPLLCHVACDevice.setAutoTemp() '{Name}' {temp}");
            auto.value = temp;
        }

        /// <summary>
        /// Read the state from the device again.
        /// </summary>
        public virtual void sync()
        {
            onConsole?.Invoke($"CPLLCHVACDevice.sync() '{Name}'");
        }
    }
}
