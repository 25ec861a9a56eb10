/*
 * What the cloud driver needs of each device it mirrors: its id, the device itself and its owner.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A device mirrored from the Netatmo cloud.
    /// </summary>
    public interface INetatmoDevice
    {
        /// <summary>Unique id</summary>
        string ID { get; }
        /// <summary>The device as a base device</summary>
        SOLNOTECBaseDevice asBase { get; }
        /// <summary>The owning cloud object</summary>
        SOLNOTECNetatmo owner { get; set; }
    }

    /// <summary>
    /// How an api call ended.
    /// </summary>
    public enum NetatmoCall { ok, refused, noAnswer, limited, scope, signedOut, failed }

    /// <summary>
    /// Names shared by the Netatmo devices.
    /// </summary>
    public static class NetatmoNames
    {
        /// <summary>Separator between home id and room id in a room's device ID</summary>
        public const string sep = "/";
    }
}
