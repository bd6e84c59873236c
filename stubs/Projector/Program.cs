// Stand-in for a PJLink projector: dotnet run --project stubs/Projector -- <port> [password]
using Stubs.Projector;

var port = args.Length > 0 ? int.Parse(args[0]) : 4352;
var password = args.Length > 1 ? args[1] : null;
using var projector = FakeProjector.Start(port, password);
Console.WriteLine($"Stand-in PJLink projector on 127.0.0.1:{projector.Port} ({(password == null ? "no password" : "MD5 password")}); Ctrl+C stops it");
await Task.Delay(Timeout.Infinite);
