/*
 * Holds the cockpit's configuration as mutable classes that System.Text.Json can fill: a root
 * Konfig with port, AdGuard access, child and parent device mappings, filter test domains and
 * other sections. Properties missing from the JSON keep their initializer defaults. AdGuardKonfig
 * resolves the child server's ID and name by falling back to two properties bound to differently
 * named JSON keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>Kindgerätezuordnung.</summary>
public sealed class KindKonfig
{
    public string Name { get; set; } = "";
    public string AdGuardGeraet { get; set; } = "";
    public string? RelayGeraet { get; set; }
    public string? Action1Seriennummer { get; set; }
    public string Action1Endpunkt { get; set; } = "";
}

/// <summary>Elterngerätezuordnung.</summary>
public sealed class ElternKonfig
{
    public string Name { get; set; } = "";
    public string AdGuardGeraet { get; set; } = "";
    public string? Action1Seriennummer { get; set; }
    /// <summary>Server-ID dieses Elternteils.</summary>
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
}

/// <summary>AdGuard-Zugang und Kinderserver.</summary>
public sealed class AdGuardKonfig
{
    private string kinderId = "";
    private string kinderName = "";

    public string ApiBase { get; set; } = "https://api.adguard-dns.io";

    /// <summary>Server-ID des Kinderservers; leer fällt auf <see cref="AltServerId"/> zurück.</summary>
    public string KinderServerId
    {
        // An explicitly set ID wins; otherwise the alternate ID is used, and if that is null the
        // result is empty. For example, with kinderId "" and AltServerId "x" it returns "x".
        get => kinderId.Length > 0 ? kinderId : AltServerId ?? "";
        // A null value is stored as "", so the Length checks in the getters never meet null.
        set => kinderId = value ?? "";
    }

    /// <summary>Name des Kinderservers; leer fällt auf <see cref="AltServerName"/> zurück.</summary>
    public string KinderServerName
    {
        // Same precedence as the ID, but it ends at "Kinderserver" instead of an empty string.
        get => kinderName.Length > 0 ? kinderName : AltServerName ?? "Kinderserver";
        set => kinderName = value ?? "";
    }

    /// <summary>
    /// The JSON key differs from the property name, so renaming the key in the attribute stops
    /// existing configuration files from filling it.
    /// </summary>
    [JsonPropertyName("SpanienServerId")]
    public string? AltServerId { get; set; }

    [JsonPropertyName("SpanienServerName")]
    public string? AltServerName { get; set; }

    /// <summary>Die ausdrücklich gesetzte Kinderserver-ID, ohne Rückgriff.</summary>
    internal string NeuId => kinderId;

    public bool ProKindBeta { get; set; }
}

/// <summary>Konfiguration des Cockpits.</summary>
public sealed class Konfig
{
    public int Port { get; set; } = 5077;
    public AdGuardKonfig AdGuard { get; set; } = new();
    public List<KindKonfig> Kinder { get; set; } = [];
    public List<ElternKonfig> Eltern { get; set; } = [];
    public FiltertestKonfig Filtertest { get; set; } = new();
    public Action1Konfig Action1 { get; set; } = new();
    public BenachrichtigungsKonfig Benachrichtigungen { get; set; } = new();

    public Konfig() { }
}
