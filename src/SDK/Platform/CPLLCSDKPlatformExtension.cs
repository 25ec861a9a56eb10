/*
 * The base of every paired device: the platform that owns it, the driver device it shows, its
 * panel category and names, and the hooks that a subclass overrides to link, update and show the
 * device. Console and exceptions go through the owning platform; Dispose releases the wrapper.
 * It is also the entity the host sees: the properties, events and definition changes that its
 * SDK wrapper shows, and the entry the host applies the device's configuration through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Base of a paired device.
    /// </summary>
    public class CPLLCSDKPlatformExtension : ICPLLCOwner, IDisposable
    {
        /// <summary>The platform that owns this paired device</summary>
        protected CPLLCSDKPlatform Owner { get; }
        /// <summary>Id of the driver device</summary>
        public string ID { get; }
        /// <summary>The driver device</summary>
        public SOLNOTECBaseDevice Device { get; set; }
        /// <summary>Panel category</summary>
        public DeviceUxCategory UxCategory { get; set; }
        /// <summary>True when run by tests</summary>
        public bool isTesting;
        /// <summary>Releases the SDK-side wrapper</summary>
        public Action disposeWrapper;
        /// <summary>Trace output, null when debugging is off</summary>
        public Action<string> onConsole;
        /// <summary>Module name, and the name shown</summary>
        protected string _module = "CPLLCSDKPlatformExtension", _name = string.Empty;
        /// <summary>Setup settings</summary>
        public CPLLCSDKDeviceSettings Settings { get; } = new CPLLCSDKDeviceSettings();
        /// <summary>Owner handed to the SDK wrapper</summary>
        public ICPLLCOwner Base { get; set; }
        /// <summary>The entity the host sees</summary>
        public ICPLLCOwner Entity { get; set; }
        /// <summary>Properties shown to the host</summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        /// <summary>Raised with the name of each event the host sees</summary>
        public event Action<string> EventRaised;
        /// <summary>Raised when the host must read the definition again</summary>
        public event Action DefinitionChanged;
        private Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            Owner = owner;
            ID = id;
        }

        /// <summary>
        /// Set up a paired device that is its own owner and entity, with its module name, testing
        /// flag and how its wrapper is released.
        /// </summary>
        protected void establishPaired(SOLNOTECBaseDevice device, string module, bool testing, Action dispose)
        {
            Device = device;
            Base = this;
            Entity = this;
            disposeWrapper = dispose;
            _module = module;
            isTesting = testing;
            Settings.isTesting = testing;
        }

        /// <summary>The name shown</summary>
        public string Name => _name;

        /// <summary>What the panel shows of the device</summary>
        public virtual string Display
        {
            get { lock (Properties) { return string.Join(", ", Properties.Select(p => $"{p.Key}={(p.Value is Array a ? string.Join("/", a.Cast<object>()) : p.Value)}")); } }
        }

        /// <summary>
        /// Show a property to the host.
        /// </summary>
        public void setProperty(string name, object value)
        {
            lock (Properties)
            {
                Properties[name] = value;
            }
        }

        /// <summary>
        /// Raise an event to the host.
        /// </summary>
        public void raiseEvent(string name)
        {
            onConsole?.Invoke($"{_module}.raiseEvent() '{_name}' '{name}'");
            EventRaised?.Invoke(name);
        }

        /// <summary>
        /// Tell the host that the definition changed.
        /// </summary>
        public void RaiseDefinitionChangedEvent()
        {
            onConsole?.Invoke($"{_module}.RaiseDefinitionChangedEvent() '{_name}'");
            DefinitionChanged?.Invoke();
        }

        /// <summary>
        /// Take the host's configuration through apply.
        /// </summary>
        public void useApply(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            _apply = apply;
        }

        /// <summary>
        /// Host entry: apply the device's configuration values, or run a step.
        /// </summary>
        public ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply?.Invoke(action, stepId, values) ?? new ConfigurationItemErrors();
        }

        /// <summary>
        /// The device's part of an apply.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(Device, action, stepId, values, null);
        }

        /// <summary>
        /// Apply a page of the device's configuration, then run afterPage; a failure is returned
        /// as an error on the device.
        /// </summary>
        protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values, Action afterPage)
        {
            onConsole?.Invoke($"{_module}.applyPaired({action}, '{stepId}') '{device?.Name}', {values?.Count ?? 0} values");
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            try
            {
                afterPage?.Invoke();
            }
            catch (Exception e)
            {
                onException($"{_module}.applyPaired()", e);
                errors[ID] = e.Message;
            }
            return errors;
        }

        /// <summary>
        /// Hand the wrapper the current driver device, if given, and show it at once when replicate.
        /// </summary>
        protected void applyPage(CPLLCSDKDevice wrapper, SOLNOTECBaseDevice device, bool replicate)
        {
            onConsole?.Invoke($"{_module}.applyPage() '{_name}', replicate = {replicate}");
            if (device != null)
            {
                wrapper.Driver = device;
            }
            if (replicate)
            {
                wrapper.updateUI();
            }
        }

        /// <summary>
        /// Show the device's tile on the panel.
        /// </summary>
        public void showDisplay()
        {
            onConsole?.Invoke($"{_module}.showDisplay() '{_name}': {Display}");
            setProperty("Shown", true);
        }

        /// <summary>
        /// Trace through this device's current output.
        /// </summary>
        public void toConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        /// <summary>
        /// Report an exception through the platform.
        /// </summary>
        public void onException(string where, Exception e)
        {
            Owner.onException($"{_module} '{_name}' {where}", e);
        }

        /// <summary>
        /// End the current step for the host.
        /// </summary>
        public void onEnd()
        {
            Owner.onEnd();
        }

        /// <summary>
        /// Take a newer instance of the driver device.
        /// </summary>
        public virtual void updateDevice(SOLNOTECBaseDevice device)
        {
            Device = device;
        }

        /// <summary>
        /// Link to the driver device.
        /// </summary>
        public virtual void Link()
        {
            _name = Device?.Name ?? string.Empty;
        }

        /// <summary>
        /// Refresh the device's data.
        /// </summary>
        public virtual void Update()
        {
            onConsole?.Invoke($"{_module}.Update() '{_name}'");
        }

        /// <summary>
        /// Run the device's trigger for a user.
        /// </summary>
        public virtual void Trigger(string user)
        {
            onConsole?.Invoke($"{_module}.Trigger() '{_name}', user = '{user}'");
        }

        /// <summary>
        /// Show the device when it is first linked.
        /// </summary>
        public virtual void onInitialize()
        {
        }

        /// <summary>
        /// Show the device's current state.
        /// </summary>
        public virtual void onUpdate()
        {
        }

        /// <summary>
        /// Release the wrapper.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke($"{_module}.Dispose() '{_name}'");
            disposeWrapper?.Invoke();
        }
    }
}
