// Starts the APRS-IS stand-in: dotnet run --project stubs/AprsIsServer -- [port]
// The port defaults to 14580; 0 takes any free port. Ctrl+C stops it.
using AprsIsStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14580;
using var server = new AprsIsServer(port);
Console.WriteLine($"APRS-IS stand-in listening on 127.0.0.1:{server.Port}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
