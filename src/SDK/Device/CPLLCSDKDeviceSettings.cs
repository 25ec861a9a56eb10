/*
 * What a paired device offers on its setup page: the prompts shown, their defaults and what the
 * device supports. The paired device fills it in; wrappers read it back through assetId().
 */
namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Setup settings of a paired device.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        /// <summary>True when run by tests</summary>
        public bool isTesting;
        /// <summary>Translation id of the device's page</summary>
        public string ui = string.Empty;
        /// <summary>True for a device, not a group</summary>
        public bool isDevice;
        /// <summary>Kind of the device's list, and its close text</summary>
        public string coverType = string.Empty, textClose = string.Empty;
        /// <summary>Prompts shown on the setup page</summary>
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        /// <summary>Defaults of the prompts</summary>
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        /// <summary>Default automatic value</summary>
        public string defAuto = string.Empty;
        /// <summary>What the device supports</summary>
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
    }
}
