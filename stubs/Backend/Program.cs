// Stand-in for the booking backend. Start: dotnet run --project stubs/Backend -- [port] [seed.json]
// (port defaults to the seed's "port"); then point the client's API_URL at http://127.0.0.1:<port>.
using Stubs.Backend;

int? port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : null;
await using var backend = await StandInBackend.StartAsync(port, args.Length > 1 ? args[1] : null);
Console.WriteLine($"Stand-in backend listening on {backend.Url}");
await backend.App.WaitForShutdownAsync();
