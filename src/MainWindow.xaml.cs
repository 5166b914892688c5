/*
 * Runs the main window of a station watcher: it keeps an editable watch list of callsigns,
 * connects an APRS-IS client filtered to those callsigns, and reacts to position packets by
 * updating each station's distance and bearing and playing near-zone or far-zone voice or tone
 * alerts. Private and group messages are routed through the message manager into per-peer and
 * group chat windows, whose histories live here and outlive the windows. Client and manager events
 * can arrive off the UI thread, so each one is marshalled onto it with Dispatcher.Invoke before it
 * touches shared state. Most user changes end in SaveCurrentSettings, which does nothing while
 * settings are being applied or before the window has loaded. Any change to the watch list,
 * callsign, passcode or group pushes a new server filter while connected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AprsSimple.Services;
using System.Linq;
using System.Diagnostics;

namespace AprsSimple
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound to the list box, so its order is both the displayed order and the saved order. Its
        /// callsigns are also the filter list passed to Start and UpdateFilterAsync.
        /// </summary>
        private readonly ObservableCollection<Models.WatchedStation> _stations = new();
        private readonly AprsIsClient _aprsClient = new();
        private readonly VoiceAlertService _voiceService = new();
        /// <summary>
        /// The message manager and the beacon service are built in the constructor around the same
        /// _aprsClient instance, so both send through the one connection.
        /// </summary>
        private readonly AprsMessageManager _msgManager;
        private readonly AprsBeaconService _beaconService;
        /// <summary>
        /// Each tick refreshes every station's last-heard display from its stored LastHeardUtc.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _lastHeardTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        /// <summary>
        /// Private chat histories keyed by peer callsign. The keys are trimmed and uppercased
        /// before use, and the comparer is case-insensitive as well. A history is kept after its
        /// window closes, so reopening a chat shows the earlier entries.
        /// </summary>
        private readonly Dictionary<string, List<Models.ChatEntry>> _chatHistories = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// At most one open ChatWindow per peer. The window's Closed handler removes its entry, so
        /// this map never holds closed windows.
        /// </summary>
        private readonly Dictionary<string, ChatWindow> _openChats = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Passed by reference into the group chat window, which shares this list and the nick list
        /// below.
        /// </summary>
        private readonly List<Models.ChatEntry> _groupHistory = new();
        /// <summary>
        /// Callsigns seen in the group channel, plus our own callsign once the group window has
        /// been opened.
        /// </summary>
        private readonly ObservableCollection<string> _groupNicks = new();
        /// <summary>
        /// Null whenever no group window is open. The window's Closed handler resets it to null.
        /// </summary>
        private GroupChatWindow? _groupChatWindow;

        private AppSettings _settings = new();
        /// <summary>
        /// Set while ApplySettings assigns checkbox values. Those assignments fire the Changed
        /// handlers, and this flag stops them from saving settings that are only half applied.
        /// </summary>
        private bool _isLoadingSettings;
        /// <summary>
        /// Position of the last left press, taken relative to the window, used to measure the drag
        /// threshold.
        /// </summary>
        private Point _dragStartPoint;

        public MainWindow()
        {
            // Must run first because the lines below use named controls such as StationsListBox.
            InitializeComponent();
            _msgManager = new AprsMessageManager(_aprsClient);
            _beaconService = new AprsBeaconService(_aprsClient);

            StationsListBox.ItemsSource = _stations;
            // Dispatcher.Invoke runs each handler synchronously on the UI thread, so the
            // collections and controls are only touched from that thread.
            _aprsClient.StatusChanged += s => Dispatcher.Invoke(() => UpdateConnectionStatus(s));
            _aprsClient.RawLineReceived += line => Dispatcher.Invoke(() => LastPacketText.Text = line);
            _aprsClient.PacketReceived += packet => Dispatcher.Invoke(() => HandlePacket(packet));
            // Handed to the manager without the dispatcher, and the returned task is discarded.
            // The callsign and group are read from _settings at the moment each message arrives,
            // so option changes apply to the next message.
            _aprsClient.MessageReceived += msg => _ = _msgManager.HandleIncomingAsync(msg, _settings.MyCallsign, _settings.GroupChannel);
            _msgManager.IncomingMessageReceived += msg => Dispatcher.Invoke(() => ShowIncomingMessage(msg));
            _msgManager.GroupMessageReceived += msg => Dispatcher.Invoke(() => ShowGroupMessage(msg));
            // Finds the last outgoing entry with the acknowledged message id in that peer's
            // history. If a chat window for the peer is open, its badge is updated too. The key is
            // normalized the same way OpenChatWindow builds it.
            _msgManager.MessageAckUpdated += (msgId, toCall, badge, isAcked) => Dispatcher.Invoke(() =>
            {
                if (_chatHistories.TryGetValue(toCall.Trim().ToUpperInvariant(), out var list))
                {
                    var entry = list.LastOrDefault(x => x.IsOutgoing && x.MsgId == msgId);
                    if (entry != null) { entry.AckBadge = badge; entry.IsAcked = isAcked; }
                }
                if (_openChats.TryGetValue(toCall.Trim().ToUpperInvariant(), out var window))
                    window.UpdateAckBadge(msgId, badge, isAcked);
            });
            _beaconService.BeaconSent += info => Dispatcher.Invoke(() => LastPacketText.Text = info);
            // Sets the speaking flag on the watched station whose callsign matches, for the UI
            // indicator. Callsigns that are not watched are ignored.
            _voiceService.SpeakingStateChanged += (call, isSpeaking) => Dispatcher.Invoke(() =>
            {
                var st = _stations.FirstOrDefault(s => string.Equals(s.Callsign, call, StringComparison.OrdinalIgnoreCase));
                if (st != null) st.IsSpeaking = isSpeaking;
            });
            // Runs before the window has loaded, so IsLoaded is false and any SaveCurrentSettings
            // call during this step returns without saving.
            LoadSavedSettings();
            _lastHeardTimer.Tick += (_, _) => { foreach (var s in _stations) s.RefreshLastHeard(); };
            _lastHeardTimer.Start();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Starts the speech model preload, optionally auto-connects, then detects a location only
        /// when one of the two coordinates is missing.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Not awaited. The preload reports progress through this callback into the status
            // text.
            SpeechToTextService.PreloadModelAsync(msg => Dispatcher.Invoke(() => LastPacketText.Text = msg));

            if (_settings.AutoConnectOnStart && !_aprsClient.IsConnected)
            {
                // Filter list is the current watch list. It changes later only through
                // UpdateFilterAsync.
                _aprsClient.Start(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
                ConnectButton.Content = "Disconnect";
            }
            
            // Auto-detect location if not set
            if (_settings.MyLatitude == null || _settings.MyLongitude == null)
            {
                await AutoDetectLocationAsync();
            }
        }

        /// <summary>
        /// On success it stores the detected coordinates, recomputes every distance and saves. On a
        /// null result the settings are left untouched and only a hint is shown.
        /// </summary>
        private async Task AutoDetectLocationAsync()
        {
            LastPacketText.Text = "Detecting coordinates...";
            var loc = await LocationService.DetectAsync();
            if (loc != null)
            {
                _settings.MyLatitude = loc.Latitude;
                _settings.MyLongitude = loc.Longitude;
                // F4 rounds to four decimals, e.g. 51.50735 shows as 51.5074.
                LastPacketText.Text = $"Coords: {loc.Latitude:F4}, {loc.Longitude:F4} ({loc.Source})";
                RecalculateAllDistances();
                SaveCurrentSettings();
            }
            else
            {
                LastPacketText.Text = "Location unavailable; set coords in Options.";
            }
        }

        private void LoadSavedSettings()
        {
            ApplySettings(SettingsService.Load());
        }

        /// <summary>
        /// Replaces the whole settings object and rebuilds the station list from the saved entries.
        /// It is used at startup and when Options returns imported settings. Rebuilt stations carry
        /// configuration only, so position, last-heard time and distance start empty until new
        /// packets arrive.
        /// </summary>
        private void ApplySettings(AppSettings loaded)
        {
            _isLoadingSettings = true;
            try
            {
                _settings = loaded;
                AlwaysOnTopCheckBox.IsChecked = _settings.AlwaysOnTop;
                Topmost = _settings.AlwaysOnTop;
                MuteCheckBox.IsChecked = _settings.IsMuted;
                // A blank channel changes only the button label to the fallback text. The stored
                // GroupChannel stays blank.
                GroupChatButton.Content = "# " + (string.IsNullOrWhiteSpace(_settings.GroupChannel) ? "ODC" : _settings.GroupChannel);

                if (!string.IsNullOrWhiteSpace(_settings.SelectedVoice))
                    _voiceService.SelectVoice(_settings.SelectedVoice);

                // Cleared and refilled in place rather than replaced, so the ItemsSource binding
                // stays attached.
                _stations.Clear();
                foreach (var saved in _settings.WatchedStations)
                {
                    // Saved entries with a blank callsign are dropped here.
                    if (!string.IsNullOrWhiteSpace(saved.Callsign))
                    {
                        _stations.Add(new Models.WatchedStation
                        {
                            Callsign = saved.Callsign,
                            Tag = saved.Tag,
                            IsEnabled = saved.IsEnabled,
                            MinDistanceKm = saved.MinDistanceKm,
                            MaxDistanceKm = saved.MaxDistanceKm,
                            CustomVoice = saved.CustomVoice,
                            AlertType = saved.AlertType,
                            ToneHz = saved.ToneHz,
                            FarAlertType = saved.FarAlertType,
                            FarVoice = saved.FarVoice,
                            FarToneHz = saved.FarToneHz,
                            DistanceVolumeOverride = saved.DistanceVolumeOverride
                        });
                    }
                }
            }
            finally
            {
                // Cleared in finally so that an exception during apply cannot leave saving
                // disabled for good.
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Copies the checkbox states and a configuration snapshot of each station into _settings,
        /// then persists them. Runtime fields such as position and distance are not part of the
        /// snapshot. It returns early while loading and before the window has loaded.
        /// </summary>
        private void SaveCurrentSettings()
        {
            if (_isLoadingSettings || !IsLoaded) return;

            _settings.AlwaysOnTop = AlwaysOnTopCheckBox.IsChecked == true;
            _settings.IsMuted = MuteCheckBox.IsChecked == true;
            _settings.WatchedStations = _stations.Select(s => new SavedStation
            {
                Callsign = s.Callsign,
                Tag = s.Tag,
                IsEnabled = s.IsEnabled,
                MinDistanceKm = s.MinDistanceKm,
                MaxDistanceKm = s.MaxDistanceKm,
                CustomVoice = s.CustomVoice,
                AlertType = s.AlertType,
                ToneHz = s.ToneHz,
                FarAlertType = s.FarAlertType,
                FarVoice = s.FarVoice,
                FarToneHz = s.FarToneHz,
                DistanceVolumeOverride = s.DistanceVolumeOverride
            }).ToList();
            SettingsService.Save(_settings);
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_aprsClient.IsConnected)
            {
                _aprsClient.Stop();
                ConnectButton.Content = "Connect";
            }
            else
            {
                // Saves before starting, so the persisted watch list matches the filter used for
                // this connection.
                SaveCurrentSettings();
                _aprsClient.Start(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
                ConnectButton.Content = "Disconnect";
            }
        }

        /// <summary>
        /// The status text decides both the dot fill and the beacon. A status starting with
        /// "Connected" configures beaconing from the settings. "Connecting" and any other status
        /// stop it. The button label resets to Connect only for the exact text "Disconnected", so
        /// any other status leaves it unchanged.
        /// </summary>
        private void UpdateConnectionStatus(string status)
        {
            StatusDot.ToolTip = status;
            LastPacketText.Text = status;

            if (status.StartsWith("Connected", StringComparison.OrdinalIgnoreCase))
            {
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
                ConnectButton.Content = "Disconnect";
                // Runs on every Connected status, so beaconing is reconfigured after each
                // reconnect as well.
                _beaconService.Configure(_settings);
            }
            else if (status.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
            {
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
                _beaconService.Stop();
            }
            else
            {
                StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                _beaconService.Stop();
                if (status == "Disconnected") ConnectButton.Content = "Connect";
            }
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            var about = new AboutWindow { Owner = this };
            about.ShowDialog();
        }

        private async void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Captured before the dialog because the code compares them with _settings afterwards,
            // which relies on the dialog editing that same object.
            var previousCallsign = _settings.MyCallsign;
            var previousPasscode = _settings.Passcode;
            var optionsWindow = new OptionsWindow(_settings, _voiceService, _beaconService) { Owner = this };
            if (optionsWindow.ShowDialog() == true)
            {
                // An import replaces _settings and the station list wholesale through
                // ApplySettings. Everything after this line then works on the new object.
                if (optionsWindow.ImportedSettings != null) ApplySettings(optionsWindow.ImportedSettings);
                _voiceService.SelectVoice(_settings.SelectedVoice);
                RecalculateAllDistances();
                if (_settings.AutoSortByDistance) SortStationsByDistance();
                SaveCurrentSettings();

                if (_aprsClient.IsConnected)
                {
                    // Callsign is compared case-insensitively and passcode ordinally. Any import
                    // counts as a change because the whole watch list may differ.
                    var filterChanged = optionsWindow.ImportedSettings != null
                        || !string.Equals(previousCallsign, _settings.MyCallsign, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(previousPasscode, _settings.Passcode, StringComparison.Ordinal);
                    // With no filter change, only the beacon is reconfigured from the edited
                    // settings.
                    if (filterChanged)
                        await _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
                    else
                        _beaconService.Configure(_settings);
                }
            }

        }

        private void GroupChatButton_Click(object sender, RoutedEventArgs e)
        {
            // user explicitly opened
            OpenGroupChat(bringToFront: true);
        }

        // opens group chat if not open, and optionally brings it to front
        // returns the window
        private GroupChatWindow OpenGroupChat(bool bringToFront)
        {
            if (_groupChatWindow != null)
            {
                if (bringToFront)
                {
                    if (_groupChatWindow.WindowState == WindowState.Minimized) _groupChatWindow.WindowState = WindowState.Normal;
                    _groupChatWindow.Activate();
                }
                return _groupChatWindow;
            }

            // Our own callsign joins the nick list once, and only when it is not blank.
            if (!_groupNicks.Contains(_settings.MyCallsign, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_settings.MyCallsign))
                _groupNicks.Add(_settings.MyCallsign);

            // The window receives the shared history and nick collections, not copies, so entries
            // added here appear in it.
            var win = new GroupChatWindow(_settings.MyCallsign, _settings.GroupChannel, _groupHistory, _groupNicks, _settings.CannedMessages, _msgManager) { Owner = this };

            // A group switch saves the new channel and, while connected, pushes a filter built
            // with the new group.
            win.GroupChanged += async (newGrp) =>
            {
                _settings.GroupChannel = newGrp;
                GroupChatButton.Content = "# " + newGrp;
                SaveCurrentSettings();
                if (_aprsClient.IsConnected)
                    await _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
            };

            win.PrivateChatRequested += (nick) =>
            {
                OpenChatWindow(nick, bringToFront: true);
            };

            // Clearing the field lets the next OpenGroupChat call create a fresh window over the
            // same history.
            win.Closed += (_, __) => { _groupChatWindow = null; };

            _groupChatWindow = win;
            win.Show();
            if (bringToFront) win.Activate();
            return win;
        }

        /// <summary>
        /// Shows the message in the status line, optionally plays a tone and speaks it, records the
        /// sender and the entry, then raises the group window. The tone is awaited first, so the
        /// history append and window handling run only after it has finished playing.
        /// </summary>
        private async void ShowGroupMessage(AprsMessagePacket msg)
        {
            LastPacketText.Text = $"#{_settings.GroupChannel} <{msg.FromCall}> {msg.Text}";

            if (_settings.VoiceEnabled && !_settings.IsMuted)
            {
                await _voiceService.PlayToneAsync(880, 140, 100);
                if (_settings.SpeakIncomingChat)
                {
                    // Lookup yields the station's custom voice and tag when the sender is watched.
                    // Otherwise both arguments are null.
                    var station = _stations.FirstOrDefault(s => string.Equals(s.Callsign, msg.FromCall, StringComparison.OrdinalIgnoreCase));
                    _voiceService.SpeakChatMessage(msg.FromCall, msg.Text, station?.CustomVoice, station?.Tag);
                }
            }

            // track nick only if seen in our group
            if (!_groupNicks.Contains(msg.FromCall, StringComparer.OrdinalIgnoreCase))
                _groupNicks.Add(msg.FromCall);

            // add to history
            var entry = new Models.ChatEntry(DateTime.Now, msg.FromCall, msg.Text, false);
            // Added to the shared history before the window branch below. A newly created window
            // is built over this list, so it already includes the entry.
            _groupHistory.Add(entry);

            // ensure window is open and visible
            if (_groupChatWindow != null)
            {
                // An open window is raised every time, even if it was minimized.
                _groupChatWindow.AddEntry(entry);
                if (_groupChatWindow.WindowState == WindowState.Minimized) _groupChatWindow.WindowState = WindowState.Normal;
                _groupChatWindow.Activate();
            }
            else
            {
                OpenGroupChat(bringToFront: true);
            }
        }

        private void SendMessageButton_Click(object sender, RoutedEventArgs e)
        {
            // The row button's Tag carries its station.
            if (sender is Button b && b.Tag is Models.WatchedStation station)
            {
                OpenSendMessage(station);
            }
        }

        private void OpenSendMessage(Models.WatchedStation station)
        {
            OpenChatWindow(station.Callsign, bringToFront: true);
        }

        /// <summary>
        /// Normalizes the peer key, clears the station's unread flag and makes sure a history list
        /// exists. It then reuses an open window or creates one over that history. For example, "
        /// ab1cd " becomes the key "AB1CD".
        /// </summary>
        private ChatWindow OpenChatWindow(string peerCall, bool bringToFront)
        {
            var key = peerCall.Trim().ToUpperInvariant();
            var station = _stations.FirstOrDefault(s => string.Equals(s.Callsign, key, StringComparison.OrdinalIgnoreCase));
            if (station != null) station.HasUnreadMessage = false;

            // The history is created even when a window already exists, so later messages always
            // find a list.
            if (!_chatHistories.TryGetValue(key, out var history))
            {
                history = new List<Models.ChatEntry>();
                _chatHistories[key] = history;
            }

            if (_openChats.TryGetValue(key, out var existing))
            {
                if (bringToFront)
                {
                    if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                    existing.Activate();
                }
                return existing;
            }

            var win = new ChatWindow(_settings.MyCallsign, key, history, _settings.CannedMessages, _msgManager)
            {
                Owner = this
            };
            _openChats[key] = win;
            // Only the window entry is removed. The history stays, so a reopened window shows past
            // messages.
            win.Closed += (_, __) => _openChats.Remove(key);
            win.Show();
            if (bringToFront) win.Activate();
            return win;
        }

        /// <summary>
        /// Plays the alert and speech like the group path, then appends to the peer's history.
        /// Unlike group messages, a closed chat is not opened automatically. The sender's row is
        /// marked unread instead and scrolled into view.
        /// </summary>
        private async void ShowIncomingMessage(AprsMessagePacket msg)
        {
            LastPacketText.Text = "Msg from " + msg.FromCall + ": " + msg.Text;
            
            if (_settings.VoiceEnabled && !_settings.IsMuted)
            {
                await _voiceService.PlayToneAsync(1046, 180, 100); // C6
                if (_settings.SpeakIncomingChat)
                {
                    var station = _stations.FirstOrDefault(s => string.Equals(s.Callsign, msg.FromCall, StringComparison.OrdinalIgnoreCase));
                    _voiceService.SpeakChatMessage(msg.FromCall, msg.Text, station?.CustomVoice, station?.Tag);
                }
            }

            var peerCall = msg.FromCall.Trim().ToUpperInvariant();
            if (!_chatHistories.TryGetValue(peerCall, out var history))
            {
                history = new List<Models.ChatEntry>();
                _chatHistories[peerCall] = history;
            }
            // The entry uses the normalized callsign, matching the history key.
            var entry = new Models.ChatEntry(DateTime.Now, peerCall, msg.Text, false);
            history.Add(entry);

            if (_openChats.TryGetValue(peerCall, out var existing))
            {
                existing.AddEntry(entry);
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
            }
            else
            {
                var station = _stations.FirstOrDefault(s => string.Equals(s.Callsign, peerCall, StringComparison.OrdinalIgnoreCase));
                if (station == null)
                {
                    // An unknown sender becomes an enabled watched station so its unread mark has
                    // a row. It is saved, and while connected the filter update is started without
                    // awaiting it.
                    station = new Models.WatchedStation { Callsign = peerCall, IsEnabled = true };
                    _stations.Add(station);
                    SaveCurrentSettings();
                    if (_aprsClient.IsConnected)
                    {
                        _ = _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
                    }
                }
                station.HasUnreadMessage = true;
                StationsListBox.ScrollIntoView(station);
            }
        }

        /// <summary>
        /// Walks from the clicked MenuItem to its ContextMenu and then to the element the menu was
        /// opened on, returning that element's DataContext as a station. It returns null if any
        /// link does not match.
        /// </summary>
        private static Models.WatchedStation? GetContextStation(object sender)
        {
            if (sender is MenuItem item && item.Parent is ContextMenu menu && menu.PlacementTarget is FrameworkElement element)
                return element.DataContext as Models.WatchedStation;
            return null;
        }

        private void ContextSendMessage_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextStation(sender) is { } station) OpenSendMessage(station);
        }

        private void ContextOpenMap_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextStation(sender) is { } station)
            {
                var url = "https://aprs.fi/#!call=a%2F" + Uri.EscapeDataString(station.Callsign);
                // UseShellExecute makes the URL open in the default browser rather than being run
                // as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        private void ContextEditStation_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextStation(sender) is { } station)
            {
                var win = new StationOptionsWindow(station, _voiceService) { Owner = this };
                // Saves only when the dialog returns true. The dialog receives the station object
                // itself, so its changes are seen through that object.
                if (win.ShowDialog() == true) SaveCurrentSettings();
            }
        }

        private async void ContextRemoveStation_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextStation(sender) is { } station)
            {
                // Removing the row also drops the callsign from the next filter and from the saved
                // list.
                _stations.Remove(station);
                SaveCurrentSettings();
                if (_aprsClient.IsConnected)
                    await _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
            }
        }

        private void EditStationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is Models.WatchedStation station)
            {
                var win = new StationOptionsWindow(station, _voiceService) { Owner = this };
                if (win.ShowDialog() == true)
                {
                    SaveCurrentSettings();
                }
            }
        }

        private async void AddCallButton_Click(object sender, RoutedEventArgs e)
        {
            await AddCallsignAsync();
        }

        private async void NewCallTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so the Enter key is not processed further after the callsign is
                // added.
                e.Handled = true;
                await AddCallsignAsync();
            }
        }

        /// <summary>
        /// Trims and uppercases the text, e.g. "w1aw " becomes "W1AW". Blank input is ignored. A
        /// callsign already watched only clears the box, so the list never holds duplicates.
        /// </summary>
        private async Task AddCallsignAsync()
        {
            var call = NewCallTextBox.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(call)) return;
            if (_stations.Any(s => string.Equals(s.Callsign, call, StringComparison.OrdinalIgnoreCase)))
            {
                NewCallTextBox.Clear();
                return;
            }

            _stations.Add(new Models.WatchedStation { Callsign = call, IsEnabled = true });
            NewCallTextBox.Clear();
            SaveCurrentSettings();
            if (_aprsClient.IsConnected)
                await _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
        }

        private async void RemoveStationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is Models.WatchedStation station)
            {
                _stations.Remove(station);
                SaveCurrentSettings();
                if (_aprsClient.IsConnected)
                    await _aprsClient.UpdateFilterAsync(_settings.MyCallsign, _settings.Passcode, _settings.GroupChannel, _stations.Select(s => s.Callsign));
            }
        }

        /// <summary>
        /// The checkbox change handlers also fire during ApplySettings, where the loading flag
        /// makes the save return early.
        /// </summary>
        private void StationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            SaveCurrentSettings();
        }

        private void AlwaysOnTopCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Applied at once, because SaveCurrentSettings only stores the flag.
            Topmost = AlwaysOnTopCheckBox.IsChecked == true;
            SaveCurrentSettings();
        }

        private void MuteCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            SaveCurrentSettings();
        }

        private void CallsignMapButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is Models.WatchedStation station)
            {
                // One button serves two uses: with an unread message it opens the chat, otherwise
                // it opens the station's map page.
                if (station.HasUnreadMessage)
                {
                    station.HasUnreadMessage = false;
                    OpenChatWindow(station.Callsign, bringToFront: true);
                }
                else
                {
                    var url = "https://aprs.fi/#!call=a%2F" + Uri.EscapeDataString(station.Callsign);
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
        }

        private void HandlePacket(AprsPositionPacket packet)
        {
            // Own position updates only when auto-position is on, the callsign is not blank, it
            // does not start with N0CAL, and it equals the packet's callsign.
            var operatorCallsign = _settings.MyCallsign.Trim().ToUpperInvariant();
            if (_settings.UseAutoMyPosition && !string.IsNullOrWhiteSpace(operatorCallsign)
                && !operatorCallsign.StartsWith("N0CAL", StringComparison.OrdinalIgnoreCase)
                && string.Equals(packet.Callsign, operatorCallsign, StringComparison.OrdinalIgnoreCase))
            {
                // Updated before the watch-list lookup. If the operator's own callsign is also
                // watched, its distance is computed from the fresh position.
                _settings.MyLatitude = packet.Latitude;
                _settings.MyLongitude = packet.Longitude;
                RecalculateAllDistances();
                SaveCurrentSettings();
            }

            var station = _stations.FirstOrDefault(s => string.Equals(s.Callsign, packet.Callsign, StringComparison.OrdinalIgnoreCase));
            // Packets from callsigns that are not watched end here, after the own-position step.
            if (station == null) return;

            station.Latitude = packet.Latitude;
            station.Longitude = packet.Longitude;
            // Stored in UTC, which the one-second timer uses to refresh the last-heard display.
            station.LastHeardUtc = DateTime.UtcNow;
            station.LastComment = packet.Comment;

            // Not awaited, so the sort below can run before any alert finishes speaking.
            UpdateStationDistanceAndAlert(station);
            if (_settings.AutoSortByDistance) SortStationsByDistance();
        }

        /// <summary>
        /// Updates distance, bearing and cardinal direction for every station that has a position.
        /// It does nothing without both of our coordinates, and it never fires alerts.
        /// </summary>
        private void RecalculateAllDistances()
        {
            if (_settings.MyLatitude == null || _settings.MyLongitude == null) return;
            double myLat = _settings.MyLatitude.Value;
            double myLon = _settings.MyLongitude.Value;
            foreach (var s in _stations)
            {
                if (s.HasPosition)
                {
                    // The null-forgiving operators rely on HasPosition meaning that both
                    // coordinates are set.
                    double dist = GeoMath.HaversineKm(myLat, myLon, s.Latitude!.Value, s.Longitude!.Value);
                    double bearing = GeoMath.BearingDegrees(myLat, myLon, s.Latitude.Value, s.Longitude.Value);
                    s.DistanceKm = dist;
                    s.BearingDeg = bearing;
                    s.CardinalDirection = GeoMath.ToCardinal8(bearing);
                }
            }
        }

        /// <summary>
        /// Updates the station's distance and direction, then decides near-zone and far-zone
        /// alerts. Distance is always updated. Alerts are skipped for disabled stations, when voice
        /// is off, or when muted.
        /// </summary>
        private async void UpdateStationDistanceAndAlert(Models.WatchedStation station)
        {
            if (!station.HasPosition || _settings.MyLatitude == null || _settings.MyLongitude == null) return;

            double myLat = _settings.MyLatitude.Value;
            double myLon = _settings.MyLongitude.Value;

            double dist = GeoMath.HaversineKm(myLat, myLon, station.Latitude!.Value, station.Longitude!.Value);
            double bearing = GeoMath.BearingDegrees(myLat, myLon, station.Latitude!.Value, station.Longitude!.Value);
            string direction = GeoMath.ToCardinal8(bearing);

            station.DistanceKm = dist;
            station.BearingDeg = bearing;
            station.CardinalDirection = direction;

            if (!station.IsEnabled || !_settings.VoiceEnabled || _settings.IsMuted) return;

            int cooldownSec = _settings.CooldownSeconds;
            var now = DateTime.UtcNow;
            // Computed once and shared by both zones. The computation also updates the station's
            // hysteresis reference.
            int volPct = ComputeAlertVolumePercent(station, dist);

            // NEAR zone
            double? nearMax = station.MaxDistanceKm ?? (station.MinDistanceKm.HasValue ? null : _settings.AlertDistanceKm);
            if (nearMax.HasValue && dist < nearMax.Value && station.AlertType != Models.StationAlertType.Off)
            {
                // Allowed when nothing has been spoken yet or when at least cooldownSec seconds
                // have passed.
                bool shouldAlert = !station.LastSpokenUtc.HasValue ||
                                   (now - station.LastSpokenUtc.Value).TotalSeconds >= cooldownSec;

                // Entering the zone always alerts, whatever the cooldown. Inside the zone, a
                // packet repeats the alert only once the cooldown has passed. With a 300 s
                // cooldown, entering at t=0 alerts, a packet at t=120 stays silent, and one at
                // t=310 alerts again.
                if (!station.WasInRange || shouldAlert)
                {
                    station.WasInRange = true;
                    // Set before the await, so a packet handled while the alert is playing already
                    // sees the cooldown.
                    station.LastSpokenUtc = now;
                    await _voiceService.AlertZoneAsync(station, dist, direction,
                        station.AlertType, station.CustomVoice, station.ToneHz, volPct);
                }
            }
            else
            {
                // Leaving the zone, or an alert type of Off, clears the flag so the next entry
                // alerts immediately.
                station.WasInRange = false;
            }

            // FAR zone (optional)
            if (station.MinDistanceKm.HasValue && dist > station.MinDistanceKm.Value &&
                station.FarAlertType != Models.StationAlertType.Off)
            {
                bool shouldAlert = !station.LastFarSpokenUtc.HasValue ||
                                   (now - station.LastFarSpokenUtc.Value).TotalSeconds >= cooldownSec;

                if (!station.WasInFarRange || shouldAlert)
                {
                    station.WasInFarRange = true;
                    station.LastFarSpokenUtc = now;
                    await _voiceService.AlertZoneAsync(station, dist, direction,
                        station.FarAlertType, station.FarVoice, station.FarToneHz, volPct);
                }
            }
            else
            {
                station.WasInFarRange = false;
            }
        }

        /// <summary>
        /// Returns 100 when distance-based volume is off, using the station override if set and the
        /// global setting otherwise. It falls linearly from 100 at 0 km to the clamped minimum at
        /// the zone edge and stays there beyond it. For example, with a minimum of 20, an edge of
        /// 25 and a reference of 10 km, t = 0.4 and the result is 100 - 80 * 0.4 = 68.
        /// </summary>
        private int ComputeAlertVolumePercent(Models.WatchedStation station, double km)
        {
            if (!(station.DistanceVolumeOverride ?? _settings.DistanceVolumeEnabled)) return 100;
            // A negative hysteresis is treated as 0, which moves the reference on every call.
            double hysteresis = Math.Max(0, _settings.DistanceVolumeHysteresisKm);
            // The reference distance moves only after a change of at least the hysteresis, so
            // small position jitter leaves the volume unchanged.
            if (station.LastVolumeDistanceKm == null || Math.Abs(km - station.LastVolumeDistanceKm.Value) >= hysteresis)
                station.LastVolumeDistanceKm = km;
            double reference = station.LastVolumeDistanceKm!.Value;
            double maxDist = station.MaxDistanceKm ?? _settings.AlertDistanceKm;
            // A zero or negative edge falls back to 25 km, which avoids dividing by zero.
            if (maxDist <= 0) maxDist = 25;
            // The minimum is clamped to 5..100, so alerts never drop below 5 percent.
            int minPct = Math.Clamp(_settings.DistanceVolumeMinPercent, 5, 100);
            double t = Math.Clamp(reference / maxDist, 0, 1);
            return (int)Math.Round(100 - (100 - minPct) * t);
        }

        private void SortStationsByDistance()
        {
            // Stations without a distance sort last. OrderBy is stable, so ties keep their current
            // order.
            var sorted = _stations.OrderBy(s => s.DistanceKm ?? double.MaxValue).ToList();
            // Reorders in place with Move instead of replacing the collection, which keeps the
            // binding. Each step puts sorted[i] at index i, and earlier indexes are already final.
            // For example, [C,A,B] sorted to [A,B,C] takes Move(1,0) and then Move(2,1).
            for (int i = 0; i < sorted.Count; i++)
            {
                int currentIndex = _stations.IndexOf(sorted[i]);
                if (currentIndex != i)
                {
                    _stations.Move(currentIndex, i);
                }
            }
        }

        private void StationsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void StationsListBox_MouseMove(object sender, MouseEventArgs e)
        {
            // Dragging is off while auto-sort is on, because the next packet would re-sort the
            // list anyway.
            if (e.LeftButton != MouseButtonState.Pressed || _settings.AutoSortByDistance) return;

            // Do not start dragging if we are clicking a button or checkbox inside
            if (FindAncestor<Button>((DependencyObject)e.OriginalSource) != null || FindAncestor<CheckBox>((DependencyObject)e.OriginalSource) != null) return;

            Point currentPosition = e.GetPosition(null);
            Vector diff = _dragStartPoint - currentPosition;

            // A drag starts only after the pointer moves past the system drag distance on either
            // axis.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var listBoxItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
                if (listBoxItem?.DataContext is Models.WatchedStation station)
                {
                    // The station object itself is the drag payload, which the Drop handler reads
                    // back by type.
                    DragDrop.DoDragDrop(listBoxItem, station, DragDropEffects.Move);
                }
            }
        }

        private void StationsListBox_Drop(object sender, DragEventArgs e)
        {
            // Checked again at drop time, because auto-sort may have been switched on while the
            // drag was in progress.
            if (_settings.AutoSortByDistance) return;

            if (e.Data.GetData(typeof(Models.WatchedStation)) is not Models.WatchedStation draggedStation) return;

            var target = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            // Drops outside a row or onto the dragged row itself are ignored.
            if (target?.DataContext is not Models.WatchedStation targetStation || draggedStation == targetStation) return;

            int draggedIdx = _stations.IndexOf(draggedStation);
            int targetIdx = _stations.IndexOf(targetStation);

            if (draggedIdx >= 0 && targetIdx >= 0)
            {
                // The dragged station takes the target's index and the rows in between shift by
                // one. For example, dragging A onto C in [A,B,C,D] does Move(0,2) and gives
                // [B,C,A,D].
                _stations.Move(draggedIdx, targetIdx);
                SaveCurrentSettings();
            }
        }

        /// <summary>
        /// The nearest element of type T at or above the given one in the visual tree, or null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                // Text elements such as Run are not visuals, so they are walked up the logical tree.
                current = current is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Saves while the window is still loaded, so IsLoaded lets the save go through.
            SaveCurrentSettings();
            // The beacon service is disposed before the client it sends through.
            _beaconService.Dispose();
            _aprsClient.Dispose();
            _voiceService.Dispose();
        }
    }
}
