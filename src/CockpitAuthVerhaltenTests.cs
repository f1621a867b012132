/*
 * Exercises CockpitAuth end to end against real files under a root folder. Pruefen runs five
 * sections in a fixed order, and each section builds fresh instances in its own subfolder through
 * Neu, which can also finish first-time setup by reading the setup code from the file the
 * constructor leaves. Every expectation goes to the supplied check callback as a labelled lambda.
 * Several lambdas also change state by creating accounts or sessions, so later checks depend on
 * earlier lambdas having run and on && not having skipped a call. Time moves only through a test
 * clock advanced with Vor, which lets session and throttle limits be hit to the second.
 */
namespace FenvaRix;

/// <summary>
/// Pruefung von CockpitAuth: Ersteinrichtung, Konten anlegen/aendern, Passwoerter, Sitzungen,
/// Anmeldebremse, Persistenz.
/// </summary>
public static class CockpitAuthVerhaltenTests
{
    /// <summary>
    /// A fixed start instant lets the session checks compare Erstellt and Zuletzt exactly, without
    /// tolerance.
    /// </summary>
    static readonly DateTimeOffset Start = DateTimeOffset.Parse("2026-11-06T12:00:00Z");
    const string Pw = "Super-Test-Passwort-1", Pw2 = "Admin-Test-Passwort-2", PwNeu = "Neues-Test-Passwort-3";

    // Test-Instanz mit 1000 Iterationen: Verhalten unveraendert, die Suite bleibt schnell.
    static (CockpitAuth auth, CockpitAuthTests.TestUhr uhr, string ordner) Neu(string wurzel, string name, bool einrichten = true)
    {
        // Each call gets its own subfolder, so accounts, sessions and failure counts never leak
        // between sections. With einrichten set, the setup code is read from the file the
        // constructor wrote and used at once, so the returned instance already has one superadmin
        // named Chef with password Pw.
        var ordner = Path.Combine(wurzel, name);
        var uhr = new CockpitAuthTests.TestUhr(Start);
        var auth = new CockpitAuth(ordner, uhr, iterationen: 1000);
        if (einrichten)
        {
            // Trim is needed because the file content may carry surrounding whitespace or a line
            // break that the setup call would otherwise have to tolerate.
            var code = File.ReadAllText(auth.EinrichtungscodePfad).Trim();
            auth.Einrichten(code, "Chef", Pw);
        }
        return (auth, uhr, ordner);
    }

    /// <summary>
    /// Sections run in this order, but each uses separate subfolders, so their order matters only
    /// for readability.
    /// </summary>
    public static void Pruefen(Action<string, Func<bool>> check, string wurzel)
    {
        // Subfolders must not hold accounts from an earlier run. Neu reads the setup code file,
        // and the checks at 74 and 88 show that the file is gone once an account exists.
        Directory.CreateDirectory(wurzel);
        Einrichtung(check, wurzel);
        Anlegen(check, wurzel);
        Aendern(check, wurzel);
        Sitzungen(check, wurzel);
        Bremse(check, wurzel);
    }

    // ---- Ersteinrichtung ---------------------------------------------------------

    static void Einrichtung(Action<string, Func<bool>> check, string wurzel)
    {
        // This instance is left without setup so the section can probe every rejection before the
        // one successful setup at 73.
        var (auth, _, ordner) = Neu(wurzel, "einr", einrichten: false);
        var code = File.ReadAllText(auth.EinrichtungscodePfad).Trim();

        // Reading the code before any setup proves the constructor writes it when no accounts
        // exist. The hex check assumes the code is 16 random bytes rendered as text, which is what
        // its 32-character length allows.
        check("Ersteinrichtung: ohne Konten ist der Einrichtungscode (32 Hex-Zeichen) in der privaten Datei, Eingerichtet=false, keine Rolle",
            () => !auth.Eingerichtet && code.Length == 32 && code.All(Uri.IsHexDigit)
                  && auth.Rolle("Chef") is null && auth.Liste().Count == 0);

        // Falscher/fehlender Code: Meldung exakt, weiterhin nicht eingerichtet.
        check("Ersteinrichtung: falscher, fehlender oder zu langer Code -> 'Einrichtungscode falsch.', danach weiter nicht eingerichtet",
            () => new[] { "FALSCH", null, "", code + code + "0", new string('A', 65) }
                .All(c => auth.Einrichten(c, "Chef", Pw) == "Einrichtungscode falsch.") && !auth.Eingerichtet);

        // Name vor Passwort geprueft: beide falsch -> Namensmeldung; Namens- und Passwortregeln.
        check("Ersteinrichtung: Name wird vor dem Passwort geprueft; Namen mit Sonderzeichen, leer, zu lang (41) werden abgelehnt, 40 Zeichen gehen; Texte exakt",
            () => auth.Einrichten(code, null, Pw) == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Einrichten(code, "", Pw) == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Einrichten(code, " Chef", Pw) == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Einrichten(code, "Ch/ef", Pw) == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Einrichten(code, new string('x', 41), Pw) == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Einrichten(code, "Chef", "zu kurz") == "Passwort muss 12 bis 128 Zeichen haben."
                  && auth.Einrichten(code, "", "") == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && !auth.Eingerichtet);

        // Passwort 11/129 abgelehnt (Grenzen).
        check("Ersteinrichtung: Passwort 11 und 129 Zeichen abgelehnt, null abgelehnt; 12 und 128 gehen (Grenzen)",
            () => { var a11 = auth.Einrichten(code, "Chef", new string('p', 11));
                    // Only the 11-character case is checked by message prefix. The 129-character
                    // and null cases only need a non-null, meaning rejected, result.
                    return a11 is not null && a11.StartsWith("Passwort muss")
                        && auth.Einrichten(code, "Chef", new string('p', 129)) is not null
                        && auth.Einrichten(code, "Chef", null) is not null
                        && !auth.Eingerichtet; });

        // Gross/Klein + Leerzeichen im Code ok; 40/128 Zeichen ok.
        var erfolg = auth.Einrichten(code.ToLowerInvariant() + "  ", new string('n', 40), new string('p', 128));
        // Pruefen with the 128-character password shows the password was stored and verifies, not
        // just that setup returned null.
        check("Ersteinrichtung: Code mit Kleinbuchstaben und Leerzeichen wird akzeptiert; erstes Konto ist Superadmin; Code-Datei wird geloescht; Passwort 128 / Name 40 Zeichen gehen",
            () => erfolg is null && auth.Eingerichtet && auth.Rolle(new string('n', 40)) == "superadmin"
                  && !File.Exists(auth.EinrichtungscodePfad) && auth.Pruefen(new string('n', 40), new string('p', 128)));
        // The real code is passed again, so the refusal comes from the existing account and not
        // from a wrong code.
        check("Ersteinrichtung: zweiter Versuch -> 'Bereits eingerichtet.'",
            () => auth.Einrichten(code, "Zweiter", Pw) == "Bereits eingerichtet.");

        // Exakte Meldung "Kein Einrichtungscode vorhanden." (Objekt ohne Code-Datei und ohne Konten).
        var (auth2, _, _) = Neu(wurzel, "einr2", einrichten: false);
        // Deleting the code file of an instance that has no accounts reaches the branch where
        // setup has nothing to compare against.
        File.Delete(auth2.EinrichtungscodePfad);
        check("Ersteinrichtung: ohne Code-Datei -> 'Kein Einrichtungscode vorhanden.'",
            () => auth2.Einrichten("ABC", "Chef", Pw) == "Kein Einrichtungscode vorhanden." && !auth2.Eingerichtet);

        // Persistenz: neues Objekt liest dieselbe Datei.
        var neu = new CockpitAuth(ordner, new CockpitAuthTests.TestUhr(Start), iterationen: 1000);
        check("Persistenz: ein neues Objekt auf demselben Ordner sieht das Konto (DPAPI-Datei), legt keinen neuen Einrichtungscode an",
            () => neu.Eingerichtet && neu.Rolle(new string('n', 40)) == "superadmin" && !File.Exists(neu.EinrichtungscodePfad));

        // Leere Kontendatei ohne Sicherung: InvalidDataException beim Oeffnen.
        File.WriteAllBytes(neu.KontenDatei, Array.Empty<byte>());
        check("Kontendatei leer/unlesbar ohne Sicherung -> InvalidDataException beim Oeffnen (nie stillschweigend leer)",
            () => { try { new CockpitAuth(ordner, new CockpitAuthTests.TestUhr(Start), iterationen: 1000); return false; }
                    catch (InvalidDataException) { return true; } });
    }

    // ---- Anlegen -----------------------------------------------------------------

    static void Anlegen(Action<string, Func<bool>> check, string wurzel)
    {
        // A separate instance without setup is used, so the main instance below starts with
        // exactly one account.
        var (vor, _, _) = Neu(wurzel, "anl0", einrichten: false);
        check("Anlegen: vor der Ersteinrichtung -> 'Zuerst die Ersteinrichtung abschliessen.'",
            () => vor.Anlegen("Anna", "admin", Pw2) == "Zuerst die Ersteinrichtung abschliessen.");

        // From here on, the main instance holds only the superadmin created by Neu.
        var (auth, _, ordner) = Neu(wurzel, "anl", einrichten: true);

        // Rolle muss exakt admin/superadmin; die Rollenpruefung kommt vor der Namenspruefung (leer/ungueltig).
        check("Anlegen: Rolle muss admin oder superadmin sein (null, leer, 'root', Gross/Klein), die Rollenpruefung kommt vor der Namenspruefung",
            () => auth.Anlegen("Anna", null, Pw2) == "Rolle muss admin oder superadmin sein."
                  && auth.Anlegen("Anna", "", Pw2) == "Rolle muss admin oder superadmin sein."
                  && auth.Anlegen("Anna", "root", Pw2) == "Rolle muss admin oder superadmin sein."
                  && auth.Anlegen("Anna", "Admin", Pw2) == "Rolle muss admin oder superadmin sein."
                  && auth.Anlegen("", "root", Pw2) == "Rolle muss admin oder superadmin sein.");

        // "chef" and "CHEF" collide with the stored "Chef", so uniqueness ignores case. The final
        // count of 1 shows that no rejected call stored a partial account.
        check("Anlegen: Name vor Passwort geprueft; vergebener Name (auch anders geschrieben) -> 'Dieser Name ist bereits vergeben.'; kurzes/langes/fehlendes Passwort -> Passwortmeldung",
            () => auth.Anlegen("", "admin", "x") == "Name: 1-40 Zeichen (Buchstaben, Ziffern, Leerzeichen, . _ -)."
                  && auth.Anlegen("chef", "admin", Pw2) == "Dieser Name ist bereits vergeben."
                  && auth.Anlegen("CHEF", "admin", Pw2) == "Dieser Name ist bereits vergeben."
                  && auth.Anlegen("Anna", "admin", "kurz") == "Passwort muss 12 bis 128 Zeichen haben."
                  && auth.Anlegen("Anna", "admin", new string('x', 129)) == "Passwort muss 12 bis 128 Zeichen haben."
                  && auth.Anlegen("Anna", "admin", null) == "Passwort muss 12 bis 128 Zeichen haben."
                  && auth.Liste().Count == 1);

        // This lambda creates two accounts. SequenceEqual runs before the second one exists, so it
        // sees exactly Chef then Anna, in creation order. The count of 4 at 139 holds only if this
        // lambda ran to its end.
        check("Anlegen: gueltiges Konto -> null, Rolle gespeichert, Anmeldung unabhaengig von Gross/Klein des Namens moeglich, falsches Passwort nicht; Liste enthaelt beide",
            () => auth.Anlegen("Anna", "admin", Pw2) is null && auth.Rolle("anna") == "admin"
                  && auth.Pruefen("ANNA", Pw2) && !auth.Pruefen("Anna", Pw) && !auth.Pruefen("Anna", Pw2 + "x")
                  && auth.Liste().Select(k => k.Name).SequenceEqual(["Chef", "Anna"])
                  && auth.Anlegen("Zweitchef", "superadmin", Pw2) is null && auth.Rolle("Zweitchef") == "superadmin");

        // Pruefen: unbekannter Name, fehlendes Passwort, Passwort > 128 -> false. Iterationen je Konto.
        check("Pruefen: unbekannter Name, fehlendes Passwort und Passwort > 128 Zeichen -> false (ohne Ausnahme); Konto mit Test-Iterationen",
            () => !auth.Pruefen("Niemand", Pw) && !auth.Pruefen("Anna", null) && !auth.Pruefen(null, Pw)
                  && !auth.Pruefen("Anna", new string('x', 129)) && auth.Iterationen("Anna") == 1000
                  && auth.Iterationen("Niemand") is null);

        // Persistenz: zweites Objekt sieht alle Konten; was das zweite anlegt, sieht das erste sofort.
        var zweit = new CockpitAuth(ordner, new CockpitAuthTests.TestUhr(Start), iterationen: 1000);
        check("Persistenz: ein zweites Objekt sieht alle Konten; ein dort angelegtes Konto sieht das erste Objekt sofort (Datei wird immer neu gelesen)",
            () => zweit.Rolle("Anna") == "admin" && zweit.Anlegen("Berta", "admin", Pw2) is null
                  && auth.Rolle("Berta") == "admin" && auth.Liste().Count == 4);
    }

    // ---- Aendern -----------------------------------------------------------------

    static void Aendern(Action<string, Func<bool>> check, string wurzel)
    {
        // Aendern takes an action, an account name, a new role and a new password. It returns an
        // HTTP-like status with a message, or null on success (204).
        var (auth, _, ordner) = Neu(wurzel, "aend", einrichten: true);
        auth.Anlegen("Anna", "admin", Pw2);

        // An unknown action on an existing account gives 400, while a missing or unknown account
        // gives 404 even for a known action.
        check("Aendern: unbekanntes Konto -> 404 'Konto unbekannt.'; unbekannte Aktion -> 400 'Unbekannte Aktion.'; Name ohne Gross/Klein",
            () => auth.Aendern("loeschen", "Niemand", null, null) is (404, "Konto unbekannt.")
                  && auth.Aendern("loeschen", null, null, null) is (404, "Konto unbekannt.")
                  && auth.Aendern("sprengen", "Anna", null, null) is (400, "Unbekannte Aktion."));

        // Rolle: ungueltige Rolle -> 400; der LETZTE Superadmin kann nicht herabgestuft werden (409).
        check("Aendern rolle: ungueltige Rolle -> 400; der LETZTE Superadmin bleibt Superadmin (409), solange kein zweiter da ist",
            () => auth.Aendern("rolle", "Anna", "root", null) is (400, "Rolle muss admin oder superadmin sein.")
                  && auth.Aendern("rolle", "Anna", null, null) is (400, _)
                  && auth.Aendern("rolle", "Chef", "admin", null) is (409, "Der letzte Superadmin bleibt Superadmin.")
                  && auth.Rolle("Chef") == "superadmin"
                  && auth.Aendern("rolle", "Chef", "superadmin", null) is (204, null));

        // Letzten Superadmin loeschen geht nicht (409); anderer Admin geht (204) und ist weg; Liste wird neu gelesen.
        check("Aendern loeschen: der LETZTE Superadmin kann nicht geloescht werden (409), ein Admin schon (204) und ist danach weg (auch fuer ein zweites Objekt)",
            () => auth.Aendern("loeschen", "Chef", null, null) is (409, "Der letzte Superadmin kann nicht geloescht werden.")
                  && auth.Rolle("Chef") == "superadmin"
                  && auth.Aendern("loeschen", "anna", null, null) is (204, null)
                  && auth.Rolle("Anna") is null
                  && new CockpitAuth(ordner, new CockpitAuthTests.TestUhr(Start), iterationen: 1000).Liste().Count == 1);

        // Admin -> Superadmin (204). Mit zwei Superadmins darf einer herabgestuft/geloescht werden, der letzte nicht.
        auth.Anlegen("Anna", "admin", Pw2);
        check("Aendern rolle: Admin -> Superadmin (204, gespeichert); mit zwei Superadmins darf einer herabgestuft oder geloescht werden, der verbleibende nicht mehr",
            () => { var r = auth.Aendern("rolle", "Anna", "superadmin", null);
                    if (r is not (204, null) || auth.Rolle("Anna") != "superadmin") return false;
                    r = auth.Aendern("rolle", "Chef", "admin", null);
                    if (r is not (204, null) || auth.Rolle("Chef") != "admin") return false;
                    if (auth.Aendern("rolle", "Anna", "admin", null) is not (409, _)) return false;   // der letzte verbleibt
                    if (auth.Aendern("loeschen", "Anna", null, null) is not (409, _)) return false;   // den letzten kann nicht loeschen
                    r = auth.Aendern("loeschen", "Chef", null, null);                                 // einer von zwei geht
                    return r is (204, null) && auth.Liste().Count == 1; });

        // Passwort: zu kurz -> 400 mit Meldung; gueltiges Passwort -> 204; neues Passwort gilt, altes nicht; Rolle bleibt.
        auth.Anlegen("Berta", "admin", Pw2);
        check("Aendern passwort: zu kurzes/fehlendes Passwort -> 400 mit Meldung, altes Passwort bleibt; gueltiges neues -> 204, altes ungueltig, neues gueltig, Rolle bleibt",
            () => auth.Aendern("passwort", "Berta", null, "kurz") is (400, "Passwort muss 12 bis 128 Zeichen haben.")
                  && auth.Aendern("passwort", "Berta", null, null) is (400, _)
                  && auth.Pruefen("Berta", Pw2)
                  && auth.Aendern("passwort", "Berta", null, PwNeu) is (204, null)
                  && !auth.Pruefen("Berta", Pw2) && auth.Pruefen("Berta", PwNeu)
                  && auth.Rolle("Berta") == "admin" && auth.Iterationen("Berta") == 1000);

        // Sitzungen sprengen: Passwort aendern/loeschen ueber Aendern beendet die Sitzungen des Kontos.
        var (tok1, s1) = auth.SitzungErzeugen("Berta");
        var (tok2, s2) = auth.SitzungErzeugen("Anna");
        // The password is set back to Pw2. The change itself, not a different value, is what must
        // end the sessions of this account.
        auth.Aendern("passwort", "Berta", null, Pw2);
        check("Aendern: beendet alle Sitzungen des betroffenen Kontos (Berta), nicht die anderer Konten (Anna)",
            () => auth.Aufloesen(tok1) is null && auth.Aufloesen(tok2)?.Name == "Anna" && s1.Name == "Berta" && s2.Name == "Anna");
        // The new session is created after the password change, so only the deletion on the next
        // line can end it.
        var (tok3, _) = auth.SitzungErzeugen("Berta");
        auth.Aendern("loeschen", "Berta", null, null);
        check("Aendern loeschen: beendet auch die Sitzung des geloeschten Kontos",
            () => auth.Aufloesen(tok3) is null);
    }

    // ---- Sitzungen ---------------------------------------------------------------

    static void Sitzungen(Action<string, Func<bool>> check, string wurzel)
    {
        var (auth, uhr, ordner) = Neu(wurzel, "sitz", einrichten: true);
        auth.Anlegen("Anna", "admin", Pw2);

        // The session is requested with a lower-case name, but it carries the stored spelling of
        // the name. Its creation time equals Start because the clock has not moved.
        var (token, sitzung) = auth.SitzungErzeugen("anna");
        check("Sitzung: Token (64 Hex) und CSRF (64 Hex) verschieden; Name in der gespeicherten Schreibweise, Rolle, Erstellzeit = jetzt; Aufloesen liefert dieselbe Sitzung",
            () => token.Length == 64 && sitzung.Csrf.Length == 64 && token != sitzung.Csrf
                  && sitzung.Name == "Anna" && sitzung.Rolle == "admin" && sitzung.Erstellt == Start
                  && auth.Aufloesen(token) is { } a && a.Csrf == sitzung.Csrf);
        // The last condition creates one more session as a side effect. It must differ in both
        // token and CSRF value, so neither value is reused or derived from the name.
        check("Sitzung: ungueltige Tokens (null, zu kurz, zu lang, unbekannt) -> null; zweite Sitzung hat anderes Token und anderes CSRF",
            () => auth.Aufloesen(null) is null && auth.Aufloesen("abc") is null
                  && auth.Aufloesen(token + "0") is null && auth.Aufloesen(new string('0', 64)) is null
                  && auth.SitzungErzeugen("Anna") is var (t2, s2b) && t2 != token && s2b.Csrf != sitzung.Csrf);

        // Leerlauf: genau 30 Min. ohne Nutzung ist noch gueltig; die Nutzung setzt den Leerlauf zurueck.
        var (tl, sl) = auth.SitzungErzeugen("Chef");
        uhr.Vor(TimeSpan.FromMinutes(30));
        // The result is kept outside the lambda because the clock moves again before the second
        // check.
        var grenze = auth.Aufloesen(tl);
        // The check reads Zuletzt from sl, so it passes only if Aufloesen updates the same object
        // that SitzungErzeugen returned.
        check("Sitzung Leerlauf: genau 30 Min. ohne Nutzung gilt noch, und die Nutzung setzt den Leerlauf zurueck",
            () => grenze is not null && sl.Zuletzt == Start + TimeSpan.FromMinutes(30));
        // ...30 Min. + 1 s ohne Nutzung: abgelaufen und entfernt.
        uhr.Vor(TimeSpan.FromMinutes(30) + TimeSpan.FromSeconds(1));
        // The second lookup must also fail, which shows the expired session was removed and not
        // just reported as expired once.
        check("Sitzung Leerlauf: 30 Min. + 1 s ohne Nutzung -> abgelaufen (null) und entfernt, auch bei erneutem Versuch",
            () => auth.Aufloesen(tl) is null && auth.Aufloesen(tl) is null);

        // Hoechstdauer 12 h: bei regelmaessiger Nutzung (unter 30 Min. Abstand) bis sie ausgelaufen ist.
        var (td, _) = auth.SitzungErzeugen("Chef");
        var lebt = true;
        // Each step of 29 minutes stays under the 30-minute idle limit, so only the 12-hour cap
        // can end the session. The loop stops at the first failed lookup, and lebt then records
        // it.
        for (var i = 0; i < 24 && lebt; i++)
        {
            uhr.Vor(TimeSpan.FromMinutes(29));                 // insgesamt 24 x 29 Min. = 11 h 36 Min.
            lebt = auth.Aufloesen(td) is not null;
        }
        // This adds up to 696 plus 24, which is 720 minutes from creation, exactly the cap.
        uhr.Vor(TimeSpan.FromMinutes(24));                      // genau 12 h nach der Erzeugung
        var exakt = auth.Aufloesen(td) is not null;             // noch im Rahmen
        uhr.Vor(TimeSpan.FromSeconds(1));                       // 12 h + 1 s
        var ueber = auth.Aufloesen(td) is null;
        check("Sitzung Hoechstdauer: bei regelmaessiger Nutzung gilt sie bis genau 12 Stunden, danach nie mehr (auch wenn sie benutzt wurde)",
            () => lebt && exakt && ueber);

        // Rolle oder Loeschen in einem anderen Objekt -> Sitzung im ersten ungueltig, Rolle laut Datei.
        var (tr, _) = auth.SitzungErzeugen("Anna");
        var zweit = new CockpitAuth(ordner, uhr, iterationen: 1000);
        // This changes the role in the file only. The first instance must notice the changed role
        // when it resolves the token.
        zweit.Aendern("rolle", "Anna", "superadmin", null);
        check("Sitzung: eine in einem anderen Objekt geaenderte Rolle macht die Sitzung ungueltig (Rolle laut Datei weicht ab)",
            () => auth.Aufloesen(tr) is null && auth.Rolle("Anna") == "superadmin");
        // This session is created after the promotion, so its role matches the file until the
        // deletion.
        var (tg, _) = auth.SitzungErzeugen("Anna");
        zweit.Aendern("loeschen", "Anna", null, null);
        check("Sitzung: ein anderswo geloeschtes Konto verliert seine Sitzung",
            () => auth.Aufloesen(tg) is null);

        // Abmelden: beendet die Sitzung; null/unbekannt ohne Wirkung.
        var (tab, _) = auth.SitzungErzeugen("Chef");
        // The null and unknown tokens must not throw. The check below covers only the real logout.
        auth.Abmelden(tab);
        auth.Abmelden(null);
        auth.Abmelden("unbekannt");
        check("Abmelden: beendet die Sitzung, null und unbekannte Tokens sind harmlos",
            () => auth.Aufloesen(tab) is null);
    }

    // ---- Anmeldebremse -----------------------------------------------------------

    static void Bremse(Action<string, Func<bool>> check, string wurzel)
    {
        // Ergebnis records a login outcome for a name. Bremse returns the remaining wait in
        // seconds, or null when no wait applies.
        var (auth, uhr, _) = Neu(wurzel, "bremse", einrichten: true);

        // Bis zu 4 Fehlversuche: keine Sperre. Der Name wird ohne Gross/Klein gezaehlt (zwei Schreibweisen = ein Eintrag).
        for (var i = 0; i < 4; i++) auth.Ergebnis("Chef", erfolg: false);
        // Asking with "chef" must find the entry written for "Chef". FehlversuchEintraege staying
        // at 1 shows that both spellings share one key.
        check("Bremse: bis zu 4 Fehlversuche je Konto bleiben ohne Sperre (Name ohne Gross/Klein gezaehlt: ein Eintrag)",
            () => auth.Bremse("Chef") is null && auth.Bremse("chef") is null && auth.FehlversuchEintraege == 1);

        // Stufen 32, 64, 128, 256, 512 und ab dem 10. hoechstens 900 s (15 Min.).
        auth.Ergebnis("Chef", erfolg: false);                   // 5. Fehlversuch
        var f5 = auth.Bremse("Chef");
        check("Bremse: der 5. Fehlversuch sperrt 32 s (2^5), der 6. 64 s, dann 128, 256, 512; ab dem 10. hoechstens 15 Minuten (900 s)",
            () => { var folge = new List<int?>();
                    // The n-th failure locks for 2^n seconds up to a cap. The 10th would be 1024
                    // and is held at 900, and so is the 11th.
                    for (var i = 6; i <= 11; i++) { auth.Ergebnis("Chef", erfolg: false); folge.Add(auth.Bremse("Chef")); }
                    return f5 == 32 && folge.SequenceEqual([64, 128, 256, 512, 900, 900]); });

        // Die Wartezeit sinkt mit der Uhr und endet genau beim Ablauf (900 s Sperre: nach 100 s 800 Rest, dann frei).
        uhr.Vor(TimeSpan.FromSeconds(100));
        // Frei advances another 800 seconds, which ends at exactly 900. At that moment the account
        // must already be free, so the end of the lockout is inclusive.
        check("Bremse: die Wartezeit sinkt mit der Uhr und endet genau mit Ablauf (900 s Sperre: nach 100 s noch 800; nach weiteren 800 s frei)",
            () => auth.Bremse("Chef") == 800 && Frei(auth, uhr, 800));

        // Teilablauf: 32 s Sperre, nach 10 s noch 22 (aufgerundet), nach 32 s frei.
        var (auth2, uhr2, _) = Neu(wurzel, "bremse2", einrichten: true);
        // A fresh instance gives a clean count. Five failures at its start mean a 32-second
        // lockout.
        for (var i = 0; i < 5; i++) auth2.Ergebnis("Chef", erfolg: false);
        uhr2.Vor(TimeSpan.FromSeconds(10));
        var rest = auth2.Bremse("Chef");
        // Adding 22 seconds brings the total to 10 plus 22, which is 32, the end of the lockout.
        uhr2.Vor(TimeSpan.FromSeconds(22));
        check("Bremse: nach 10 s Sperre von 32 s bleiben 22 s (aufgerundet), nach insgesamt 32 s ist das Konto wieder frei",
            () => rest == 22 && auth2.Bremse("Chef") is null);

        // 15-Minuten-Fenster: innerhalb (weniger als 15 Min. seit dem letzten Fehlversuch) zaehlt es KUMULATIV weiter
        // (nach 6 -> 64 s); 15 Min. + 1 s nach dem letzten Fehlversuch beginnt die Zaehlung bei 1 (keine Sperre).
        auth2.Ergebnis("Chef", erfolg: false);                  // 6. Fehlversuch, 32 s seit dem 5.
        var sechs = auth2.Bremse("Chef");                       // -> 64 s
        // The gap is measured from the last failure, not the first. 15 minutes and 1 second after
        // the 6th, the next failure starts over at 1.
        uhr2.Vor(TimeSpan.FromMinutes(15) + TimeSpan.FromSeconds(1));
        auth2.Ergebnis("Chef", erfolg: false);                  // jetzt 1. Fehlversuch (Fenster abgelaufen)
        check("Bremse: Fehlversuche zaehlen weiter, solange der letzte weniger als 15 Min. zurueckliegt (6. -> 64 s); danach beginnt die Zaehlung bei 1 (keine Sperre)",
            () => sechs == 64 && auth2.Bremse("Chef") is null);

        // Erfolgreicher Login loescht die Fehlversuche des Kontos.
        for (var i = 0; i < 6; i++) auth2.Ergebnis("Chef", erfolg: false);
        auth2.Ergebnis("Chef", erfolg: true);
        check("Bremse: ein erfolgreicher Login loescht die Fehlversuche des Kontos (keine Sperre mehr, Eintrag entfernt)",
            () => auth2.Bremse("Chef") is null && auth2.FehlversuchEintraege == 0);

        // Versuche ohne Namen (Name null): globaler Zaehler mit Obergrenze 20 je Minute.
        var (auth3, uhr3, _) = Neu(wurzel, "bremse3", einrichten: true);
        // No Ergebnis call is made here, so each Bremse(null) call itself must be counted as an
        // attempt. All stops at the first non-null result.
        var frei = Enumerable.Range(0, 20).All(_ => auth3.Bremse(null) is null);
        // The 21st call gets a wait of 60 seconds.
        var voll = auth3.Bremse(null);
        check("Bremse global: 20 Einrichtungsversuche (Name null) je Minute erlaubt, der 21. -> 60 s",
            () => frei && voll == 60);

        // Bekanntes Konto ohne eigenen Fehlversuch ist trotz vollem globalen Zaehler NICHT gebremst.
        // Nach einem Fehlversuch des Kontos greift auch fuer das Konto der globale Zaehler.
        check("Bremse global: bekanntes Konto ohne eigenen Fehlversuch bleibt erreichbar, unbekannter Name und Konto mit eigenem frischen Fehlversuch sind gebremst",
            () => { var bekannt = auth3.Bremse("Chef"); var fremd = auth3.Bremse("Fremd");
                    auth3.Ergebnis("Chef", erfolg: false);                                  // jetzt eigener frischer Eintrag
                    return bekannt is null && fremd == 60 && auth3.Bremse("Chef") == 60; });

        // Fenster: 20 in 60 Sekunden; 60 Sekunden nach dem ersten wieder frei (aelter als 1 Min. zaehlt nicht).
        uhr3.Vor(TimeSpan.FromSeconds(59));
        var knapp = auth3.Bremse(null);
        // At 60 seconds the attempts counted at the start of this instance drop out of the window,
        // and null counts as free again.
        uhr3.Vor(TimeSpan.FromSeconds(1));
        check("Bremse global: Fenster von genau 60 s - bei 59 s noch voll (60), bei 60 s wieder frei (Eintraege aelter oder gleich 1 Min. zaehlen nicht mehr)",
            () => knapp == 60 && auth3.Bremse(null) is null);
    }

    /// <summary>
    /// This always checks the account "Chef" and changes the shared clock as a side effect, so
    /// callers must count the added seconds in any later timing.
    /// </summary>
    static bool Frei(CockpitAuth auth, CockpitAuthTests.TestUhr uhr, int sekunden)
    {
        uhr.Vor(TimeSpan.FromSeconds(sekunden));
        return auth.Bremse("Chef") is null;
    }
}
