using System.Net;
using System.Security.Cryptography;

namespace FenvaRix;

public static class UpdateAdresse
{
    public static Uri Pruefen(string url, string host, string endung)
    {
        if (string.IsNullOrEmpty(url) || url.Length > 512 || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            throw new UpdateAbgelehnt("Adresse ungueltig");
        if (u.Scheme != Uri.UriSchemeHttps)
            throw new UpdateAbgelehnt("Adresse nicht https");
        // Ordinal comparison: host must match exactly; IP literals are refused.
        if (u.HostNameType != UriHostNameType.Dns || !string.Equals(u.Host, host, StringComparison.Ordinal))
            throw new UpdateAbgelehnt("Host nicht erlaubt: " + u.Host);
        if (!u.IsDefaultPort || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new UpdateAbgelehnt("Adresse mit Port/Anmeldedaten/Parametern nicht erlaubt");
        // Rejects input that Uri would rewrite, such as uppercase host, dot segments or escapes,
        // so the checked string is the one fetched.
        if (!string.Equals(u.AbsoluteUri, url, StringComparison.Ordinal))
            throw new UpdateAbgelehnt("Adresse nicht kanonisch");
        // Path must hold at least one character besides the slash and the extension; "/.exe" alone
        // fails.
        if (u.AbsolutePath.Length <= endung.Length + 1 || !u.AbsolutePath.EndsWith(endung, StringComparison.Ordinal))
            throw new UpdateAbgelehnt("Adresse ohne Endung " + endung);
        return u;
    }
}

public interface IUpdateQuelle
{
    Task<byte[]> ManifestLaden(Uri url, CancellationToken ct);
    Task DateiLaden(Uri url, Stream ziel, long maxBytes, CancellationToken ct);

    /// <summary>Laedt ab Byte ab per HTTP-Bereich. Die Bytes vor ab muessen bereits im Ziel stehen und stammen
    /// aus demselben Versuch (Sitzungsdatei): fremde oder ueberholte Reste verwirft der Aufrufer zuvor.
    /// Ein Server, der den Bereich nicht gewaehrt, liefert die Datei komplett, dann von vorn.</summary>
    Task DateiFortsetzen(Uri url, long ab, Func<long, Stream> beginn, long maxBytes, CancellationToken ct)
        => DateiLaden(url, beginn(0), maxBytes, ct);
}
