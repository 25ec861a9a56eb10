/*
 * The base of the SDK device wrappers: the paired device that owns the wrapper (owner(), entity(),
 * assetId()), the driver device it shows, and the hooks that show its state to the host. Events
 * reach the host only once the wrapper is linked.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Base of an SDK device wrapper.
    /// </summary>
    public class CPLLCSDKDevice : IDisposable
    {
        private readonly ICPLLCOwner _owner;
        /// <summary>Trace output</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;
        /// <summary>The driver device shown</summary>
        public SOLNOTECBaseDevice Driver { get; set; }
        /// <summary>True between Link and Dispose</summary>
        public bool isLinked { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            _owner = owner;
            Driver = device;
        }

        /// <summary>The paired device that owns this wrapper</summary>
        protected ICPLLCOwner owner() => _owner;
        /// <summary>The entity the host sees</summary>
        protected ICPLLCOwner entity() => _owner.Entity;
        /// <summary>The owner's setup settings</summary>
        protected CPLLCSDKDeviceSettings assetId() => _owner.Settings;

        /// <summary>
        /// Link to the host: events reach it from now on.
        /// </summary>
        public virtual void Link()
        {
            onConsole?.Invoke($"{GetType().Name}.Link() '{Driver?.Name}'");
            isLinked = true;
        }

        /// <summary>
        /// Refresh what the host sees from the driver device.
        /// </summary>
        public virtual void update()
        {
            updateUI();
        }

        /// <summary>
        /// Show the device's state to the host.
        /// </summary>
        public virtual void updateUI()
        {
            entity().setProperty("Available", Driver?.isAvailable == true);
        }

        /// <summary>
        /// Show the device's state when it is first linked.
        /// </summary>
        public virtual void updateUIInitialize()
        {
            updateUI();
        }

        /// <summary>
        /// Raise an event to the host; false before Link.
        /// </summary>
        protected bool raise(string name)
        {
            onConsole?.Invoke($"{GetType().Name}.raise() '{Driver?.Name}' '{name}', linked = {isLinked}");
            if (isLinked)
            {
                entity().raiseEvent(name);
            }
            return isLinked;
        }

        /// <summary>
        /// Unlink from the host.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke($"{GetType().Name}.Dispose() '{Driver?.Name}'");
            isLinked = false;
        }
    }
}
