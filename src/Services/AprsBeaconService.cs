/*
 * Sends this station's APRS position beacons through AprsIsClient, either once on demand or on a
 * repeating schedule. Configure first stops any running schedule. It starts a background loop only
 * when beaconing is enabled, the client can transmit and both coordinates are set. That loop waits
 * two seconds, beacons once, then beacons on every timer tick until Stop cancels its token. Each
 * beacon carries a comment chosen by PickComment, and BeaconSent is raised only when the client
 * reports the packet was written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AprsSimple.Services;

public class AprsBeaconService : IDisposable
{
    private readonly AprsIsClient _client;
    private readonly Random _rng = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Position in the sequential comment rotation, kept between beacons and reduced modulo the
    /// current list size before use.
    /// </summary>
    private int _cycleIndex;

    public event Action<string>? BeaconSent;

    public AprsBeaconService(AprsIsClient client)
    {
        _client = client;
    }

    public void Configure(AppSettings settings)
    {
        Stop();
        if (!settings.BeaconEnabled || !_client.CanTransmit)
            return;
        if (!settings.MyLatitude.HasValue || !settings.MyLongitude.HasValue)
            return;

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        // Keeps the period between one minute and one day, so 0 becomes 1 and 2000 becomes 1440.
        int intervalMinutes = Math.Clamp(settings.BeaconIntervalMinutes, 1, 1440);
        _ = Task.Run(() => RunLoopAsync(settings, intervalMinutes, token));
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { /* ignore */ }
        _cts?.Dispose();
        _cts = null;
    }

    public async Task<bool> SendBeaconNowAsync(AppSettings settings)
    {
        if (!_client.CanTransmit || !settings.MyLatitude.HasValue || !settings.MyLongitude.HasValue)
            return false;

        string comment = PickComment(settings);
        string packet = AprsParser.FormatPositionPacket(
            settings.MyCallsign,
            settings.MyLatitude.Value,
            settings.MyLongitude.Value,
            settings.BeaconSymbolTable,
            settings.BeaconSymbolCode,
            comment);

        bool sent = await _client.SendPacketAsync(packet);
        if (sent)
            BeaconSent?.Invoke($"Beaconed: {settings.BeaconSymbolTable}{settings.BeaconSymbolCode} {comment}");
        return sent;
    }

    private async Task RunLoopAsync(AppSettings settings, int intervalMinutes, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            await SendBeaconNowAsync(settings);

            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(intervalMinutes));
            while (await timer.WaitForNextTickAsync(ct))
            {
                await SendBeaconNowAsync(settings);
            }
        }
        catch (OperationCanceledException) { /* expected */ }
    }

    private string PickComment(AppSettings settings)
    {
        var comments = settings.BeaconComments.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        // Blank and whitespace-only entries are dropped first, so a list holding only blanks
        // yields an empty comment.
        if (comments.Count == 0)
            return string.Empty;

        if (settings.BeaconRandomComment)
            return comments[_rng.Next(comments.Count)];

        // With three comments, successive calls return entries 0, 1, 2, then the index wraps back
        // to 0.
        string comment = comments[_cycleIndex % comments.Count];
        _cycleIndex = (_cycleIndex + 1) % comments.Count;
        return comment;
    }

    public void Dispose() => Stop();
}
