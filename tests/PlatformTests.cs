/*
 * Platform as Crestron Home starts it (values applied, then the link step), against the in-process
 * cloud replacement: refused configurations, pairing, the rotated token saved and kept across a
 * relink, a panel set point, and Dispose. Platform reads NetatmoApiUrl in its constructor; the
 * tests of one class run one at a time and no other class reads that variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using NetatmoCloud;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Netatmo.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Act = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

public class PlatformTests : IDisposable
{
    const string HomeId = "5f1a2b3c4d5e6f7a8b9c0d1e";
    readonly CloudServer cloud = CloudServer.Load(Path.Combine(AppContext.BaseDirectory, "home.json"));
    readonly Platform platform;
    int steps; // StepCompleted count

    public PlatformTests()
    {
        cloud.Start(0);
        Environment.SetEnvironmentVariable("NetatmoApiUrl", cloud.Url);
        platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        platform.StepCompleted += () => Interlocked.Increment(ref steps);
    }

    public void Dispose()
    {
        platform.Dispose();
        cloud.Dispose();
    }

    static void Until(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, 10000));

    // The host's part: apply the values, then run the link step; returns the step's errors.
    ConfigurationItemErrors Link(string id = "demo-client", string secret = "demo-secret", string polling = "300")
    {
        var values = new Dictionary<string, DriverEntityValue?>
        {
            ["ApiClientId"] = new DriverEntityValue { Value = id },
            ["ApiClientSecret"] = new DriverEntityValue { Value = secret },
            ["SavedRefreshToken"] = new DriverEntityValue { Value = "demo-refresh-1" },
            ["PollingSeconds"] = new DriverEntityValue { Value = polling },
        };
        Assert.Empty(platform.ApplyConfiguration(Act.ApplyValues, string.Empty, values));
        return platform.ApplyConfiguration(Act.ExecuteStep, CPLLCSDKPlatform.LinkStep, null);
    }

    // Link the sample's account and wait until the step has ended without an error.
    void Linked(string polling = "300")
    {
        int n = Volatile.Read(ref steps);
        Assert.Empty(Link(polling: polling));
        Until(() => Volatile.Read(ref steps) > n);
        Assert.Empty(platform.InvalidOptions); // none reported by the background link either
    }

    string Saved(string name)
    {
        lock (platform.ConfigurationController)
            return platform.ConfigurationController.Saved.TryGetValue(name, out string value) ? value : null;
    }

    CPLLCSDKPairedHVAC Thermostat(string name) => platform.PairedDevices.OfType<CPLLCSDKPairedHVAC>().Single(p => p.Name == name);

    // What the cloud holds for a room: set point mode and temperature.
    (string, double) Held(string room)
    {
        var r = cloud.HomeStatus(HomeId)["home"]["rooms"].Single(x => (string)x["id"] == room);
        return ((string)r["therm_setpoint_mode"], (double)r["therm_setpoint_temperature"]);
    }

    [Fact]
    public void LinkPairsHeatedRoomsAsThermostatsAndTheCoachAsSensor()
    {
        Linked();
        // Storage has no module, so it is not paired
        Assert.Equal(new[] { (DeviceUxCategory.Sensor, "Office coach"), (DeviceUxCategory.Thermostat, "Living room"), (DeviceUxCategory.Thermostat, "Bedroom") },
            platform.PairedDevices.Select(p => (p.UxCategory, p.Name)));

        var living = Thermostat("Living room");
        Assert.Equal(("Heat", NetatmoRoom.cSchedule, 19.5, 20.1, 48.0, true),
            (living.Mode, living.SmartMode, living.SetPoint, living.Temperature, living.Humidity, living.Available));
        var bedroom = Thermostat("Bedroom");
        Assert.Equal((17.0, 17.6, 55.0, true), (bedroom.SetPoint, bedroom.Temperature, bedroom.Humidity, bedroom.Available));
        var coach = platform.PairedDevices.OfType<CPLLCSDKPairedSensor>().Single();
        Assert.Equal((21.4, 52L, 1012.3, 640L, true), (coach.Temperature, coach.Humidity, coach.Pressure, coach.CarbonDioxide, coach.Available));
    }

    [Fact]
    public void RotatedTokenIsSavedAndRelinkWithTheSameEnteredTokenKeepsIt()
    {
        Linked();
        // storeSavedLater writes off the link's thread
        Until(() => Saved("RefreshToken") is string t && t != "demo-refresh-1");
        string rotated = Saved("RefreshToken");
        int calls = cloud.Requests;

        // Same entered token, new interval: a relink that must not present the dead demo-refresh-1
        Linked("120");
        Assert.StartsWith("120|", platform.linkedKey);
        Assert.True(cloud.Requests > calls);
        Assert.Equal(rotated, Saved("RefreshToken"));
        // The saved token is still the one the cloud takes
        using var probe = new SOLNOTECNetatmo { apiUrl = cloud.Url, refreshToken = rotated };
        Assert.True(probe.checkLogin("demo-client", "demo-secret"));
    }

    [Fact]
    public void PanelSetPointReachesTheCloud()
    {
        Linked();
        var living = Thermostat("Living room");
        living.setSetPoint(21.3); // the room rounds to the half degree
        Until(() => Held("1001") == ("manual", 21.5));
        Until(() => living.SetPoint == 21.5);
    }

    [Fact]
    public void DisposeStopsPolling()
    {
        Linked();
        var living = Thermostat("Living room");
        int calls = cloud.Requests;
        living.sync(); // polls now: coach and homestatus
        Until(() => cloud.Requests == calls + 2);

        platform.Dispose();
        Assert.Empty(platform.PairedDevices);
        living.sync();
        living.setSetPoint(23);
        Thread.Sleep(300);
        Assert.Equal(calls + 2, cloud.Requests);
        Assert.Equal(("home", 19.5), Held("1001"));
    }

    [Theory]
    [InlineData("", "demo-secret", "ApiClientId", "missing!")]
    [InlineData("demo-client", "", "ApiClientSecret", "missing!")]
    [InlineData("demo-client", "wrong", "ApiClientId", "login(ClientId, ClientSecret) failed")]
    public void RefusedConfigurationLeavesAnInvalidOptionAndNoLink(string id, string secret, string item, string message)
    {
        Assert.Equal(new KeyValuePair<string, string>(item, message), Assert.Single(Link(id, secret)));
        // Only the token endpoint was asked (not counted): no api call, nothing paired
        Assert.Equal((0, string.Empty, 0), (platform.PairedDevices.Count, platform.linkedKey, cloud.Requests));
    }
}
