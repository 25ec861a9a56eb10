/*
 * A button: a device whose presses the panel shows as an event.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Button device.
    /// </summary>
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }
}
