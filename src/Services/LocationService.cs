using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AprsSimple.Services;

/// <summary>
/// Finds the user's approximate position from an IP-geolocation web service.
/// </summary>
public static class LocationService
{
    /// <summary>
    /// The service asked; it answers JSON with "lat" and "lon".
    /// </summary>
    public static string ServiceUrl { get; set; } = "http://ip-api.com/json";

    /// <summary>
    /// Returns null when the service can't be reached or its answer holds no position.
    /// </summary>
    public static async Task<DetectedLocation?> DetectAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync(ServiceUrl));
            JsonElement root = doc.RootElement;
            return new DetectedLocation(
                root.GetProperty("lat").GetDouble(),
                root.GetProperty("lon").GetDouble(),
                $"IP geolocation, {new Uri(ServiceUrl).Host}");
        }
        catch (Exception)
        {
            return null;
        }
    }
}

public record DetectedLocation(double Latitude, double Longitude, string Source);
