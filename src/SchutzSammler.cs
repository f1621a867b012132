/*
 * Builds one protection status report from the host sources passed in as the ISchutzQuellen
 * argument. Sammeln queries each source once, in a fixed order, through a local wrapper. That
 * wrapper turns a failure into a null value and adds the source name to a shared error list. The
 * PowerShell result feeds AppLocker parsing and adds its own error names to that list. The list is
 * filtered and capped at the end.
 */
namespace FenvaRix;

/// <summary>
/// Erhebt den <c>visinvision.schutzstatus</c>-Bericht über die Host-Lage. Jede Teil-Erhebung steht
/// in ihrem eigenen try; was fehlt, landet in <c>fehler</c>.
/// </summary>
public static class SchutzSammler
{
    /// <summary>Ein Takt jede Viertelstunde, der erste Lauf 30 s nach dem Start.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan ErsterLauf = TimeSpan.FromSeconds(30);

    /// <summary>Obergrenze für EINEN powershell-Aufruf.</summary>
    public static readonly TimeSpan PowerShellFrist = TimeSpan.FromSeconds(90);

    /// <summary>Der AppLocker-Dienst.</summary>
    public const string AppIdDienst = "AppIDSvc";
    public const string AdGuardDienst = "Adguard Service";

    public static SchutzBericht Sammeln(
        ISchutzQuellen q,
        WaechterKonfig konfig,
        string waechterVersion,
        Func<DateTimeOffset> uhr,
        Func<TimeSpan> mono)
    {
        // The duration is measured with mono, while uhr only supplies the report timestamp.
        var start = mono();
        var fehler = new List<string>();
        // A failing source yields null instead of aborting, so the remaining sources still fill
        // the report. The class constraint is what lets null mark the gap.
        T? Erheben<T>(string quelle, Func<T> f) where T : class
        {
            try
            {
                return f();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                fehler.Add(quelle);
                return null;
            }
        }

        var powershell = Erheben("powershell", () => q.PowerShell(PowerShellFrist));
        if (powershell is not null)
        {
            fehler.AddRange(powershell.Fehler);
        }

        SchutzAppLocker? appLocker = null;
        var dienst = Erheben("applocker-dienst", () => q.Dienst(AppIdDienst));
        // The service state is queried even without policy XML, so the fallback below can still
        // report it.
        if (powershell?.AppLockerXml is { } xml)
        {
            try
            {
                var (sammlungen, fundstellen, versionen) = AppLockerAuswertung.Auswerten(xml);
                appLocker = new SchutzAppLocker(
                    sammlungen,
                    fundstellen,
                    versionen,
                    dienst);
            }
            catch (FormatException)
            {
                fehler.Add("applocker-xml");
            }
        }

        // Example: PowerShell failed but the service query worked, so the AppLocker entry carries
        // only the service state. If both failed, appLocker stays null.
        if (appLocker is null && dienst is not null)
        {
            appLocker = new SchutzAppLocker(null, null, null, dienst);
        }

        var admins = Erheben("admins", q.AdminSids);
        // The child SID is compared case-insensitively. The count is the number of returned
        // entries.
        var konten = admins is null
            ? null
            : new SchutzKonten(admins.Any(s => string.Equals(s, konfig.KindSid, StringComparison.OrdinalIgnoreCase)), admins.Count);

        var adGuardDienst = Erheben("adguard-dienst", () => q.Dienst(AdGuardDienst));
        var adguard = adGuardDienst is null
            ? null
            : new SchutzAdGuard(adGuardDienst);

        var sicherung = Erheben("sicherung", q.Sicherung);
        string? rechner;
        try
        {
            // The machine name is kept only if it has 1 to 64 characters and no control
            // characters. Otherwise, or if reading it throws, it is null and no error name is
            // added.
            rechner = q.Rechner is { Length: > 0 and <= 64 } r && !r.Any(char.IsControl) ? r : null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            rechner = null;
        }

        // The duration is clamped to the range 0 to 600000 ms. For example, a measured 720000 ms
        // is reported as 600000.
        var dauer = (long)Math.Clamp((mono() - start).TotalMilliseconds, 0, 600_000);
        // Only names accepted by QuelleGueltig survive. Each appears once, and there are at most
        // 16, in first-seen order.
        var fehlerListe = fehler.Where(SchutzPruefung.QuelleGueltig)
            .Distinct()
            .Take(16)
            .ToList();

        return new SchutzBericht(
            SchutzPruefung.Format,
            SchutzPruefung.FormatVersion,
            "",
            rechner,
            waechterVersion,
            uhr().ToUniversalTime(),
            dauer,
            appLocker,
            konten,
            adguard,
            powershell?.Defender,
            powershell?.Firewall,
            powershell?.SecureBoot,
            powershell?.Bitlocker,
            sicherung,
            fehlerListe);
    }
}
