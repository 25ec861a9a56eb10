/*
 * A device with a list of buttons. setPress records the last press and the values of the item
 * pressed; a driver overrides it to send the press to the real device.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// List of buttons device.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        /// <summary>Index of the last item pressed, -1 before any press</summary>
        public int pressedIndex { get; private set; } = -1;
        /// <summary>Values of the last item pressed</summary>
        public string[] pressedValues { get; private set; }

        /// <summary>
        /// Take a press of the item at index, with that item's values.
        /// </summary>
        public virtual void setPress(int index, string[] values)
        {
            onConsole?.Invoke($"SOLNOTECListButtonsDevice.setPress() '{Name}' index = {index}");
            pressedIndex = index;
            pressedValues = values;
        }
    }
}
