namespace FenvaRix;

/// <summary>
/// Übersetzt, warum etwas gesperrt ist, in einen Text, den das Kind auf
/// seinem Bildschirm lesen und verstehen kann.
///
/// Zwei Regeln:
/// 1. Es gibt immer etwas zu tun. Jede Meldung bietet einen Knopf für eine Bitte an die Eltern.
/// 2. Sobald zu sehen ist, wann die Zeit wieder da ist, steht es auch da.
/// </summary>
public static class SperrMeldungen
{
    // Wie eine Kategorie im Satz heißt: als Zeit, als Tätigkeit und als Subjekt.
    private sealed record KatWort(string Zeit, string Tun, string Subjekt);

    /// <summary>Bereinigt einen Kategorienamen, damit er im Satz stehen kann.</summary>
    private static string Sauber(string name)
    {
        // Steuerzeichen und Anführungszeichen fliegen raus; die setzt der Satz selbst.
        var s = new string(name.Where(c => !char.IsControl(c) && c is not ('"' or '“' or '„')).ToArray()).Trim();
        // Trim again after cutting, so a cut that lands on a space leaves no trailing blank. The
        // result can therefore be shorter than MaxNameLaenge.
        if (s.Length <= MaxNameLaenge) return s;
        return s[..MaxNameLaenge].Trim();
    }

    // Wie lang der Name im Satz werden darf, damit die Meldung mit einem Blick lesbar bleibt.
    private const int MaxNameLaenge = 40;

    /// <summary>
    /// Matching ignores case, so "spiele" and "SPIELE" find the same entry. Lookups always use the
    /// name after Sauber has cleaned it.
    /// </summary>
    private static readonly Dictionary<string, KatWort> Bekannt = new(StringComparer.OrdinalIgnoreCase)
    {
        // Der Sprache der Eltern Vorrang: Spiele sind "die Spiele", nicht "das Spiele".
        ["Spiele"]             = new("Spielezeit",                "spielen",                "Spiele sind"),
        ["Soziale Netzwerke"]  = new("Zeit für Soziale Netzwerke","Soziale Netzwerke nutzen","Soziale Netzwerke sind"),
        ["Unterhaltung"]       = new("Unterhaltungszeit",         "Unterhaltungsprogramme nutzen", "Unterhaltungsprogramme sind"),
        ["Web"]                = new("Zeit im Web",               "ins Web gehen",          "Das Web ist"),
        ["Lernen"]             = new("Lernzeit",                  "lernen",                 "Lernprogramme sind"),
    };

    /// <summary>Die Bedeutung einer Kategorie für den Satz.</summary>
    private static KatWort Wort(string? kategorie)
    {
        // Null means there is no usable name. Callers test for null and then fall back to generic
        // wording such as "dieses Programm".
        if (string.IsNullOrWhiteSpace(kategorie)) return null!;
        var name = Sauber(kategorie);
        // A name made only of control characters or quotation marks is empty after cleaning and is
        // treated like a missing one.
        if (name.Length == 0) return null!;
        if (Bekannt.TryGetValue(name, out var wort)) return wort;
        // Unbekannte Kategorie: der Name wird in Anführungszeichen genannt.
        var nennen = "Programme der Art „" + name + "“";
        // For example, "Musik" becomes "Zeit für Programme der Art „Musik“", "Programme der Art
        // „Musik“ nutzen" and "Programme der Art „Musik“ sind".
        return new KatWort("Zeit für " + nennen, nennen + " nutzen", nennen + " sind");
    }

    /// <summary>
    /// Only the first character changes. An empty string is returned as it is, so s[0] is never
    /// read on it.
    /// </summary>
    private static string Gross(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Wann die Zeit wieder da ist, als Teil eines Satzes: "ab 18:00 Uhr", "morgen ab 18:00 Uhr",
    /// "am Freitag ab 18:00 Uhr". Um Mitternacht nur der Tag: "morgen" oder "am Freitag".
    /// </summary>
    private static string Zeitphrase(WiederFrei w)
    {
        // Ohne Tag ist es noch heute.
        if (w.Tag == null)
            return "ab " + w.Uhrzeit + " Uhr";

        // "morgen" takes no article. Any other day label becomes "am <Tag>".
        var tag = w.Tag == "morgen" ? "morgen" : "am " + w.Tag;
        // "ab 00:00 Uhr" at the start of a day adds nothing, so "morgen" alone is enough.
        if (w.Uhrzeit == "00:00") return tag;                       // um Mitternacht genügt der Tag
        // If the day label itself contains a comma, a second comma closes it before "ab".
        return tag + (w.Tag.Contains(',') ? "," : "") + " ab " + w.Uhrzeit + " Uhr";
    }

    /// <summary>Der zweite Satz: wann es wieder geht.</summary>
    private static string WiederSatz(SperrKontext k, KatWort? wort)
    {
        // Ein Programmverbot hat keinen Fahrplan: es läuft, bis jemand es ändert.
        if (k.Grund == BlockReason.Program) return "Ob du es wieder nutzen darfst, entscheiden deine Eltern.";

        var w = k.Wieder;
        // Without a known time there is no phrase to build, so this neutral sentence keeps the
        // second line filled.
        if (w is null || !w.Bekannt || w.Uhrzeit is null)
            return "Wann es wieder geht, ist noch nicht bekannt.";

        // The phrase opens the sentence, so its first letter is capitalised, e.g. "morgen ab 18:00
        // Uhr" becomes "Morgen ab 18:00 Uhr".
        var b = Gross(Zeitphrase(w));

        // Sind die Kategorien bekannt, die dann wieder gehen, werden sie genannt.
        if (k.WiederArten is { Count: > 0 } arten)
        {
            // When named categories meet a program context, this falls through to the sentence
            // about the program's own category below.
            if (!k.ProgrammBezug)
                return b + " darfst du wieder" + ArtenTun(arten) + ".";
        }
        else if (!k.ProgrammBezug || k.WiederAllgemein)
            return b + " hast du wieder Bildschirmzeit.";

        // Reached only for program-related blocks whose return is not general, or when categories
        // are named for a program.
        return wort is not null
            ? b + " darfst du wieder " + wort.Tun + "."
            : b + " darfst du dieses Programm wieder nutzen.";
    }

    /// <summary>Was wieder erlaubt ist: " lernen" bei einer Kategorie, sonst ": Spiele, Lernprogramme".</summary>
    private static string ArtenTun(IReadOnlyList<string> arten)
    {
        // Cleaning before Distinct makes " Spiele" and "spiele" count once.
        var einzeln = arten.Select(a => Sauber(a))
                           .Where(a => a.Length > 0)
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .ToList();
        // A single category reads as its activity, e.g. "Morgen ab 8:00 Uhr darfst du wieder
        // lernen."
        if (einzeln.Count == 1) return " " + Wort(einzeln[0]).Tun;

        // "Lernen" is renamed because the list names kinds of programs, not activities. For
        // example, Spiele and Lernen give ": Spiele, Lernprogramme".
        return ": " + string.Join(", ", einzeln.Select(n => n.Equals("Lernen", StringComparison.OrdinalIgnoreCase) ? "Lernprogramme" : n));
    }

    /// <summary>
    /// Welche Kategorien das Kind jetzt noch nutzen darf.
    /// </summary>
    private static string? Hinweis(IReadOnlyList<string> arten)
    {
        var einzeln = arten.Select(a => Sauber(a))
                           .Where(a => a.Length > 0)
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .ToList();

        // Ist nur Lernen erlaubt, steht dafür ein ganzer Satz.
        if (einzeln.Count == 1 && einzeln[0].Equals("Lernen", StringComparison.OrdinalIgnoreCase))
            return "Lernprogramme kannst du weiter nutzen.";

        // For two or more categories this gives a list sentence, e.g. "Weiter nutzen kannst du:
        // Spiele, Lernprogramme."
        return "Weiter nutzen kannst du: " + string.Join(", ", einzeln.Select(n => n.Equals("Lernen", StringComparison.OrdinalIgnoreCase) ? "Lernprogramme" : n)) + ".";
    }

    /// <summary>
    /// Baut die Meldung aus dem Kontext. Ist nichts gesperrt, gibt es keine Meldung.
    /// </summary>
    public static SperrMeldung? Erstellen(SperrKontext k)
    {
        // An allowed decision produces no message. Aus already returns null for anything that is
        // not blocked.
        if (k.Grund == BlockReason.None) return null;

        // Das Wort der Kategorie, nur wo ein Programm betroffen ist.
        var wort = k.ProgrammBezug ? Wort(k.Kategorie) : null;

        // Im Zeitplanfenster ist das Programm gesperrt, nicht die ganze Bildschirmzeit.
        var imFenster = k.Grund == BlockReason.Schedule && k.ProgrammBezug && k.FensterAktiv;

        // Every branch of the switch assigns both variables, so both are definitely set after it.
        string titel, hauptText;
        switch (k.Grund)
        {
            case BlockReason.Budget:
                titel     = "Zeitlimit";
                hauptText = "Deine Bildschirmzeit für heute ist aufgebraucht.";
                break;

            case BlockReason.Category:
                hauptText = wort is null
                    ? "Deine Zeit für diese Programme ist für heute vorbei."
                    : "Deine " + wort.Zeit + " ist für heute vorbei.";
                titel = "Zeitlimit";
                break;

            case BlockReason.Downtime:
                titel     = "Schlafenszeit";
                hauptText = "Jetzt ist Schlafenszeit.";
                break;

            case BlockReason.Paused:
                titel     = "Auszeit";
                hauptText = "Deine Eltern haben eine Auszeit eingestellt.";
                break;

            case BlockReason.Schedule:
                if (imFenster)
                {
                    hauptText = wort is null
                        ? "Dieses Programm ist jetzt nicht erlaubt."
                        : wort.Subjekt + " jetzt nicht erlaubt.";
                    titel = "Gerade nicht erlaubt";
                }
                else
                {
                    hauptText = k.FensterZuEnde
                        ? "Deine Bildschirmzeit ist für jetzt zu Ende."
                        : "Jetzt ist keine Bildschirmzeit eingeplant.";
                    titel = "Keine Bildschirmzeit";
                }
                break;

            case BlockReason.Program:
                titel     = "Gesperrt";
                hauptText = "Deine Eltern haben dieses Programm auf diesem PC gesperrt.";
                break;

            default:
                titel     = "Gesperrt";
                hauptText = "Dieses Programm ist gerade gesperrt.";
                break;
        }

        // The category word is passed along so the return sentence can name the activity instead
        // of "dieses Programm".
        var naechster = WiederSatz(k, wort);

        // Im Zeitplanfenster steht, was das Kind weiter nutzen darf.
        var hinweis = imFenster && k.WeiterErlaubt.Count > 0
            ? Hinweis(k.WeiterErlaubt)
            : null;

        // Ein gesperrtes Programm wird freigegeben, sonst geht es um mehr Zeit.
        var anfrage = new SperrAnfrage(
            Art: k.Grund == BlockReason.Program ? "programm" : "zeit",
            Knopf: k.Grund == BlockReason.Program ? "Eltern um Freigabe bitten" : "Um mehr Zeit bitten");

        // The raw return time goes along with the text. It stays null for a program ban or when
        // the time is unknown.
        return new SperrMeldung(k.Grund, titel, hauptText, naechster, hinweis, anfrage, k.Wieder?.Zeit);
    }

    /// <summary>
    /// Baut den Kontext aus Regeln, Verbrauch und Freigaben und daraus die Meldung.
    /// </summary>
    public static SperrMeldung? Aus(
        ScreenTimePolicy p, ScreenTimeLedger ledger,
        IReadOnlyList<ScreenTimeGrant> grants, DateTimeOffset now,
        string? app, UsageDecision d, long andereSekunden = 0)
    {
        // Only a blocked decision leads to a message.
        if (d.State != UsageState.Blocked) return null;

        // An app name means the block concerns one particular program. Without one, screen time in
        // general is blocked.
        var programmBezug = app is not null;
        var kat = programmBezug ? p.CategoryOf(app!) : null;

        WiederFrei? wieder = null;
        // Without a program, the return always counts as general.
        var allgemein = !programmBezug;

        // A program ban has no return time, so no lookup is made for it.
        if (d.Reason != BlockReason.Program)
        {
            // The next time is compared with the app-independent time (app null). Only if both are
            // equal is the message worded as general screen time.
            wieder = ZeitAusblick.WiederFreiFuer(p, ledger, grants, now, app, andereSekunden);

            // Kommt das Programm genau dann wieder, wenn die Bildschirmzeit allgemein
            // wieder da ist, gilt die Freigabe allgemein.
            if (programmBezug)
                allgemein = wieder?.Zeit is { } w
                         && ZeitAusblick.NaechsteErlaubteZeit(p, ledger, grants, now, null, andereSekunden) is { } n
                         && n == w;
        }

        // Die Lage der Kategorien zu dem Zeitpunkt, an dem die Zeit wieder da ist.
        var lage = wieder?.Zeit is { } z && d.Reason != BlockReason.Program
            ? KinderArten.Lage(p, ledger, grants, z, p.LocalDate(z) == p.LocalDate(now) ? andereSekunden : 0)
            : null;

        // Was dann wieder erlaubt ist; nur nennen, wenn es nicht alles ist.
        List<string>? bald = lage is not null
            ? lage.Where(a => a.Zustand is "erlaubt" or "erlaubt-limit").Select(a => a.Name).ToList()
            : null;
        // If nothing will be allowed at that time, there are no categories to name.
        if (bald is not null && bald.Count == 0)
            bald = null;
        // If every category will be allowed, naming them adds nothing, so the general sentence is
        // used.
        if (bald is not null && bald.Count == lage!.Count)
            bald = null;

        // Im Zeitplanfenster nennen wir, was man jetzt noch nutzen darf.
        List<string> weiter;
        // This matches the window case in Erstellen. The list is only built for schedule blocks
        // that concern a program.
        if (d.Reason == BlockReason.Schedule && programmBezug)
            weiter = [.. KinderArten.Lage(p, ledger, grants, now, andereSekunden)
                              .Where(a => a.Zustand is "erlaubt" or "erlaubt-limit")
                              .Select(a => a.Name)];
        else
            weiter = [];

        var kontext = new SperrKontext(
            Grund: d.Reason,
            Kategorie: kat,
            ProgrammBezug: programmBezug,
            Wieder: wieder,
            WiederAllgemein: allgemein,
            FensterAktiv: ZeitAusblick.AktuellesFenster(p, now) is not null,
            FensterZuEnde: FensterZuEnde(p, now),
            WeiterErlaubt: weiter,
            WiederArten: bald);

        return Erstellen(kontext);
    }

    /// <summary>
    /// Ob heute schon ein Zeitplanfenster mit erlaubten Kategorien zu Ende gegangen ist.
    /// Nur dann ist "die Zeit ist für jetzt zu Ende" richtig.
    /// </summary>
    private static bool FensterZuEnde(ScreenTimePolicy p, DateTimeOffset now)
    {
        // Day and time are taken in the policy's local time, so the day boundary follows the
        // policy rather than UTC.
        var local  = p.ToLocal(now);
        var today  = DateOnly.FromDateTime(local.DateTime);
        var time   = TimeOnly.FromDateTime(local.DateTime);

        // Ein heutiges Fenster, das schon vorbei ist?
        bool heute    = p.ScheduleFor(today)
                         .Any(w => w.AllowedCategories.Count > 0 && w.End > w.Start && w.End <= time);
        // Ein über Mitternacht reichendes von gestern, das heute schon geendet hat?
        bool nachtueber = p.ScheduleFor(today.AddDays(-1))
                           .Any(w => w.AllowedCategories.Count > 0 && w.End < w.Start && w.End <= time);

        // A window with End before Start runs past midnight. Yesterday's such window counts only
        // once its end has passed today. Windows without allowed categories never count.
        return heute || nachtueber;
    }
}
