/*
 * Maps three local agent endpoints and leaves the actual decisions to AgentBackend. Each handler
 * first forbids caching, then runs the same loopback-and-origin check and answers 403 if it fails.
 * The status GET returns backend.Lesen(). The challenge GET passes the device header and bearer
 * token to backend.Challenge and returns its session. The heartbeat POST checks the token, media
 * type, size and exact JSON shape, then lets backend.Accept choose the status code.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FenvaRix;

public static class AgentHttp
{
    /// <summary>
    /// The "Bearer " prefix match is case-sensitive: "bearer x" gives null, and "Bearer " alone
    /// gives an empty string.
    /// </summary>
    private static string? Token(HttpRequest request)
    {
        string v = request.Headers.Authorization.ToString();
        return v.StartsWith("Bearer ", StringComparison.Ordinal) ? v[7..] : null;
    }

    /// <summary>
    /// The code is also the HTTP status; every non-200 code shares the same refusal text.
    /// </summary>
    private static IResult Message(int code)
        => Results.Json(new AgentMeldung(code == 200 ? "Lebenszeichen empfangen; kein Nachweis für Geräteschutz." : "Agentenanfrage abgelehnt."), AgentJson.Default.AgentMeldung, statusCode: code);

    public static void Map(IEndpointRouteBuilder app, Konfig config, AgentBackend? backend = null, Func<string?>? origin = null)
    {
        backend ??= new(config);

        app.MapGet("/api/agenten", (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            string expected = origin?.Invoke() ?? $"http://127.0.0.1:{config.Port}";
            // Requires a loopback peer and a matching host. An Origin header, when present, must
            // equal expected. Sec-Fetch-Site, when present, must be same-origin or none, which
            // rejects browser cross-site calls.
            bool preflightOk = ctx.Connection.RemoteIpAddress is not null
                && System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress)
                && ctx.Request.Scheme + "://" + ctx.Request.Host.ToUriComponent() == expected
                && (!ctx.Request.Headers.ContainsKey("Origin") || ctx.Request.Headers.Origin.ToString() == expected)
                && (!ctx.Request.Headers.ContainsKey("Sec-Fetch-Site") || ctx.Request.Headers["Sec-Fetch-Site"].ToString() is "same-origin" or "none");
            if (!preflightOk) return Message(403);
            return Results.Json(backend.Lesen(), AgentJson.Default.AgentStatus);
        });

        app.MapGet("/api/agenten/challenge", (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            string expected = origin?.Invoke() ?? $"http://127.0.0.1:{config.Port}";
            bool preflightOk = ctx.Connection.RemoteIpAddress is not null
                && System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress)
                && ctx.Request.Scheme + "://" + ctx.Request.Host.ToUriComponent() == expected
                && (!ctx.Request.Headers.ContainsKey("Origin") || ctx.Request.Headers.Origin.ToString() == expected)
                && (!ctx.Request.Headers.ContainsKey("Sec-Fetch-Site") || ctx.Request.Headers["Sec-Fetch-Site"].ToString() is "same-origin" or "none");
            if (!preflightOk) return Message(403);
            // A missing device header arrives as an empty string and a missing token as null;
            // backend.Challenge decides, and a null session means 403.
            string? session = backend.Challenge(ctx.Request.Headers["X-Agent-Device"].ToString(), Token(ctx.Request));
            return session is null ? Message(403) : Results.Json(new AgentChallenge(session), AgentJson.Default.AgentChallenge);
        });

        app.MapPost("/api/agenten/heartbeat", async (HttpContext ctx, CancellationToken ct) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            string expected = origin?.Invoke() ?? $"http://127.0.0.1:{config.Port}";
            bool preflightOk = ctx.Connection.RemoteIpAddress is not null
                && System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress)
                && ctx.Request.Scheme + "://" + ctx.Request.Host.ToUriComponent() == expected
                && (!ctx.Request.Headers.ContainsKey("Origin") || ctx.Request.Headers.Origin.ToString() == expected)
                && (!ctx.Request.Headers.ContainsKey("Sec-Fetch-Site") || ctx.Request.Headers["Sec-Fetch-Site"].ToString() is "same-origin" or "none");
            if (!preflightOk) return Message(403);
            // An absent or blank bearer token is refused before the body is read.
            if (string.IsNullOrWhiteSpace(Token(ctx.Request))) return Message(403);
            // Parameters such as charset are allowed; only the media type is compared, ignoring
            // case.
            if (!MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out MediaTypeHeaderValue? medium) || !string.Equals(medium.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) return Message(400);
            // Body read errors and JSON errors from parsing or deserializing become 400; other
            // exceptions are not caught here.
            try
            {
                // Same 4097-byte cap as the client: a fuller buffer means the body exceeded 4096
                // bytes.
                var bytes = new byte[4097];
                int total = 0, read;
                while (total < bytes.Length && (read = await ctx.Request.Body.ReadAsync(bytes.AsMemory(total), ct)) != 0)
                    total += read;
                if (total > 4096) return Message(400);
                // MaxDepth 4 bounds nesting before any property is inspected.
                using var document = JsonDocument.Parse(bytes.AsMemory(0, total), new() { MaxDepth = 4 });
                if (document.RootElement.ValueKind != JsonValueKind.Object) return Message(400);
                string[] names = document.RootElement.EnumerateObject().Select(x => x.Name).ToArray();
                // The root must have exactly these nine distinct, case-sensitive names. A
                // duplicate "nonce" among nine leaves eight distinct names, and a tenth field
                // fails the count; both give 400.
                if (names.Length != 9 || names.Distinct(StringComparer.Ordinal).Count() != 9 || names.Any(x => x is not ("deviceId" or "profileId" or "osVersion" or "fingerprint" or "computerName" or "agentVersion" or "sentAt" or "nonce" or "session")))
                    return Message(400);
                AgentHeartbeat? heartbeat = JsonSerializer.Deserialize(document.RootElement, AgentJson.Default.AgentHeartbeat);
                // backend.Accept returns the status code, which Message sends together with the
                // matching text.
                return heartbeat is null ? Message(400) : Message(backend.Accept(heartbeat, Token(ctx.Request)));
            }
            catch (Exception e) when (e is JsonException or IOException) { return Message(400); }
        });
    }
}
