/*
 * A relay: on or off. setOn and setOff keep the state here; a driver overrides them to switch the
 * real relay.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Relay device.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        /// <summary>True while the relay is on</summary>
        public bool isOn { get; set; }

        /// <summary>
        /// Switch the relay on.
        /// </summary>
        public virtual void setOn()
        {
            onConsole?.Invoke($"SOLNOTECRelayDevice.setOn() '{Name}'");
            isOn = true;
        }

        /// <summary>
        /// Switch the relay off.
        /// </summary>
        public virtual void setOff()
        {
            onConsole?.Invoke($"SOLNOTECRelayDevice.setOff() '{Name}'");
            isOn = false;
        }
    }
}
