/*
 * Runs a console self-test of release metadata. Each check goes through Check, which updates
 * shared static counters and prints an OK or FEHL line. SichtbareNamenTests receives the same
 * Check delegate, so its results count toward the same totals.
 */
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Release-Selbsttest: Produkt- und Waechterversion, Anzeigename und sichtbare Namen.
/// </summary>
public static class ReleaseTests
{
    private static int count, failed;
    private static void Check(string name, Func<bool> f)
    {
        // Any exception from f other than OutOfMemoryException counts as a failed check and does
        // not stop the run.
        bool ok; try { ok = f(); } catch (Exception e) when (e is not OutOfMemoryException) { ok = false; }
        count++; if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    public static int Ausfuehren()
    {
        // Resetting the counters first keeps repeated runs from adding up.
        count = failed = 0;
        Check("Produktversion ist 1.0.1 (Helferschutz)", () => ProduktInfo.Version == "1.0.1");
        Check("Produktversion ohne Commit-Suffix (reproduzierbar)", () => !ProduktInfo.Version.Contains('+'));
        Check("Waechter-Version 0.5.6 (0.5: Zweitschluessel, ehrliche Bestaetigung, Sperrzeit, Programme, Rueckfall; 0.5.1: Extra-Zeit; 0.5.2: Sperrfenster ohne Browser; 0.5.3: Standby, Kinder-Fenster-Wurzel, Download-Fortsetzen; 0.5.4: Kinder-Uebersicht, gemeinsame Tageszeit, Warnung 15, Infobereich, Namen; Auto-Update-Schema x.y.z)", () => WaechterDienstNamen.Version == "0.5.6");
        Check("Anzeigename enthaelt Produktversion", () => ProduktInfo.Anzeige == "TALTAVO FamilyGuard Cockpit 1.0.1");
        SichtbareNamenTests.Pruefen(Check);
        Console.WriteLine($"Release-Selbsttest: {count - failed}/{count} bestanden");
        // Returns 0 only when every check passed and 1 otherwise, so the result works as a process
        // exit code.
        return failed == 0 ? 0 : 1;
    }
}
