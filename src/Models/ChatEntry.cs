using System;

namespace AprsSimple.Models;

/// <summary>
/// One line of a direct or group chat history.
/// </summary>
public class ChatEntry
{
    public ChatEntry(DateTime timestamp, string sender, string text, bool isOutgoing, string? msgId = null, string? ackBadge = null)
    {
        Timestamp = timestamp;
        Sender = sender;
        Text = text;
        IsOutgoing = isOutgoing;
        MsgId = msgId;
        AckBadge = ackBadge;
    }

    public DateTime Timestamp { get; }
    public string Sender { get; }
    public string Text { get; }
    public bool IsOutgoing { get; }
    public string? MsgId { get; }
    public bool IsSystem { get; init; }

    /// <summary>
    /// Delivery marker of an outgoing message, e.g. "[⏳]" or "[✓]".
    /// </summary>
    public string? AckBadge { get; set; }
    public bool IsAcked { get; set; }
}
