/*
 * Pairs a relay with the driver platform as a binary sensor. Driver is the relay and Device the
 * SDK relay wrapper. Link, Update, onInitialize, onUpdate and deviceEvent go to Device.
 * Configuration applies run through applyPaired, and applyPage then applies the page with the
 * relay, shows the display and notifies onApplied, in that order.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Bridge;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Attribute;
using Crestron.DeviceDrivers.SDK.Binding;
using Crestron.DeviceDrivers.SDK.Constants;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.v2.Base;
using Crestron.DeviceDrivers.SDK.v2.Categories;
using Crestron.DeviceDrivers.SDK.v2.DeviceSupport;
using Crestron.DeviceDrivers.SDK.v2.Enum;
using Crestron.DeviceDrivers.SDK.v2.Feedback;
using Crestron.DeviceDrivers.SDK.v2.Help;
using Crestron.DeviceDrivers.SDK.v2.Matching.Textbox;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// SDK wrapper around SOLNOTECRelayDevice as a binary sensor
    /// </summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Underlying device
        /// </summary>
        private SOLNOTECRelayDevice Driver { get; set; }
        /// <summary>
        /// SDK-side relay wrapper that receives the forwarded calls.
        /// </summary>
        private Device.CPLLCSDKDeviceRelay Device { get; set; }
        /// <summary>
        /// Optional listener, called at the end of applyPage.
        /// </summary>
        public Action<CPLLCSDKPairedBinarySensor> onApplied;
        /// <summary>
        /// Read-only public access to the wrapped relay.
        /// </summary>
        public SOLNOTECRelayDevice Sensor { get => Driver; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice relay, bool testing = false)
            : base(owner, relay.ID)
        {
            establishPaired(relay, "CPLLCSDKPairedBinarySensor", testing, () => Device?.Dispose());
            Driver = relay;
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Sensor;
            Device = new Device.CPLLCSDKDeviceRelay(Base, Driver);
            useApply(ApplyConfigurationItems);
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"CPLLCSDKPairedBinarySensor: '{Driver.Name}'";
        }

        /// <summary>
        /// Update the underlying device
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedBinarySensor.updateDevice() '{Driver.Name}'");
            // The cast throws InvalidCastException if device is not a relay.
            Driver = (SOLNOTECRelayDevice)device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedBinarySensor.Link() '{Driver.Name}', testing = {isTesting}");
            // The name is refreshed from the current relay at each link.
            _name = Driver.Name;
            // Hooks are set before Device.Link so its output is captured.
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
            // applyPage runs as the callback after each applied page.
            return applyPaired(Driver, action, stepId, values, applyPage);
        }

        /// <summary>
        /// Call ourselves reserved due to Crestron extra data call
        /// </summary>
        public override void Update()
        {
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
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke($"CPLLCSDKPairedBinarySensor.alert('{Driver.Name}') '{name}'");
            // Returns false when Device is null or the event is not handled.
            return Device?.deviceEvent(name) == true;
        }

        /// <summary>
        /// Add replicated sensors if applicable
        /// </summary>
        private void applyPage()
        {
            // Unlike the appliance, this passes the relay and true to applyPage.
            applyPage(Device, Driver, true); 
            // The display is shown once the page is in place, before listeners are told.
            showDisplay();
            onApplied?.Invoke(this);
        }
    }
}
