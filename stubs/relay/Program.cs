// Stand-in for the relay server (stubs/relay). It is NOT part of the program and not the real relay:
// a small working replacement written from the program's relay clients (RelayEndpoint,
// RelayElternClient, RelayPolicyChannel) and the relay self-tests, with only the endpoints they
// call. It keeps families, parent sessions (vpt_), cockpit service tokens (vct_), pairing codes,
// devices and their tokens (vdt_), rules with versions and acks, requests and decisions with
// sequence numbers and long polling, fulfillments, heartbeats, protection reports, extra-time
// wishes and the devices' program lists in a JSON file in its data folder, and answers from what it was told.
// Start: RelayStandIn --urls http://127.0.0.1:<port> --daten <folder> --admin-hash <sha256 hex of the admin token>
// Tokens and pairing codes are kept only as SHA-256; its output names no secret.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

string? Arg(string n) { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
string urls = Arg("--urls") ?? "http://127.0.0.1:5080";
string daten = Arg("--daten") ?? throw new ArgumentException("--daten <Ordner> fehlt");
string adminHash = (Arg("--admin-hash") ?? throw new ArgumentException("--admin-hash <sha256> fehlt")).ToLowerInvariant();

var relay = new Relay(Path.Combine(Path.GetFullPath(daten), "relay.json"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(urls);
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}");
});

IResult Fehler(int status, string code) => Results.Json(new { error = code }, json, statusCode: status);
IResult Ok(object o, int status = 200) => Results.Json(o, json, statusCode: status);
async Task<JsonElement?> Rumpf(HttpRequest r)
{
    try { return (await JsonSerializer.DeserializeAsync<JsonElement>(r.Body)) is { ValueKind: JsonValueKind.Object } e ? e : null; }
    catch (JsonException) { return null; }
}
string? Text(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
long? Zahl(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var z) ? z : null;
JsonElement? Feld(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null ? v.Clone() : null;
string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
long Query(HttpRequest r, string n) => long.TryParse(r.Query[n], out var v) ? v : 0;

// ------------------------------ Admin ------------------------------
app.MapPost("/api/v1/admin/families", async (HttpRequest r) =>
{
    if (Bearer(r) is not { } a || Relay.Hash(a) != adminHash) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "name") is not { Length: > 0 } name || Text(b, "password") is not { Length: >= 8 } pw)
        return Fehler(400, "invalid_request");
    return Ok(new { familyId = relay.FamilieAnlegen(name, pw) }, 201);
});

// Gives a family a cockpit service token (vct_); in the real relay a superadmin does this in the parents' web.
app.MapPost("/api/v1/admin/families/{f}/cockpit-tokens", async (HttpRequest r, string f) =>
{
    if (Bearer(r) is not { } a || Relay.Hash(a) != adminHash) return Fehler(401, "unauthorized");
    string name = await Rumpf(r) is { } b && Text(b, "name") is { Length: > 0 } n ? n : "cockpit";
    return relay.DienstAnlegen(f, name) is { } token ? Ok(new { token }, 201) : Fehler(404, "unknown_family");
});

// ------------------------------ Parent ------------------------------
app.MapPost("/api/v1/parent/login", async (HttpRequest r) =>
{
    if (await Rumpf(r) is not { } b) return Fehler(400, "invalid_request");
    return relay.Anmelden(Text(b, "familyId"), Text(b, "password"), Text(b, "label")) is { } s
        ? Ok(new { token = s.Token, expiresAt = s.Bis })
        : Fehler(401, "invalid_credentials");
});
app.MapPost("/api/v1/parent/logout", (HttpRequest r) =>
{
    relay.Abmelden(Bearer(r));
    return Results.NoContent();
});
app.MapGet("/api/v1/parent/session", (HttpRequest r) => relay.Eltern(Bearer(r)) is { } e
    ? Ok(new { familyId = e.FamilyId, actor = e.Akteur, role = e.Rolle, kind = e.Art })
    : Fehler(401, "unauthorized"));
app.MapPost("/api/v1/parent/pairing-codes", async (HttpRequest r) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    string? name = await Rumpf(r) is { } b ? Text(b, "deviceName") : null;
    if (name is { Length: > 64 }) return Fehler(400, "invalid_request");
    var (code, bis) = relay.CodeAnlegen(e.FamilyId, name);
    return Ok(new { code, expiresAt = bis }, 201);
});
app.MapGet("/api/v1/parent/devices", (HttpRequest r) => relay.Eltern(Bearer(r)) is { } e
    ? Ok(new { devices = relay.Geraete(e.FamilyId) })
    : Fehler(401, "unauthorized"));
app.MapDelete("/api/v1/parent/devices/{d}", (HttpRequest r, string d) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    if (e.Rolle != "parent") return Fehler(403, "forbidden");
    return relay.Widerrufen(e.FamilyId, d) ? Results.NoContent() : Fehler(404, "unknown_device");
});
app.MapGet("/api/v1/parent/devices/{d}/rules", (HttpRequest r, string d) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    return relay.RegelStand(e.FamilyId, d) is { } s ? Ok(s) : Fehler(404, "unknown_device");
});
app.MapPut("/api/v1/parent/devices/{d}/rules", async (HttpRequest r, string d) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Zahl(b, "version") is not { } v || Feld(b, "payload") is not { ValueKind: JsonValueKind.Object } p)
        return Fehler(400, "invalid_request");
    return relay.RegelSetzen(e.FamilyId, d, v, p) switch
    {
        null => Fehler(404, "unknown_device"),
        false => Fehler(409, "version_conflict"),
        true => Ok(new { version = v }),
    };
});
app.MapGet("/api/v1/parent/requests", (HttpRequest r) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    string state = r.Query["state"].ToString() is { Length: > 0 } s ? s : "pending";
    return Ok(new { requests = relay.Anfragen(e.FamilyId, state) });
});
app.MapPost("/api/v1/parent/requests/{id}/decision", async (HttpRequest r, string id) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "result") is not { } res || res is not ("approved" or "denied")) return Fehler(400, "invalid_request");
    return relay.Entscheiden(e.FamilyId, id, res, Feld(b, "payload")) switch
    {
        (null, _) => Fehler(404, "unknown_request"),
        (_, false) => Fehler(409, "already_decided"),
        ({ } a, true) => Ok(a),
    };
});
app.MapPost("/api/v1/parent/requests/{id}/fulfillment", async (HttpRequest r, string id) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "result") is not { } res || res is not ("applied" or "failed") || Text(b, "detail") is { Length: > 500 })
        return Fehler(400, "invalid_request");
    return relay.Erfuellen(e.FamilyId, id, res, Text(b, "detail")) switch
    {
        (null, _) => Fehler(404, "unknown_request"),
        (_, false) => Fehler(409, "not_approved"),
        ({ } a, true) => Ok(a),
    };
});
app.MapGet("/api/v1/parent/changes", async (HttpRequest r) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    long nach = Query(r, "after");
    object? seq = await relay.Warten(Math.Clamp(Query(r, "wait"), 0, 30),
        () => relay.Aenderung(e.FamilyId) is var s && s > nach ? new { seq = s } : null, r.HttpContext.RequestAborted);
    return seq is null ? Results.NoContent() : Ok(seq);
});
app.MapPost("/api/v1/parent/wuensche/zeit", async (HttpRequest r) =>
{
    if (relay.Eltern(Bearer(r)) is not { } e) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "geraetId") is not { } d || Text(b, "clientWunschId") is not { Length: > 0 and <= 64 } cid)
        return Fehler(400, "invalid_request");
    long? minuten = Zahl(b, "minuten");
    string? stufe = Text(b, "stufe");
    if (!(minuten is >= 1 and <= 720 || minuten is null && stufe == "tag")) return Fehler(400, "invalid_request");
    DateTimeOffset? bis = Text(b, "gueltigBis") is { } g && DateTimeOffset.TryParse(g, out var gb) ? gb : null;
    return relay.WunschAnlegen(e.FamilyId, d, cid, (int?)minuten, stufe, bis) switch
    {
        (null, _) => Fehler(404, "unknown_device"),
        ({ } w, var neu) => Ok(w, neu ? 201 : 200),
    };
});
app.MapGet("/api/v1/parent/wuensche", (HttpRequest r) => relay.Eltern(Bearer(r)) is { } e
    ? Ok(new { wuensche = relay.Wuensche(e.FamilyId) })
    : Fehler(401, "unauthorized"));

// ------------------------------ Device ------------------------------
app.MapPost("/api/v1/device/pair", async (HttpRequest r) =>
{
    if (await Rumpf(r) is not { } b || Text(b, "pairingCode") is not { } code) return Fehler(400, "invalid_request");
    return relay.Koppeln(code, Text(b, "deviceName"), Text(b, "platform"), Text(b, "appVersion")) is { } k
        ? Ok(new { deviceId = k.DeviceId, deviceToken = k.Token, familyId = k.FamilyId }, 201)
        : Fehler(400, "invalid_or_expired_code");
});
app.MapPost("/api/v1/device/heartbeat", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b) return Fehler(400, "invalid_request");
    var status = Feld(b, "status");
    if (status is { } s && Encoding.UTF8.GetByteCount(s.GetRawText()) > 4096) return Fehler(413, "status_too_large");
    return Ok(relay.Herzschlag(g, Text(b, "appVersion"), status));
});
app.MapGet("/api/v1/device/poll", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    long rv = Query(r, "rulesVersion"), ds = Query(r, "decisionSeq");
    var antwort = await relay.Warten(Math.Clamp(Query(r, "wait"), 0, 30), () => relay.Abholen(g, rv, ds), r.HttpContext.RequestAborted);
    return antwort is null ? Results.NoContent() : Ok(antwort);
});
app.MapPost("/api/v1/device/rules/ack", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Zahl(b, "version") is not { } v || Text(b, "result") is not { } res || res is not ("applied" or "failed")
        || Text(b, "detail") is { Length: > 500 })
        return Fehler(400, "invalid_request");
    return relay.Bestaetigen(g, v, res, Text(b, "detail")) ? Results.NoContent() : Fehler(409, "unknown_version");
});
app.MapPost("/api/v1/device/requests", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "type") is not { } typ || typ is not ("more-time" or "website") || Text(b, "requestId") is not { Length: > 0 and <= 64 } lokal
        || Feld(b, "payload") is not { ValueKind: JsonValueKind.Object } p)
        return Fehler(400, "invalid_request");
    if (Encoding.UTF8.GetByteCount(p.GetRawText()) > 8192) return Fehler(413, "payload_too_large");
    return relay.AnfrageAnlegen(g, typ, lokal, p) switch
    {
        (null, _) => Fehler(429, "too_many_pending_requests"),
        ({ } id, var neu) => Ok(new { requestId = id, state = "pending" }, neu ? 201 : 200),
    };
});
app.MapGet("/api/v1/device/requests/{id}", (HttpRequest r, string id) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    return relay.AnfrageDesGeraets(g, id) is { } a ? Ok(a) : Fehler(404, "unknown_request");
});
app.MapPost("/api/v1/device/schutzstatus", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b) return Fehler(400, "invalid_request");
    if (Encoding.UTF8.GetByteCount(b.GetRawText()) > 65536) return Fehler(413, "report_too_large");
    relay.Schutzstatus(g, b.Clone());
    return Results.NoContent();
});
app.MapGet("/api/v1/device/wuensche", (HttpRequest r) => relay.Geraet(Bearer(r)) is { } g
    ? Ok(new { wuensche = relay.OffeneWuensche(g), now = DateTimeOffset.UtcNow })
    : Fehler(401, "unauthorized"));
app.MapPost("/api/v1/device/wuensche/{w}/quittung", async (HttpRequest r, string w) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || Text(b, "ergebnis") is not { } erg || erg is not ("umgesetzt" or "fehlgeschlagen") || Text(b, "detail") is { Length: > 120 })
        return Fehler(400, "invalid_request");
    return relay.Quittieren(g, w, erg, Text(b, "detail")) switch
    {
        null => Fehler(404, "unknown_wish"),
        false => Fehler(409, "expired"),
        true => Results.NoContent(),
    };
});

// Program list of the device: the programs it reported, each as the parents left it (here: allowed,
// since no parent endpoint changes them).
app.MapGet("/api/v1/device/apps", (HttpRequest r) => relay.Geraet(Bearer(r)) is { } g
    ? Ok(new { apps = relay.Programme(g), at = DateTimeOffset.UtcNow })
    : Fehler(401, "unauthorized"));
app.MapPost("/api/v1/device/apps", async (HttpRequest r) =>
{
    if (relay.Geraet(Bearer(r)) is not { } g) return Fehler(401, "unauthorized");
    if (await Rumpf(r) is not { } b || !b.TryGetProperty("apps", out var apps) || apps.ValueKind != JsonValueKind.Array)
        return Fehler(400, "invalid_request");
    var pfade = apps.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.Object ? Text(a, "path") : null).ToList();
    var (neu, abgelehnt) = relay.ProgrammeMelden(g, pfade);
    return Ok(new { accepted = pfade.Count - abgelehnt, added = neu, rejected = abgelehnt });
});

Console.WriteLine("Relay-Stand-in hoert auf " + urls);
app.Run();

// ------------------------------ State ------------------------------

sealed record Eltern(string FamilyId, string Akteur, string Rolle, string Art);
sealed record Kopplung(string DeviceId, string Token, string FamilyId);

sealed class Familie { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Salz { get; set; } = ""; public string PasswortHash { get; set; } = ""; public long Aenderung { get; set; } }
sealed class Sitzung { public string FamilyId { get; set; } = ""; public string Label { get; set; } = ""; public DateTimeOffset Bis { get; set; } }
sealed class Dienst { public string FamilyId { get; set; } = ""; public string Name { get; set; } = ""; }
sealed class Code { public string FamilyId { get; set; } = ""; public string? Name { get; set; } public DateTimeOffset Bis { get; set; } public bool Benutzt { get; set; } }
sealed class AckStand { public long Version { get; set; } public string Result { get; set; } = ""; public string? Detail { get; set; } public DateTimeOffset At { get; set; } }
sealed class GeraetStand
{
    public string Id { get; set; } = ""; public string FamilyId { get; set; } = ""; public string TokenHash { get; set; } = "";
    public string Name { get; set; } = ""; public string Platform { get; set; } = ""; public string? AppVersion { get; set; }
    public DateTimeOffset PairedAt { get; set; } public DateTimeOffset? LastSeenAt { get; set; }
    public bool Revoked { get; set; } public DateTimeOffset? RevokedAt { get; set; }
    public long RegelVersion { get; set; } public JsonElement? RegelPayload { get; set; } public DateTimeOffset? RegelAm { get; set; }
    public AckStand? Ack { get; set; } public JsonElement? Status { get; set; }
    public DateTimeOffset? SchutzAm { get; set; } public JsonElement? Schutz { get; set; }
}
sealed class Entscheid { public string Result { get; set; } = ""; public JsonElement? Payload { get; set; } public DateTimeOffset DecidedAt { get; set; } }
sealed class Erfuellung { public string Result { get; set; } = ""; public string? Detail { get; set; } public DateTimeOffset At { get; set; } }
sealed class AnfrageStand
{
    public string Id { get; set; } = ""; public string FamilyId { get; set; } = ""; public string DeviceId { get; set; } = ""; public string LocalId { get; set; } = "";
    public string Type { get; set; } = ""; public JsonElement? Payload { get; set; } public DateTimeOffset CreatedAt { get; set; } public string State { get; set; } = "pending";
    public Entscheid? Decision { get; set; } public long DecisionSeq { get; set; } public Erfuellung? Fulfillment { get; set; }
}
sealed class Quittung { public string Ergebnis { get; set; } = ""; public string? Detail { get; set; } public DateTimeOffset At { get; set; } }
sealed class WunschStand
{
    public string Id { get; set; } = ""; public string FamilyId { get; set; } = ""; public string DeviceId { get; set; } = ""; public string ClientWunschId { get; set; } = "";
    public int? Minuten { get; set; } public string? Stufe { get; set; } public DateTimeOffset GesetztAm { get; set; } public DateTimeOffset? GueltigBis { get; set; }
    public string Stand { get; set; } = "wartet"; public Quittung? Quittung { get; set; }
}
sealed class Zustand
{
    public long Seq { get; set; }
    public Dictionary<string, Familie> Familien { get; set; } = new();
    public Dictionary<string, Sitzung> Sitzungen { get; set; } = new();
    public Dictionary<string, Dienst> Dienste { get; set; } = new();
    public Dictionary<string, Code> Codes { get; set; } = new();
    public Dictionary<string, GeraetStand> Geraete { get; set; } = new();
    public Dictionary<string, AnfrageStand> Anfragen { get; set; } = new();
    public Dictionary<string, WunschStand> Wuensche { get; set; } = new();
    public Dictionary<string, List<string>> Programme { get; set; } = new();
}

sealed class Relay
{
    public const int MaxOffeneAnfragen = 20;
    private static readonly TimeSpan OnlineFenster = TimeSpan.FromMinutes(2);
    private const string CodeZeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly object sync = new();
    private readonly string datei;
    private readonly Zustand z;
    private TaskCompletionSource signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Relay(string datei)
    {
        this.datei = datei;
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        z = File.Exists(datei) ? JsonSerializer.Deserialize<Zustand>(File.ReadAllText(datei)) ?? new() : new();
    }

    public static string Hash(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    private static string Id(char p) => p + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
    private static string Token(string p) => p + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static DateTimeOffset Jetzt => DateTimeOffset.UtcNow;

    /// <summary>Speichert den Stand und weckt wartende Long-Polls.</summary>
    private void Geaendert(string? familyId = null)
    {
        z.Seq++;
        if (familyId is not null && z.Familien.TryGetValue(familyId, out var f)) f.Aenderung = z.Seq;
        string tmp = datei + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(z));
        File.Move(tmp, datei, true);
        var alt = signal;
        signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        alt.TrySetResult();
    }

    /// <summary>Wartet bis zu <paramref name="sekunden"/> auf ein Ergebnis von <paramref name="pruefen"/>.</summary>
    public async Task<T?> Warten<T>(long sekunden, Func<T?> pruefen, CancellationToken ct) where T : class
    {
        var ende = Jetzt.AddSeconds(sekunden);
        while (true)
        {
            Task naechste;
            lock (sync)
            {
                if (pruefen() is { } t) return t;
                naechste = signal.Task;
            }
            var rest = ende - Jetzt;
            if (rest <= TimeSpan.Zero) return default;
            try { await naechste.WaitAsync(rest, ct); } catch (TimeoutException) { return default; }
        }
    }

    public string FamilieAnlegen(string name, string passwort)
    {
        lock (sync)
        {
            string salz = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var f = new Familie { Id = Id('f'), Name = name, Salz = salz, PasswortHash = Hash(salz + passwort) };
            z.Familien[f.Id] = f;
            Geaendert(f.Id);
            return f.Id;
        }
    }

    public string? DienstAnlegen(string familyId, string name)
    {
        lock (sync)
        {
            if (!z.Familien.ContainsKey(familyId)) return null;
            string token = "vct_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            z.Dienste[Hash(token)] = new Dienst { FamilyId = familyId, Name = name };
            Geaendert(familyId);
            return token;
        }
    }

    public (string Token, DateTimeOffset Bis)? Anmelden(string? familyId, string? passwort, string? label)
    {
        lock (sync)
        {
            if (familyId is null || passwort is null || !z.Familien.TryGetValue(familyId, out var f)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Hash(f.Salz + passwort)), Encoding.UTF8.GetBytes(f.PasswortHash)))
                return null;
            string token = Token("vpt_");
            var s = new Sitzung { FamilyId = familyId, Label = label ?? "", Bis = Jetzt.AddHours(12) };
            z.Sitzungen[Hash(token)] = s;
            Geaendert();
            return (token, s.Bis);
        }
    }

    public void Abmelden(string? token)
    {
        lock (sync) { if (token is not null && z.Sitzungen.Remove(Hash(token))) Geaendert(); }
    }

    public Eltern? Eltern(string? token)
    {
        if (token is null) return null;
        lock (sync)
        {
            string h = Hash(token);
            if (token.StartsWith("vpt_", StringComparison.Ordinal) && z.Sitzungen.TryGetValue(h, out var s) && s.Bis > Jetzt)
                return new(s.FamilyId, "parent:" + s.Label, "parent", "session");
            if (token.StartsWith("vct_", StringComparison.Ordinal) && z.Dienste.TryGetValue(h, out var d))
                return new(d.FamilyId, "cockpit:" + d.Name, "cockpit", "service");
            return null;
        }
    }

    public (string Code, DateTimeOffset Bis) CodeAnlegen(string familyId, string? name)
    {
        lock (sync)
        {
            string roh = new(RandomNumberGenerator.GetItems<char>(CodeZeichen, 8));
            var c = new Code { FamilyId = familyId, Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(), Bis = Jetzt.AddMinutes(15) };
            z.Codes[Hash(roh)] = c;
            Geaendert(familyId);
            return (roh[..4] + "-" + roh[4..], c.Bis);
        }
    }

    public Kopplung? Koppeln(string code, string? name, string? platform, string? appVersion)
    {
        lock (sync)
        {
            string roh = code.Trim().Replace("-", "").ToUpperInvariant();
            if (!z.Codes.TryGetValue(Hash(roh), out var c) || c.Benutzt || c.Bis <= Jetzt) return null;
            c.Benutzt = true;
            string token = Token("vdt_");
            var g = new GeraetStand
            {
                Id = Id('d'), FamilyId = c.FamilyId, TokenHash = Hash(token), Name = string.IsNullOrWhiteSpace(name) ? c.Name ?? "PC" : name.Trim(),
                Platform = platform ?? "windows", AppVersion = appVersion, PairedAt = Jetzt,
            };
            z.Geraete[g.Id] = g;
            Geaendert(c.FamilyId);
            return new(g.Id, token, g.FamilyId);
        }
    }

    /// <summary>Das Geraet zu einem Geraetetoken; ein widerrufenes oder unbekanntes gibt null (401).</summary>
    public GeraetStand? Geraet(string? token)
    {
        if (token is null || !token.StartsWith("vdt_", StringComparison.Ordinal)) return null;
        lock (sync)
        {
            string h = Hash(token);
            return z.Geraete.Values.FirstOrDefault(g => g.TokenHash == h && !g.Revoked);
        }
    }

    private object GeraetSicht(GeraetStand g) => new
    {
        deviceId = g.Id, name = g.Name, platform = g.Platform, pairedAt = g.PairedAt, lastSeenAt = g.LastSeenAt,
        online = !g.Revoked && g.LastSeenAt is { } l && Jetzt - l <= OnlineFenster, revoked = g.Revoked, revokedAt = g.RevokedAt,
        agentVersion = g.AppVersion, rulesVersion = g.RegelVersion, ackedVersion = g.Ack?.Version ?? 0, ackResult = g.Ack?.Result,
        status = g.Status, schutzstatus = g.Schutz is null ? null : new { receivedAt = g.SchutzAm, report = g.Schutz },
    };

    public List<object> Geraete(string familyId)
    {
        lock (sync) return z.Geraete.Values.Where(g => g.FamilyId == familyId).OrderBy(g => g.PairedAt).Select(GeraetSicht).ToList();
    }

    public bool Widerrufen(string familyId, string deviceId)
    {
        lock (sync)
        {
            if (!z.Geraete.TryGetValue(deviceId, out var g) || g.FamilyId != familyId) return false;
            if (!g.Revoked) { g.Revoked = true; g.RevokedAt = Jetzt; Geaendert(familyId); }
            return true;
        }
    }

    private static object? AckSicht(AckStand? a) => a is null ? null : new { version = a.Version, result = a.Result, detail = a.Detail, at = a.At };

    public object? RegelStand(string familyId, string deviceId)
    {
        lock (sync)
        {
            if (!z.Geraete.TryGetValue(deviceId, out var g) || g.FamilyId != familyId) return null;
            return new { version = g.RegelVersion, updatedAt = g.RegelAm, ack = AckSicht(g.Ack), payload = g.RegelPayload };
        }
    }

    /// <summary>null: unbekanntes Geraet; false: die Version ist nicht neuer als die gespeicherte.</summary>
    public bool? RegelSetzen(string familyId, string deviceId, long version, JsonElement payload)
    {
        lock (sync)
        {
            if (!z.Geraete.TryGetValue(deviceId, out var g) || g.FamilyId != familyId || g.Revoked) return null;
            if (version <= g.RegelVersion) return false;
            g.RegelVersion = version; g.RegelPayload = payload; g.RegelAm = Jetzt;
            Geaendert(familyId);
            return true;
        }
    }

    public bool Bestaetigen(GeraetStand g, long version, string result, string? detail)
    {
        lock (sync)
        {
            if (version < 1 || version > g.RegelVersion) return false;
            if (g.Ack is null || version >= g.Ack.Version) g.Ack = new AckStand { Version = version, Result = result, Detail = detail, At = Jetzt };
            Geaendert(g.FamilyId);
            return true;
        }
    }

    private object AnfrageSicht(AnfrageStand a) => new
    {
        requestId = a.Id, deviceId = a.DeviceId, deviceName = z.Geraete.TryGetValue(a.DeviceId, out var g) ? g.Name : "", type = a.Type,
        payload = a.Payload, createdAt = a.CreatedAt, state = a.State,
        decision = a.Decision is { } d ? new { result = d.Result, payload = d.Payload, decidedAt = d.DecidedAt } : null,
        fulfillment = a.Fulfillment is { } f ? new { result = f.Result, detail = f.Detail, at = f.At } : null,
    };

    public List<object> Anfragen(string familyId, string state)
    {
        lock (sync)
            return z.Anfragen.Values.Where(a => a.FamilyId == familyId && (state == "all" || a.State == state))
                .OrderBy(a => a.CreatedAt).Select(AnfrageSicht).ToList();
    }

    /// <summary>Legt eine Anfrage des Geraets an; dieselbe lokale Id gibt dieselbe Anfrage. Null bei
    /// voller Schlange (<see cref="MaxOffeneAnfragen"/> offene Anfragen je Geraet).</summary>
    public (string? Id, bool Neu) AnfrageAnlegen(GeraetStand g, string typ, string lokal, JsonElement payload)
    {
        lock (sync)
        {
            if (z.Anfragen.Values.FirstOrDefault(a => a.DeviceId == g.Id && a.LocalId == lokal && a.Type == typ) is { } alt) return (alt.Id, false);
            if (z.Anfragen.Values.Count(a => a.DeviceId == g.Id && a.State == "pending") >= MaxOffeneAnfragen) return (null, false);
            var a = new AnfrageStand { Id = Id('r'), FamilyId = g.FamilyId, DeviceId = g.Id, LocalId = lokal, Type = typ, Payload = payload, CreatedAt = Jetzt };
            z.Anfragen[a.Id] = a;
            Geaendert(g.FamilyId);
            return (a.Id, true);
        }
    }

    public object? AnfrageDesGeraets(GeraetStand g, string id)
    {
        lock (sync) return z.Anfragen.TryGetValue(id, out var a) && a.DeviceId == g.Id ? AnfrageSicht(a) : null;
    }

    public (object? Anfrage, bool Ok) Entscheiden(string familyId, string id, string result, JsonElement? payload)
    {
        lock (sync)
        {
            if (!z.Anfragen.TryGetValue(id, out var a) || a.FamilyId != familyId) return (null, false);
            if (a.State != "pending") return (AnfrageSicht(a), false);
            a.State = result;
            a.Decision = new Entscheid { Result = result, Payload = payload, DecidedAt = Jetzt };
            a.DecisionSeq = z.Seq + 1;
            Geaendert(familyId);
            return (AnfrageSicht(a), true);
        }
    }

    public (object? Anfrage, bool Ok) Erfuellen(string familyId, string id, string result, string? detail)
    {
        lock (sync)
        {
            if (!z.Anfragen.TryGetValue(id, out var a) || a.FamilyId != familyId) return (null, false);
            if (a.State != "approved") return (AnfrageSicht(a), false);
            a.Fulfillment = new Erfuellung { Result = result, Detail = string.IsNullOrWhiteSpace(detail) ? null : detail, At = Jetzt };
            Geaendert(familyId);
            return (AnfrageSicht(a), true);
        }
    }

    public long Aenderung(string familyId) => z.Familien.TryGetValue(familyId, out var f) ? f.Aenderung : 0;

    /// <summary>Was ein Poll des Geraets bekommt: die Regel, wenn sie neuer ist, und die
    /// Entscheidungen nach <paramref name="decisionSeq"/>; null, solange nichts Neues da ist.</summary>
    public object? Abholen(GeraetStand g, long rulesVersion, long decisionSeq)
    {
        g.LastSeenAt = Jetzt;
        var rules = g.RegelVersion > rulesVersion && g.RegelPayload is { } p
            ? new { version = g.RegelVersion, payload = p, updatedAt = g.RegelAm } : null;
        var decisions = z.Anfragen.Values.Where(a => a.DeviceId == g.Id && a.Decision is not null && a.DecisionSeq > decisionSeq)
            .OrderBy(a => a.DecisionSeq).ToList();
        if (rules is null && decisions.Count == 0) return null;
        return new
        {
            rules,
            decisions = decisions.Select(a => new { seq = a.DecisionSeq, requestId = a.Id, type = a.Type, result = a.Decision!.Result, payload = a.Decision.Payload }),
            decisionSeq = decisions.Count > 0 ? decisions[^1].DecisionSeq : decisionSeq,
        };
    }

    /// <summary>Speichert den Status des Geraets; andereGeraete nennt die Nutzung desselben Kindes
    /// am selben Tag auf den anderen Geraeten der Familie.</summary>
    public object Herzschlag(GeraetStand g, string? appVersion, JsonElement? status)
    {
        lock (sync)
        {
            g.LastSeenAt = Jetzt;
            if (appVersion is not null) g.AppVersion = appVersion;
            g.Status = status;
            Geaendert(g.FamilyId);
            static string? T(JsonElement? s, string n) => s is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            string? kind = T(status, "kind"), tag = T(status, "nutzungTag");
            List<GeraetStand> andere = kind is null || tag is null ? [] : z.Geraete.Values
                .Where(x => x.Id != g.Id && x.FamilyId == g.FamilyId && !x.Revoked && T(x.Status, "kind") == kind && T(x.Status, "nutzungTag") == tag).ToList();
            long sekunden = andere.Sum(x => x.Status!.Value.TryGetProperty("nutzungSekunden", out var s) && s.TryGetInt64(out var v) ? Math.Clamp(v, 0, 86400) : 0);
            return andere.Count == 0
                ? new { serverTime = Jetzt, rulesVersion = g.RegelVersion }
                : (object)new { serverTime = Jetzt, rulesVersion = g.RegelVersion, andereGeraete = new { tag, sekunden = Math.Min(sekunden, 86400), geraete = andere.Count } };
        }
    }

    public void Schutzstatus(GeraetStand g, JsonElement bericht)
    {
        lock (sync) { g.Schutz = bericht; g.SchutzAm = Jetzt; Geaendert(g.FamilyId); }
    }

    private static bool Abgelaufen(WunschStand w) => w.Stand == "wartet" && w.GueltigBis is { } b && b <= Jetzt;

    private static object WunschSicht(WunschStand w) => new
    {
        wunschId = w.Id, geraetId = w.DeviceId, clientWunschId = w.ClientWunschId, minuten = w.Minuten, stufe = w.Stufe,
        gesetztAm = w.GesetztAm, gueltigBis = w.GueltigBis, stand = Abgelaufen(w) ? "abgelaufen" : w.Stand,
        quittung = w.Quittung is { } q ? new { ergebnis = q.Ergebnis, detail = q.Detail, at = q.At } : null,
    };

    public (object? Wunsch, bool Neu) WunschAnlegen(string familyId, string deviceId, string clientId, int? minuten, string? stufe, DateTimeOffset? bis)
    {
        lock (sync)
        {
            if (!z.Geraete.TryGetValue(deviceId, out var g) || g.FamilyId != familyId || g.Revoked) return (null, false);
            if (z.Wuensche.Values.FirstOrDefault(w => w.FamilyId == familyId && w.ClientWunschId == clientId) is { } alt) return (WunschSicht(alt), false);
            var n = new WunschStand { Id = Id('w'), FamilyId = familyId, DeviceId = deviceId, ClientWunschId = clientId, Minuten = minuten, Stufe = minuten is null ? stufe : null, GesetztAm = Jetzt, GueltigBis = bis };
            z.Wuensche[n.Id] = n;
            Geaendert(familyId);
            return (WunschSicht(n), true);
        }
    }

    public List<object> Wuensche(string familyId)
    {
        lock (sync) return z.Wuensche.Values.Where(w => w.FamilyId == familyId).OrderBy(w => w.GesetztAm).Select(WunschSicht).ToList();
    }

    public List<object> OffeneWuensche(GeraetStand g)
    {
        lock (sync)
            return z.Wuensche.Values.Where(w => w.DeviceId == g.Id && w.Stand == "wartet" && !Abgelaufen(w)).OrderBy(w => w.GesetztAm)
                .Select(w => (object)new { wunschId = w.Id, minuten = w.Minuten, stufe = w.Stufe, gesetztAm = w.GesetztAm, gueltigBis = w.GueltigBis }).ToList();
    }

    public List<object> Programme(GeraetStand g)
    {
        lock (sync)
            return (z.Programme.TryGetValue(g.Id, out var l) ? l : []).Select((p, i) => (object)new { id = "a_" + (i + 1), path = p, state = "allow" }).ToList();
    }

    /// <summary>Merkt neue Programmpfade des Geraets (hoechstens 1000, je bis 1024 Zeichen).</summary>
    public (int Neu, int Abgelehnt) ProgrammeMelden(GeraetStand g, List<string?> pfade)
    {
        lock (sync)
        {
            if (!z.Programme.TryGetValue(g.Id, out var l)) z.Programme[g.Id] = l = [];
            int neu = 0, abgelehnt = 0;
            foreach (var p in pfade)
                if (p is not { Length: > 0 and <= 1024 } || l.Count >= 1000) abgelehnt++;
                else if (!l.Contains(p, StringComparer.OrdinalIgnoreCase)) { l.Add(p); neu++; }
            if (neu > 0) Geaendert(g.FamilyId);
            return (neu, abgelehnt);
        }
    }

    /// <summary>null: unbekannter Wunsch; false: abgelaufen oder schon quittiert.</summary>
    public bool? Quittieren(GeraetStand g, string id, string ergebnis, string? detail)
    {
        lock (sync)
        {
            if (!z.Wuensche.TryGetValue(id, out var w) || w.DeviceId != g.Id) return null;
            if (w.Stand != "wartet" || Abgelaufen(w)) return false;
            w.Stand = ergebnis;
            w.Quittung = new Quittung { Ergebnis = ergebnis, Detail = detail, At = Jetzt };
            Geaendert(g.FamilyId);
            return true;
        }
    }
}
