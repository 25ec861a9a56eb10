/*
 * Shows an appliance to the host by the translation id and display name deduced from its name, and
 * raises the alerts the application asks for.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK wrapper of an appliance.
    /// </summary>
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        /// <summary>Translation ids and display names of the appliance kinds</summary>
        public const string translateApplianceFanOnOff = "applianceFanOnOff", displayNameApplianceFanOnOff = "Fan On/Off",
            translateApplianceDrapesOpenClose = "applianceDrapesOpenClose", displayNameApplianceDrapesOpenClose = "Drapes Open/Close",
            translateApplianceDrapesOpenCloseStop = "applianceDrapesOpenCloseStop", displayNameApplianceDrapesOpenCloseStop = "Drapes Open/Close/Stop",
            translateApplianceLightOn = "applianceLightOn", displayNameApplianceLightOn = "Light On",
            translateApplianceLightOff = "applianceLightOff", displayNameApplianceLightOff = "Light Off",
            translateApplianceLightOnOff = "applianceLightOnOff", displayNameApplianceLightOnOff = "Light On/Off",
            translateApplianceDefault = "appliance", displayNameApplianceDefault = "Appliance";

        private readonly string _translationId, _displayName;

        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice appliance, string translationId, string displayName) : base(owner, appliance)
        {
            _translationId = translationId;
            _displayName = displayName;
        }

        /// <summary>
        /// Show the appliance's kind.
        /// </summary>
        public override void updateUI()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.updateUI() '{Driver.Name}'");
            base.updateUI();
            entity().setProperty("Translation", _translationId);
            entity().setProperty("DisplayName", _displayName);
        }

        /// <summary>
        /// Raise an alert; true if raised.
        /// </summary>
        public bool alert(string name)
        {
            return raise(name);
        }
    }
}
