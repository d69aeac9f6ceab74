// Stand-in for the remote configuration server (Kortex/Orion), which can't be had here: client
// credentials for a token, the JWT settings for a holder of a token, and the settings file.
using System.Collections.Concurrent;
using System.Text.Json;

namespace TorroZo.Stubs.ConfigServer;

public static class ConfigServer
{
    /// <summary>
    /// Builds the server from its arguments: --urls, --clientSecret, --configFile, --jwtSecret and
    /// --issuer.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var app = builder.Build();
        var settings = app.Configuration;
        var tokens = new ConcurrentDictionary<string, bool>();

        app.MapPost("/auth/token", (JsonElement body) =>
        {
            if ((Read(body, "client_secret") ?? Read(body, "clientSecret")) != settings["clientSecret"])
                return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new Dictionary<string, string> { ["access_token"] = token });
        });

        app.MapGet("/api/config/jwt", (HttpRequest request) =>
            tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""))
                ? Results.Json(new { jwtSecret = settings["jwtSecret"], issuer = settings["issuer"] })
                : Results.Unauthorized());

        app.MapPost("/api/configuration/get", (JsonElement body) =>
            Read(body, "ClientSecret") == settings["clientSecret"]
                ? Results.Json(new
                {
                    success = true,
                    configuration = JsonDocument.Parse(File.ReadAllText(settings["configFile"]!)).RootElement
                })
                : Results.Json(new { success = false, errorMessage = "Unknown client credentials" }));

        return app;
    }

    private static string? Read(JsonElement body, string name)
        => body.TryGetProperty(name, out var value) ? value.GetString() : null;
}
