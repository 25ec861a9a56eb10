/*
 * The base of every driver device: identity, availability, polling settings and the console and
 * exception hooks. ToString shows the state that callers compare to spot a visible change.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base device.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>Unique id</summary>
        public string ID { get; set; } = string.Empty;
        /// <summary>Display name</summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>Manufacturer</summary>
        public string Manufacturer { get; set; } = string.Empty;
        /// <summary>Model</summary>
        public string Model { get; set; } = string.Empty;
        /// <summary>Serial number</summary>
        public string SerialNumber { get; set; } = string.Empty;
        /// <summary>Address, as the user sees it</summary>
        public string Address { get; set; } = string.Empty;
        /// <summary>Web page of the device or service</summary>
        public string URL { get; set; } = string.Empty;
        /// <summary>MAC address</summary>
        public string MAC { get; set; } = string.Empty;
        /// <summary>Firmware version</summary>
        public string FirmwareVersion { get; set; } = string.Empty;
        /// <summary>True while the device answers</summary>
        public bool isAvailable { get; set; }
        /// <summary>Time of the last reading</summary>
        public DateTime lastSeen { get; set; } = DateTime.MinValue;
        /// <summary>True once the device is set up</summary>
        public bool isInitialized { get; set; }
        /// <summary>True when the device is polled</summary>
        public bool hasPolling { get; set; }
        /// <summary>Polling interval in seconds</summary>
        public int pollingSeconds { get; set; }
        /// <summary>Shortest polling interval</summary>
        public int pollingMin { get; set; }
        /// <summary>Longest polling interval</summary>
        public int pollingMax { get; set; }

        /// <summary>Console trace</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Poll the device for its state.
        /// </summary>
        public virtual void pollingUpdate()
        {
            onConsole?.Invoke($"SOLNOTECBaseDevice.pollingUpdate() '{Name}'");
        }

        /// <summary>
        /// Display string
        /// </summary>
        public override string ToString()
        {
            return $"ID:{ID} Name:{Name} Model:{Model} Available:{isAvailable}";
        }
    }
}
