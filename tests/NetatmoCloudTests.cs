/*
 * SOLNOTECNetatmo against the in-process cloud replacement (stubs/NetatmoCloud), wired as
 * Platform.getApi wires it: link and first poll, token rotation, expiry and refusal, rate limit,
 * missing scope, no answer, thermostat writes through the rooms' own commands, SignOut, Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NetatmoCloud;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class NetatmoCloudTests
{
    // One cloud on a free port from home.json (edited first if asked) and one driver pointed at it.
    sealed class Rig : IDisposable
    {
        public const string HomeId = "5f1a2b3c4d5e6f7a8b9c0d1e";
        public readonly CloudServer Cloud;
        public readonly SOLNOTECNetatmo Net;
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>(), Tokens = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Added = new ConcurrentQueue<string>(), Updated = new ConcurrentQueue<string>();
        public int Invalid, Starts, TokenRefusals;

        public Rig(Action<JObject> edit = null)
        {
            var home = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "home.json")));
            edit?.Invoke(home);
            Cloud = new CloudServer(home);
            Cloud.Start(0);
            Net = new SOLNOTECNetatmo
            {
                apiUrl = Cloud.Url, clientId = "demo-client", clientSecret = "demo-secret", refreshToken = "demo-refresh-1",
                readEnergy = true, readHomeCoaches = true, pollingSeconds = SOLNOTECNetatmo.cMinimum,
                onError = Errors.Enqueue, onRefreshToken = Tokens.Enqueue,
                // Platform.apiInvalidToken clears the rejected token on the client
                onInvalidToken = () => { Interlocked.Increment(ref Invalid); Net.refreshToken = string.Empty; },
                onAdd = d => Added.Enqueue(d.ID), onUpdate = d => Updated.Enqueue(d.ID),
                // pollCycle traces its start while holding syncPoll; refreshAccess traces each refused token call
                onConsole = s =>
                {
                    if (s == "SOLNOTECNetatmo > pollCycle") Interlocked.Increment(ref Starts);
                    else if (s.StartsWith("SOLNOTECNetatmo > refreshAccess | HTTP")) Interlocked.Increment(ref TokenRefusals);
                },
            };
        }

        public NetatmoRoom Room(string id) => (NetatmoRoom)Net.devices.Single(d => d.ID == HomeId + "/" + id);

        // What the next homestatus reports for a room, and the home's therm_mode.
        public (string, double) Held(string id)
        {
            var r = Cloud.HomeStatus(HomeId)["home"]["rooms"].Single(x => (string)x["id"] == id);
            return ((string)r["therm_setpoint_mode"], (double)r["therm_setpoint_temperature"]);
        }
        public string Mode() => (string)Cloud.HomeStatus(HomeId)["home"]["therm_mode"][0]["mode"];

        public bool Available => Net.devices.All(d => d.asBase.isAvailable);
        public bool Unavailable => Net.devices.All(d => !d.asBase.isAvailable);

        // Run one scheduled poll and wait until it has ended: once it has started, taking the
        // driver's private syncPoll lock waits out the rest of the cycle.
        public void Poll()
        {
            int n = Starts;
            Net.Refresh();
            Until(() => Volatile.Read(ref Starts) > n);
            lock (typeof(SOLNOTECNetatmo).GetField("syncPoll", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Net)) { }
        }

        public void Dispose() { Net.Dispose(); Cloud.Dispose(); }
    }

    static void Until(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, 10000));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LinkAddsRoomsAndCoachWithTheFileReadings(bool stations)
    {
        using var rig = new Rig();
        rig.Net.readStations = stations;
        Assert.True(rig.Net.Link());
        Assert.True(rig.Net.isOnline);

        // Storage has no module, so two rooms; the station only with readStations
        var ids = new[] { "70:ee:50:22:33:44", Rig.HomeId + "/1001", Rig.HomeId + "/1002" };
        Assert.Equal(stations ? ids.Prepend("70:ee:50:55:66:77") : ids, rig.Added);
        Assert.Equal(stations ? 4 : 3, rig.Cloud.Requests);

        var living = rig.Room("1001");
        Assert.Equal(("Living room", "NATherm1", "Home", 20.1, 48.0), (living.Name, living.Model, living.Address, living.currentTemp, living.humidity));
        Assert.Equal((19.5, "Heat", NetatmoRoom.cSchedule), (living.auto.value, living.acMode, living.currentSmart));
        Assert.Equal(("Bedroom", "NRV", 17.6), (rig.Room("1002").Name, rig.Room("1002").Model, rig.Room("1002").currentTemp));

        var coach = (NetatmoHomeCoach)rig.Net.devices.Single(d => d.ID == "70:ee:50:22:33:44");
        Assert.Equal(("Office coach", 21.4, 52L, 1012.3, 640L),
            (coach.Name, coach.temperature, coach.humidity, coach.pressure, coach.airQuality.carbonDioxide));
        if (stations)
        {
            var station = (NetatmoStation)rig.Net.devices.Single(d => d.ID == "70:ee:50:55:66:77");
            Assert.Equal(("Weather station", 20.8, 45L, 720L), (station.Name, station.temperature, station.humidity, station.airQuality.carbonDioxide));
        }
    }

    [Fact]
    public void RotatedTokenIsAdoptedAndAnExpiredAccessTokenIsRenewedOnce()
    {
        // The cloud's access tokens live 2 s, the driver keeps its own for at least 60 s
        using var rig = new Rig(h => h["token_lifetime"] = 2);
        rig.Net.Link();
        Assert.Equal(new[] { rig.Net.refreshToken }, rig.Tokens);
        Assert.NotEqual("demo-refresh-1", rig.Net.refreshToken);

        Thread.Sleep(2100);
        rig.Poll();
        // The coach call met "Access token expired": one renewal with the adopted token (the
        // cloud takes no other), then the call again; homestatus went through with the new token
        Assert.Equal(2, rig.Tokens.Distinct().Count());
        Assert.Equal(rig.Tokens.Last(), rig.Net.refreshToken);
        Assert.Equal(3 + 3, rig.Cloud.Requests);
        Assert.True(rig.Net.isOnline);
        Assert.Empty(rig.Errors);
    }

    [Fact]
    public void RevokedRefreshTokenEndsTheSessionOnce()
    {
        using var rig = new Rig(h => h["token_lifetime"] = 2);
        rig.Net.Link();
        // checkLogin presents the driver's refresh token and keeps nothing: the cloud rotates it,
        // so the driver's own token is now revoked
        Assert.True(rig.Net.checkLogin("demo-client", "demo-secret"));

        Thread.Sleep(2100);
        rig.Poll();
        // The coach's renewal got invalid_grant: the message is given, the session ends once and
        // the cleared token keeps the next read off the token endpoint
        Assert.Contains("refresh token has been revoked", rig.Errors.First());
        Assert.Equal((1, 1), (rig.Invalid, rig.TokenRefusals));
        Assert.False(rig.Net.isOnline);
        Assert.True(rig.Unavailable);

        rig.Poll();
        Assert.Equal((1, 1), (rig.Invalid, rig.TokenRefusals));
    }

    [Fact]
    public void RateLimitHoldsEveryCallOffTheNetwork()
    {
        // Budget: the first poll's coach, homesdata and homestatus
        using var rig = new Rig(h => h["request_budget"] = 3);
        rig.Net.Link();
        rig.Poll();
        Assert.Equal("NETATMO refusing calls for 15 minute(s) (rate-limit hold)", rig.Errors.Single());
        Assert.Equal(4, rig.Cloud.Requests);
        Assert.False(rig.Net.isOnline);
        Assert.True(rig.Available);

        // During the hold neither a write nor the next poll calls; that second failed cycle
        // flips the devices
        var living = rig.Room("1001");
        living.setHeatTemp(22);
        Until(() => rig.Updated.Contains(living.ID));
        rig.Poll();
        Assert.Equal(4, rig.Cloud.Requests);
        Assert.True(rig.Unavailable);
        Assert.Single(rig.Errors);
        Assert.Equal(("home", 19.5), rig.Held("1001"));
    }

    [Fact]
    public void MissingScopeIsAnnouncedOnceAndTheCycleGoesOn()
    {
        using var rig = new Rig(h => h["scopes"].First(s => (string)s == "read_homecoach").Remove());
        Assert.True(rig.Net.Link());
        rig.Poll();
        Assert.Contains("'read_homecoach' scope was not granted", rig.Errors.Single());
        Assert.Equal(new[] { Rig.HomeId + "/1001", Rig.HomeId + "/1002" }, rig.Added);
        Assert.True(rig.Net.isOnline);
        Assert.Equal(0, rig.Invalid);
    }

    [Fact]
    public void NoAnswerGoesOfflineThenDevicesUnavailable()
    {
        using var rig = new Rig();
        rig.Net.Link();
        rig.Cloud.Dispose();
        rig.Poll();
        Assert.False(rig.Net.isOnline);
        Assert.True(rig.Available);
        rig.Poll();
        Assert.True(rig.Unavailable);
        Assert.Empty(rig.Errors);
    }

    [Fact]
    public void RoomCommandsChangeWhatTheCloudHolds()
    {
        using var rig = new Rig();
        rig.Net.Link();
        var living = rig.Room("1001");
        var bedroom = rig.Room("1002");

        living.setHeatTemp(21.3); // rounded to the half degree
        Until(() => rig.Held("1001") == ("manual", 21.5));
        living.sendSmartCommand(NetatmoRoom.cBoost);
        Until(() => rig.Held("1001") == ("max", 30) && living.currentSmart == NetatmoRoom.cBoost);

        living.sendSmartCommand(NetatmoRoom.cAway);
        Until(() => rig.Mode() == "away");
        Assert.Equal(("away", 12.0), rig.Held("1002"));
        // Heat from away puts the whole home back on its schedule
        living.sendModeCommand("Heat");
        Until(() => rig.Mode() == "schedule");
        Assert.Equal(("home", 19.5), rig.Held("1001"));

        // Valves only: no off, so a manual hold at 7, shown as OFF
        bedroom.sendModeCommand("OFF");
        Until(() => rig.Held("1002") == ("manual", 7));
        rig.Poll();
        Assert.Equal(("OFF", false), (bedroom.acMode, bedroom.isOn));
        Assert.Equal(("Heat", NetatmoRoom.cSchedule), (living.acMode, living.currentSmart));
    }

    [Fact]
    public void WriteWithoutItsScopeIsAnnouncedAndChangesNothing()
    {
        using var rig = new Rig(h => h["scopes"].First(s => (string)s == "write_thermostat").Remove());
        rig.Net.Link();
        var living = rig.Room("1001");
        living.setHeatTemp(23);
        Until(() => rig.Errors.Count == 1);
        Assert.Contains("missing the thermostat/energy scope", rig.Errors.Single());
        Assert.Equal(("home", 19.5), rig.Held("1001"));
        Assert.Equal((19.5, NetatmoRoom.cSchedule), (living.auto.value, living.currentSmart));
    }

    [Fact]
    public void SignOutLeavesDevicesUnavailableAndNoPollRuns()
    {
        using var rig = new Rig();
        rig.Net.Link();
        rig.Net.SignOut();
        Assert.True(rig.Unavailable);
        Assert.False(rig.Net.isOnline);

        rig.Net.Refresh();
        rig.Room("1001").sync();
        Thread.Sleep(300);
        Assert.Equal((3, 1), (rig.Cloud.Requests, rig.Starts));

        // The token is gone, so a relink asks for a sign-in and polls nothing
        Assert.False(rig.Net.Link());
        Assert.Equal("NETATMO is not signed in.", rig.Errors.Single());
        Assert.Equal(1, rig.Invalid);
        Assert.Equal(3, rig.Cloud.Requests);
    }

    [Fact]
    public void DisposeMakesNoFurtherCalls()
    {
        using var rig = new Rig();
        rig.Net.Link();
        var living = rig.Room("1001");
        rig.Net.Dispose();
        Assert.Empty(rig.Net.devices);

        rig.Net.Refresh();
        living.setHeatTemp(22);
        Assert.False(rig.Net.Link());
        Thread.Sleep(300);
        Assert.Equal((3, 1), (rig.Cloud.Requests, rig.Starts));
        Assert.Equal(("home", 19.5), rig.Held("1001"));
    }
}
