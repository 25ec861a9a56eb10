/*
 * Replaces the base class's button list with an interlock list built from the device's cover type,
 * then reads the current selection from that list and passes mode changes to it, writing log lines
 * to onConsole when a handler is attached.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number =10) : base(owner, device, item, number) { }
        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($@"New List (Interlock) for device {this.entity().Name}, named {item} support {number} item");
            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(owner(), this.assetId().coverType, 100, item, number);
        }
        public string Current
        {
            get
            {
                // Yields an empty string if _list is not an interlock list or its Current is null.
                return (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }
        public void setMode(string mode)
        {
            // The message is still logged when _list is not an interlock list, even though the
            // mode call is then skipped.
            onConsole?.Invoke($@"Assign Mode to 'PROCESS' for device {this.entity().Name}] to"+ mode);
            (this._list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
