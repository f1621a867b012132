using System.Text.Json;

namespace FenvaRix;

/// <summary>Hülle der Regel im Relay: Format-Kennung, Version und die Regel selbst.</summary>
public static partial class RelayRegelFormat
{
    /// <summary>Format-Kennung der Hülle.</summary>
    public const string Format = "velverio.screentime.policy";
    /// <summary>Version der Hülle.</summary>
    public const int FormatVersion = 1;

    /// <summary>Legt die Regel zusammen mit Format und Version in die Hülle.</summary>
    public static object Verpacken(ScreenTimePolicy p) => new { format = Format, formatVersion = FormatVersion, policy = p };

    /// <summary>Liest die Regel aus der Hülle; wie die ausführliche Fassung,
    /// ohne deren zusätzliche Ausgabe.</summary>
    public static ScreenTimePolicy Entpacken(JsonElement payload, long version, out string fehler)
        => Entpacken(payload, version, out fehler, out _);

    /// <summary>Liest die Regel aus der Hülle: Format und Formatversion, das Pflichtfeld policy,
    /// die verlangten Fähigkeiten (vor dem Einlesen), dann die Regel selbst, ihre Version gegen die
    /// des Relays und ihre Gültigkeit. <paramref name="hinweis"/> nennt Felder, die dieser PC nicht
    /// versteht. Bei Ablehnung null und der Grund in <paramref name="fehler"/>.</summary>
    public static ScreenTimePolicy? Entpacken(JsonElement payload, long version, out string fehler, out string? hinweis)
    {
        hinweis = null;
        fehler = "Regel nicht lesbar";
        if (payload.ValueKind != JsonValueKind.Object) return null;
        if (!payload.TryGetProperty("format", out var f) || f.ValueKind != JsonValueKind.String || f.GetString() != Format)
        { fehler = "Unbekanntes Regelformat"; return null; }
        if (!payload.TryGetProperty("formatVersion", out var v) || v.ValueKind != JsonValueKind.Number
            || !v.TryGetInt32(out var fv) || fv != FormatVersion)
        { fehler = "Nicht unterstützte Formatversion"; return null; }
        if (!payload.TryGetProperty("policy", out var policy) || policy.ValueKind != JsonValueKind.Object)
        { fehler = "Regel fehlt"; return null; }
        var fehlend = RegelBestaetigung.FehlendeFaehigkeiten(policy);
        if (fehlend is null) { fehler = RegelBestaetigung.BenoetigtUngueltig; return null; }
        if (fehlend.Count > 0) { fehler = RegelBestaetigung.Liste(RegelBestaetigung.FehltKopf, fehlend); return null; }
        ScreenTimePolicy? p;
        try { p = policy.Deserialize<ScreenTimePolicy>(ScreenTimeJson.Options); }
        catch (JsonException) { return null; }
        if (p is null) return null;
        if (p.Version != version) { fehler = "Regelversion passt nicht zur Relay-Version"; return null; }
        if (!p.Validate(out var ungueltig)) { fehler = ungueltig; return null; }
        var unbekannt = RegelBestaetigung.UnbekannteFelder(policy);
        if (unbekannt.Count > 0) hinweis = RegelBestaetigung.Liste(RegelBestaetigung.TeilweiseKopf, unbekannt);
        fehler = null!;
        return p;
    }
}
