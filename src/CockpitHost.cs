using Microsoft.AspNetCore.Builder;

namespace FenvaRix;

/// <summary>Startwerte des Cockpits. Relay, Log, Action1 und Telegram sind optional (null: aus der Konfiguration bzw. aus).</summary>
public sealed record CockpitStart(
    int Port,
    bool Testmodus,
    Konfig Konfig,
    CockpitAuth Auth,
    string DatenOrdner,
    VorschauHost.FamilyRelay? Relay = null,
    ProduktLog? Log = null,
    Action1Dienst? Action1 = null,
    ITelegramSender? Telegram = null);

/// <summary>Das Eltern-Cockpit am Server (Kestrel, nur Loopback) mit Anmeldung.</summary>
public static partial class CockpitHost
{
    /// <summary>Die Konfiguration passt nicht: das Cockpit startet nicht.</summary>
    public sealed class StartFehler(string nachricht) : Exception(nachricht);
}
