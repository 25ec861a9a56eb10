/*
 * The host's part for the SDK library pieces: pairs a relay as a binary sensor, a button, a button
 * list, an interlock list, an appliance named "Fan On Off" and a relay shown as a light on a
 * platform, drives each once and prints what the host sees.
 * Usage: Example sdk
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

/// <summary>
/// Pairs four driver devices with a demo platform, drives each once and prints what the host is
/// told. DemoPlatform.pair subscribes console printers to a paired device's EventRaised and
/// DefinitionChanged before establishing it, so the host-side lines interleave with the driver
/// traces that Run prints. Run then builds an interlock list on the already paired button list and
/// wraps a separate relay as a light; neither goes through pair. It ends by listing the platform's
/// paired devices and disposing the platform.
/// </summary>
internal static class SdkDemo
{
    /// <summary>
    /// A platform that pairs what it is given.
    /// </summary>
    private class DemoPlatform : CPLLCSDKPlatform
    {
        public DemoPlatform() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "DemoPlatform", "SDK demo") { }

        /// <summary>
        /// Subscribing before establishPairedDevice means every event or definition change the
        /// paired device raises from then on is printed. Every device passed here is put in the
        /// Sensor category, whatever its kind.
        /// </summary>
        public T pair<T>(T paired, SOLNOTECBaseDevice device) where T : CPLLCSDKPlatformExtension
        {
            paired.EventRaised += name => Console.WriteLine($"  host: event '{name}' from '{paired.Name}'");
            paired.DefinitionChanged += () => Console.WriteLine($"  host: definition of '{paired.Name}' changed");
            establishPairedDevice(paired, device, DeviceUxCategory.Sensor);
            return paired;
        }
    }

    public static int Run()
    {
        var platform = new DemoPlatform();
        var relay = new SOLNOTECRelayDevice { ID = "relay", Name = "Door contact", isAvailable = true };
        // The same relay instance goes to the wrapper and to pair, and it is the one switched on
        // below.
        var sensor = platform.pair(new CPLLCSDKPairedBinarySensor(platform, relay), relay);
        var button = new SOLNOTECButtonDevice { ID = "button", Name = "Doorbell", isAvailable = true };
        var pairedButton = platform.pair(new CPLLCSDKPairedButton(platform, button), button);
        var list = new SOLNOTECListButtonsDevice { ID = "list", Name = "Scenes", isAvailable = true };
        var pairedList = platform.pair(new CPLLCSDKPairedButtonList(platform, list), list);
        var fan = new SOLNOTECApplianceDevice { ID = "fan", Name = "Fan On Off", isAvailable = true };
        var appliance = platform.pair(new CPLLCSDKPairedAppliance(platform, fan), fan);

        Console.WriteLine("Relay on, then applied:");
        relay.setOn();
        sensor.ApplyConfiguration(Action.ApplyValues, string.Empty, null);
        sensor.deviceEvent("Opened");
        Console.WriteLine("Button triggered:");
        pairedButton.Trigger("demo");
        Console.WriteLine("Button list: items, applied, Evening pressed at the panel:");
        pairedList.setItems(new[] { new[] { "Morning", "1" }, new[] { "Evening", "2" } });
        pairedList.ApplyConfiguration(Action.ApplyValues, string.Empty, null);
        pairedList.press(1);
        // Reads the driver device's own pressedIndex and pressedValues. pressedIndex stays -1
        // until setPress runs.
        Console.WriteLine($"  driver: setPress({list.pressedIndex}, [{string.Join(", ", list.pressedValues)}])");
        Console.WriteLine("Appliance alert:");
        appliance.alert("Filter");

        Console.WriteLine("Interlock list, mode Cool:");
        // The interlock wraps the list that is already paired rather than pairing a new one.
        var interlock = new CPLLCSDKDeviceListInterlock(pairedList, list, "Mode", 3);
        interlock.setItems(new[] { new[] { "Heat" }, new[] { "Cool" }, new[] { "Fan" } });
        interlock.setMode("Cool");
        Console.WriteLine($"  Current = {interlock.Current}");

        // This relay is wrapped but never paired, so its state is read directly rather than
        // through the host.
        var light = new SOLNOTECRelayAsLight(new SOLNOTECRelayDevice { ID = "lamp", Name = "Lamp relay", isAvailable = true });
        light.setOn();
        light.sync();
        Console.WriteLine($"Relay as light, on: isOn = {light.isOn}, I = {light.I}");
        light.setOff();
        light.sync();
        Console.WriteLine($"Relay as light, off: isOn = {light.isOn}, I = {light.I}");

        Console.WriteLine("What the host sees:");
        foreach (CPLLCSDKPlatformExtension paired in platform.PairedDevices)
        {
            Console.WriteLine($"  {paired.UxCategory} '{paired.Name}': {paired.Display}");
        }
        platform.Dispose();
        return 0;
    }
}
