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
    public static object Verpacken(ScreenTimePolicy p) => new { format = Format, version = FormatVersion, policy = p };

    /// <summary>Liest die Regel aus der Hülle; wie die ausführliche Fassung,
    /// ohne deren zusätzliche Ausgabe.</summary>
    public static ScreenTimePolicy Entpacken(JsonElement payload, long version, out string fehler)
        => Entpacken(payload, version, out fehler, out _);
}
