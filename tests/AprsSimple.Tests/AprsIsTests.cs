/*
 * Runs real TCP traffic on loopback, both against a local AprsIsServer and against a bare
 * TcpListener. Each Station connects an AprsIsClient's, AprsMessageManager's and
 * AprsBeaconService's events to concurrent queues, then starts the client. The tests never await a
 * callback directly: they poll those queues with Until. Pair creates the server on a free port and
 * connects two stations, waiting for both logins and transmit readiness before a test body sends
 * anything. The waits matter because a station only receives packets that match its filter once it
 * is logged in.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using AprsIsStandIn;
using AprsSimple.Services;
using Xunit;

namespace AprsSimple.Tests;

/// <summary>
/// The network jobs over the APRS-IS stand-in on 127.0.0.1, with the client, message manager and
/// beacon service joined as MainWindow joins them.
/// </summary>
public class AprsIsTests
{
    /// <summary>
    /// One logged-in client with its message manager and beacon service, recording every event it
    /// raises.
    /// </summary>
    private sealed class Station : IDisposable
    {
        public readonly AprsIsClient Client;
        public readonly AprsMessageManager Messages;
        public readonly AprsBeaconService Beacon;
        /// <summary>
        /// The client's events may fire away from the test thread while tests read these queues, so
        /// concurrent queues are used.
        /// </summary>
        public readonly ConcurrentQueue<string> Statuses = new(), Raw = new(), SendStatuses = new(), Acks = new();
        public readonly ConcurrentQueue<AprsPositionPacket> Positions = new();
        public readonly ConcurrentQueue<AprsMessagePacket> Incoming = new(), Group = new();

        public Station(int port, string call, string pass, params string[] watched)
        {
            Client = new AprsIsClient { Host = "127.0.0.1", Port = port };
            Messages = new AprsMessageManager(Client);
            Beacon = new AprsBeaconService(Client);
            Client.StatusChanged += Statuses.Enqueue;
            Client.RawLineReceived += Raw.Enqueue;
            Client.PacketReceived += Positions.Enqueue;
            // The handling task is discarded, so its outcome is seen only through the manager's
            // events. The call and group "ODC" passed here decide whether a message lands in
            // Incoming or Group.
            Client.MessageReceived += msg => _ = Messages.HandleIncomingAsync(msg, call, "ODC");
            Messages.IncomingMessageReceived += Incoming.Enqueue;
            Messages.GroupMessageReceived += Group.Enqueue;
            Messages.OutgoingStatusChanged += (_, status) => SendStatuses.Enqueue(status);
            // Each entry has the form "id badge acked", for example "7 [✓] True". The ack tests
            // match these exact strings.
            Messages.MessageAckUpdated += (id, _, badge, acked) => Acks.Enqueue($"{id} {badge} {acked}");
            // Start comes last, after every handler is attached, so the first status and the
            // banner are not lost.
            Client.Start(call, pass, "ODC", watched);
        }

        /// <summary>
        /// Waits for the server's login answer, so later packets meet this station's filter.
        /// </summary>
        public Task LoggedInAsync() => Until(() => Raw.Any(l => l.StartsWith("# logresp")));

        public void Dispose()
        {
            Beacon.Dispose();
            Client.Dispose();
        }
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or timeoutMs has passed; 5000 ms allows about
    /// 250 polls. The time spent checking the condition is not counted. The final assert checks
    /// once more, so a condition that becomes true after the last poll still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        for (int waited = 0; !condition() && waited < timeoutMs; waited += 20)
            await Task.Delay(20);
        Assert.True(condition(), "the awaited event did not come");
    }

    /// <summary>
    /// A stand-in server with two verified stations, AA1AA and BB2BB, logged in.
    /// </summary>
    private sealed class Pair : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server take a free port, which the stations then read back from
        /// Server.Port.
        /// </summary>
        public readonly AprsIsServer Server = new(0);
        public readonly Station A, B;

        /// <summary>
        /// Private, so a Pair can only be built through ConnectAsync, which waits for both logins.
        /// </summary>
        private Pair(params string[] watchedByB)
        {
            A = new Station(Server.Port, "AA1AA", "111");
            B = new Station(Server.Port, "BB2BB", "222", watchedByB);
        }

        public static async Task<Pair> ConnectAsync(params string[] watchedByB)
        {
            var pair = new Pair(watchedByB);
            await Task.WhenAll(pair.A.LoggedInAsync(), pair.B.LoggedInAsync());
            // A login answer does not by itself mean CanTransmit is already set, so this waits for
            // both flags as well.
            await Until(() => pair.A.Client.CanTransmit && pair.B.Client.CanTransmit);
            return pair;
        }

        public void Dispose()
        {
            // The stations are disposed before the server, so their connections close before the
            // listener goes away.
            A.Dispose();
            B.Dispose();
            Server.Dispose();
        }
    }

    [Fact]
    public async Task Connect_LogsInWithTheBuiltFilter_AndReportsTxRx()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var statuses = new ConcurrentQueue<string>();
        using var client = new AprsIsClient { Host = "127.0.0.1", Port = port };
        client.StatusChanged += statuses.Enqueue;

        // The inputs are lowercase, but the login line below expects them upper-cased. The filter
        // asks for g/ on the call and the group, and b/ on the watched stations plus the station's
        // own call.
        client.Start("aa1aa", "12345", "odc", new[] { "bb2bb" });
        using var peer = await listener.AcceptTcpClientAsync();
        var stream = peer.GetStream();
        // A banner line is written first, as a server would send, and only then is the login line
        // read.
        await stream.WriteAsync("# banner\r\n"u8.ToArray());
        string? login = await new StreamReader(stream).ReadLineAsync();

        Assert.Equal("user AA1AA pass 12345 vers BeaconEarWin 0.22 filter g/AA1AA g/ODC b/BB2BB/AA1AA", login);
        // "TX/RX" is reported even though this peer never sent a logresp line. With a "-1"
        // passcode the client reports "RX" instead.
        await Until(() => statuses.Contains("Connected (AA1AA · TX/RX)"));
        Assert.Contains($"Connecting to 127.0.0.1:{port}...", statuses);

        // The server closes the stream; the listener stays open but answers no new banner.
        peer.Close();
        // After the peer closes, sending must fail and the status must announce a reconnect delay
        // of 2s.
        await Until(() => !client.IsConnected);
        Assert.False(await client.SendPacketAsync("AA1AA>APRS,TCPIP*:>test"));
        Assert.Contains(statuses, s => s.EndsWith("Reconnecting in 2s..."));
        listener.Stop();
    }

    [Fact]
    public async Task ReceiveOnlyLogin_ReportsRx_AndSendsNoMessage()
    {
        using var server = new AprsIsServer(0);
        // A passcode of "-1" is a receive-only login, which the server answers with "unverified".
        using var a = new Station(server.Port, "AA1AA", "-1");
        await a.LoggedInAsync();

        await Until(() => a.Statuses.Contains("Connected (AA1AA · RX)"));
        Assert.Contains("# logresp AA1AA unverified", a.Raw);
        // SendMessageAsync gives null instead of an id when the client cannot transmit, and
        // reports a status starting "Cannot TX".
        Assert.Null(await a.Messages.SendMessageAsync("AA1AA", "BB2BB", "hello"));
        Assert.Contains(a.SendStatuses, s => s.StartsWith("Cannot TX"));
    }

    [Fact]
    public async Task WatchedPositionsArrive_OthersOnlyOnceTheFilterListsThem()
    {
        using var server = new AprsIsServer(0);
        using var watcher = new Station(server.Port, "AA1AA", "111", "BB2BB");
        using var b = new Station(server.Port, "BB2BB", "222");
        using var c = new Station(server.Port, "CC3CC", "333");
        await Task.WhenAll(watcher.LoggedInAsync(), b.LoggedInAsync(), c.LoggedInAsync());

        // C's line is formatted once so the resend loop below repeats exactly the same packet.
        string cLine = AprsParser.FormatPositionPacket("CC3CC", -10, -20, "/", ">", "car");
        await c.Client.SendPacketAsync(cLine);
        await b.Client.SendPacketAsync(AprsParser.FormatPositionPacket("BB2BB", 45.5, 9.25, "/", "-", "home"));
        await Until(() => watcher.Positions.Any(p => p.Callsign == "BB2BB"));
        var pos = watcher.Positions.Single(p => p.Callsign == "BB2BB");
        Assert.Equal((45.5, 9.25, "home"), (pos.Latitude, pos.Longitude, pos.Comment));
        // The 300 ms pause only shows that C's position did not arrive within that window.
        await Task.Delay(300);
        Assert.DoesNotContain(watcher.Positions, p => p.Callsign == "CC3CC");

        // The filter update carries the full watch list again, not just the added station.
        await watcher.Client.UpdateFilterAsync("AA1AA", "111", "ODC", new[] { "BB2BB", "CC3CC" });
        // The new filter line and C's packet travel on two connections, so C sends until it arrives.
        for (int i = 0; i < 10 && !watcher.Positions.Any(p => p.Callsign == "CC3CC"); i++)
        {
            await c.Client.SendPacketAsync(cLine);
            await Task.Delay(200);
        }
        Assert.Contains(watcher.Positions, p => p.Callsign == "CC3CC" && p.Latitude == -10 && p.Longitude == -20);
    }

    [Fact]
    public async Task BeaconNow_AndTheConfiguredLoop_ReachAnotherClient()
    {
        // B watches AA1AA, so A's beacons pass B's filter.
        using var pair = await Pair.ConnectAsync("AA1AA");
        var (a, b) = (pair.A, pair.B);
        var settings = new AppSettings
        {
            MyCallsign = "AA1AA", Passcode = "111", MyLatitude = 47.6062, MyLongitude = -122.3321,
            BeaconComments = new() { "first", "second" }
        };

        // Settings that hold only a callsign are refused, and nothing is sent.
        Assert.False(await a.Beacon.SendBeaconNowAsync(new AppSettings { MyCallsign = "AA1AA" }));
        Assert.True(await a.Beacon.SendBeaconNowAsync(settings));
        await Until(() => b.Positions.Any(p => p.Comment == "first"));
        // Single also checks that this one beacon arrived exactly once.
        var pos = b.Positions.Single();
        // The check uses 3 decimal places because the position passes through packet text and need
        // not come back exact.
        Assert.Equal(47.6062, pos.Latitude, 3);
        Assert.Equal(-122.3321, pos.Longitude, 3);

        // With the loop enabled, the next beacon must carry the second comment, so comments
        // advance from one beacon to the next. The wait of 8000 ms allows for the loop's timing.
        settings.BeaconEnabled = true;
        a.Beacon.Configure(settings);
        await Until(() => b.Positions.Any(p => p.Comment == "second"), 8000);
    }

    [Fact]
    public async Task DirectMessage_ArrivesOnce_AndIsAcked()
    {
        using var pair = await Pair.ConnectAsync();
        var (a, b) = (pair.A, pair.B);

        // The addressee is lowercase, yet the ack still matches. A non-null id means the message
        // was sent.
        string? id = await a.Messages.SendMessageAsync("AA1AA", "bb2bb", "Hello B");
        Assert.NotNull(id);
        await Until(() => a.Acks.Contains($"{id} [✓] True"));

        // The same line again, as a retry would send it: B acks it again but shows it once.
        await a.Client.SendPacketAsync($"AA1AA>APRS,TCPIP*::BB2BB    :Hello B{{{id}");
        // A acknowledges the repeat as well, which shows up as two ack lines in A's raw input. B's
        // Incoming must still hold the message only once.
        await Until(() => a.Raw.Count(l => l.EndsWith($":AA1AA    :ack{id}")) == 2);
        var msg = Assert.Single(b.Incoming);
        Assert.Equal(("AA1AA", "Hello B", id), (msg.FromCall, msg.Text, msg.MsgId));
    }

    [Fact]
    public async Task RejectedMessage_IsMarkedRejected_AndALaterAckIsIgnored()
    {
        using var pair = await Pair.ConnectAsync();
        var (a, b) = (pair.A, pair.B);

        // CC3CC is not logged in; B's connection sends its answers.
        string? id = await a.Messages.SendMessageAsync("AA1AA", "CC3CC", "Hello C");
        await b.Client.SendPacketAsync($"CC3CC>APRS,TCPIP*::AA1AA    :rej{id}");
        // A reject sets the "[rej]" badge with acked False.
        await Until(() => a.Acks.Contains($"{id} [rej] False"));
        await b.Client.SendPacketAsync($"CC3CC>APRS,TCPIP*::AA1AA    :ack{id}");
        // A handles its lines in order, so once this group post is in, the ack was handled.
        await b.Messages.SendGroupMessageAsync("BB2BB", "ODC", "sync");
        await Until(() => a.Group.Any());

        Assert.Contains("Rejected by CC3CC", a.SendStatuses);
        // The ack that arrives after the reject must not turn the message into acked.
        Assert.DoesNotContain($"{id} [✓] True", a.Acks);
    }

    [Fact]
    public async Task GroupMessage_ReachesTheOtherClientOfTheChannel()
    {
        using var pair = await Pair.ConnectAsync();
        var (a, b) = (pair.A, pair.B);

        // A lowercase group name is accepted. The post must reach B's Group queue and not
        // Incoming.
        Assert.True(await a.Messages.SendGroupMessageAsync("AA1AA", "odc", "hello group"));

        await Until(() => b.Group.Any(m => m.FromCall == "AA1AA" && m.Text == "hello group"));
        Assert.Empty(b.Incoming);
    }
}
