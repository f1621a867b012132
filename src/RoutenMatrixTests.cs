/*
 * Builds an authorization matrix from CockpitRouten.Tabelle, leaving out NurLive entries. For each
 * route it sends requests through a sessionless client and through the admin and superadmin
 * clients it is given. The route's RoutenRolle and HTTP method decide which requests are sent.
 * Every expected status is reported through the caller's check delegate.
 */
namespace FenvaRix;

/// <summary>
/// Zentrale Berechtigungsmatrix aus CockpitRouten.Tabelle: jede Route wird ohne Sitzung,
/// mit Admin- und mit Superadmin-Sitzung geprueft (401/Login, 403, ohne CSRF 403;
/// erlaubte GET-Routen muessen den Handler erreichen).
/// </summary>
public static class RoutenMatrixTests
{
    /// <summary>
    /// These sample values fill route placeholders, and any placeholder not listed here stays in
    /// the path literally.
    /// </summary>
    private static readonly Dictionary<string, string> Platzhalter = new()
    {
        ["{kind}"] = "olivia", ["{id}"] = "matrix-x", ["{option}"] = "15",
        ["{aktion}"] = "plus15", ["{modus}"] = "jetzt", ["{art}"] = "x"
    };

    /// <summary>
    /// Applies the replacements one after another, so "/a/{kind}/{option}" becomes "/a/olivia/15".
    /// </summary>
    internal static string Pfad(string muster) =>
        Platzhalter.Aggregate(muster, (p, kv) => p.Replace(kv.Key, kv.Value, StringComparison.Ordinal));

    internal static async Task Pruefen(string basis, CockpitAuthTests.Klient admin,
        CockpitAuthTests.Klient superadmin, Action<string, bool> check)
    {
        using var anonym = new CockpitAuthTests.Klient(basis);
        var eintraege = CockpitRouten.Tabelle.Where(e => !CockpitRouten.NurLive.Contains(e.Key)).ToList();
        // With fewer than 60 testable entries this check fails, which catches a table that has
        // lost routes.
        check($"Matrix: aus der Routentabelle abgeleitet ({eintraege.Count} Eintraege, mind. 60)", eintraege.Count >= 60);
        int geprueft = 0;
        foreach (var (schluessel, rolle) in eintraege)
        {
            // Keys have the form "METHOD path": the method is the text before the first space, and
            // everything after it is the path pattern.
            var methode = schluessel[..schluessel.IndexOf(' ')];
            var pfad = Pfad(schluessel[(methode.Length + 1)..]);

            if (rolle is RoutenRolle.Agent or RoutenRolle.Admin or RoutenRolle.Superadmin)
            {
                var (status, _, antwort) = await anonym.Send(methode, pfad, null, false, null, true);
                // A GET that gets a 302 redirect to /login also counts as rejected, but only for
                // admin and superadmin routes; agent routes must answer 401.
                var mitLoginWeg = methode == "GET" && status == 302 && antwort.Headers.Location?.OriginalString == "/login";
                check($"Matrix ohne Sitzung: {schluessel} -> 401/Login ({status})",
                    status == 401 || (mitLoginWeg && rolle != RoutenRolle.Agent));
            }
            if (rolle == RoutenRolle.Superadmin)
            {
                var (status, _, _) = await admin.Send(methode, pfad, null, true, null, true);
                check($"Matrix Admin (direkter Aufruf, mit CSRF): {schluessel} -> 403 ({status})", status == 403);
            }
            if (rolle == RoutenRolle.Agent)
            {
                var (status, _, _) = await admin.Send(methode, pfad, null, true, null, true);
                // The label states the rule: an admin session is no substitute for an agent token,
                // so the answer must be 401.
                check($"Matrix Admin-Sitzung ersetzt kein Agententoken: {schluessel} -> 401 ({status})", status == 401);
            }
            // Only non-GET admin and superadmin routes get this request without CSRF, sent through
            // the client of the matching role.
            bool aenderung = methode != "GET" && rolle is RoutenRolle.Admin or RoutenRolle.Superadmin;
            if (aenderung)
            {
                var k = rolle == RoutenRolle.Superadmin ? superadmin : admin;
                var (status, _, _) = await k.Send(methode, pfad, null, false, null, true);
                check($"Matrix ohne CSRF: {schluessel} -> 403 ({status})", status == 403);
            }
            // Erlaubte GET-Routen (ausser Warte-Routen) muessen mit passender Sitzung den Handler erreichen.
            if (methode == "GET" && !pfad.EndsWith("/warten", StringComparison.Ordinal))
            {
                if (rolle == RoutenRolle.Admin)
                {
                    var (status, _, _) = await admin.Send(methode, pfad, null, true, null, true);
                    // Any status other than 401 or 403 counts as reaching the handler, including
                    // 404 or 500.
                    check($"Matrix Admin erlaubt: {schluessel} erreicht den Handler ({status})", status is not (401 or 403));
                }
                if (rolle == RoutenRolle.Superadmin)
                {
                    var (status, _, _) = await superadmin.Send(methode, pfad, null, true, null, true);
                    check($"Matrix Superadmin erlaubt: {schluessel} erreicht den Handler ({status})", status is not (401 or 403));
                }
            }
            geprueft++;
        }
        // Confirms that the loop went through every entry and that the list was not empty.
        check($"Matrix: jeder Eintrag geprueft ({geprueft}/{eintraege.Count})", geprueft == eintraege.Count && geprueft > 0);
    }
}
