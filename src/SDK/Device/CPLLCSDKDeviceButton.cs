/*
 * Shows a button to the host: its configuration goes to the apply handler given to
 * establishAttributes, it defines one event named after the button, and triggerEvent raises it.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK wrapper of a button.
    /// </summary>
    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice button) : base(owner, button)
        {
        }

        /// <summary>
        /// Take the host's configuration through apply.
        /// </summary>
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishAttributes() '{Driver.Name}'");
            entity().useApply(apply);
        }

        /// <summary>
        /// Define the button's event.
        /// </summary>
        public void establishProperties()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishProperties() '{Driver.Name}'");
            entity().setProperty("Events", new[] { Driver.Name });
        }

        /// <summary>
        /// Raise the button's event.
        /// </summary>
        public void triggerEvent()
        {
            raise(Driver.Name);
        }
    }
}
