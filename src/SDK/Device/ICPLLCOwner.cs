/*
 * What an SDK device wrapper knows of the paired device that owns it: its name, its settings, the
 * entity the host sees, and how the wrapper shows properties, raises events and takes the host's
 * configuration through it.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Owner of an SDK device wrapper; every paired device is one.
    /// </summary>
    public interface ICPLLCOwner
    {
        /// <summary>The name shown</summary>
        string Name { get; }
        /// <summary>Setup settings</summary>
        CPLLCSDKDeviceSettings Settings { get; }
        /// <summary>The entity the host sees</summary>
        ICPLLCOwner Entity { get; }
        /// <summary>Show a property to the host</summary>
        void setProperty(string name, object value);
        /// <summary>Raise an event to the host</summary>
        void raiseEvent(string name);
        /// <summary>Take the host's configuration through apply</summary>
        void useApply(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply);
        /// <summary>Tell the host that the definition changed</summary>
        void RaiseDefinitionChangedEvent();
    }
}
