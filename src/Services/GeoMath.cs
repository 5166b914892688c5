using System;

namespace AprsSimple.Services;

/// <summary>
/// Great-circle distance and direction between two points given in degrees.
/// </summary>
public static class GeoMath
{
    private const double EarthRadiusKm = 6371.0;

    private static readonly string[] Cardinals = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    public static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRadians(lat2 - lat1);
        double dLon = ToRadians(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                   + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// Initial bearing from the first point to the second, 0 to 360 degrees clockwise from north.
    /// </summary>
    public static double BearingDegrees(double lat1, double lon1, double lat2, double lon2)
    {
        double phi1 = ToRadians(lat1);
        double phi2 = ToRadians(lat2);
        double dLon = ToRadians(lon2 - lon1);
        double y = Math.Sin(dLon) * Math.Cos(phi2);
        double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
        double degrees = Math.Atan2(y, x) * 180 / Math.PI;
        return (degrees + 360) % 360;
    }

    /// <summary>
    /// One of eight compass points, each covering 45 degrees centred on its direction.
    /// </summary>
    public static string ToCardinal8(double bearing)
    {
        double normalized = (bearing % 360 + 360) % 360;
        return Cardinals[(int)Math.Round(normalized / 45) % 8];
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
