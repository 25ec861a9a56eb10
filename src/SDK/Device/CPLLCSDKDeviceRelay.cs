/*
 * Shows a relay to the host as a binary sensor: its on state and availability, and the events the
 * application raises through deviceEvent.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK wrapper of a relay.
    /// </summary>
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay) : base(owner, relay)
        {
        }

        /// <summary>
        /// Show the relay's state.
        /// </summary>
        public override void updateUI()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.updateUI() '{Driver.Name}'");
            base.updateUI();
            entity().setProperty("State", ((SOLNOTECRelayDevice)Driver).isOn);
        }

        /// <summary>
        /// Raise a device event; true if raised.
        /// </summary>
        public bool deviceEvent(string name)
        {
            return raise(name);
        }
    }
}
