/*
 * A light: on or off and, when dimmable, a level I. The commands keep the state here; a driver
 * overrides them to send it to the real light.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Light device.
    /// </summary>
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        /// <summary>True while the light is on</summary>
        public bool isOn { get; set; }
        /// <summary>True when the level can be set</summary>
        public bool isDimmable { get; set; }
        /// <summary>Level; 0 is off</summary>
        public int I { get; set; }

        /// <summary>
        /// Turn the light on.
        /// </summary>
        public virtual void setOn()
        {
            onConsole?.Invoke($"SOLNOTECLightDevice.setOn() '{Name}'");
            isOn = true;
        }

        /// <summary>
        /// Turn the light off.
        /// </summary>
        public virtual void setOff()
        {
            onConsole?.Invoke($"SOLNOTECLightDevice.setOff() '{Name}'");
            isOn = false;
        }

        /// <summary>
        /// Set the light to the level I.
        /// </summary>
        public virtual void setI()
        {
            onConsole?.Invoke($"SOLNOTECLightDevice.setI() '{Name}' = {I}");
            isOn = I > 0;
        }
    }
}
