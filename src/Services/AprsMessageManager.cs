using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AprsSimple.Services;

/// <summary>
/// Numbers outgoing messages and retries them until an ACK or REJ arrives, answers and
/// de-duplicates incoming ones, and routes group-channel traffic to its own event.
/// </summary>
public class AprsMessageManager
{
    private readonly AprsIsClient _client;

    // Wait in seconds after each send attempt before the next retry.
    private static readonly int[] RetryDelaysSec = { 25, 35, 45, 60 };

    // TTL for bookkeeping entries (tracked outgoing, recently-seen incoming).
    // Without this, both ConcurrentDictionaries grow forever over a long session.
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromMinutes(30);

    // Thread-safe state: callers may be on the UI thread while retry loops
    // run on thread-pool threads.
    private readonly ConcurrentDictionary<string, TrackedMessage> _tracked = new();
    private int _nextId = 1;

    // Dedup incoming messages that are received more than once with the same
    // message id. Key = "FROM:MSGID".
    private readonly ConcurrentDictionary<string, DateTime> _recentIncoming = new();

    /// <summary>Fires when a message's send status changes. Args: (msgId, statusText).</summary>
    public event Action<string, string>? OutgoingStatusChanged;
    /// <summary>Fires when a sent message's delivery marker changes. Args: (msgId, toCall, markerText, isAcked).</summary>
    public event Action<string, string, string, bool>? MessageAckUpdated;
    /// <summary>Fires when we receive a message addressed to us.</summary>
    public event Action<AprsMessagePacket>? IncomingMessageReceived;
    /// <summary>Fires when we receive a message for a named chat group.</summary>
    public event Action<AprsMessagePacket>? GroupMessageReceived;

    public AprsMessageManager(AprsIsClient client) => _client = client;

    /// <summary>
    /// Group posts carry no id, so they are sent once with no tracking or retries. Returns false if
    /// TX is unavailable or the text or group name is empty.
    /// </summary>
    public async Task<bool> SendGroupMessageAsync(string myCall, string groupName, string text)
    {
        if (!_client.CanTransmit) return false;

        string cleanText = text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (string.IsNullOrEmpty(cleanText)) return false;
        // Cut to 67 characters, the same limit as direct messages.
        if (cleanText.Length > 67) cleanText = cleanText[..67];

        string g = groupName.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(g)) return false;
        if (g.Length > 9) g = g[..9];
        string dst = g.PadRight(9);

        string fromCleaned = myCall.Trim().ToUpperInvariant();
        string packet = $"{fromCleaned}>APRS,TCPIP*::{dst}:{cleanText}";
        return await _client.SendPacketAsync(packet);
    }

    /// <summary>
    /// Sends an APRS message and kicks off background retries until the remote
    /// station ACKs it (or we give up). Returns the assigned message id.
    /// </summary>
    public async Task<string?> SendMessageAsync(string myCall, string toCall, string text)
    {
        if (!_client.CanTransmit)
        {
            OutgoingStatusChanged?.Invoke(string.Empty, "Cannot TX: set Call-SSID and Passcode in Options and Connect.");
            return null;
        }

        // APRS messages are limited to ~67 chars of text and can't contain
        // newlines. Strip/trim defensively.
        string cleanText = text.Replace("\r", " ").Replace("\n", " ").Trim();
        if (string.IsNullOrEmpty(cleanText)) return null;
        if (cleanText.Length > 67) cleanText = cleanText[..67];

        // Pruning runs only when a direct message is sent.
        PruneOldEntries();

        string toCleaned = toCall.Trim().ToUpperInvariant();
        // Increment returns the new value, so the first id is "2". Once the counter reaches 999 it
        // drops back to 1, which keeps ids to three digits.
        string msgId = Interlocked.Increment(ref _nextId).ToString();
        if (_nextId >= 999) _nextId = 1;

        // The addressee field is always 9 characters: "W1AW" becomes "W1AW" plus five spaces, and
        // longer calls are cut to 9.
        string dst = toCleaned.Length >= 9
            ? toCleaned[..9]
            : toCleaned.PadRight(9);

        // Path is TCPIP* since we're an IS-only station not sitting on an RF port.
        string fromCleaned = myCall.Trim().ToUpperInvariant();
        // The literal brace before the id marks the message number, e.g. "N0CALL>APRS,TCPIP*::W1AW
        // :hello{7".
        string packet = $"{fromCleaned}>APRS,TCPIP*::{dst}:{cleanText}{{{msgId}";

        var cts = new CancellationTokenSource();
        var tracked = new TrackedMessage(msgId, toCleaned, DateTime.UtcNow, cts);
        // The key is recipient plus id because the ACK arrives from that station and is looked up
        // with its FromCall and the same id.
        _tracked[MakeKey(toCleaned, msgId)] = tracked;

        // Fire-and-forget retry loop. Runs independently of the caller so the
        // Send handler returns quickly and the UI stays snappy.
        _ = Task.Run(() => RetryLoopAsync(tracked, packet));

        return msgId;
    }

    private async Task RetryLoopAsync(TrackedMessage tracked, string packet)
    {
        int maxAttempts = RetryDelaysSec.Length;
        int attempt = 1;

        // With four delays there are four transmissions, 25+35+45+60 = 165 s in all, before "[no
        // ACK]" is shown.
        while (attempt <= maxAttempts)
        {
            if (tracked.Cts.IsCancellationRequested) return;

            // The first attempt shows "[⏳]" and later ones show their count, e.g. "[↻2/4]".
            string marker = attempt == 1 ? "[⏳]" : $"[↻{attempt}/{maxAttempts}]";
            OutgoingStatusChanged?.Invoke(tracked.MsgId, attempt == 1 ? $"Sending #{tracked.MsgId}..." : $"Retry {attempt}/{maxAttempts} (#{tracked.MsgId})...");
            MessageAckUpdated?.Invoke(tracked.MsgId, tracked.ToCall, marker, false);

            bool sent = await _client.SendPacketAsync(packet);
            // A failed send ends the loop for good, but the entry stays tracked, so a later ACK is
            // still matched.
            if (!sent)
            {
                OutgoingStatusChanged?.Invoke(tracked.MsgId, "Not connected for TX.");
                MessageAckUpdated?.Invoke(tracked.MsgId, tracked.ToCall, "[offline]", false);
                return;
            }

            try
            {
                // Waiting on the token lets an ACK, REJ or prune end the wait at once instead of
                // sleeping out the delay.
                await Task.Delay(TimeSpan.FromSeconds(RetryDelaysSec[attempt - 1]), tracked.Cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            attempt++;
        }

        // All retries exhausted with no ACK. The entry stays tracked so a late
        // ACK is still recognised until it is pruned.
        if (!tracked.Cts.IsCancellationRequested)
        {
            OutgoingStatusChanged?.Invoke(tracked.MsgId, $"No ACK yet (#{tracked.MsgId}, listening...)");
            MessageAckUpdated?.Invoke(tracked.MsgId, tracked.ToCall, "[no ACK]", false);
        }
    }

    /// <summary>
    /// Async so the ACK for an incoming message can be transmitted without
    /// blocking the caller.
    /// </summary>
    public async Task HandleIncomingAsync(AprsMessagePacket msg, string myCall, string groupChannel = "ODC")
    {
        string me = myCall.Trim().ToUpperInvariant();
        string chan = groupChannel.Trim().ToUpperInvariant();

        // Group traffic is checked before the addressee test. ACK and REJ addressed to the channel
        // fall through to normal handling.
        if (!string.IsNullOrEmpty(chan) && string.Equals(msg.ToCall, chan, StringComparison.OrdinalIgnoreCase) && !msg.IsAck && !msg.IsRej)
        {
            GroupMessageReceived?.Invoke(msg);
            return;
        }

        if (!string.Equals(msg.ToCall, me, StringComparison.OrdinalIgnoreCase)) return;

        // Handle incoming ACK/REJ for a message WE sent.
        if (msg.IsAck && !string.IsNullOrEmpty(msg.MsgId))
        {
            string key = MakeKey(msg.FromCall, msg.MsgId);
            if (_tracked.TryRemove(key, out var t))
            {
                t.Cts.Cancel();
                t.Cts.Dispose();
                OutgoingStatusChanged?.Invoke(msg.MsgId, $"✓ ACKed by {msg.FromCall}");
                MessageAckUpdated?.Invoke(msg.MsgId, msg.FromCall, "[✓]", true);
            }
            return;
        }

        if (msg.IsRej && !string.IsNullOrEmpty(msg.MsgId))
        {
            string key = MakeKey(msg.FromCall, msg.MsgId);
            if (_tracked.TryRemove(key, out var t))
            {
                t.Cts.Cancel();
                t.Cts.Dispose();
                OutgoingStatusChanged?.Invoke(msg.MsgId, $"Rejected by {msg.FromCall}");
                MessageAckUpdated?.Invoke(msg.MsgId, msg.FromCall, "[rej]", false);
            }
            return;
        }

        // Per APRS spec, any message with an ID expects an ACK. Send one, also
        // for repeats, so the sender stops retrying.
        if (!string.IsNullOrEmpty(msg.MsgId) && _client.CanTransmit)
        {
            string peer = msg.FromCall.Length >= 9 ? msg.FromCall[..9] : msg.FromCall.PadRight(9);
            string reply = $"{me}>APRS,TCPIP*::{peer}:ack{msg.MsgId}";
            await _client.SendPacketAsync(reply);
        }

        // Dedup: the same message (identical msgId) can arrive several times,
        // e.g. through sender retries, which would spam the chat log.
        // If we saw it within the retention window, it's a duplicate.
        if (!string.IsNullOrEmpty(msg.MsgId))
        {
            string dedupKey = MakeKey(msg.FromCall, msg.MsgId);
            var now = DateTime.UtcNow;
            // A key older than the retention window counts as new, so the message is shown again.
            if (_recentIncoming.TryGetValue(dedupKey, out var seen) && now - seen < RetentionWindow)
            {
                return;
            }
            _recentIncoming[dedupKey] = now;
        }

        IncomingMessageReceived?.Invoke(msg);
    }

    private void PruneOldEntries()
    {
        var cutoff = DateTime.UtcNow - RetentionWindow;

        foreach (var kvp in _tracked)
        {
            // Cancelling wakes any retry loop still waiting, so it exits without a final status.
            if (kvp.Value.SentUtc < cutoff && _tracked.TryRemove(kvp.Key, out var gone))
            {
                gone.Cts.Cancel();
                gone.Cts.Dispose();
            }
        }

        foreach (var kvp in _recentIncoming)
        {
            if (kvp.Value < cutoff)
            {
                _recentIncoming.TryRemove(kvp.Key, out _);
            }
        }
    }

    /// <summary>
    /// The call is trimmed and upper-cased, so "w1aw " and "W1AW" give the same key. The id is only
    /// trimmed and keeps its case.
    /// </summary>
    private static string MakeKey(string call, string msgId) =>
        $"{call.Trim().ToUpperInvariant()}:{msgId.Trim()}";

    private record TrackedMessage(string MsgId, string ToCall, DateTime SentUtc, CancellationTokenSource Cts);
}

public record AprsPositionPacket(string Callsign, double Latitude, double Longitude, string Comment, string RawLine);
public record AprsMessagePacket(string FromCall, string ToCall, string Text, string? MsgId, bool IsAck, bool IsRej, string RawLine);
