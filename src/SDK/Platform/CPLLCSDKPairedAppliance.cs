/*
 * Pairs an appliance with the driver platform. Driver holds the appliance and Device the SDK-side
 * wrapper. Link, Update, onInitialize, onUpdate and alert are passed on to Device. Configuration
 * applies go through applyPaired with applyPage as the callback, and applyPage then tells any
 * onApplied listener. DeduceDefinitions maps a free-form appliance name to a translation id and
 * display name pair.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Paired-device wrapper for an appliance; lifecycle calls come from the platform base class.
    /// </summary>
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        // underlying device
        private BaseClass.SOLNOTECApplianceDevice Driver { get; set; }
        /// <summary>
        /// SDK-side appliance wrapper that receives every forwarded call.
        /// </summary>
        private Device.CPLLCSDKDeviceAppliance Device { get; set; }
        /// <summary>
        /// Optional listener, called after each applied configuration page.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        /// <summary>
        /// Constructor: what the panel offers is deduced from the appliance's name.
        /// </summary>
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, BaseClass.SOLNOTECApplianceDevice appliance, bool testing = false)
            : base(owner, appliance.ID)
        {
            establishPaired(appliance, "CPLLCSDKPairedAppliance", testing, () => Device?.Dispose());
            Driver = appliance;
            DeduceDefinitions(appliance.Name, out string translationId, out string displayName);
            Device = new CPLLCSDKDeviceAppliance(Base, Driver, translationId, displayName);
            useApply(ApplyConfigurationItems);
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"CPLLCSDKPairedAppliance: '{Driver.Name}'";
        }

        private static void DeduceDefinitions(string name, out string translationId, out string displayName)
        {
            // The name is matched case-insensitively with spaces removed, and null counts as
            // empty; for example, "Fan On Off" becomes "fanonoff".
            switch ((name ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty))
            {
                case "fanonoff":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceFanOnOff;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceFanOnOff;
                    return;
                case "drapesopenclose":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceDrapesOpenClose;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceDrapesOpenClose;
                    return;
                // Both word orders map to the open, close and stop variant.
                case "drapesopenstopclose":
                case "drapesstopopenclose":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceDrapesOpenCloseStop;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceDrapesOpenCloseStop;
                    return;
                case "lighton":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceLightOn;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceLightOn;
                    return;
                case "lightoff":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceLightOff;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceLightOff;
                    return;
                case "lightonoff":
                    translationId = CPLLCSDKDeviceAppliance.translateApplianceLightOnOff;
                    displayName = CPLLCSDKDeviceAppliance.displayNameApplianceLightOnOff;
                    return;
            }
            // Any name without a match, including empty, gets the default pair.
            translationId = CPLLCSDKDeviceAppliance.translateApplianceDefault;
            displayName = CPLLCSDKDeviceAppliance.displayNameApplianceDefault;
        }

        /// <summary>
        /// Update the underlying device
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedAppliance.updateDevice() '{Driver.Name}'");
            // The cast throws InvalidCastException if device is not an appliance.
            Driver = (BaseClass.SOLNOTECApplianceDevice)device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedAppliance.Link() '{Driver.Name}', testing = {isTesting}");
            // The name is copied from the current Driver at each link.
            _name = Driver.Name;
            // Console and exception hooks are set before Device.Link so output from linking is
            // routed here.
            Device.onConsole = toConsole;
            Device.onException = onException;
            Device.Link();
        }

        /// <summary>
        /// Implement pared device part of device configuration
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // applyPage is passed as the callback that runs when a page is applied.
            return applyPaired(Driver, action, stepId, values, applyPage);
        }

        /// <summary>
        /// Call ourselves reserved due to Crestron extra data call
        /// </summary>
        public override void Update()
        {
            // Forwards the data refresh to the device wrapper.
            Device.update();
        }

        /// <summary>
        /// Call device to update its UI at initialization time
        /// </summary>
        public override void onInitialize()
        {
            Device.updateUIInitialize();
        }

        /// <summary>
        /// Call device to update its UI
        /// </summary>
        public override void onUpdate()
        {
            Device.updateUI();
        }

        /// <summary>
        /// Allow application control of device event(s)
        /// </summary>
        /// <param name="name"></param>
        /// <returns>true if alerted</returns>
        public bool alert(string name)
        {
            onConsole?.Invoke($"CPLLCSDKPairedAppliance.alert('{Driver.Name}') '{name}'");
            // Returns the wrapper's own result.
            return Device.alert(name);
        }

        /// <summary>
        /// Add replicated sensors if applicable
        /// </summary>
        private void applyPage()
        {
            // No driver is passed, unlike the binary sensor, and the third argument is false.
            applyPage(Device, null, false);
            // Notifies the listener only after the page is applied.
            onApplied?.Invoke(this);
        }
    }
}
