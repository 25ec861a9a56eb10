/*
 * An appliance (a fan, drapes, a light) known by its name; the SDK deduces what the panel offers
 * from that name.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Appliance device.
    /// </summary>
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
    }
}
