using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Selbsttest des Cockpit-Dienstzugangs (<c>--selftest-dienstzugang</c>): das Format vct_, die
/// Ablage im Windows-Tresor und die Pruefung beim Relay (mit <c>--relay-dll</c>/<c>VV_RELAY_DLL</c>
/// gegen einen lokalen Relay; <c>--ohne-relay</c> laesst sie aus).
/// </summary>
public static class DienstzugangTests
{
    static int n, fehler;

    static void Check(string name, bool ok) { n++; if (!ok) fehler++; Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name); }

    public static async Task<int> Ausfuehren(string[] args)
    {
        n = fehler = 0;
        string gut = "vct_" + new string('A', 20) + "-_" + new string('z', 21);
        Check("Format: vct_ + 43 Zeichen [A-Za-z0-9_-]; andere Laenge, fremdes Praefix oder null -> ungueltig",
            RelayDienstzugang.IstFormat(gut)
            && !RelayDienstzugang.IstFormat(gut[..^1]) && !RelayDienstzugang.IstFormat("vpt_" + gut[4..])
            && !RelayDienstzugang.IstFormat(null!));

        if (OperatingSystem.IsWindows())
        {
            var tresor = new TresorDienstzugang("VELVERIO.Relay.Cockpit.Selbsttest." + Guid.NewGuid().ToString("N")[..8]);
            bool abgelehnt;
            try { tresor.Schreiben("vct_kaputt"); abgelehnt = false; }
            catch (ArgumentException) { abgelehnt = true; }
            Check("Tresor: falsches Format wird nicht hinterlegt", abgelehnt && tresor.Lesen() is null);
            tresor.Schreiben(gut);
            Check("Tresor: Dienstzugang hinterlegt, gelesen, geloescht (zweites Loeschen -> false)",
                tresor.Lesen() == gut & tresor.Loeschen() & tresor.Lesen() is null & !tresor.Loeschen());
        }

        Check("Ohne Relay (Testmodus): Pruefung meldet 'kein Relay', ohne Netz",
            await VorschauHost.FamilyRelay.Aus().DienstzugangTesten(gut, CancellationToken.None) is { Ergebnis: DienstzugangErgebnis.KeinRelay });

        if (args.Contains("--ohne-relay")) Console.WriteLine("AUS  echter Relay (--ohne-relay)");
        else
        {
            try { await MitRelay(args); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Check($"Relay: ohne unerwartete Ausnahme ({ex.GetType().Name}: {ex.Message})", false); }
        }
        Console.WriteLine($"Dienstzugang-Selbsttest: {n - fehler}/{n} bestanden");
        return fehler != 0 ? 1 : 0;
    }

    /// <summary>Gegen einen lokalen Relay: ein ausgestellter Dienstzugang gilt mit Rolle cockpit,
    /// ein unbekannter wird abgelehnt, eine Eltern-Sitzung hat nicht das Format.</summary>
    static async Task MitRelay(string[] args)
    {
        string? dll = WebsiteTests.Arg(args, "--relay-dll") ?? Environment.GetEnvironmentVariable("VV_RELAY_DLL");
        if (dll is null || !File.Exists(dll))
        {
            Check("Relay-DLL vorhanden (--relay-dll): " + (dll ?? "nicht angegeben"), false);
            return;
        }
        string dotnet = WebsiteTests.Arg(args, "--dotnet") ?? Environment.GetEnvironmentVariable("DOTNET_EXE") ?? "dotnet";
        string root = Path.Combine(Path.GetTempPath(), "vv-dienstzugang-" + Guid.NewGuid().ToString("N")[..8]);
        string admin = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        string passwort = "Pw-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        StringBuilder log = new();
        await using var relay = await RelayTests.LokalerRelay.Starten(dotnet, dll, root,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(admin))), 0, log);
        using HttpClient adm = new() { BaseAddress = relay.Basis };
        adm.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", admin);
        async Task<string> Feld(string pfad, object body, string name)
        {
            using var r = await adm.PostAsync(pfad, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty(name).GetString()!;
        }
        string familie = await Feld("api/v1/admin/families", new { name = "Dienstzugang-Test", password = passwort }, "familyId");
        string dienst = await Feld($"api/v1/admin/families/{familie}/cockpit-tokens", new { name = "Cockpit" }, "token");

        var cockpit = new VorschauHost.FamilyRelay(relay.Basis, () => (familie, passwort), "Selbsttest");
        var ok = await cockpit.DienstzugangTesten(dienst, CancellationToken.None);
        Check($"Relay: ausgestellter Dienstzugang -> ok, Rolle cockpit, Familie stimmt ({ok.Ergebnis}, {ok.Akteur})",
            ok.Ergebnis == DienstzugangErgebnis.Ok && ok.FamilyId == familie && ok.Akteur == "cockpit:Cockpit"
            && CockpitSuperadmin.Bewerten(ok).Aktion == "ok");
        var fremd = await cockpit.DienstzugangTesten("vct_" + new string('x', 43), CancellationToken.None);
        Check("Relay: unbekannter Dienstzugang -> ungueltig (rot), kein Rueckfall aufs Familienpasswort",
            fremd.Ergebnis == DienstzugangErgebnis.Ungueltig && CockpitSuperadmin.Bewerten(fremd).Stufe == "rot");

        using var eltern = new RelayElternClient(relay.Basis);
        await eltern.Anmelden(familie, passwort, "Selbsttest");
        var id = await eltern.Identitaet();
        Check("Relay: Eltern-Sitzung hat Rolle parent, und ihr Token waere kein Dienstzugang (Format)",
            id.Role == "parent" && id.FamilyId == familie
            && await cockpit.DienstzugangTesten("vpt_" + new string('x', 43), CancellationToken.None) is { Ergebnis: DienstzugangErgebnis.Format });
        string text;
        lock (log) text = log.ToString();
        Check("Relay-Log ohne Dienstzugang, Sitzungstoken und Passwort",
            !text.Contains(dienst) && !text.Contains("vpt_") && !text.Contains(passwort));
    }
}
