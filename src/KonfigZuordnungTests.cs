/*
 * Checks KonfigPruefung.Fehler and Cockpit start-up against the canonical configuration Gut and
 * variants derived from it by string replacement. Lies parses JSON, Abgewiesen passes when any
 * error message contains an expected fragment, and StartVerweigert passes only when
 * CockpitHost.Erstellen throws StartFehler. Every case is handed to check as a deferred
 * Func<bool>. The last case reads the cockpit.json copied next to the binaries and verifies its
 * serial numbers.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Tests der verbindlichen Zuordnung aus cockpit.json: fremde Geraete-IDs, falsche Kinderserver,
/// vertauschte Action-1-Seriennummern, Startabbruch bei Vertauschung.
/// </summary>
public static class KonfigZuordnungTests
{
    // Kanonische Familienkonfiguration (an die Repo-cockpit.json angelehnt).
    private const string Gut = """
        {"AdGuard":{"KinderServerId":"kinderserver-id"},
         "Eltern":[{"Name":"Lorrevio","AdGuardGeraet":"Lorrevio","ServerId":"elternserver-id","ServerName":"Spanien","Action1Seriennummer":"SN-ELTERN-1"}],
         "Kinder":[{"Name":"Jonas","AdGuardGeraet":"Jonas","Action1Seriennummer":"SN-KIND-1"},
                   {"Name":"Lea","AdGuardGeraet":"Lea","Action1Seriennummer":"SN-KIND-2"}]}
        """;

    /// <summary>
    /// Property names match regardless of case.
    /// </summary>
    private static Konfig Lies(string json) =>
        JsonSerializer.Deserialize<Konfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// <summary>
    /// Ordinal, case-sensitive substring search over all messages; other unrelated errors do not
    /// make the case fail.
    /// </summary>
    private static bool Abgewiesen(string json, string erwartet) =>
        KonfigPruefung.Fehler(Lies(json)).Any(f => f.Contains(erwartet, StringComparison.Ordinal));

    /// <summary>
    /// Each attempt gets fresh folders from CockpitAuthTests.NeuerOrdner for auth and data. A
    /// normal return means the start was accepted, and exceptions other than StartFehler propagate
    /// to the caller.
    /// </summary>
    private static bool StartVerweigert(string json)
    {
        try
        {
            CockpitHost.Erstellen(new CockpitStart(0, true, Konfig: Lies(json),
                Auth: new CockpitAuth(CockpitAuthTests.NeuerOrdner("zuordnung")), DatenOrdner: CockpitAuthTests.NeuerOrdner("zuordnung-d")));
            return false;
        }
        catch (CockpitHost.StartFehler) { return true; }
    }

    /// <summary>
    /// check receives the description and the deferred predicate.
    /// </summary>
    public static void Pruefen(Action<string, Func<bool>> check)
    {
        // Baseline: the unmodified configuration must produce zero errors, so errors in the
        // variants below stem from their replacements.
        check("Zuordnung: korrekte Familienkonfiguration ohne Fehler",
            () => KonfigPruefung.Fehler(Lies(Gut)).Count == 0);

        // Korrekte Zuordnung mit den Geraete-IDs: Lea=geraet-id-2, Jonas=geraet-id-1.
        check("Zuordnung: Geraete-IDs geraet-id-2 (Lea) und geraet-id-1 (Jonas) richtig zugeordnet -> ohne Fehler",
            () => KonfigPruefung.Fehler(Lies(Gut
                    .Replace(@"""AdGuardGeraet"":""Jonas""", @"""AdGuardGeraet"":""geraet-id-1""")
                    .Replace(@"""AdGuardGeraet"":""Lea""", @"""AdGuardGeraet"":""geraet-id-2"""))).Count == 0);

        // Ablehnen: falscher Kinderserver / Geraete-IDs vertauscht.
        check("Zuordnung: Kinderserver = Spanien elternserver-id (auch ohne Eltern-Eintrag) -> Fehler",
            () => Abgewiesen("""{"AdGuard":{"KinderServerId":"elternserver-id"}}""", "elternserver-id"));
        // Gives the parent the children's server id; the expected message must mention Eltern.
        check("Zuordnung: Kinderserver kinderserver-id als Eltern-Server eingetragen -> Fehler",
            () => Abgewiesen(Gut.Replace(@"""ServerId"":""elternserver-id""", @"""ServerId"":""kinderserver-id"""), "Eltern"));
        // Replacements run in order; neither new id contains the other child's name, so the second
        // Replace cannot hit the first's result.
        check("Zuordnung: Geraete-IDs vertauscht (Lea -> geraet-id-1, Jonas -> geraet-id-2) -> Fehler",
            () => Abgewiesen(Gut
                .Replace(@"""AdGuardGeraet"":""Jonas""", @"""AdGuardGeraet"":""geraet-id-2""")
                .Replace(@"""AdGuardGeraet"":""Lea""", @"""AdGuardGeraet"":""geraet-id-1"""), "vertauscht"));
        // The temporary Lea-tmp keeps the second Replace off Jonas's entry, because "Lea-tmp" does
        // not match the quoted "Lea". The result is Jonas on Lea-tmp and Lea on device Jonas.
        check("Zuordnung: Geraetename vertauscht (Kind Lea auf Geraet 'Jonas') -> Fehler",
            () => Abgewiesen(Gut
                .Replace(@"""AdGuardGeraet"":""Jonas""", @"""AdGuardGeraet"":""Lea-tmp""")
                .Replace(@"""AdGuardGeraet"":""Lea""", @"""AdGuardGeraet"":""Jonas"""), "vertauscht"));
        // geraet-x and GERAET-X differ only in case, and "doppelt" is still expected, so the
        // duplicate check must ignore case.
        check("Zuordnung: zwei Kinder auf demselben AdGuard-Geraet -> Fehler",
            () => Abgewiesen(Gut.Replace(@"""AdGuardGeraet"":""Jonas""", @"""AdGuardGeraet"":""geraet-x""")
                               .Replace(@"""AdGuardGeraet"":""Lea""", @"""AdGuardGeraet"":""GERAET-X"""), "doppelt"));

        // Kindergeraet beim Elternteil und Action1-Seriennummern.
        check("Zuordnung: Kindergeraet geraet-id-2 beim Elternteil -> Fehler",
            () => Abgewiesen(Gut.Replace(@"""AdGuardGeraet"":""Lorrevio""", @"""AdGuardGeraet"":""geraet-id-2"""), "vertauscht"));
        // Three-step swap via the placeholder TAUSCH leaves Jonas with SN-KIND-2 and Lea with
        // SN-KIND-1.
        check("Zuordnung: Action1-Seriennummern der Kinder vertauscht -> Fehler",
            () => Abgewiesen(Gut
                    .Replace("SN-KIND-1", "TAUSCH").Replace("SN-KIND-2", "SN-KIND-1").Replace("TAUSCH", "SN-KIND-2"),
                "vertauscht"));
        // Replaces Lea's serial with the parent's.
        check("Zuordnung: LORREVIO-PC (SN-ELTERN-1) einem Kind zugeordnet -> Fehler",
            () => Abgewiesen(Gut.Replace(@"""Action1Seriennummer"":""SN-KIND-2""", @"""Action1Seriennummer"":""SN-ELTERN-1"""),
                "SN-ELTERN-1"));
        // Lea's SN-KIND-2 becomes SN-KIND-1, so two children share one serial.
        check("Zuordnung: gleiche Seriennummer zweimal -> Fehler",
            () => Abgewiesen(Gut.Replace("SN-KIND-2", "SN-KIND-1"), "doppelt"));
        // Lea and lea must count as the same child.
        check("Zuordnung: Kind doppelt eingetragen -> Fehler",
            () => Abgewiesen("""{"AdGuard":{"KinderServerId":"kinderserver-id"},"Kinder":[{"Name":"Lea","AdGuardGeraet":"a"},{"Name":"lea","AdGuardGeraet":"b"}]}""", "doppelt"));

        // Start des Cockpits verweigert vertauschte Zuordnungsdaten.
        check("Start: Cockpit verweigert vertauschte Geraete-IDs",
            () => StartVerweigert(Gut.Replace(@"""AdGuardGeraet"":""Jonas""", @"""AdGuardGeraet"":""geraet-id-2""")
                                     .Replace(@"""AdGuardGeraet"":""Lea""", @"""AdGuardGeraet"":""geraet-id-1""")));
        // Same swap as the Fehler case above, but checked through start-up.
        check("Start: Cockpit verweigert vertauschte Action1-Seriennummern",
            () => StartVerweigert(Gut.Replace("SN-KIND-1", "TAUSCH").Replace("SN-KIND-2", "SN-KIND-1").Replace("TAUSCH", "SN-KIND-2")));
        // Minimal JSON with only the AdGuard section and no Eltern or Kinder entries.
        check("Start: Cockpit verweigert Kinderserver = Spanien elternserver-id",
            () => StartVerweigert("""{"AdGuard":{"KinderServerId":"elternserver-id"}}"""));

        // Die echte cockpit.json im Repo ist die korrekte Konfiguration.
        check("Repo-cockpit.json: Seriennummern Lorrevio SN-ELTERN-1, Jonas SN-KIND-1, Lea SN-KIND-2", () =>
        {
            // Single throws if a name is missing or repeated; that surfaces as an exception, not
            // as false.
            var repo = Lies(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cockpit.json")));
            return repo.Eltern.Single(e => e.Name == "Lorrevio").Action1Seriennummer == "SN-ELTERN-1"
                && repo.Kinder.Single(c => c.Name == "Jonas").Action1Seriennummer == "SN-KIND-1"
                && repo.Kinder.Single(c => c.Name == "Lea").Action1Seriennummer == "SN-KIND-2";
        });
    }
}
