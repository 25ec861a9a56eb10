/*
 * Pairs a button with the driver platform as a sensor-category tile that can raise events. The
 * constructor wires the base identity, fills Settings to decide which setup prompts and defaults
 * appear, and then builds Wrapper and its attributes and properties, in that order. Later, Link,
 * onInitialize, onUpdate and Trigger go to Wrapper, configuration applies run through applyPaired,
 * and base disposal releases Wrapper through disposeWrapper.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Bridge;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Attribute;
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
    /// Paired-device wrapper for a single button.
    /// </summary>
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Underlying button
        /// </summary>
        private BaseClass.SOLNOTECButtonDevice Driver { get; set; }
        /// <summary>
        /// SDK-side button wrapper, created at the end of the constructor.
        /// </summary>
        private Device.CPLLCSDKDeviceButton Wrapper { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device"></param>
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, BaseClass.SOLNOTECButtonDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            // The inherited Device member is given the raw button, and Driver keeps a typed
            // reference to the same object.
            Device = device;
            Driver = device;
            // Base and Entity both point at this object, and Wrapper is built from Base below.
            Base = this;
            Entity = this;
            // Base disposal calls dispose, which releases Wrapper.
            disposeWrapper = dispose;
            _module = "CPLLCSDKPairedButton";
            isTesting = testing;
            Settings.isTesting = testing;
            // Buttons are shown in the sensor category.
            UxCategory = SOLNOTEC.SDK.Definitions.DeviceUxCategory.Sensor;
            Settings.ui = Translations.ui;
            Settings.isDevice = true;
            // A coverType that is already set is kept; otherwise Translations.ui is used, and
            // textClose copies whichever value results.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? Translations.ui : Settings.coverType;
            Settings.textClose = Settings.coverType;
            // Of the prompts, only the screen prompt is shown.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            // Defaults: click on, placed in a room, tile only, and no automatic value.
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "";
            // Actions, events, click and tile-only are supported, but a pin is not.
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;
            // Built last because it reads Base and Driver, which are set above.
            Wrapper = new Device.CPLLCSDKDeviceButton(Base, Driver);
            // Attributes are set up before properties, with ApplyConfigurationItems as their apply
            // handler.
            Wrapper.establishAttributes(ApplyConfigurationItems);
            Wrapper.establishProperties();
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"CPLLCSDKPairedButton: '{Driver.Name}'";
        }

        /// <summary>
        /// Update the underlying device
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButton.updateDevice() '{Driver.Name}'");
            // The cast throws InvalidCastException if device is not a button.
            Driver = (BaseClass.SOLNOTECButtonDevice)device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedButton.Link() '{Driver.Name}', testing = {isTesting}");
            _name = Driver.Name;
            // Hooks are set before Wrapper.Link so its output is captured.
            Wrapper.onConsole = toConsole;
            Wrapper.onException = onException;
            Wrapper.Link();
        }

        /// <summary>
        /// Trigger the button event.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButton.Trigger() '{Driver.Name}', user = '{user}'");
            // The user name is only logged; the event fires the same way for any caller.
            Wrapper.triggerEvent();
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
        /// Call device to update its UI at initialization time
        /// </summary>
        public override void onInitialize()
        {
            Wrapper.updateUIInitialize();
        }

        /// <summary>
        /// Call device to update its UI
        /// </summary>
        public override void onUpdate()
        {
            Wrapper.updateUI();
        }

        /// <summary>
        /// Device cleanup
        /// </summary>
        private void dispose()
        {
            // Safe to call when Wrapper was never created.
            Wrapper?.Dispose();
        }

        private void applyPage()
        {
            // Passes the button and false, and notifies no listener.
            applyPage(Wrapper, Driver, false);
        }
    }
}
