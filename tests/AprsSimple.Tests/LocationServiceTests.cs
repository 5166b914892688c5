/*
 * Checks LocationService.DetectAsync against a local HttpListener that sends one fixed status and
 * body. Serve points the static ServiceUrl at that listener, so it must run before each detection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AprsSimple.Services;
using Xunit;

namespace AprsSimple.Tests;

public class LocationServiceTests
{
    /// <summary>
    /// Serves one answer on 127.0.0.1 and points LocationService at it.
    /// </summary>
    private static HttpListener Serve(int status, string body)
    {
        // Binding a TcpListener to port 0 finds a free port, which is released so that
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background task answers exactly one request, then closes the response.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        LocationService.ServiceUrl = $"http://127.0.0.1:{port}/json";
        return listener;
    }

    [Fact]
    public async Task Detect_ReadsLatLonFromTheService()
    {
        using var listener = Serve(200, "{\"status\":\"success\",\"lat\":52.52,\"lon\":13.405}");

        var loc = await LocationService.DetectAsync();

        Assert.NotNull(loc);
        Assert.Equal((52.52, 13.405), (loc.Latitude, loc.Longitude));
        // Source names the service host the location came from.
        Assert.Contains("127.0.0.1", loc.Source);
    }

    /// <summary>
    /// A 500 status, or a body whose status is "fail", gives null even when the body holds lat and
    /// lon.
    /// </summary>
    [Theory]
    [InlineData(500, "{\"lat\":1,\"lon\":2}")]
    [InlineData(200, "{\"status\":\"fail\",\"message\":\"private range\"}")]
    public async Task Detect_GivesNullWhenTheServiceFails(int status, string body)
    {
        using var listener = Serve(status, body);

        Assert.Null(await LocationService.DetectAsync());
    }
}
