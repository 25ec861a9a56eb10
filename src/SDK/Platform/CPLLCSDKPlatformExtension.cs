/*
 * The base of every paired device: the platform that owns it, the driver device it shows, its
 * panel category and names, and the hooks that a subclass overrides to link, update and show the
 * device. Console and exceptions go through the owning platform; Dispose releases the wrapper.
 */
using System;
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

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            Owner = owner;
            ID = id;
        }

        /// <summary>The name shown</summary>
        public string Name => _name;

        /// <summary>What the panel shows of the device</summary>
        public virtual string Display => string.Empty;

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
