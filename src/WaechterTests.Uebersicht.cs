/*
 * Checks when the guard's overview reports the whole device as locked, using a schedule with time
 * windows, a downtime switch and a daily budget. Each case builds a guard at a fixed local time
 * through UebersichtZu and reads Gesperrt, Grund and RestSekunden, then compares that result with
 * per-program Status and with ScreenTimeEngine.Evaluate. A second async test starts the lock page
 * server and fetches the child page, the lock page and the stylesheet over HTTP. It requires
 * exactly one low-key version line before </main>, and its colour contrast is computed with
 * Leuchtdichte and Kontrast. W15Neu builds a fake system, channel and display around a policy, and
 * Zwischen tests an inclusive time range.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace FenvaRix;

public static partial class WaechterTests
{
    static void UebersichtZeitplan()
    {
        var spielzeit = Fenster("Spielzeit", 8, 20, new[] { "Spiele" });
        var regel = ZeitplanRegel(600, true, new[] { spielzeit });

        // Only the guard is used here; the fake system in the first tuple slot matters only for
        // the budget case further down, which advances time.
        var mittag = UebersichtZu("2026-11-04 12:00", regel).Item2;
        var uebersicht = mittag.Uebersicht();
        Check($"Uebersicht 12:00 im Fenster 08-20 (Kategorie Spiele): NICHT gesperrt, Grund keiner ({uebersicht.Gesperrt}, {uebersicht.Grund})",
            uebersicht is not null && uebersicht.Regel && !uebersicht.Gesperrt && uebersicht.Grund == BlockReason.None);
        // From 12:00 to the window end at 20:00 is 8 h = 28800 s; the lower bound of 28700 leaves
        // room for seconds already elapsed, and 0 would mean the window end was not used.
        Check($"Uebersicht 12:00: Restzeit bis zum Fensterende 20:00 = 8 h ({uebersicht.RestSekunden} s), nicht 0",
            uebersicht.RestSekunden > 28700 && uebersicht.RestSekunden <= 28800);

        uebersicht = UebersichtZu("2026-11-04 20:30", regel).Item2.Uebersicht();
        Check("Uebersicht 20:30 nach dem Fenster (Schlafenszeit erst 21:00): gesperrt, Grund Zeitplan (wie bisher)",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule && uebersicht.RestSekunden == 0);

        uebersicht = UebersichtZu("2026-11-04 21:00", regel).Item2.Uebersicht();
        Check("Uebersicht 21:00: gesperrt (Schlafenszeit)",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Downtime);

        // Same window but with the boolean off; at 21:00 the reason must then be Schedule instead
        // of Downtime, which shows that this flag switches the downtime on.
        uebersicht = UebersichtZu("2026-11-04 21:00", ZeitplanRegel(600, false, new[] { spielzeit })).Item2.Uebersicht();
        Check("Uebersicht 21:00 ohne Schlafenszeit, nur Zeitfenster 08-20: gesperrt, Grund Zeitplan",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule);

        uebersicht = UebersichtZu("2026-11-04 07:30", ZeitplanRegel(600, true, new[] { spielzeit })).Item2.Uebersicht();
        Check("Uebersicht 07:30 vor dem Fenster: gesperrt, Grund Zeitplan (ausserhalb aller Fenster wie bisher)",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule);

        uebersicht = UebersichtZu("2026-11-04 08:00", regel).Item2.Uebersicht();
        Check("Uebersicht genau 08:00 (Fensterbeginn): nicht gesperrt", uebersicht is not null && !uebersicht.Gesperrt);

        uebersicht = UebersichtZu("2026-11-04 19:59", regel).Item2.Uebersicht();
        bool fensterende = false;
        if (uebersicht is not null && !uebersicht.Gesperrt)
        {
            // 20:00 is only checked once 19:59 is free, so the check passes only if the window end
            // is exclusive and the boundary flips exactly there.
            var zwanzig = UebersichtZu("2026-11-04 20:00", regel).Item2.Uebersicht();
            fensterende = zwanzig is not null && zwanzig.Gesperrt && zwanzig.Grund == BlockReason.Schedule;
        }
        Check("Uebersicht 19:59: nicht gesperrt, 20:00 gesperrt (Fensterende)", fensterende);

        var waechter = UebersichtZu("2026-11-04 12:00", regel).Item2;
        var status = waechter.Status(Spiel);
        Check("Programm der erlaubten Kategorie (Spiele) um 12:00: nicht gesperrt", status is not null && !status.Gesperrt);
        // This name fits the guard's program pattern but lies in no allowed category, so it stays
        // blocked while the overview is free: the overview is not a per-program verdict.
        status = waechter.Status("vv-testspiel-ohne.exe");
        Check("Programm OHNE passende Kategorie um 12:00 weiterhin gesperrt (Grund Zeitplan) - obwohl die Uebersicht frei ist",
            status is not null && status.Gesperrt && status.Grund == BlockReason.Schedule && !waechter.Uebersicht().Gesperrt);

        var zeitpunkt = L("2026-11-04 12:00");
        var buch = new ScreenTimeLedger();
        // With app null, Evaluate still reports Schedule at 12:00; EvaluateUebersicht is only
        // asked once that holds, so the check proves that the two calls differ.
        var entscheidung = ScreenTimeEngine.Evaluate(regel, buch, Array.Empty<ScreenTimeGrant>(), zeitpunkt, null, false, 0);
        bool engineFrei = false;
        if (entscheidung is not null && entscheidung.State == UsageState.Blocked && entscheidung.Reason == BlockReason.Schedule)
        {
            var frei = ScreenTimeEngine.EvaluateUebersicht(regel, buch, Array.Empty<ScreenTimeGrant>(), zeitpunkt, 0);
            engineFrei = frei is not null && frei.State == UsageState.Allowed && frei.Reason == BlockReason.None;
        }
        Check("Engine: Evaluate ohne Programm (app = null) bleibt wie bisher 'Schedule' (nur die Uebersicht ist anders); EvaluateUebersicht ist frei", engineFrei);
        Check("Engine: Programm ohne Kategorie / mit fremder Kategorie um 12:00 gesperrt, Spiele erlaubt (unveraendert)",
            ScreenTimeEngine.Evaluate(regel, buch, Array.Empty<ScreenTimeGrant>(), zeitpunkt, "unbekannt.exe", false, 0).Reason == BlockReason.Schedule &&
            ScreenTimeEngine.Evaluate(regel, buch, Array.Empty<ScreenTimeGrant>(), zeitpunkt, Spiel, false, 0).State == UsageState.Allowed);

        // Two windows are active at once here; the overview is free only if they share an allowed
        // category, and Spiele against Web leaves the intersection empty.
        uebersicht = UebersichtZu("2026-11-09 05:00", FruehRegel(new[] { "Web" })).Item2.Uebersicht();
        Check("Uebersicht Montag 05:00: Nachlauf Sonntag-Nacht [Spiele] und Montags-Fenster [Web] ohne gemeinsame Kategorie (Schnittmenge leer) -> gesperrt (Zeitplan)",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule);

        uebersicht = UebersichtZu("2026-11-09 05:00", FruehRegel(new[] { "Spiele", "Web" })).Item2.Uebersicht();
        bool montagFrei = false;
        if (uebersicht is not null && !uebersicht.Gesperrt)
        {
            // At 08:00 only the Monday window is active, so Web alone is enough to free the
            // overview.
            var acht = UebersichtZu("2026-11-09 08:00", FruehRegel(new[] { "Web" })).Item2.Uebersicht();
            montagFrei = acht is not null && !acht.Gesperrt;
        }
        Check("Uebersicht Montag 05:00: gemeinsame Kategorie (Spiele) -> nicht gesperrt; ab 08:00 (nur das Montags-Fenster) ebenfalls frei", montagFrei);

        // An active window with an empty category list counts as a lock, not as a free window.
        var ohneKategorie = ZeitplanRegel(600, false, new[] { Fenster("Nichts", 8, 20, Array.Empty<string>()) });
        uebersicht = UebersichtZu("2026-11-04 12:00", ohneKategorie).Item2.Uebersicht();
        Check("Uebersicht: aktives Fenster ohne erlaubte Kategorie (leere Liste sperrt alle) -> gesperrt (Zeitplan)",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule);

        // The window's start 22:00 lies after its end 06:00, so it spans midnight; 23:00 on one
        // day and 05:00 on the next must both fall inside it.
        var nacht = ZeitplanRegel(600, false, new[]
        {
            new ScheduleWindow("Nacht", new TimeOnly(22, 0), new TimeOnly(6, 0), new HashSet<string> { "Spiele" }),
        });
        // The three times are nested, so a false result only says that one of them failed, not
        // which.
        bool mitternacht = false;
        uebersicht = UebersichtZu("2026-11-04 23:00", nacht).Item2.Uebersicht();
        if (uebersicht is not null && !uebersicht.Gesperrt)
        {
            uebersicht = UebersichtZu("2026-11-05 05:00", nacht).Item2.Uebersicht();
            if (uebersicht is not null && !uebersicht.Gesperrt)
            {
                uebersicht = UebersichtZu("2026-11-04 12:00", nacht).Item2.Uebersicht();
                mitternacht = uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Schedule;
            }
        }
        Check("Uebersicht: Fenster ueber Mitternacht 22-06: 23:00 und 05:00 frei, 12:00 gesperrt", mitternacht);

        // With no windows at all, only downtime can lock: free at 12:00, Downtime at 21:00.
        var ohneZeitplan = ZeitplanRegel(600, true, Array.Empty<ScheduleWindow>());
        bool ohneZeitplanOk = false;
        uebersicht = UebersichtZu("2026-11-04 12:00", ohneZeitplan).Item2.Uebersicht();
        if (uebersicht is not null && !uebersicht.Gesperrt)
        {
            var abend = UebersichtZu("2026-11-04 21:00", ohneZeitplan).Item2.Uebersicht();
            ohneZeitplanOk = abend is not null && abend.Gesperrt && abend.Grund == BlockReason.Downtime;
        }
        Check("Uebersicht ohne Zeitplan: tagsueber frei, 21:00 gesperrt durch die Schlafenszeit (unveraendert)", ohneZeitplanOk);

        // A daily budget of one minute inside the open window: the game is started and ticked once
        // so that usage is counted, then 70 s of run time exceed the 60 s allowed.
        var knapp = ZeitplanRegel(1, true, new[] { spielzeit });
        var (system, budgetWaechter) = UebersichtZu("2026-11-04 12:00", knapp);
        system.Starte(Spiel, 100);
        budgetWaechter.Tick();
        Lauf(system, budgetWaechter, TimeSpan.FromSeconds(70));
        uebersicht = budgetWaechter.Uebersicht();
        // The budget lock outranks the open window, so Grund must be Budget and not None.
        Check("Uebersicht im aktiven Fenster, Tageslimit (1 Min.) aufgebraucht: weiterhin gesperrt, Grund Budget",
            uebersicht is not null && uebersicht.Gesperrt && uebersicht.Grund == BlockReason.Budget);

        // An active window that allows a category is no lock, so parents' extra time counts
        // towards the budget there.
        Check("Extra-Zeit SperreAktiv: im aktiven Fenster 12:00 mit erlaubter Kategorie keine 'Sperre' (Eltern-Extra-Zeit zaehlt dann zum Budget), ohne Zeitplan tagsueber nicht, in der Schlafenszeit ja",
            !ScreenTimeEngine.SperreAktiv(regel, zeitpunkt) && !ScreenTimeEngine.SperreAktiv(ohneZeitplan, zeitpunkt) &&
            ScreenTimeEngine.SperreAktiv(ohneZeitplan, L("2026-11-04 21:30")));
    }

    static async Task Versionszeile()
    {
        // Budget 1 and a started, ticked game give the guard a lock for Spiel, so the lock page
        // for that program has content to serve.
        var (system, _, _, waechter) = Neu(budget: 1);
        system.Starte(Spiel, 100);
        waechter.Tick();
        await using var seite = await WaechterSperrseite.StartenAsync(waechter);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var zeile = "<p class=\"version\">FamilyGuard 0.5.6</p>";
        var kindUrl = seite.KindUrl();
        // The child URL ends in "kind"; cutting it off leaves the server root, from which the
        // stylesheet is loaded below.
        var basis = kindUrl.Substring(0, kindUrl.Length - "kind".Length);

        var kind = await http.GetStringAsync(seite.KindUrl());
        var sperre = await http.GetStringAsync(seite.Url(Spiel));
        // Each tuple names the page, its HTML and a marker of the page's last content block, which
        // the version line must follow.
        foreach (var (seitenname, text, letzterInhalt) in new[]
        {
            ("Kinder-Uebersicht", kind, "id=\"anf\""),
            ("Sperrseite", sperre, "class=\"weblink\""),
        })
        {
            // A first index that equals the last index means the line occurs exactly once; -1 for
            // both is excluded by stelle >= 0.
            int stelle = text.IndexOf(zeile, StringComparison.Ordinal);
            Check($"Version {seitenname}: genau eine Zeile '{zeile}' (Quelle WaechterDienstNamen.Version)",
                stelle >= 0 && stelle == text.LastIndexOf(zeile, StringComparison.Ordinal));
            // After the version line only whitespace may come before </main>, so the line must
            // close the main content.
            Check($"Version {seitenname}: steht unten (nach dem letzten Inhalt, direkt vor </main>)",
                stelle > text.IndexOf(letzterInhalt, StringComparison.Ordinal) &&
                text.Substring(stelle + zeile.Length).TrimStart().StartsWith("</main>", StringComparison.Ordinal));
            Check($"Version {seitenname}: keine weitere Versionsangabe auf der Seite (nur diese eine 'FamilyGuard <Zahl>')",
                Regex.Matches(text, @"FamilyGuard\s+\d").Count == 1);
            Check($"Version {seitenname}: kein Fokusziel (Absatz, kein Link/Knopf, kein tabindex auf der Seite)",
                stelle >= 0 && !text.Contains("tabindex", StringComparison.OrdinalIgnoreCase));
        }

        var css = await http.GetStringAsync(basis + "seite.css");
        // Captures the body of the .version rule up to its first closing brace; the stylesheet is
        // expected without spaces around the braces.
        var vers = Regex.Match(css, @"\.version\{([^}]*)\}");
        // Multiline lets ^ match the light :root rule at a line start; --bg must come before
        // --mute, group 1 being the background and group 2 the muted text.
        var hell = Regex.Match(css, @"^:root\{[^}]*--bg:(#[0-9a-fA-F]{3,6});[^}]*--mute:(#[0-9a-fA-F]{3,6})", RegexOptions.Multiline);
        // The same two colours inside the dark colour-scheme media query.
        var dunkles = Regex.Match(css, @"prefers-color-scheme:dark\)\{:root\{[^}]*--bg:(#[0-9a-fA-F]{3,6});[^}]*--mute:(#[0-9a-fA-F]{3,6})");
        Check($"Version CSS: .version klein (hoechstens 14px), gedaempfte Schrift var(--mute), nicht durchscheinend ({vers.Value})", vers.Success &&
            vers.Groups[1].Value.Contains("color:var(--mute)", StringComparison.Ordinal) && !vers.Groups[1].Value.Contains("opacity", StringComparison.Ordinal) &&
            Regex.Match(vers.Groups[1].Value, @"font-size:(\d+)px") is { Success: true } groesse && int.Parse(groesse.Groups[1].Value, CultureInfo.InvariantCulture) <= 14);

        // A missing match yields 0, so the 4.5 threshold fails instead of throwing; the text
        // colour goes first, though Kontrast does not depend on the order.
        double kontrastHell = hell.Success ? Kontrast(hell.Groups[2].Value, hell.Groups[1].Value) : 0;
        double kontrastDunkel = dunkles.Success ? Kontrast(dunkles.Groups[2].Value, dunkles.Groups[1].Value) : 0;
        Check($"Version CSS: Kontrast der Versionszeile hell {kontrastHell:0.00}:1 und dunkel {kontrastDunkel:0.00}:1 jeweils >= 4,5:1 (WCAG AA)",
            vers.Success && kontrastHell >= 4.5 && kontrastDunkel >= 4.5);
    }

    /// Relative Leuchtdichte eines Farbtons nach WCAG (mit sRGB-Linearisierung).
    static double Leuchtdichte(string hex)
    {
        hex = hex.TrimStart('#');
        // Three-digit shorthand is doubled per digit, so "abc" becomes "aabbcc" and the three
        // channel slices below each get two digits.
        if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));

        static double Linear(string farbe, int i)
        {
            // Each two-digit hex channel is scaled to 0..1 and linearised; for example 0x80 = 128
            // gives 0.502, which lies above 0.03928, so ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
            double wert = int.Parse(farbe.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
            return wert <= 0.03928 ? wert / 12.92 : Math.Pow((wert + 0.055) / 1.055, 2.4);
        }

        // The weights for red, green and blue sum to 1, so white gives 1.0 and black gives 0.
        return 0.2126 * Linear(hex, 0) + 0.7152 * Linear(hex, 2) + 0.0722 * Linear(hex, 4);
    }

    /// Kontrastverhältnis zweier Farbtöne nach WCAG.
    internal static double Kontrast(string a, string b)
    {
        var (dunkel, hell) = (Leuchtdichte(a), Leuchtdichte(b));
        // Max and min make the argument order irrelevant; black against white gives (1 + 0.05) /
        // (0 + 0.05) = 21, and identical colours give 1.
        return (Math.Max(dunkel, hell) + 0.05) / (Math.Min(dunkel, hell) + 0.05);
    }

    static (FakeSystem, FakeChannel, W15Anzeige, Waechter) W15Neu(ScreenTimePolicy regel, string start = "2026-11-04 15:00")
    {
        var system = new FakeSystem { WallNow = L(start) };
        var kanal = new FakeChannel { Regel = new PolicyEnvelope(regel.Version, regel) };
        // The display reads its time through a lambda over system.WallNow, so it follows the fake
        // clock whenever a test advances it.
        var anzeige = new W15Anzeige(() => system.WallNow);
        // The channel's envelope carries regel.Version, so the guard receives the policy under
        // that version number.
        return (system, kanal, anzeige, new Waechter(system, kanal, anzeige, null, new WaechterOptionen(true, "vv-testspiel-*.exe", "kind")));
    }

    /// <summary>
    /// Both ends are inclusive, so a time exactly at von or bis counts as inside.
    /// </summary>
    static bool Zwischen(DateTimeOffset t, string von, string bis) => t >= L(von) && t <= L(bis);
}
