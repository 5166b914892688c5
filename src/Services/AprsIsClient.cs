/*
 * Keeps a line-based APRS-IS connection open on a background task, reconnecting with a growing
 * delay after failures, and lets callers send packets and filter updates over it. Start records
 * sanitized login settings and launches RunLoopAsync. The loop connects, reads the banner, logs in
 * with a filter built from those settings, then raises a message or position event for each parsed
 * incoming line. Writes from both the loop and callers go through SendLineAsync, which uses a
 * one-slot semaphore so lines never interleave. CanTransmit requires a live connection, a real
 * passcode and a callsign other than the N0CAL placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AprsSimple.Services;

public class AprsIsClient : IDisposable
{
    private const string DefaultHost = "rotate.aprs2.net";
    private const int DefaultPort = 14580;

    /// <summary>
    /// The login line from the loop and sends from callers can overlap, so only one write may run
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    /// <summary>
    /// Set while a connection is open and cleared on disconnect; while it is null, sends do
    /// nothing.
    /// </summary>
    private StreamWriter? _writer;

    /// <summary>
    /// Placeholder identity and receive-only passcode; with these, CanTransmit is false and
    /// BuildFilter leaves out the own-call parts.
    /// </summary>
    private string _myCallsign = "N0CAL-1";
    private string _passcode = "-1";
    private string _groupChannel = "ODC";
    private List<string> _watchedCallsigns = [];

    /// <summary>
    /// The feed server RunLoopAsync connects to; a change applies from the next connection.
    /// </summary>
    public string Host { get; set; } = DefaultHost;
    public int Port { get; set; } = DefaultPort;

    public event Action<AprsPositionPacket>? PacketReceived;
    public event Action<AprsMessagePacket>? MessageReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? RawLineReceived;

    public bool IsConnected { get; private set; }

    public bool CanTransmit => IsConnected
                               && !string.IsNullOrWhiteSpace(_passcode)
                               && _passcode != "-1"
                               && !_myCallsign.StartsWith("N0CAL", StringComparison.OrdinalIgnoreCase);

    public void Start(
        string myCallsign,
        string passcode,
        string groupChannel,
        IEnumerable<string> watchedCallsigns)
    {
        // Cancels any earlier loop first, so only one connection loop reads these fields.
        Stop();

        _myCallsign = SanitizeLoginCall(myCallsign);
        _passcode = SanitizePasscode(passcode);
        _groupChannel = SanitizeGroup(groupChannel);
        _watchedCallsigns = NormalizeCalls(watchedCallsigns);

        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _runTask = Task.Run(() => RunLoopAsync(token));
    }

    public async Task UpdateFilterAsync(
        string myCallsign,
        string passcode,
        string groupChannel,
        IEnumerable<string> watchedCallsigns)
    {
        string newCall = SanitizeLoginCall(myCallsign);
        string newPass = SanitizePasscode(passcode);
        string newGroup = SanitizeGroup(groupChannel);
        var newCalls = NormalizeCalls(watchedCallsigns);

        // The callsign is compared case-insensitively and the passcode exactly. A change to either
        // needs a fresh login, so Start reconnects; otherwise only the filter is resent on the
        // live connection.
        bool identityChanged = !string.Equals(newCall, _myCallsign, StringComparison.OrdinalIgnoreCase)
                               || !string.Equals(newPass, _passcode, StringComparison.Ordinal);

        _myCallsign = newCall;
        _passcode = newPass;
        _groupChannel = newGroup;
        _watchedCallsigns = newCalls;

        if (identityChanged)
        {
            Start(_myCallsign, _passcode, _groupChannel, _watchedCallsigns);
            return;
        }

        if (!IsConnected || _writer is null)
            return;

        string filter = BuildFilter();
        await SendLineAsync($"#filter {filter}");
    }

    public async Task<bool> SendPacketAsync(string packetLine)
    {
        if (!CanTransmit || _writer is null)
            return false;

        await SendLineAsync(packetLine);
        return true;
    }

    public void Stop()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
            // ignore cancellation errors while shutting down
        }

        _writer = null;
        IsConnected = false;
        StatusChanged?.Invoke("Disconnected");
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Doubles after each failure up to 30 seconds (2, 4, 8, 16, 30, 30...) and returns to 2
        // after a successful login.
        int backoffSeconds = 2;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                StatusChanged?.Invoke($"Connecting to {Host}:{Port}...");
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(Host, Port, ct);

                using NetworkStream stream = tcp.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                using var writer = new StreamWriter(stream, Encoding.ASCII)
                {
                    AutoFlush = true,
                    NewLine = "\r\n"
                };

                // Published before the login so SendLineAsync can write the login line through the
                // same writer and lock.
                _writer = writer;

                string? banner = await reader.ReadLineAsync(ct);
                if (banner is not null)
                    RawLineReceived?.Invoke(banner);

                string filter = BuildFilter();
                string login = $"user {_myCallsign} pass {_passcode} vers BeaconEarWin 0.22 filter {filter}";
                await SendLineAsync(login, ct);

                // Set only after the login line is written, so CanTransmit stays false during the
                // handshake.
                IsConnected = true;
                backoffSeconds = 2;
                string txState = CanTransmit ? "TX/RX" : "RX";
                StatusChanged?.Invoke($"Connected ({_myCallsign} · {txState})");

                while (!ct.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(ct);
                    // The server closed the stream; the catch below marks the client disconnected
                    // and reconnects after the backoff delay.
                    if (line is null)
                        throw new IOException("Server closed the connection");

                    RawLineReceived?.Invoke(line);
                    // Lines starting with '#' are server comments; they still reach
                    // RawLineReceived but are not parsed.
                    if (line.StartsWith('#'))
                        continue;

                    // Messages are tried first, and a line accepted as a message is not also
                    // offered as a position.
                    AprsMessagePacket? message = AprsParser.ParseMessage(line);
                    if (message is not null)
                    {
                        MessageReceived?.Invoke(message);
                        continue;
                    }

                    AprsPositionPacket? packet = AprsParser.Parse(line);
                    if (packet is not null)
                        PacketReceived?.Invoke(packet);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Stop, so the loop exits instead of reconnecting.
                break;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                _writer = null;
                StatusChanged?.Invoke($"Disconnected ({ex.Message}). Reconnecting in {backoffSeconds}s...");

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                backoffSeconds = Math.Min(backoffSeconds * 2, 30);
            }
        }

        IsConnected = false;
        _writer = null;
    }

    private async Task SendLineAsync(string line, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            // The writer is checked again inside the lock because a disconnect may clear it while
            // a send is waiting.
            if (_writer is not null)
                await _writer.WriteLineAsync(line.AsMemory(), ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Example: callsign K1ABC-9, group ODC and watched W2XYZ give "g/K1ABC-9 g/ODC" followed by a
    /// b/ list holding W2XYZ and K1ABC-9. With the placeholder callsign, no group and no watched
    /// calls, the result falls back to b/N0CALL.
    /// </summary>
    private string BuildFilter()
    {
        var parts = new List<string>();

        var objects = new HashSet<string>(_watchedCallsigns, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(_myCallsign) && !_myCallsign.StartsWith("N0CAL", StringComparison.OrdinalIgnoreCase))
        {
            objects.Add(_myCallsign);
            parts.Add($"g/{_myCallsign}");
        }

        if (!string.IsNullOrWhiteSpace(_groupChannel))
            parts.Add($"g/{_groupChannel}");

        if (objects.Count > 0)
            parts.Add($"b/{string.Join('/', objects)}");

        return parts.Count > 0 ? string.Join(' ', parts) : "b/N0CALL";
    }

    private static string SanitizeGroup(string group)
    {
        string upper = group.Trim().ToUpperInvariant();
        // Groups are cut to nine characters, so ODCGROUPXYZ becomes ODCGROUPX.
        return upper.Length <= 9 ? upper : upper[..9];
    }

    private static string SanitizeLoginCall(string call)
    {
        string upper = call.Trim().ToUpperInvariant();
        // A blank callsign falls back to the placeholder, which keeps the client receive-only.
        return string.IsNullOrWhiteSpace(upper) ? "N0CAL-1" : upper;
    }

    private static string SanitizePasscode(string pass)
    {
        string trimmed = pass.Trim();
        // A blank passcode becomes -1, which CanTransmit treats as receive-only.
        return string.IsNullOrWhiteSpace(trimmed) ? "-1" : trimmed;
    }

    private static List<string> NormalizeCalls(IEnumerable<string> calls)
    {
        // Calls are trimmed and upper-cased before blanks and duplicates are removed, so " w2xyz"
        // and "W2XYZ" collapse into one entry.
        return calls
            .Select(c => c.Trim().ToUpperInvariant())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _writeLock.Dispose();
    }
}
