/*
 * Runs a chat with one peer callsign, drawing a shared list of ChatEntry items into a rich text
 * box and sending typed, canned or dictated text through AprsMessageManager. Each sent message
 * gets its id from the manager and a badge Run, which is stored by id so UpdateAckBadge can later
 * change that same Run. Status events from the manager and speech-service callbacks are passed
 * through Dispatcher.Invoke before they touch controls. Closing the window detaches the status
 * handler and disposes the speech service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AprsSimple.Models;
using AprsSimple.Services;

namespace AprsSimple;

public partial class ChatWindow : Window
{
    private readonly string _myCall;
    private readonly string _peerCall;
    /// <summary>
    /// This list belongs to the caller: sends append to it and Clear empties it, so the caller sees
    /// both changes.
    /// </summary>
    private readonly List<ChatEntry> _history;
    private readonly AprsMessageManager _msgManager;
    
    private readonly SpeechToTextService _stt = new();

    /// <summary>
    /// Id of the newest sent message. Status events for older ids are ignored. A failed send sets
    /// it to null.
    /// </summary>
    private string? _lastMsgId;
    /// <summary>
    /// Maps a message id to its badge Run in the document. A repeated id replaces the stored Run,
    /// so only the newest Run for that id gets updated.
    /// </summary>
    private readonly Dictionary<string, Run> _ackRuns = new();

    private static readonly Regex UrlRegex = new Regex(
        @"(https?://[^\s<>""']+|www\.[^\s<>""']+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ChatWindow(string myCall, string peerCall, List<ChatEntry> history, IEnumerable<string> cannedMessages, AprsMessageManager msgManager)
    {
        InitializeComponent();
        _myCall = myCall;
        // Normalizes the peer, so " ab1cd " becomes "AB1CD" in the title, channel label and every
        // send.
        _peerCall = peerCall.Trim().ToUpperInvariant();
        _history = history;
        _msgManager = msgManager;

        Title = $"Chat — {_peerCall}";
        ChannelText.Text = $"#{_peerCall}";

        // Build canned message buttons
        foreach (var msg in cannedMessages)
        {
            var btn = new Button
            {
                Content = msg,
                Style = (Style)FindResource("DarkButton"),
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(7, 3, 7, 3),
                FontSize = 11
            };
            // Each button captures its own text and sends it directly. A successful send still
            // clears whatever is in the input box.
            btn.Click += async (_, _) => await SendTextAsync(msg);
            CannedPanel.Children.Add(btn);
        }

        // Render history
        ChatRichTextBox.Document.Blocks.Clear();
        foreach (var entry in _history)
        {
            // Replaying history also registers badge Runs for outgoing entries, so acks that
            // arrive later can still update them.
            AppendEntryToDocument(entry);
        }

        // Subscribe to status changes
        _msgManager.OutgoingStatusChanged += OnOutgoingStatusChanged;

        // Wire up SpeechToTextService
        _stt.TextRecognized += (text) => Dispatcher.Invoke(() =>
        {
            // Truncate text to 67 chars (APRS limit) in real-time as dictation streams
            var safeText = text.Length > 67 ? text.Substring(0, 67) : text;
            // Each recognition event replaces the box contents rather than appending to them, and
            // the caret moves to the end.
            InputTextBox.Text = safeText;
            InputTextBox.CaretIndex = InputTextBox.Text.Length;
        });

        _stt.ListeningStateChanged += (listening) => Dispatcher.Invoke(() =>
        {
            MicButton.Background = listening 
                ? new SolidColorBrush(Color.FromRgb(220, 38, 38))  // Bright red when listening
                : new SolidColorBrush(Color.FromRgb(51, 65, 85));  // Dark gray when idle
            
            MicButton.ToolTip = listening ? "Listening... click to stop" : "Voice dictation (Speech-to-Text)";
        });

        _stt.ErrorOccurred += (err) => Dispatcher.Invoke(() =>
        {
            AckStatusText.Text = err;
            AckStatusText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
        });

        // Detaching keeps the manager's event from holding this closed window, and disposal ends
        // dictation.
        this.Closed += (_, _) =>
        {
            _msgManager.OutgoingStatusChanged -= OnOutgoingStatusChanged;
            _stt.Dispose();
        };

        Loaded += (_, _) => InputTextBox.Focus();
    }

    public void AddEntry(ChatEntry entry)
    {
        AppendEntryToDocument(entry);
    }

    /// <summary>
    /// Does nothing for an unknown id, for example after the chat was cleared or when the message
    /// was drawn in another window.
    /// </summary>
    public void UpdateAckBadge(string msgId, string badge, bool isAcked)
    {
        if (_ackRuns.TryGetValue(msgId, out var run))
        {
            run.Text = $" {badge}";
            // Green means acked and amber means anything else. New badges start slate grey, so an
            // update that is not an ack turns the badge amber.
            run.Foreground = isAcked 
                ? new SolidColorBrush(Color.FromRgb(52, 211, 153)) 
                : new SolidColorBrush(Color.FromRgb(251, 191, 36));
        }
    }

    /// <summary>
    /// Builds one paragraph per entry: a timestamp, then either italic system text or the sender,
    /// the linked text and an optional badge. The view then scrolls to the end.
    /// </summary>
    private void AppendEntryToDocument(ChatEntry entry)
    {
        var para = new Paragraph { Margin = new Thickness(0, 1, 0, 2) };

        // Timestamp
        para.Inlines.Add(new Run($"[{entry.Timestamp:HH:mm:ss}] ") { Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });

        if (entry.IsSystem)
        {
            para.Inlines.Add(new Run(entry.Text) { Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), FontStyle = FontStyles.Italic });
        }
        else
        {
            // Sender 
            var senderColor = entry.IsOutgoing 
                ? Color.FromRgb(56, 189, 248)  // Cyan
                : Color.FromRgb(52, 211, 153); // Emerald

            para.Inlines.Add(new Run($"<{entry.Sender}> ") { Foreground = new SolidColorBrush(senderColor), FontWeight = FontWeights.Bold });

            // Message text with clickable links
            AddTextWithClickableLinks(para, entry.Text);

            // Show ACK badge on outgoing messages
            if (entry.IsOutgoing && !string.IsNullOrEmpty(entry.MsgId))
            {
                // An entry with no badge text gets an hourglass placeholder.
                var ackBadgeText = string.IsNullOrEmpty(entry.AckBadge) ? " [⏳]" : $" {entry.AckBadge}";
                var ackRun = new Run(ackBadgeText)
                {
                    Foreground = entry.IsAcked
                        ? new SolidColorBrush(Color.FromRgb(52, 211, 153))
                        : new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    FontSize = 10.5
                };
                _ackRuns[entry.MsgId!] = ackRun;
                para.Inlines.Add(ackRun);
            }
        }

        ChatRichTextBox.Document.Blocks.Add(para);
        ChatRichTextBox.ScrollToEnd();
    }

    private static void AddTextWithClickableLinks(Paragraph para, string text)
    {
        int lastIdx = 0;
        foreach (Match match in UrlRegex.Matches(text))
        {
            if (match.Index > lastIdx)
            {
                para.Inlines.Add(new Run(text[lastIdx..match.Index]) { Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)) });
            }

            var url = match.Value;
            var navUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : $"https://{url}";

            var link = new Hyperlink(new Run(url)) { Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)), Cursor = Cursors.Hand };
            link.Click += (_, _) =>
            {
                // A failed launch is swallowed so that clicking a link cannot throw into the UI.
                try { Process.Start(new ProcessStartInfo(navUrl) { UseShellExecute = true }); } catch { }
            };
            para.Inlines.Add(link);
            lastIdx = match.Index + match.Length;
        }

        if (lastIdx < text.Length)
        {
            para.Inlines.Add(new Run(text[lastIdx..]) { Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)) });
        }
    }

    private void OnOutgoingStatusChanged(string? msgId, string status)
    {
        Dispatcher.Invoke(() =>
        {
            // Show status if it matches our most recent message or carries no message id
            if (string.IsNullOrEmpty(msgId) || msgId == _lastMsgId)
            {
                AckStatusText.Text = status;
                // A status beginning with "✓" shows green and every other status shows amber.
                AckStatusText.Foreground = status.StartsWith("✓") 
                    ? new SolidColorBrush(Color.FromRgb(52, 211, 153)) 
                    : new SolidColorBrush(Color.FromRgb(251, 191, 36));
            }
        });
    }

    /// <summary>
    /// Clearing also empties the caller's history and forgets all badge Runs, so later ack updates
    /// for those ids do nothing.
    /// </summary>
    private void ClearChatButton_Click(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        _ackRuns.Clear();
        ChatRichTextBox.Document.Blocks.Clear();
        AckStatusText.Text = string.Empty;
    }

    private void MicButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Works as push-to-talk: dictation starts from an empty box and runs while the button is
        // held.
        e.Handled = true;
        InputTextBox.Clear();
        MicButton.CaptureMouse(); // Keep receiving MouseUp even if cursor leaves button
        _stt.Start();
    }

    private void MicButton_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Capture may already have been lost, so the release only happens while it is still held.
        if (MicButton.IsMouseCaptured)
            MicButton.ReleaseMouseCapture();
            
        _stt.Stop();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendTextAsync(InputTextBox.Text);
    }

    private async void InputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key handled keeps Enter from reaching the text box itself.
            e.Handled = true;
            await SendTextAsync(InputTextBox.Text);
        }
    }

    /// <summary>
    /// Input that is blank after trimming is ignored. An entry is added and the box cleared only
    /// when the manager returns an id, so on failure the text stays in the box to retry.
    /// </summary>
    private async Task SendTextAsync(string text)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;

        _lastMsgId = await _msgManager.SendMessageAsync(_myCall, _peerCall, trimmed);

        if (_lastMsgId != null)
        {
            var entry = new ChatEntry(DateTime.Now, _myCall, trimmed, isOutgoing: true, msgId: _lastMsgId, ackBadge: "[⏳]");
            _history.Add(entry);
            AppendEntryToDocument(entry);
            InputTextBox.Clear();
        }
    }
}
