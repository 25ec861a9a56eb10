/*
 * Pairs a list of buttons with the driver platform. Items arrive through setItems and are always
 * handed to the wrapper, but the attributes, actions, events and UI are rebuilt only after the
 * first configuration apply has run addItemsLink. Presses travel three ways: a press at the device
 * wrapper reaches Driver.setPress through onButtonPressed, press forwards an API press to the
 * wrapper, and pressedAtDevice forwards a device press to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.v2.Base;
using Crestron.DeviceDrivers.SDK.v2.Base.Attribute;
using Crestron.DeviceDrivers.SDK.v2.Categories;
using Crestron.DeviceDrivers.SDK.v2.DeviceSupport;
using Crestron.DeviceDrivers.SDK.v2.Feedback;
using Crestron.DeviceDrivers.SDK.v2.Help;
using Crestron.DeviceDrivers.SDK.v2.Matching.List;
using SOLNOTEC.SDK.Bridge;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Paired-device wrapper for a list of buttons.
    /// </summary>
    public class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Underlying button
        /// </summary>
        private SOLNOTECListButtonsDevice Driver {get; set;}
        /// <summary>
        /// SDK-side list wrapper that receives the items and presses.
        /// </summary>
        private Device.CPLLCSDKDeviceButtonList Device { get; set; }
        /// <summary>
        /// Last item list given to setItems, kept as a list.
        /// </summary>
        private List<string[]> Items { get; set; }
        /// <summary>
        /// Set by addItemsLink. It is volatile so setItems, which reads it without a lock, sees the
        /// change.
        /// </summary>
        private volatile bool itemsLink = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device"></param>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false)
            : this(owner, device, Translations.ui, null, null, 10, testing)
        {

        }

        /// <summary>
        /// Constructor: a list named item of at most number items; coverType and textClose default
        /// to item.
        /// </summary>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string coverType, string textClose, int number, bool testing)
            : base(owner, device.ID)
        {
            establishPaired(device, "CPLLCSDKPairedButtonList", testing, () => Device?.Dispose());
            Driver = device;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = item;
            Settings.coverType = coverType ?? item;
            Settings.textClose = textClose ?? Settings.coverType;
            Device = new Device.CPLLCSDKDeviceButtonList(Base, Driver, item, number);
            useApply(ApplyConfigurationItems);
        }

        /// <summary>
        /// To string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"CPLLCSDKPairedButtonList: '{Driver.Name}'";
        }

        /// <summary>
        /// Update the underlying device
        /// </summary>
        /// <param name="device"></param>
        public override void updateDevice(BaseClass.SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.updateDevice() '{Driver.Name}'");
            Driver = (SOLNOTECListButtonsDevice)device;
        }

        /// <summary>
        /// Link to the underlying device
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.Link() '{Driver.Name}', testing = {isTesting}");
            _name = Driver.Name;
            Device.onConsole = toConsole;
            Device.onException = onException;
            // The press hook is set before Device.Link so presses during linking reach Driver.
            Device.onButtonPressed = onButtonPressed;
            Device.Link();
        }

        /// <summary>
        /// Item of group pressed at device
        /// </summary>
        /// <param name="index"></param>
        private void onButtonPressed(int index)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.onButtonPressed() '{Driver.Name}' index = {index}");
            // The press is passed on together with the values the wrapper holds for that index.
            Driver.setPress(index, Device.getValues(index));
        }

        /// <summary>
        /// Add press to respond to an API button press
        /// </summary>
        /// <param name="index"></param>
        public void press(int index)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.press() '{Driver.Name}' index = {index}");
            Device.press(index);
        }

        /// <summary>
        /// Parse values and update our attributes which update the display too
        /// </summary>
        /// <param name="items"></param>
        public void setItems(IEnumerable<string[]> items)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.setItems() '{Driver.Name}', itemsLink = {itemsLink}");
            try
            {
                // A null list is ignored, and the previous items stay in place.
                if (items == null)
                {
                    return;
                }
                // Copied into a list so the input is read only once.
                Items = items.ToList();
                Device.setItems(Items);
                // Before the first apply the items are only stored; from then on each call
                // rebuilds the definition and tells the host it changed.
                if (itemsLink)
                {
                    Device.RetrieveAttributes();
                    Device.establishActions();
                    Device.establishEvents();
                    Device.updateUI();
                    RaiseDefinitionChangedEvent();
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not thrown to the caller that supplied the items.
                onException($"CPLLCSDKPairedButtonList.setItems() '{Driver.Name}'", e);
            }
        }

        /// <summary>
        /// Respond to press at device
        /// </summary>
        /// <param name="index"></param>
        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke($"CPLLCSDKPairedButtonList.pressedAtDevice() '{Driver.Name}' index = {index}");
            Device.pressedAtDevice(index);
        }

        /// <summary>
        /// Implement pared device part of device configuration
        /// </summary>
        /// <param name="action"></param>
        /// <param name="stepId"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // addItemsLink runs after each applied page, not applyPage.
            return applyPaired(Driver, action, stepId, values, addItemsLink);
        }

        /// <summary>
        /// Call device to update its UI at initialization time
        /// </summary>
        public override void onInitialize()
        {
            Device.updateUIInitialize();
        }

        /// <summary>
        /// Call device to update its UI
        /// </summary>
        public override void onUpdate()
        {
            Device.updateUI();
        }

        /// <summary>
        /// Add link attributes to allow link step to display and for another link attempt
        /// </summary>
        private void addItemsLink()
        {
            // Attributes, actions and events are built before handleInitialization.
            Device.RetrieveAttributes();
            Device.establishActions();
            Device.establishEvents();
            Device.handleInitialization();
            // Set after the rebuild, so later setItems calls repeat it.
            itemsLink = true;
            RaiseDefinitionChangedEvent();
            // Signals onEnd once the definition change has been raised.
            onEnd();
        }
    }
}
