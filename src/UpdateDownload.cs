/*
 * Checks update addresses and downloads an update manifest and file over HTTPS, capping how many
 * bytes each response may write. UpdateAdresse.Pruefen accepts only a canonical https address on
 * the expected host with the expected ending. HttpUpdateQuelle sends every request through Senden
 * and streams each body through Kopieren into a stream from the caller. DateiFortsetzen can resume
 * a session file from a byte offset, and falls back to a full download when the server's range
 * reply does not match exactly.
 */
using System.Net;
using System.Security.Cryptography;

namespace FenvaRix;

public static class UpdateAdresse
{
    public static Uri Pruefen(string url, string host, string endung)
    {
        // Addresses longer than 512 characters and relative addresses are rejected before any
        // other check.
        if (string.IsNullOrEmpty(url) || url.Length > 512 || !Uri.TryCreate(url, UriKind.Absolute, out var u))
            throw new UpdateAbgelehnt("Adresse ungueltig");
        if (u.Scheme != Uri.UriSchemeHttps)
            throw new UpdateAbgelehnt("Adresse nicht https");
        // Only a DNS host name counts, so an IP-literal address is rejected even if its text
        // equals host.
        if (u.HostNameType != UriHostNameType.Dns || !string.Equals(u.Host, host, StringComparison.Ordinal))
            throw new UpdateAbgelehnt("Host nicht erlaubt: " + u.Host);
        if (!u.IsDefaultPort || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0)
            throw new UpdateAbgelehnt("Adresse mit Port/Anmeldedaten/Parametern nicht erlaubt");
        // The parsed form must round-trip to the exact input, so a variant the Uri class would
        // rewrite (for example a host in upper case) is rejected.
        if (!string.Equals(u.AbsoluteUri, url, StringComparison.Ordinal))
            throw new UpdateAbgelehnt("Adresse nicht kanonisch");
        // The path must hold at least one character between the slash and the ending: with endung
        // ".exe", "/a.exe" (6 > 5) passes but "/.exe" (5) is rejected.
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

public static class UpdateHttp
{
    /// <summary>Keine Weiterleitungen, keine Cookies: ein 3xx kommt bei der Update-Quelle als Fehler an.</summary>
    public static SocketsHttpHandler StandardHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
    };
}

/// <summary>Update-Quelle ueber HTTPS: Manifest und Datei, Fortsetzen per Range.</summary>
public sealed class HttpUpdateQuelle(HttpMessageHandler handler) : IUpdateQuelle, IDisposable
{
    private readonly HttpClient http = new(handler) { Timeout = TimeSpan.FromMinutes(30) };

    public void Dispose() => http.Dispose();

    private static void NurHttps(Uri url)
    {
        if (url.Scheme != Uri.UriSchemeHttps) throw new UpdateAbgelehnt("Adresse nicht https");
    }

    private Task<HttpResponseMessage> Senden(Uri url, long ab, CancellationToken ct)
    {
        // ResponseHeadersRead lets Kopieren check the declared length and stream the body instead
        // of buffering it all first.
        var anfrage = new HttpRequestMessage(HttpMethod.Get, url);
        // An open-ended range ("from ab to the end") is requested only for a positive offset.
        if (ab > 0) anfrage.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(ab, null);
        return http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    private static void NurOk(HttpResponseMessage r)
    {
        if (r.StatusCode != HttpStatusCode.OK) throw new HttpRequestException("HTTP " + (int)r.StatusCode);
    }

    /// <summary>Kopiert hoechstens max Bytes; eine groessere Antwort ist ein Fehler, mit Laenge schon vor dem Lesen.</summary>
    private static async Task Kopieren(HttpResponseMessage r, Func<Stream> ziel, long max, CancellationToken ct)
    {
        // A declared length over the limit fails before ziel() runs, so a resume callback has not
        // yet reset or opened the target.
        if (r.Content.Headers.ContentLength > max) throw new UpdateAbgelehnt("Antwort groesser als " + max + " Byte");
        var z = ziel();
        await using var s = await r.Content.ReadAsStreamAsync(ct);
        var puffer = new byte[81920];
        long gesamt = 0;
        int n;
        while ((n = await s.ReadAsync(puffer, ct)) > 0)
        {
            // On overflow the bytes up to the limit are still written, so the target ends with
            // exactly max bytes before the exception.
            if (gesamt + n > max)
            {
                await z.WriteAsync(puffer.AsMemory(0, (int)(max - gesamt)), ct);
                throw new UpdateAbgelehnt("Antwort groesser als " + max + " Byte");
            }
            await z.WriteAsync(puffer.AsMemory(0, n), ct);
            gesamt += n;
        }
    }

    public async Task<byte[]> ManifestLaden(Uri url, CancellationToken ct)
    {
        NurHttps(url);
        using var r = await Senden(url, 0, ct);
        NurOk(r);
        var ms = new MemoryStream();
        await Kopieren(r, () => ms, UpdateKonstanten.MaxManifestBytes, ct);
        return ms.ToArray();
    }

    public async Task DateiLaden(Uri url, Stream ziel, long maxBytes, CancellationToken ct)
    {
        NurHttps(url);
        using var r = await Senden(url, 0, ct);
        NurOk(r);
        await Kopieren(r, () => ziel, maxBytes, ct);
    }

    public async Task DateiFortsetzen(Uri url, long ab, Func<long, Stream> beginn, long maxBytes, CancellationToken ct)
    {
        NurHttps(url);
        if (ab > 0)
        {
            using var r = await Senden(url, ab, ct);
            // Only a range that starts at ab and runs to the announced end is taken; any other 206
            // and a 416 lead to a fresh download without Range.
            if (r.StatusCode == HttpStatusCode.PartialContent)
            {
                // maxBytes also acts as the expected full size: with maxBytes 1000 and ab 400 only
                // "bytes 400-999/1000" is accepted, and at most 600 more bytes are appended.
                if (r.Content.Headers.ContentRange is { From: var von, To: var bis, Length: var laenge }
                    && von == ab && bis == maxBytes - 1 && laenge == maxBytes)
                {
                    await Kopieren(r, () => beginn(ab), maxBytes - ab, ct);
                    return;
                }
            }
            else if (r.StatusCode == HttpStatusCode.OK)
            {
                // A 200 means the server ignored Range, so the body is the whole file and the
                // target restarts at offset 0.
                await Kopieren(r, () => beginn(0), maxBytes, ct);
                return;
            }
            else if (r.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
                NurOk(r);
        }
        // Reached for ab <= 0, a 416, or a 206 whose range did not match; any other status has
        // already thrown in NurOk.
        using var voll = await Senden(url, 0, ct);
        NurOk(voll);
        await Kopieren(voll, () => beginn(0), maxBytes, ct);
    }
}
