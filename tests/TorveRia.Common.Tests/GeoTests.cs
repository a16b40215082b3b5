/*
 * Tests that GeoPointText.TryParse reads a point from decimal, degree-minute-second,
 * hemisphere-letter and map-link text, and refuses text with no valid point. It also checks
 * GeolocationHelper's sunrise and sunset times at the default place against the season, including
 * the minute offset.
 */
using TorveRia.Common.Geo;
using TorveRia.Common.Utils;

namespace TorveRia.Common.Tests;

public class GeoTests
{
    [Theory]
    [InlineData("55.7558, 37.6173", 55.7558, 37.6173)]
    [InlineData("55°45'21\"N 37°37'2\"E", 55.75583, 37.61722)]
    [InlineData("33.86 S, 151.21 E", -33.86, 151.21)]
    [InlineData("N 40.6892 W 74.0445", 40.6892, -74.0445)]
    [InlineData("S 33°52' W 151°12'", -33.86667, -151.2)]
    [InlineData("https://www.openstreetmap.org/?mlat=48.8584&mlon=2.2945#map=17/48.85/2.29", 48.8584, 2.2945)]
    [InlineData("https://www.google.com/maps/place/x/@40.6892,-74.0445,17z", 40.6892, -74.0445)]
    public void Coordinates_are_read_from_common_text_forms(string text, double lat, double lon)
    {
        Assert.True(GeoPointText.TryParse(text, out GeoPoint p));
        Assert.Equal(lat, p.Latitude, 4);
        Assert.Equal(lon, p.Longitude, 4);
    }

    [Theory]
    [InlineData("")]
    [InlineData("hello")]
    [InlineData("95.0, 10.0")]
    public void Text_without_a_valid_point_is_refused(string text)
    {
        Assert.False(GeoPointText.TryParse(text, out _));
    }

    [Fact]
    public void Sunrise_and_sunset_at_the_default_place_follow_the_season()
    {
        // No settings service: the default place (Moscow, 55.8 N 37.6 E) is used.
        DateTime Utc(DateTime local) => local - TimeZoneInfo.Local.GetUtcOffset(local);
        var june = new DateTime(2025, 6, 21);
        var december = new DateTime(2025, 12, 21);

        DateTime juneRise = Utc(GeolocationHelper.GetSunrise(0, june));
        DateTime juneSet = Utc(GeolocationHelper.GetSunset(0, june));
        Assert.InRange(juneRise.TimeOfDay, new TimeSpan(0, 30, 0), new TimeSpan(1, 0, 0));
        Assert.InRange(juneSet.TimeOfDay, new TimeSpan(18, 5, 0), new TimeSpan(18, 35, 0));
        Assert.InRange(Utc(GeolocationHelper.GetSunrise(0, december)).TimeOfDay, new TimeSpan(5, 45, 0), new TimeSpan(6, 15, 0));

        // The first argument is an offset in minutes added to sunrise, so -30 gives exactly half
        // an hour earlier.
        Assert.Equal(juneRise.AddMinutes(-30), Utc(GeolocationHelper.GetSunrise(-30, june)));
    }
}
