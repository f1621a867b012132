using System.Text.Json.Nodes;

namespace FenvaRix;

/// <summary>
/// Was von einem Fremdwert in die Protokolle geht: Nur Felder mit erlaubtem Namen behalten
/// ihren Wert, jedes andere Feld wird durch einen Platzhalter ersetzt.
/// </summary>
internal static class AuditSchnappschuss
{
    /// <summary>Der Platzhalter, der für einen entfernten Nebenwert in die Niederschrift kommt.</summary>
    internal const string Entfernt = "[nicht protokolliert]";

    /// <summary>
    /// Allowlist: Namen, die bleiben dürfen. Was hier nicht steht, wird ersetzt.
    /// </summary>
    private static readonly HashSet<string> Erlaubt = new(StringComparer.Ordinal)
    {
        "protection_enabled", "parental_control_settings", "enabled",
        "block_adult_websites_enabled", "engines_safe_search_enabled",
        "youtube_safe_search_enabled", "blocked_services", "id",
        "screen_time_schedule", "daily_schedule", "day_of_week", "periods", "start", "end",
        "hours", "minutes",
        "blocked_filtering_categories", "access_settings", "allowed_clients", "blocked_clients",
        "block_known_scanners", "blocked_domain_rules", "user_rules_settings", "rules",
        "rules_count", "filter_lists_settings", "filter_list", "filter_id",
        "safebrowsing_settings", "block_dangerous_domains", "block_nrd", "block_chrome_prefetch",
        "block_firefox_canary", "block_private_relay", "block_ttl_seconds", "blocking_mode_settings",
        "blocking_mode", "ip_log_enabled", "auto_connect_devices_enabled"
    };

    /// <summary>
    /// Baut eine gefilterte Kopie: Objekte und Arrays werden rekursiv durchlaufen, Felder mit
    /// nicht erlaubtem Namen erhalten den Platzhalter, alle übrigen Werte werden kopiert.
    /// </summary>
    internal static JsonNode? Filtern(JsonNode? n) => n switch
    {
        JsonObject o => new JsonObject(o.Select(p =>
            KeyValuePair.Create(p.Key, Erlaubt.Contains(p.Key) ? Filtern(p.Value) : (JsonNode?)Entfernt))),
        JsonArray a => new JsonArray(a.Select(Filtern).ToArray()),
        _ => n?.DeepClone(),
    };
}
