/*
 * Checks GeoMath's great-circle distance, initial bearing and eight-point compass names on known
 * points.
 */
using AprsSimple.Services;
using Xunit;

namespace AprsSimple.Tests;

public class GeoMathTests
{
    [Fact]
    public void Distance_Bearing_AndCardinal()
    {
        // Paris to London: about 344 km, heading north-west.
        double km = GeoMath.HaversineKm(48.8566, 2.3522, 51.5074, -0.1278);
        double bearing = GeoMath.BearingDegrees(48.8566, 2.3522, 51.5074, -0.1278);
        Assert.InRange(km, 340, 348);
        Assert.InRange(bearing, 325, 335);
        Assert.Equal("NW", GeoMath.ToCardinal8(bearing));

        // The way back heads south-east; a point due west is at 270.
        Assert.Equal("SE", GeoMath.ToCardinal8(GeoMath.BearingDegrees(51.5074, -0.1278, 48.8566, 2.3522)));
        // One degree west along the equator gives exactly 270, to 6 places.
        Assert.Equal(270, GeoMath.BearingDegrees(0, 10, 0, 9), 6);
        Assert.Equal(0, GeoMath.HaversineKm(10, 10, 10, 10), 9);
    }

    /// <summary>
    /// Each sector is 45° wide and centred on its direction, so the boundary at 22.5 splits N from
    /// NE. Both 350 and 360 wrap to N.
    /// </summary>
    [Theory]
    [InlineData(0, "N")]
    [InlineData(22.4, "N")]
    [InlineData(22.6, "NE")]
    [InlineData(225, "SW")]
    [InlineData(350, "N")]
    [InlineData(360, "N")]
    public void Cardinal_CoversEachSectorAndWrapsAtNorth(double bearing, string expected)
    {
        Assert.Equal(expected, GeoMath.ToCardinal8(bearing));
    }
}
