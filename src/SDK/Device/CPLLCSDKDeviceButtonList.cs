/*
 * Shows a list of buttons to the host. The items live in the UI list that newList makes; the host
 * sees their names, one action and one event per item, and each item's feedback level. A press
 * from the host reaches the driver through onButtonPressed; a press at the device only shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// SDK wrapper of a list of buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
    {
        /// <summary>The items</summary>
        protected CPLLCSDKExtensionUIButtonList _list;
        /// <summary>Called with the index of an item pressed from the host</summary>
        public Action<int> onButtonPressed;

        /// <summary>
        /// Constructor: a list named item of at most number items.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) : base(owner, device)
        {
            _list = newList(item, number);
        }

        /// <summary>
        /// Make the UI list.
        /// </summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"New List for device {entity().Name}, named {item} support {number} item");
            return new CPLLCSDKExtensionUIButtonList(owner(), item, number);
        }

        /// <summary>
        /// Take the items; each is its name followed by its values.
        /// </summary>
        public void setItems(IEnumerable<string[]> items)
        {
            _list.setItems(items);
        }

        /// <summary>
        /// The item at index, null when there is none.
        /// </summary>
        public string[] getValues(int index)
        {
            return _list.values(index);
        }

        /// <summary>
        /// Show the item names.
        /// </summary>
        public void RetrieveAttributes()
        {
            entity().setProperty("Items", _list.names());
        }

        /// <summary>
        /// Define one action per item.
        /// </summary>
        public void establishActions()
        {
            entity().setProperty("Actions", _list.names().Select(n => $"Press {n}").ToArray());
        }

        /// <summary>
        /// Define one event per item.
        /// </summary>
        public void establishEvents()
        {
            entity().setProperty("Events", _list.names().Select(n => $"{n} Pressed").ToArray());
        }

        /// <summary>
        /// Show the list once its definition is in place.
        /// </summary>
        public void handleInitialization()
        {
            updateUIInitialize();
        }

        /// <summary>
        /// Show each item's feedback level.
        /// </summary>
        public override void updateUI()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.updateUI() '{Driver.Name}'");
            base.updateUI();
            entity().setProperty("Levels", _list.names().Select((n, i) => _list.level(i)).ToArray());
        }

        /// <summary>
        /// A press from the host: shown, and handed to the driver.
        /// </summary>
        public void press(int index)
        {
            if (pressedAtDevice(index))
            {
                onButtonPressed?.Invoke(index);
            }
        }

        /// <summary>
        /// A press at the device: shown; false when there is no such item.
        /// </summary>
        public bool pressedAtDevice(int index)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.pressedAtDevice() '{Driver.Name}' index = {index}");
            string[] item = _list.values(index);
            if (item == null)
            {
                return false;
            }
            _list.press(index);
            updateUI();
            raise($"{item[0]} Pressed");
            return true;
        }
    }
}
