/*
 * The base of a platform driver that Crestron Home loads. The subclass declares its configuration
 * between beginPlatform and endPlatform and registers an apply handler with useApply. The host
 * applies values and steps through ApplyConfiguration, which clears the invalid options, stores the
 * values in Config and runs the handler. Paired devices are kept one per driver device, linked when
 * established and brought up to date by onUpdate; onEnd tells the host that a step has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Base of a platform driver.
    /// </summary>
    public class CPLLCSDKPlatform : IDisposable
    {
        /// <summary>Step id of the link step</summary>
        public const string LinkStep = "Link";
        /// <summary>Trace output, null when debugging is off</summary>
        public Action<string> onConsole;
        /// <summary>True when run by tests</summary>
        public bool testing;
        /// <summary>Configuration items, values and saved values</summary>
        public CPLLCSDKPlatformConfig Config { get; } = new CPLLCSDKPlatformConfig();
        /// <summary>The host's controller that keeps saved values</summary>
        public DataDrivenConfigurationController ConfigurationController { get; } = new DataDrivenConfigurationController();
        /// <summary>Item → message of the options found invalid since the last apply</summary>
        public Dictionary<string, string> InvalidOptions { get; } = new Dictionary<string, string>();
        /// <summary>Key of the last link started</summary>
        public string linkedKey { get; private set; } = string.Empty;
        /// <summary>Raised when a step ends</summary>
        public event Action StepCompleted;
        /// <summary>Identity shared by the platform's devices</summary>
        public SOLNOTECBaseDevice Common { get; }
        /// <summary>Module and driver names</summary>
        protected readonly string _module, _name;
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> _paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
        private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> _apply;
        private bool _hasLinkStep;

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice common, string module, string name)
        {
            Common = common;
            _module = module;
            _name = name;
        }

        /// <summary>
        /// The paired devices, in the order they were established.
        /// </summary>
        public List<CPLLCSDKPlatformExtension> PairedDevices
        {
            get { lock (_paired) { return _paired.Values.ToList(); } }
        }

        /// <summary>
        /// Host entry: apply configuration values, or run a step.
        /// </summary>
        public ConfigurationItemErrors ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module}.ApplyConfiguration({action}, '{stepId}')");
            lock (InvalidOptions)
            {
                InvalidOptions.Clear();
            }
            foreach (KeyValuePair<string, DriverEntityValue?> pair in values ?? new Dictionary<string, DriverEntityValue?>())
            {
                Config.setValue(pair.Key, pair.Value?.Value);
            }
            _apply?.Invoke(action, stepId);
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            lock (InvalidOptions)
            {
                foreach (KeyValuePair<string, string> pair in InvalidOptions)
                {
                    errors[pair.Key] = pair.Value;
                }
            }
            return errors;
        }

        /// <summary>
        /// Host entry: turn tracing on (with the host's output) or off.
        /// </summary>
        public void setDebug(Action<string> console)
        {
            onConsole = console;
            handleDebug();
        }

        /// <summary>
        /// Hands the current trace output to the paired devices.
        /// </summary>
        protected virtual void handleDebug()
        {
            onConsole?.Invoke($"{_module}.handleDebug()");
            foreach (CPLLCSDKPlatformExtension paired in PairedDevices)
            {
                paired.onConsole = onConsole;
            }
        }

        /// <summary>
        /// Report an exception.
        /// </summary>
        public void onException(string where, Exception e)
        {
            onConsole?.Invoke($"{_name} exception in {where}: {e.Message}");
        }

        /// <summary>
        /// Report an error on the item that errorsOn names.
        /// </summary>
        public void onError(string message)
        {
            onConsole?.Invoke($"{_module}.onError('{message}')");
            if (Config.errorItem != string.Empty)
            {
                invalidOption(Config.errorItem, message);
            }
        }

        /// <summary>
        /// Bring the paired device of a driver device up to date.
        /// </summary>
        public void onUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{_module}.onUpdate('{device?.ID}')");
            CPLLCSDKPlatformExtension paired;
            lock (_paired)
            {
                if (device == null || !_paired.TryGetValue(device.ID, out paired))
                {
                    return;
                }
            }
            paired.updateDevice(device);
            paired.onUpdate();
        }

        /// <summary>
        /// End the current step for the host.
        /// </summary>
        public void onEnd()
        {
            onConsole?.Invoke($"{_module}.onEnd()");
            StepCompleted?.Invoke();
        }

        /// <summary>
        /// Start declaring the configuration.
        /// </summary>
        protected void beginPlatform(bool hasLinkStep)
        {
            onConsole?.Invoke($"{_module}.beginPlatform({hasLinkStep})");
            _hasLinkStep = hasLinkStep;
        }

        /// <summary>
        /// End declaring the configuration.
        /// </summary>
        protected void endPlatform()
        {
            onConsole?.Invoke($"{_module}.endPlatform() items: {string.Join(", ", Config.Items.Keys)}");
        }

        /// <summary>
        /// Register the handler run on each apply.
        /// </summary>
        protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply)
        {
            _apply = apply;
        }

        /// <summary>
        /// True for the link step of a platform that has one.
        /// </summary>
        protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            return _hasLinkStep && action == DataDrivenConfigurationController.ApplyConfigurationAction.ExecuteStep && stepId == LinkStep;
        }

        /// <summary>
        /// Record an invalid option for the host to show.
        /// </summary>
        public void invalidOption(string item, string message)
        {
            onConsole?.Invoke($"{_module}.invalidOption('{item}', '{message}')");
            lock (InvalidOptions)
            {
                InvalidOptions[item] = message;
            }
        }

        /// <summary>
        /// Remember the key and run the link off the caller's thread.
        /// </summary>
        protected void linkInBackground(string key, Action link)
        {
            onConsole?.Invoke($"{_module}.linkInBackground('{key}')");
            linkedKey = key;
            Task.Run(() =>
            {
                try
                {
                    link();
                }
                catch (Exception e)
                {
                    onException($"{_module}.linkInBackground()", e);
                }
            });
        }

        /// <summary>
        /// True when the device is already paired: it is then brought up to date instead.
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            bool paired;
            lock (_paired)
            {
                paired = _paired.ContainsKey(device.ID);
            }
            if (paired)
            {
                onUpdate(device);
            }
            return paired;
        }

        /// <summary>
        /// Keep one paired device per driver device, and link it.
        /// </summary>
        protected void establishPairedDevice(CPLLCSDKPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke($"{_module}.establishPairedDevice('{device.ID}', {category})");
            lock (_paired)
            {
                if (_paired.ContainsKey(device.ID))
                {
                    paired.Dispose();
                    return;
                }
                paired.UxCategory = category;
                paired.onConsole = onConsole;
                _paired[device.ID] = paired;
            }
            paired.Link();
            paired.onInitialize();
        }

        /// <summary>
        /// Dispose the paired devices.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke($"{_module}.Dispose()");
            List<CPLLCSDKPlatformExtension> paired = PairedDevices;
            lock (_paired)
            {
                _paired.Clear();
            }
            paired.ForEach(p => p.Dispose());
        }
    }
}
