/*
 * The base of a driver that talks to a service: its callbacks to the platform and its link state.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a service driver.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>Console trace</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;
        /// <summary>Error to show the user</summary>
        public Action<string> onError;
        /// <summary>The sign-in is no longer valid</summary>
        public Action onInvalidToken;
        /// <summary>A device was found</summary>
        public Action<SOLNOTECBaseDevice> onAdd;
        /// <summary>A device changed</summary>
        public Action<SOLNOTECBaseDevice> onUpdate;
        /// <summary>A link begins</summary>
        public Action onBegin;
        /// <summary>A link ended</summary>
        public Action onEnd;

        /// <summary>True while the service answers</summary>
        public bool isOnline { get; set; }
        /// <summary>True once linked</summary>
        public bool isLinked { get; set; }
        /// <summary>Polling interval in seconds</summary>
        public int pollingSeconds { get; set; }

        /// <summary>
        /// Release the driver.
        /// </summary>
        public virtual void Dispose()
        {
            onConsole?.Invoke("SOLNOTECBaseActions.Dispose()");
        }
    }
}
