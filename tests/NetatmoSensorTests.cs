/*
 * Home Coach and weather station payloads, and the Netatmo JSON helpers they rely on.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

/// <summary>
/// Each test feeds a hand-written payload through apply and checks the values the device object
/// then exposes; JObject.Parse accepts the unquoted names and single quotes used in these payloads.
/// </summary>
public class NetatmoSensorTests
{
    [Fact]
    public void HomeCoachReadsAndBoundsTheReadings()
    {
        var coach = new NetatmoHomeCoach("06:00:00:ab");
        // When a payload carries both station_name and name, station_name wins ("Kid", not
        // "Other"), and the numeric firmware_version 45 comes back as the text "45".
        coach.apply(JObject.Parse(@"{station_name:'Kid',name:'Other',firmware_version:45,
            dashboard_data:{Temperature:21.3,Humidity:101.6,Pressure:1012.4,CO2:-3.2,time_utc:1700000000}}"));
        Assert.Equal("Kid", coach.Name);
        Assert.Equal("45", coach.FirmwareVersion);
        Assert.True(coach.isAvailable);
        Assert.Equal(21.3, coach.temperature);
        // Readings outside their range are bounded: humidity 101.6 reads as 100, and CO2 -3.2
        // reads as 0.
        Assert.Equal(100, coach.humidity);
        Assert.Equal(1012.4, coach.pressure);
        Assert.Equal(0, coach.airQuality.carbonDioxide);
        // time_utc is in Unix seconds and is turned into local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime, coach.lastSeen);

        // A later payload with only name renames the coach, reachable false marks it unavailable,
        // and CO2 412.6 rounds to 413.
        coach.apply(JObject.Parse("{name:'Den',reachable:false,dashboard_data:{CO2:412.6}}"));
        Assert.Equal("Den", coach.Name);
        Assert.False(coach.isAvailable);
        Assert.Equal(413, coach.airQuality.carbonDioxide);

        // Fields this payload leaves out keep their earlier values, so only availability changes.
        coach.apply(JObject.Parse("{reachable:true}"));
        Assert.True(coach.isAvailable);
        Assert.Equal(100, coach.humidity);
        Assert.Equal(413, coach.airQuality.carbonDioxide);
        Assert.Equal("Den", coach.Name);
    }

    [Fact]
    public void StationReadsAStationPayload()
    {
        var station = new NetatmoStation("70:ee:50:01");
        station.apply(JObject.Parse("{station_name:'Roof',dashboard_data:{Temperature:12.5,Humidity:55}}"));
        Assert.Equal("Roof", station.Name);
        Assert.Equal(12.5, station.temperature);
        Assert.Equal(55, station.humidity);
    }

    [Fact]
    public void JsonHelpersMapOddInput()
    {
        var j = JObject.Parse("{n:12,z:null,t:'True',x:'x',s:'21.5',a:'abc',zero:0,neg:-5,ts:1700000000}");
        Assert.Equal("12", NetatmoJson.text(j["n"]));
        // A JSON null and a missing key both read as the empty string.
        Assert.Equal("", NetatmoJson.text(j["z"]));
        Assert.Equal("", NetatmoJson.text(j["missing"]));
        Assert.True(NetatmoJson.flag(j["t"]));
        // flag reads the string 'True', but gives null rather than false for a string it cannot
        // read; number likewise parses '21.5' and gives null for 'abc'.
        Assert.Null(NetatmoJson.flag(j["x"]));
        Assert.Equal(21.5, NetatmoJson.number(j["s"]));
        Assert.Null(NetatmoJson.number(j["a"]));
        // Zero, negative and missing timestamps all give DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, NetatmoJson.time(j["zero"]));
        Assert.Equal(DateTime.MinValue, NetatmoJson.time(j["neg"]));
        Assert.Equal(DateTime.MinValue, NetatmoJson.time(j["missing"]));
        DateTime t = NetatmoJson.time(j["ts"]);
        // A real timestamp comes back with Local kind and converts back to the same UTC instant.
        Assert.Equal(DateTimeKind.Local, t.Kind);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, t.ToUniversalTime());
    }
}
