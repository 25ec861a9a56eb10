/*
 * The panel category that a paired device is shown in.
 */
namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Panel category of a paired device.
    /// </summary>
    public enum DeviceUxCategory
    {
        /// <summary>Readings, events and buttons</summary>
        Sensor,
        /// <summary>A room's climate control</summary>
        Thermostat,
    }
}
