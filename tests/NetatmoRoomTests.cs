/*
 * Heating rooms: which rooms of a home count as heated, and what apply and adoptScheme show.
 * (The post-write hold needs a successful command through a server, so it is left to later tests.)
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class NetatmoRoomTests
{
    /// <summary>
    /// Builds a one-room home in which room r1 lists module m1 in its module_ids and m1 has the
    /// given type, so each test varies only the module type. JObject.Parse accepts the unquoted
    /// keys and single quotes used here.
    /// </summary>
    static JObject Home(string type) => JObject.Parse(
        "{name:'Flat',rooms:[{id:'r1',name:'Hall',module_ids:['m1']}],modules:[{id:'m1',type:'" + type + "'}]}");

    /// <summary>
    /// Passes apply the home, its first room and a room status with the given setpoint mode and
    /// temperature plus fixed readings of 19.5 degrees and 48 percent, which the tests read back
    /// unchanged.
    /// </summary>
    static NetatmoRoom Room(string type, string mode, double sp)
    {
        var home = Home(type);
        var room = new NetatmoRoom("x", "h", "r1");
        room.apply(home, (JObject)home["rooms"][0], JObject.FromObject(new {
            therm_setpoint_mode = mode, therm_setpoint_temperature = sp,
            therm_measured_temperature = 19.5, humidity = 48 }));
        return room;
    }

    [Fact]
    public void HeatingRoomsTakesLinksEitherWayAndHeatingTypesOnly()
    {
        // Room a links its module through module_ids, room b only through the module's room_id, c
        // holds just a camera and d nothing; the expected a, b shows that both link directions
        // count but only heating module types do.
        var home = JObject.Parse(@"{rooms:[{id:'a',module_ids:['m1']},{id:'b'},{id:'c',module_ids:['m3']},{id:'d'}],
            modules:[{id:'m1',type:'NRV'},{id:'m2',type:'NATherm1',room_id:'b'},{id:'m3',type:'NACamera'}]}");
        Assert.Equal(new[] { "a", "b" }, NetatmoRoom.heatingRooms(home).Select(r => (string)r["id"]));
        // A null home gives an empty sequence, not an exception.
        Assert.Empty(NetatmoRoom.heatingRooms(null));
    }

    [Theory]
    [InlineData("NRV", 7.0, "OFF")]
    [InlineData("NRV", 7.5, "Heat")]
    [InlineData("NATherm1", 7.0, "Heat")]
    public void ManualAtMinimumShowsOffOnlyWithoutAnOffCapableModule(string type, double sp, string shown)
    {
        // An NRV at 7.0 shows OFF, while the same valve at 7.5 or a NATherm1 at 7.0 shows Heat, so
        // OFF depends on both the minimum setpoint and the absence of an off-capable module.
        var room = Room(type, "manual", sp);
        Assert.Equal(shown, room.acMode);
        Assert.Equal(shown, room.currentMode);
        Assert.Equal(shown == "Heat", room.isOn);
        Assert.Equal(sp, room.auto.value);
        Assert.Equal(19.5, room.currentTemp);
        Assert.Equal(48, room.humidity);
        Assert.Equal("Hall", room.Name);
        Assert.Equal("Flat", room.Address);
    }

    [Theory]
    [InlineData("home", "Schedule")]
    [InlineData("schedule", "Schedule")]
    [InlineData("manual", "Manual")]
    [InlineData("max", "Boost")]
    [InlineData("away", "Away")]
    [InlineData("hg", "Frost Guard")]
    public void SetpointModesShowTheirSmartNames(string mode, string smart)
    {
        Assert.Equal(smart, Room("NATherm1", mode, 20).currentSmart);
    }

    [Theory]
    [InlineData("home", "Away")]
    [InlineData("manual", "Manual")]
    public void AwaySchemeOnlyOverridesScheduledRooms(string mode, string smart)
    {
        // An away scheme turns a scheduled ("home") room to Away, while a room on a manual hold
        // keeps Manual.
        var room = Room("NATherm1", mode, 20);
        room.adoptScheme(new List<JObject> { JObject.Parse("{mode:'away'}") });
        Assert.Equal(smart, room.currentSmart);
    }
}
