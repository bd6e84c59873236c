// Stand-in for the booking backend (the server that commands the bays): an ASP.NET Core app on
// 127.0.0.1 serving just what the lock-screen client calls. The endpoint list is in README.md
// ("Stand-ins"). Data lives in memory (BackendStore), seeded from backend-seed.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace Stubs.Backend;

/// <summary>A running stand-in backend: its base URL and its in-memory data.</summary>
public sealed class StandInBackend : IAsyncDisposable
{
    private StandInBackend(WebApplication app, BackendStore store, string url)
    {
        App = app;
        Store = store;
        Url = url;
    }

    public WebApplication App { get; }

    public BackendStore Store { get; }

    /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
    public string Url { get; }

    /// <summary>
    /// Starts the stand-in on 127.0.0.1. Port: <paramref name="port"/> (0 = a free one), else the
    /// seed's "port". Seed: <paramref name="seedPath"/>, else backend-seed.json beside the program;
    /// or the data of an earlier run (<paramref name="store"/>: a restart).
    /// </summary>
    public static async Task<StandInBackend> StartAsync(int? port = null, string? seedPath = null, BackendStore? store = null)
    {
        store ??= BackendStore.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "backend-seed.json"));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = ["--hostBuilder:reloadConfigOnChange=false", "--Logging:LogLevel:Default=Warning"]
        });
        builder.Services.AddSingleton(store);
        builder.Services.AddSignalR();
        builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port ?? (int?)store.Seed["port"] ?? 5080}");
        app.Use(RequireToken);
        MapEndpoints(app, store, app.Services.GetRequiredService<IHubContext<SimulatorHub>>());
        app.MapHub<SimulatorHub>("/hubs/simulator");
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInBackend(app, store, url.TrimEnd('/'));
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>Everything under /api and /hubs needs a login token, except login and the licence server.</summary>
    private static Task RequireToken(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path;
        if ((path.StartsWithSegments("/api") || path.StartsWithSegments("/hubs"))
            && !path.StartsWithSegments("/api/auth/login") && !path.StartsWithSegments("/api/licenses"))
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..] : context.Request.Query["access_token"].ToString();
            if (!context.RequestServices.GetRequiredService<BackendStore>().IsToken(token))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            }
        }

        return next(context);
    }

    private static void MapEndpoints(WebApplication app, BackendStore store, IHubContext<SimulatorHub> hub)
    {
        // The bays of a space, or all bays when no space is named.
        IClientProxy Bays(string? spaceId) => spaceId == null ? hub.Clients.All : hub.Clients.Group(SimulatorHub.Group(spaceId));

        var seed = store.Seed;
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Text("stand-in backend"));

        app.MapPost("/api/auth/login", (JsonObject body) =>
            store.Login((string?)body["email"], (string?)body["password"]) is { } token
                ? Results.Json(new { token, clientId = (int)seed["clientId"]!, email = (string?)body["email"] })
                : Results.Unauthorized());

        app.MapGet("/api/simulators", () =>
        {
            var facility = seed["facility"]!;
            var spaces = new JsonObject();
            foreach (var space in store.Spaces)
            {
                spaces[(string)space!["name"]!] = new JsonObject { ["uuid"] = (string?)space["uuid"], ["name"] = (string?)space["name"] };
            }

            return Results.Json(new JsonObject
            {
                ["clientId"] = (int)seed["clientId"]!,
                ["source"] = "stand-in",
                ["simulatorCount"] = 1,
                ["totalSpaces"] = store.Spaces.Count,
                ["timestamp"] = DateTime.UtcNow,
                ["user"] = (string?)seed["users"]![0]!["email"],
                ["simulators"] = new JsonObject
                {
                    [(string)facility["name"]!] = new JsonObject
                    {
                        ["uuid"] = (string?)facility["uuid"],
                        ["facilityName"] = (string?)facility["name"],
                        ["displayId"] = (string?)facility["displayId"],
                        ["spaces"] = spaces
                    }
                }
            });
        });

        app.MapGet("/api/bookings", (string? spaceId, DateTimeOffset? from, DateTimeOffset? to, int? limit) =>
            Results.Json(store.Bookings(spaceId, from, to, limit)));

        app.MapGet("/api/advertisements", () => Results.Json(new JsonObject
        {
            ["ads"] = new JsonArray(seed["ads"]!.AsArray().Select(ad =>
            {
                var copy = ad!.DeepClone().AsObject();
                copy["downloadUrl"] = "/media/" + (string)ad["fileName"]!;
                return (JsonNode?)copy;
            }).ToArray())
        }));

        app.MapGet("/api/logo", () => Results.Json(new JsonObject
        {
            ["downloadUrl"] = "/media/" + (string)seed["logo"]!["fileName"]!,
            ["fileName"] = (string?)seed["logo"]!["fileName"]
        }));

        app.MapGet("/media/{name}", (string name) =>
            seed["media"]![name] is JsonValue data ? Results.Bytes(Convert.FromBase64String((string)data!), "image/png") : Results.NotFound());

        app.MapGet("/api/app/settings", (string? spaceId) =>
        {
            var settings = seed["settings"]!.DeepClone().AsObject();
            settings["clientId"] = (int)seed["clientId"]!;
            settings["spaceId"] = spaceId;
            return Results.Json(settings);
        });

        app.MapGet("/api/app/client/{id:int}/theme", (int id) =>
        {
            var theme = seed["theme"]!.DeepClone().AsObject();
            theme["clientId"] = id;
            if (theme["palette"] is JsonObject palette)
            {
                // The palette's identity: a hash of its content, so a changed palette gets a new one.
                palette.Remove("hash");
                palette["hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(palette.ToJsonString())));
            }

            return Results.Json(theme);
        });

        app.MapPost("/api/simulator/status", (StatusReport report) => Results.Json(store.Acknowledge(report)));

        app.MapGet("/api/screens/pause-status", (string? spaceId) => Results.Json(store.PauseStatus(spaceId)));

        app.MapPost("/api/pause-codes/validate", (JsonObject body) => Results.Json(store.ValidateCode((string?)body["codeEntered"])));

        app.MapPost("/api/simulator/logs", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!Guid.TryParse(form["requestId"], out var requestId) || form.Files["file"] is not { } file)
            {
                return Results.BadRequest();
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            store.LogUploads[requestId] = (form["spaceId"].ToString(), buffer.ToArray());
            return Results.Ok();
        });

        // The licence server refuses everything here: no licence, no keys.
        app.MapPost("/api/licenses/check", () => Results.Json(new { valid = false }));
        app.MapGet("/api/licenses/keys", () => Results.Unauthorized());

        // Control endpoints for tries and tests (no token); changes are pushed to the bays.
        app.MapPost("/control/bookings", async (JsonObject body) =>
        {
            var (booking, isNew) = store.PutBooking(body);
            await Bays((string?)booking["spaceId"]).SendAsync(isNew ? "NewBooking" : "BookingUpdated", booking);
            return Results.Json(booking);
        });
        app.MapDelete("/control/bookings/{uuid}", async (string uuid) =>
        {
            if (store.DeleteBooking(uuid) is not { } booking)
            {
                return Results.NotFound();
            }

            await Bays((string?)booking["spaceId"]).SendAsync("BookingDeleted", (string?)booking["uuid"]);
            return Results.Ok();
        });
        app.MapPost("/control/pause", async (JsonObject body) =>
        {
            var pause = store.SetPause(body);
            await Bays((string?)pause["spaceId"]).SendAsync("ScreenPause", pause);
            return Results.Json(pause);
        });
        app.MapPost("/control/api-pause", async (JsonObject pause) =>
        {
            pause["timestamp"] = DateTime.UtcNow;
            await Bays((string?)pause["spaceId"]).SendAsync("ApiPause", pause);
            return Results.Json(pause);
        });
        app.MapPost("/control/theme", (JsonObject theme) =>
        {
            seed["theme"] = theme;
            return Results.Ok();
        });
        app.MapPost("/control/command", async (JsonObject command) =>
        {
            await Bays((string?)command["spaceId"]).SendAsync("Command", (string?)command["name"], command["data"]);
            return Results.Ok();
        });
        app.MapPost("/control/message", async (JsonObject message) =>
        {
            await Bays((string?)message["spaceId"]).SendAsync("DirectMessage", message);
            return Results.Ok();
        });
    }
}
