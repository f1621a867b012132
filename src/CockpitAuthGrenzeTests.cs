/*
 * Tests the account cap of CockpitAuth end to end. One store is set up with a first account and
 * filled to the maximum, then probed with requests that must be rejected. It is reloaded from
 * disk, shrunk by one deletion, refilled and reloaded again. Several predicates call Anlegen
 * themselves, and a later reload expects the account created inside one of them, so the sequence
 * relies on check evaluating each predicate immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenvaRix;

/// <summary>
/// Grenztests der Kontenverwaltung: die Obergrenze der Accounts fuer den Arbeitsplatz
/// (CockpitAuth.MaxKonten, 50) muss halten - der 50. Account laesst sich noch anlegen, der 51. wird mit klarer
/// Meldung abgelehnt, und die Kontendatei bleibt danach ladbar (kein "Unbekanntes Kontenformat" beim Neuladen).
/// </summary>
public static class CockpitAuthGrenzeTests
{
    /// <summary>Ladet frische Verwaltung aus einem Ordner, null wenn das Kontenformat unlesbar ist.</summary>
    private static CockpitAuth? Laden(string ordner)
    {
        // Only InvalidDataException is caught, so an unreadable account file makes the reload
        // checks fail instead of aborting the whole run.
        try
        {
            // Same arguments as the first instance, so the reload reads the same folder with the
            // same clock.
            return new CockpitAuth(ordner, new CockpitAuthTests.TestUhr(Start), null, null, null, 1000);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Start 12:00 UTC.</summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.Parse("2026-11-06T12:00:00Z");

    /// <summary>Fuehrt die Pruefungen durch und meldet jede via <paramref name="check"/>.</summary>
    public static void Pruefen(Action<string, Func<bool>> check, string wurzel)
    {
        Directory.CreateDirectory(wurzel);
        string konten = Path.Combine(wurzel, "konten");
        var a = new CockpitAuth(konten, new CockpitAuthTests.TestUhr(Start), null, null, null, 1000);
        // The setup code comes from the file the constructor wrote and is trimmed of surrounding
        // whitespace; "Chef" becomes account 1, which is why the loop starts at 2.
        a.Einrichten(File.ReadAllText(a.EinrichtungscodePfad).Trim(), "Chef", Pw);
        check("Konten-Obergrenze: Konstante 50 und Meldung nennt die Hoechstzahl",
            () => CockpitAuth.MaxKonten == 50
                  && CockpitAuth.TextZuvieleKonten.Contains("50") && CockpitAuth.TextZuvieleKonten.Contains("loeschen"));
        var fehler = new List<string>();
        // i = 2..50 adds 49 accounts, giving 50 in total; even numbers get admin and odd numbers
        // superadmin, so Konto49 is superadmin as checked below.
        for (int i = 2; i <= CockpitAuth.MaxKonten; i++)
        {
            string? e = a.Anlegen("Konto" + i, i % 2 == 0 ? "admin" : "superadmin", Pw2);
            // The index is kept with each error so the check label shows which account failed.
            if (e != null) fehler.Add(i + ": " + e);
        }
        check("Konten-Obergrenze: das 2. bis 50. Konto lassen sich anlegen (Fehler: " + string.Join("; ", fehler) + ")",
            () => fehler.Count == 0 && a.Liste().Count == CockpitAuth.MaxKonten);
        string? einundfuenfzig = a.Anlegen("Konto51", "admin", Pw2);
        check("Konten-Obergrenze: das 51. Konto wird mit klarer Meldung abgelehnt (" + einundfuenfzig + ")",
            () => einundfuenfzig == CockpitAuth.TextZuvieleKonten
                  && a.Rolle("Konto51") == null && a.Liste().Count == CockpitAuth.MaxKonten);
        check("Konten-Obergrenze: auch ein ganz anderer 51. Antrag (superadmin, anderes Passwort) wird abgelehnt, die Zahl bleibt 50",
            () => a.Anlegen("Anderer", "superadmin", Pw) == CockpitAuth.TextZuvieleKonten
                  && a.Liste().Count == CockpitAuth.MaxKonten);
        // A fresh instance must parse the file written by the first one rather than reuse its
        // in-memory state.
        var neu = Laden(konten);
        check("Konten-Obergrenze: die Kontendatei bleibt ladbar - ein neues Objekt auf demselben Ordner sieht 50 Konten, kein 'Unbekanntes Kontenformat'",
            () => neu != null && neu.Eingerichtet && neu.Liste().Count == CockpitAuth.MaxKonten);
        // "KONTO50" expects name lookup to ignore case.
        check("Konten-Obergrenze: danach funktionieren Liste und Pruefen (Chef, Konto2, Konto50 mit richtigem Passwort, falsches Passwort scheitert)",
            () => neu != null && neu.Pruefen("Chef", Pw) && neu.Pruefen("Konto2", Pw2) && neu.Pruefen("KONTO50", Pw2)
                  && !neu.Pruefen("Konto50", Pw) && neu.Rolle("Konto49") == "superadmin");
        // "Chef" already exists, yet the cap message is expected, so the cap must be checked
        // before the duplicate name.
        check("Konten-Obergrenze: Name wird auch bei voller Liste nicht fuer ein Konto 51 angenommen; vorhandene Namen melden weiter die Obergrenze zuerst (kein halbes Anlegen)",
            () => a.Anlegen("Chef", "admin", Pw2) == CockpitAuth.TextZuvieleKonten
                  && a.Liste().Count == CockpitAuth.MaxKonten);
        var (codeLoeschen, _) = a.Aendern("loeschen", "Konto3", null, null);
        // Deleting Konto3 frees exactly one slot: 49 + Konto51 = 50, so Konto52 hits the cap
        // again.
        check("Konten-Obergrenze: nach dem Loeschen eines Kontos geht das naechste (Platz 50), das folgende wird wieder abgelehnt",
            () => codeLoeschen == 204 && a.Liste().Count == 49
                  && a.Anlegen("Konto51", "admin", Pw2) == null && a.Liste().Count == CockpitAuth.MaxKonten
                  && a.Anlegen("Konto52", "admin", Pw2) == CockpitAuth.TextZuvieleKonten);
        // This reload only sees Konto51 if the predicate above has already run.
        var wieder = Laden(konten);
        check("Konten-Obergrenze: auch danach ladbar, mit dem neuen Konto und ohne das geloeschte",
            () => wieder != null && wieder.Liste().Count == CockpitAuth.MaxKonten
                  && wieder.Rolle("Konto51") == "admin" && wieder.Rolle("Konto3") == null);
    }

    private const string Pw = "Super-Test-Passwort-1";
    private const string Pw2 = "Admin-Test-Passwort-2";
}
