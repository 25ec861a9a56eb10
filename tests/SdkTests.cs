/*
 * The SDK library pieces paired on a platform as the host sees them: appliance, binary sensor,
 * button, button list, interlock list and relay as light.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Act = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class SdkTests
{
    /// <summary>
    /// This is the host's platform for these tests: steps counts StepCompleted, and pair exposes
    /// the protected establishPairedDevice, pairing every device as a Sensor.
    /// </summary>
    class TestPlatform : CPLLCSDKPlatform
    {
        public int steps;
        public TestPlatform() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice(), "TestPlatform", "Test")
        {
            StepCompleted += () => steps++;
        }

        public void pair(CPLLCSDKPlatformExtension paired, SOLNOTECBaseDevice device) => establishPairedDevice(paired, device, DeviceUxCategory.Sensor);
    }

    readonly TestPlatform platform = new TestPlatform();
    readonly List<string> events = new List<string>();

    /// <summary>
    /// watch subscribes the shared events list to a paired device's EventRaised, so each test can
    /// check which events reached the host.
    /// </summary>
    T watch<T>(T paired) where T : CPLLCSDKPlatformExtension
    {
        paired.EventRaised += events.Add;
        return paired;
    }

    /// <summary>
    /// The appliance definitions are picked from the words in the name, whatever their case or
    /// order: "drapes STOP open close" still gives the drapes set, and an unknown or null name
    /// gives the default.
    /// </summary>
    [Theory]
    [InlineData("Fan On Off", CPLLCSDKDeviceAppliance.translateApplianceFanOnOff, CPLLCSDKDeviceAppliance.displayNameApplianceFanOnOff)]
    [InlineData("drapes STOP open close", CPLLCSDKDeviceAppliance.translateApplianceDrapesOpenCloseStop, CPLLCSDKDeviceAppliance.displayNameApplianceDrapesOpenCloseStop)]
    [InlineData("Toaster", CPLLCSDKDeviceAppliance.translateApplianceDefault, CPLLCSDKDeviceAppliance.displayNameApplianceDefault)]
    [InlineData(null, CPLLCSDKDeviceAppliance.translateApplianceDefault, CPLLCSDKDeviceAppliance.displayNameApplianceDefault)]
    public void ApplianceNameGivesDefinitions(string? name, string translation, string display)
    {
        var fan = new SOLNOTECApplianceDevice { ID = "a1", Name = name };
        var paired = new CPLLCSDKPairedAppliance(platform, fan);
        platform.pair(paired, fan);
        Assert.Equal(translation, paired.Properties["Translation"]);
        Assert.Equal(display, paired.Properties["DisplayName"]);
    }

    [Fact]
    public void ApplianceAlertReachesHostOnlyOnceLinked()
    {
        var fan = new SOLNOTECApplianceDevice { ID = "a1", Name = "Fan On Off" };
        var paired = watch(new CPLLCSDKPairedAppliance(platform, fan));
        // alert returns false and raises nothing both before pairing and after Dispose, so only
        // the call made while paired lands in events.
        Assert.False(paired.alert("Filter"));
        platform.pair(paired, fan);
        Assert.True(paired.alert("Filter"));
        platform.Dispose();
        Assert.False(paired.alert("Filter"));
        Assert.Equal(new[] { "Filter" }, events);
    }

    [Fact]
    public void BinarySensorShowsRelayStateAndEvents()
    {
        var relay = new SOLNOTECRelayDevice { ID = "r1", Name = "Door", isAvailable = true };
        var paired = watch(new CPLLCSDKPairedBinarySensor(platform, relay));
        platform.pair(paired, relay);
        // Pairing does not set Shown; it appears only once a configuration page is applied.
        Assert.Equal(false, paired.Properties["State"]);
        Assert.False(paired.Properties.ContainsKey("Shown"));

        relay.setOn();
        // onUpdate with the same relay object updates State at once.
        platform.onUpdate(relay);
        Assert.Equal(true, paired.Properties["State"]);

        // A newer relay reaches the panel once a page is applied, and the tile is shown.
        var newer = new SOLNOTECRelayDevice { ID = "r1", Name = "Door", isAvailable = false };
        // A different object with the same ID does not show until ApplyValues; after that, State,
        // Available and Sensor all come from it.
        platform.onUpdate(newer);
        Assert.Empty(paired.ApplyConfiguration(Act.ApplyValues, string.Empty, null));
        Assert.Equal(false, paired.Properties["State"]);
        Assert.Equal(false, paired.Properties["Available"]);
        Assert.Equal(true, paired.Properties["Shown"]);
        Assert.Same(newer, paired.Sensor);

        // deviceEvent returns true and passes the event name on to the host.
        Assert.True(paired.deviceEvent("Opened"));
        Assert.Equal(new[] { "Opened" }, events);
    }

    [Fact]
    public void ButtonTriggerRaisesItsEvent()
    {
        var button = new SOLNOTECButtonDevice { ID = "b1", Name = "Doorbell" };
        var paired = watch(new CPLLCSDKPairedButton(platform, button));
        platform.pair(paired, button);
        // A button's one event is named after the device, and Trigger raises that event.
        Assert.Equal(new[] { "Doorbell" }, (string[])paired.Properties["Events"]);
        paired.Trigger("user");
        Assert.Equal(new[] { "Doorbell" }, events);
    }

    [Fact]
    public void ButtonListItemsAreDefinedFromTheFirstApply()
    {
        var list = new SOLNOTECListButtonsDevice { ID = "l1", Name = "Scenes" };
        var paired = new CPLLCSDKPairedButtonList(platform, list);
        int changed = 0;
        paired.DefinitionChanged += () => changed++;
        platform.pair(paired, list);

        // Before the first apply, setItems only stores the items: there is no Items property and
        // no DefinitionChanged.
        paired.setItems(new[] { new[] { "Morning", "1" } });
        Assert.False(paired.Properties.ContainsKey("Items"));
        Assert.Equal(0, changed);

        // The first ApplyValues defines the list: the names become Items, "Press " plus each name
        // becomes Actions, and it fires one DefinitionChanged and one StepCompleted on the
        // platform.
        Assert.Empty(paired.ApplyConfiguration(Act.ApplyValues, string.Empty, null));
        Assert.Equal(new[] { "Morning" }, (string[])paired.Properties["Items"]);
        Assert.Equal(new[] { "Press Morning" }, (string[])paired.Properties["Actions"]);
        Assert.Equal(1, changed);
        Assert.Equal(1, platform.steps);

        // From then on each setItems redefines the list, keeping at most 10 items with a name.
        var items = new List<string[]> { new string[0], null };
        for (int i = 0; i < 12; i++)
        {
            items.Add(new[] { $"Scene {i}" });
        }
        // Of these 14 entries, the empty array and the null are dropped, and the first 10 of the
        // 12 named scenes are kept, so Events starts with "Scene 0 Pressed".
        paired.setItems(items);
        Assert.Equal(2, changed);
        Assert.Equal(10, ((string[])paired.Properties["Items"]).Length);
        Assert.Equal("Scene 0 Pressed", ((string[])paired.Properties["Events"])[0]);
    }

    [Fact]
    public void ButtonListPressesReachDriverOnlyFromThePanel()
    {
        var list = new SOLNOTECListButtonsDevice { ID = "l1", Name = "Scenes" };
        var paired = watch(new CPLLCSDKPairedButtonList(platform, list));
        platform.pair(paired, list);
        paired.setItems(new[] { new[] { "Morning", "1", "x" }, new[] { "Evening", "2" } });

        // A panel press passes the index and the item's whole array, extra "x" included, to the
        // device, and also raises "Morning Pressed".
        paired.press(0);
        Assert.Equal(0, list.pressedIndex);
        Assert.Equal(new[] { "Morning", "1", "x" }, list.pressedValues);

        // pressedAtDevice only raises the event and does not reach the driver. press(5) is out of
        // range and changes nothing, so pressedIndex stays 0 and no third event appears.
        paired.pressedAtDevice(1);
        paired.press(5);
        Assert.Equal(0, list.pressedIndex);
        Assert.Equal(new[] { "Morning Pressed", "Evening Pressed" }, events);
    }

    [Fact]
    public void InterlockSelectsOneItemByName()
    {
        var list = new SOLNOTECListButtonsDevice { ID = "l1", Name = "Modes" };
        var paired = new CPLLCSDKPairedButtonList(platform, list, "Mode", "Shade", null, 10, true);
        var interlock = new CPLLCSDKDeviceListInterlock(paired, list, "Mode", 3);
        interlock.setItems(new[] { new[] { "Heat" }, new[] { "Cool" }, new[] { "Fan" } });
        // No item is selected until a mode is set.
        Assert.Equal(string.Empty, interlock.Current);

        interlock.setMode("Cool");
        // A name that is not one of the items leaves the selection as it was.
        interlock.setMode("Dry");
        Assert.Equal("Cool", interlock.Current);
        interlock.updateUI();
        // updateUI shows the selected item at level 100 and the others at 0.
        Assert.Equal(new[] { 0, 100, 0 }, (int[])paired.Properties["Levels"]);

        // press selects by index, here the third item.
        interlock.press(2);
        Assert.Equal("Fan", interlock.Current);
    }

    [Fact]
    public void RelayAsLightDrivesTheRelayAndSyncsItsState()
    {
        var relay = new SOLNOTECRelayDevice { ID = "r1", Name = "Lamp", isAvailable = true, isOn = true };
        var light = new SOLNOTECRelayAsLight(relay);
        Assert.True(light.isOn);
        Assert.Equal(1, light.I);

        // setOff switches the relay off but leaves the light's own isOn unchanged until a sync.
        light.setOff();
        Assert.False(relay.isOn);
        Assert.True(light.isOn);
        // setI switches the relay according to I: 50 turns it on and 0 turns it off.
        light.I = 50;
        light.setI();
        Assert.True(relay.isOn);
        light.I = 0;
        light.setI();
        Assert.False(relay.isOn);
        light.setOn();
        relay.isAvailable = false;
        // sync takes availability from the relay: the light still reads as on but now reads as
        // unavailable.
        light.sync();
        Assert.True(light.isOn);
        Assert.False(light.isAvailable);
    }
}
