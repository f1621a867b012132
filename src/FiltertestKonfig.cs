using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>Testdomain-Regel: eine Domain und, falls vorhanden, ihre erwartete Ziel-IP.</summary>
public sealed class TestDomain
{
    public string Domain { get; set; } = "";
    /// <summary>
    /// Null means no target IP is expected for this domain.
    /// </summary>
    public string? ErwarteteIp { get; set; }
}

/// <summary>Testdomains der Filtertest-Prüfungen.</summary>
public sealed class FiltertestKonfig
{
    /// <summary>Müssen gesperrt sein, sobald der Filtertest aktiv ist.</summary>
    public List<TestDomain> Gesperrt { get; set; } = [];
    /// <summary>
    /// SafeSearch test domains, each with its own ErwarteteIp when one is given.
    /// </summary>
    public List<TestDomain> SafeSearch { get; set; } = [];
    /// <summary>Müssen regulär auflösen.</summary>
    public List<TestDomain> Erlaubt { get; set; } = [];
    /// <summary>Obergrenze für die Dauer des Filtertests.</summary>
    public int AktivMinuten { get; set; } = 30;
}
