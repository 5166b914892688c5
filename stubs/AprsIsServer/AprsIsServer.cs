// Stand-in for an APRS-IS feed server, so the client can be run and tested on this machine.
// It listens on 127.0.0.1, answers logins ("verified" unless the passcode is -1, without checking
// it), keeps each connection's filter (only the b/ and g/ terms) and relays the packets of verified
// connections to every other connection whose filter passes them. It is no full APRS-IS server.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AprsIsStandIn;

public sealed class AprsIsServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Connection> _connections = new();

    /// <summary>
    /// Starts listening at once; port 0 takes any free port, which Port then tells.
    /// </summary>
    public AprsIsServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = ServeAsync(new Connection(tcp));
        }
    }

    private async Task ServeAsync(Connection conn)
    {
        lock (_connections) _connections.Add(conn);
        try
        {
            await conn.SendAsync("# AprsIsServer stand-in");
            while (await conn.Reader.ReadLineAsync(_cts.Token) is { } line)
            {
                if (conn.Call is null)
                    await LoginAsync(conn, line);
                else if (line.StartsWith("#filter ", StringComparison.OrdinalIgnoreCase))
                    conn.Filter = line[8..].Trim();
                else if (conn.Verified && !line.StartsWith('#') && line.Length > 0)
                    await RelayAsync(conn, line);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // The peer went away or the server is stopping.
        }
        finally
        {
            lock (_connections) _connections.Remove(conn);
            conn.Dispose();
        }
    }

    /// <summary>
    /// Reads "user CALL pass P vers NAME VERSION filter F"; lines before a login are ignored.
    /// </summary>
    private static async Task LoginAsync(Connection conn, string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2 || !words[0].Equals("user", StringComparison.OrdinalIgnoreCase))
            return;

        int pass = Array.FindIndex(words, w => w.Equals("pass", StringComparison.OrdinalIgnoreCase));
        int filter = Array.FindIndex(words, w => w.Equals("filter", StringComparison.OrdinalIgnoreCase));
        conn.Call = words[1].ToUpperInvariant();
        conn.Verified = pass > 0 && pass + 1 < words.Length && words[pass + 1] != "-1";
        conn.Filter = filter > 0 ? string.Join(' ', words[(filter + 1)..]) : string.Empty;
        await conn.SendAsync($"# logresp {conn.Call} {(conn.Verified ? "verified" : "unverified")}");
    }

    private async Task RelayAsync(Connection from, string line)
    {
        Connection[] targets;
        lock (_connections)
            targets = _connections.Where(c => c != from && c.Call is not null && Passes(c.Filter, line)).ToArray();

        foreach (var target in targets)
        {
            try
            {
                await target.SendAsync(line);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // That connection is closing; its own loop removes it.
            }
        }
    }

    /// <summary>
    /// b/C1/C2 passes packets from a listed source call; g/N1/N2 passes messages to a listed name.
    /// </summary>
    private static bool Passes(string filter, string line)
    {
        int gt = line.IndexOf('>');
        int colon = gt > 0 ? line.IndexOf(':', gt) : -1;
        if (colon < 0)
            return false;

        string source = line[..gt];
        string info = line[(colon + 1)..];
        string? addressee = info.Length >= 11 && info[0] == ':' && info[10] == ':' ? info[1..10].Trim() : null;

        foreach (string term in filter.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = term.Split('/');
            var names = parts.Skip(1);
            if (parts[0] == "b" && names.Contains(source, StringComparer.OrdinalIgnoreCase))
                return true;
            if (parts[0] == "g" && addressee is not null && names.Contains(addressee, StringComparer.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_connections)
        {
            foreach (var conn in _connections)
                conn.Dispose();
        }
    }

    private sealed class Connection : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamWriter _writer;
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public Connection(TcpClient tcp)
        {
            _tcp = tcp;
            var stream = tcp.GetStream();
            Reader = new StreamReader(stream, Encoding.ASCII);
            _writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        }

        public StreamReader Reader { get; }
        public string? Call { get; set; }
        public bool Verified { get; set; }
        public string Filter { get; set; } = string.Empty;

        public async Task SendAsync(string line)
        {
            await _writeLock.WaitAsync();
            try
            {
                await _writer.WriteLineAsync(line);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public void Dispose() => _tcp.Dispose();
    }
}
