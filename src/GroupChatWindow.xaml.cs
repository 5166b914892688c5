/*
 * Runs a WPF group chat window that renders chat entries as timestamped, coloured paragraphs with
 * clickable links, and sends typed, canned or speech-recognised text through the message manager.
 * The history list and nick collection come from the caller and are changed in place, so sends and
 * clears here are visible outside the window. Incoming entries reach the window only through
 * AddEntry. Joining a group just renames the local group and raises GroupChanged, and
 * double-clicking another nick raises PrivateChatRequested. Speech events are marshalled to the UI
 * thread, and the speech service and nick handler are released when the window closes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AprsSimple.Models;
using AprsSimple.Services;

namespace AprsSimple;

public partial class GroupChatWindow : Window
{
	private static readonly Regex UrlRegex = new(
		@"(https?://[^\s<>""']+|www\.[^\s<>""']+)",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private readonly string _myCall;
	private readonly SpeechToTextService _stt = new();
	private string _groupName;

	/// <summary>
	/// Shared with the caller: successful sends append to it and the Clear button empties it.
	/// </summary>
	private readonly List<ChatEntry>                  _history;
	private readonly ObservableCollection<string>     _nicks;
	private readonly AprsMessageManager               _msgManager;

	public event Action<string>? GroupChanged;
	public event Action<string>? PrivateChatRequested;

	public GroupChatWindow(
		string myCall,
		string groupName,
		List<ChatEntry> history,
		ObservableCollection<string> nicks,
		IEnumerable<string> cannedMessages,
		AprsMessageManager msgManager)
	{
		InitializeComponent();

		_myCall     = myCall;
		_groupName  = groupName.Trim().ToUpperInvariant();
		_history    = history;
		_nicks      = nicks;
		_msgManager = msgManager;

		Title = $"#{_groupName} — BeaconEar Group IRC";
		GroupNameTextBox.Text = _groupName;

		NicksListBox.ItemsSource = _nicks;
		UpdateNicksHeader();
		// The handler is kept in a variable so the same delegate can be detached on Closed; the
		// collection outlives the window and would otherwise keep updating a closed window's
		// header.
		NotifyCollectionChangedEventHandler nicksChanged = (_, _) => UpdateNicksHeader();
		_nicks.CollectionChanged += nicksChanged;
		Closed += (_, _) => _nicks.CollectionChanged -= nicksChanged;

		foreach (var msg in cannedMessages)
		{
			var btn = new Button
			{
				Content = msg,
				Style   = (Style)FindResource("DarkButton"),
				Margin  = new Thickness(0, 0, 4, 4),
				Padding = new Thickness(7, 3, 7, 3),
				FontSize = 11.0,
			};
			btn.Click += async (_, _) => await SendTextAsync(msg);
			CannedPanel.Children.Add(btn);
		}

		// The document is rebuilt from the history so the view starts in step with _history.
		ChatRichTextBox.Document.Blocks.Clear();
		foreach (var entry in _history)
			AppendEntryToDocument(entry);

		_stt.TextRecognized += text =>
		{
			Dispatcher.Invoke(() =>
			{
				// Recognised text replaces the input box, cut to its first 67 characters; an
				// 80-character result keeps characters 0 to 66.
				var clamped = text.Length > 67
					? text[..67]
					: text;
				InputTextBox.Text       = clamped;
				InputTextBox.CaretIndex = InputTextBox.Text.Length;
			});
		};
		_stt.ListeningStateChanged += listening =>
		{
			Dispatcher.Invoke(() =>
			{
				MicButton.Background = listening
					? new SolidColorBrush(Color.FromRgb(220, 38, 38))
					: new SolidColorBrush(Color.FromRgb(51, 65, 85));
			});
		};
		_stt.ErrorOccurred += err =>
		{
			Dispatcher.Invoke(() =>
			{
				StatusText.Text       = err;
				StatusText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
			});
		};
		Closed += (_, _) => _stt.Dispose();

		Loaded += (_, _) => InputTextBox.Focus();
	}

	/// <summary>
	/// Only renders the entry and does not add it to _history, so the caller must store it.
	/// </summary>
	public void AddEntry(ChatEntry entry) => AppendEntryToDocument(entry);

	private void UpdateNicksHeader()
	{
		NicksHeaderText.Text = $"Nicks ({_nicks.Count})";
	}

	private void AppendEntryToDocument(ChatEntry entry)
	{
		var para = new Paragraph
		{
			Margin = new Thickness(0, 1, 0, 2),
		};

		// Uses a 24-hour clock, for example "[14:05:09] ".
		para.Inlines.Add(new Run($"[{entry.Timestamp:HH:mm:ss}] ")
		{
			Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
		});

		// System entries show italic grey text with no sender; all others show "<SENDER> " in a
		// colour set by direction, followed by linkified text.
		if (entry.IsSystem)
		{
			para.Inlines.Add(new Run(entry.Text)
			{
				Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
				FontStyle  = FontStyles.Italic,
			});
		}
		else
		{
			var nickColor = entry.IsOutgoing
				? Color.FromRgb(0x38, 0xBD, 0xF8)
				: Color.FromRgb(0x34, 0xD3, 0x99);

			para.Inlines.Add(new Run($"<{entry.Sender}> ")
			{
				Foreground = new SolidColorBrush(nickColor),
				FontWeight = FontWeights.Bold,
			});

			AddTextWithClickableLinks(para, entry.Text);
		}

		ChatRichTextBox.Document.Blocks.Add(para);
		ChatRichTextBox.ScrollToEnd();
	}

	private static void AddTextWithClickableLinks(Paragraph para, string text)
	{
		int lastIndex = 0;
		foreach (Match match in UrlRegex.Matches(text))
		{
			if (match.Index > lastIndex)
			{
				para.Inlines.Add(new Run(text[lastIndex..match.Index])
				{
					Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9))
				});
			}

			var url = match.Value;
			var navUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
				? url
				: "https://" + url;

			var link = new Hyperlink(new Run(url))
			{
				Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8)),
				Cursor = Cursors.Hand,
			};
			link.Click += (_, _) =>
			{
				// Shell execute opens the URL with the system's default handler, and any exception
				// from the launch is discarded.
				try { System.Diagnostics.Process.Start(
					new System.Diagnostics.ProcessStartInfo(navUrl) { UseShellExecute = true }); }
				catch { }
			};
			para.Inlines.Add(link);
			lastIndex = match.Index + match.Length;
		}
		if (lastIndex < text.Length)
			para.Inlines.Add(new Run(text[lastIndex..])
			{
				Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9))
			});
	}

	private void JoinButton_Click(object sender, RoutedEventArgs e) => JoinGroup();

	private void GroupNameTextBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) { e.Handled = true; JoinGroup(); }
	}

	private void JoinGroup()
	{
		// A name such as " longgroupname" becomes "LONGGROUP" (at most 9 characters), and an empty
		// name is ignored. Nothing is sent from here; only GroupChanged listeners act on the
		// change.
		var name = GroupNameTextBox.Text.Trim().ToUpperInvariant();
		if (string.IsNullOrEmpty(name)) return;
		if (name.Length > 9) name = name[..9];

		_groupName  = name;
		Title       = $"#{_groupName} — BeaconEar Group IRC";
		StatusText.Text       = $"Joined #{_groupName}";
		StatusText.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));

		GroupChanged?.Invoke(_groupName);
	}

	private void ClearButton_Click(object sender, RoutedEventArgs e)
	{
		// This clears the shared history list as well as the view.
		_history.Clear();
		ChatRichTextBox.Document.Blocks.Clear();
		StatusText.Text = string.Empty;
	}

	private void NicksListBox_DoubleClick(object sender, MouseButtonEventArgs e)
	{
		// The user's own call is compared without regard to case, so it never opens a private
		// chat.
		if (NicksListBox.SelectedItem is string call &&
			!string.Equals(call, _myCall, StringComparison.OrdinalIgnoreCase))
		{
			PrivateChatRequested?.Invoke(call);
		}
	}

	private void MicButton_MouseDown(object sender, MouseButtonEventArgs e)
	{
		e.Handled = true;
		InputTextBox.Clear();
		// Mouse capture makes MouseUp reach the button even if the pointer leaves it while
		// talking, so listening always stops.
		MicButton.CaptureMouse();
		_stt.Start();
	}

	private void MicButton_MouseUp(object sender, MouseButtonEventArgs e)
	{
		e.Handled = true;
		if (MicButton.IsMouseCaptured) MicButton.ReleaseMouseCapture();
		_stt.Stop();
	}

	private async void SendButton_Click(object sender, RoutedEventArgs e) =>
		await SendTextAsync(InputTextBox.Text);

	private async void InputTextBox_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			e.Handled = true;
			await SendTextAsync(InputTextBox.Text);
		}
	}

	private async Task SendTextAsync(string text)
	{
		// Whitespace-only text is ignored. If the manager returns false, a warning is shown and
		// the input text is kept so it can be resent.
		var trimmed = text.Trim();
		if (string.IsNullOrEmpty(trimmed)) return;

		var ok = await _msgManager.SendGroupMessageAsync(_myCall, _groupName, trimmed);
		if (!ok)
		{
			StatusText.Text       = "Cannot TX: set Call-SSID & Passcode and Connect.";
			StatusText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
			return;
		}

		// Add self to nicks if not already there
		if (!_nicks.Contains(_myCall, StringComparer.OrdinalIgnoreCase))
			_nicks.Add(_myCall);

		// Only successfully sent messages are recorded, and each is added to the shared history
		// before it is rendered.
		var entry = new ChatEntry(DateTime.Now, _myCall, trimmed, isOutgoing: true);
		_history.Add(entry);
		AppendEntryToDocument(entry);

		InputTextBox.Clear();
		StatusText.Text       = $"Sent to #{_groupName}";
		StatusText.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
	}
}
