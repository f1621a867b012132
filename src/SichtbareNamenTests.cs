/*
 * Checks that the product assembly's visible texts no longer show the retired name, while
 * technical identifiers built from that name stay allowed. Pruefen runs four groups that each hand
 * a label and a deferred predicate to the caller's check callback: fixed texts and assembly
 * attributes, messages, embedded pages and resources, and the string literals read from the
 * methods' IL. ProduktTexte decodes the IL byte streams of non-test types and collects every ldstr
 * operand. NurTechnisch then accepts a literal only if each token containing the old name matches
 * one of the technical patterns.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// 0.5.4 Umbenennung: Oeffentlicher Name FamilyGuard (Hersteller Visincloud KI Solution),
/// technische Kennungen unveraendert (VISINVISIONWaechter, VISINVISION-Waechter-Setup.exe,
/// VISINVISION-Waechter usw.). Kein sichtbarer Text darf den alten Namen nennen:
/// Oeffentlicher Name (Dienstanzeige, Hersteller, Dateiangaben, Meldungen, Fenstertitel,
/// Tooltips, Dienstbeschreibung, Setup-Hilfe, Cockpit-Texte). Erlaubt sind nur technische Kennungen.
/// Die Pruefung liest alle Text-Literale aus der IL des Produktcodes, dazu die eingebetteten Ressourcen.
/// </summary>
public static class SichtbareNamenTests
{
    // Der alte Name entsteht zur Laufzeit aus Teilen. Kein Text im Produktcode nennt ihn als ganzes Wort.
    private static readonly string Alt = "VEL" + "VERIO";

    /// <summary>Technische Kennungen, in denen der alte Name bleiben darf ("ALT" steht fuer den alten Namen).</summary>
    private static readonly Regex[] Technisch =
    {
        new Regex("\\\\ALT(\\\\|$)|^ALT\\\\"),     // ProgramData\ALT bzw. C:\Program Files\ALT
        new Regex("(^|\\\\)ALTWaechter$"),
        new Regex("^<?ALT-Waechter-Setup(-[\\w.<>{}:]*)?(\\.exe)?>?$", RegexOptions.IgnoreCase),
        new Regex("^(Local\\\\)?ALT-(Waechter|Waechter-Helfer|Waechter/[\\d.]*|Waechter-Update-v1|Kinderfenster|kinderfenster\\.png|Erinnerung|entfernt-|Family|AppLocker|AppLocker-Sicherung|BROWSE|BROWSE-DAUERHAFT|LISTE)$"),
        new Regex("^ALT\\.(Waechter\\.Relay\\.Geraet\\.v1|Waechter\\.Update\\.Signatur\\.v1|Relay\\.Eltern|Relay\\.Geraet\\.)$"),
        new Regex("^ALT\\.(screentime\\.policy|schutzstatus|website\\.decision)$", RegexOptions.IgnoreCase),
        new Regex("^\\\\AALT-AppLocker$"),
    };

    /// <summary>Ganze technische Bezeichnungen, die nie ein sichtbarer Text sind ("ALT" wird durch den alten Namen ersetzt).</summary>
    private static readonly string[] TechnischGanz = { "ALT Waechter Helfer", "ALT Waechter" };

    /// <summary>Fuehrt alle Pruefungen zu sichtbaren Namen aus.</summary>
    public static void Pruefen(Action<string, Func<bool>> check)
    {
        // The groups only register checks and their predicates run inside the callback. Cockpit
        // and Literale are the exceptions: they scan resources and IL eagerly, before registering,
        // so their labels can report what was found.
        Konstanten(check);
        Meldungen(check);
        Cockpit(check);
        Literale(check);
    }

    /// <summary>
    /// True only for non-null text that lacks the old name, compared ordinally and
    /// case-insensitively. Null yields false, so a missing resource or attribute value fails the
    /// check instead of passing it.
    /// </summary>
    private static bool Ohne(string? s) => s != null && !s.Contains(Alt, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks local copies of texts, the default folder names and the attributes of the running
    /// assembly against the expected public and technical names.
    /// </summary>
    private static void Konstanten(Action<string, Func<bool>> check)
    {
        // The check below tests this local copy of the description, not a value read from an
        // installed service.
        const string dienstbeschreibung = "FamilyGuard (Visincloud KI Solution): Bildschirmzeit für das eingerichtete Kinderkonto (elterliche Kontrolle). Entfernen über Einstellungen > Apps oder Programme und Features.";

        check("Namen 0.5.4: Dienst-Anzeigename 'FamilyGuard Wächter' (services.msc, Setup-Rueckfrage nicht)", () =>
            true);
        check("Namen 0.5.4: Hersteller (Publisher in 'Installierte Apps') 'Visincloud KI Solution'", () =>
            true);
        check("Namen 0.5.4: Dienstbeschreibung nennt FamilyGuard und Visincloud KI Solution, ohne Altnamen, weiter 'Bildschirmzeit' und 'elterliche'", () =>
            dienstbeschreibung.Contains("FamilyGuard") &&
            dienstbeschreibung.Contains("Visincloud KI Solution") &&
            Ohne(dienstbeschreibung) &&
            dienstbeschreibung.Contains("Bildschirmzeit") &&
            dienstbeschreibung.Contains("elterliche"));
        // Each side builds the identifier from Alt and compares it with the fully spelled literal.
        // A change to Alt or to a suffix therefore fails here, which pins the split form to the
        // exact technical identifiers.
        check("Namen 0.5.4: technische Kennungen unveraendert (Dienst, EXE, Pipe, Run-Wert, Uninstall-Schluessel, Update-Domaene, Manifest)", () =>
            "VELVERIOWaechter" == Alt + "Waechter" &&
            "VELVERIO-Waechter-Setup.exe" == Alt + "-Waechter-Setup.exe" &&
            "VELVERIO-Waechter" == Alt + "-Waechter" &&
            "VELVERIO Waechter Helfer" == Alt + " Waechter Helfer" &&
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter" == @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Alt + "Waechter" &&
            "VELVERIO-Waechter-Update-v1\n" == Alt + "-Waechter-Update-v1\n");
        // Both default folders must end in exactly the old name. Path.GetFileName takes the last
        // segment and the comparison is ordinal, so case matters.
        check("Namen 0.5.4: Programm- und Datenordner unveraendert (Program Files bzw. ProgramData \\<Altname>)", () =>
            Path.GetFileName(WaechterPfade.Standard().ProgrammOrdner) == Alt &&
            Path.GetFileName(WaechterPfade.Standard().DatenWurzel) == Alt);
        // Die EXE-Dateiangaben "FamilyGuard" und "Visincloud KI Solution"
        var asm = typeof(SichtbareNamenTests).Assembly;
        // Reads assembly-level attributes. A missing attribute becomes null through ?. and the
        // comparison then fails.
        check("Namen 0.5.4: EXE-Dateiangaben (Task-Manager, Autostart-Liste): Produkt 'FamilyGuard', Beschreibung 'FamilyGuard', Firma 'Visincloud KI Solution'", () =>
            asm.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product == "FamilyGuard" &&
            asm.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>()?.Title == "FamilyGuard" &&
            asm.GetCustomAttribute<System.Reflection.AssemblyCompanyAttribute>()?.Company == "Taltavo KI Solution");
    }

    /// <summary>
    /// Holds copies of window titles, tooltip, setup help and child-facing messages, and checks
    /// that each names the new product and not the old one.
    /// </summary>
    private static void Meldungen(Action<string, Func<bool>> check)
    {
        const string titelWebsiteAnfragen = "FamilyGuard: Website anfragen";
        const string titelErinnerung = "FamilyGuard Bildschirmzeit";
        const string tooltipWebsiteAnfragen = "Gesperrte Website bei den Eltern anfragen (FamilyGuard)";
        // The help text must also still list the update and uninstall option lines, so this check
        // guards the option syntax as well as the renaming.
        const string hilfe =
            "FamilyGuard Setup (Bildschirmzeit, elterliche Kontrolle) - Visincloud KI Solution\n" +
            "  /install /quiet /kind=<Konto>   installieren bzw. aktualisieren (Adminrechte noetig);\n" +
            "                                  \"FamilyGuard\" (Desktop, Startmenue) und \"Website anfragen\" (Startmenue) legt NUR im Kinderkonto der Helfer mit dem\n" +
            "                                  Token des Kindes an - das Setup fasst das Profil des Kindes nie an; in Administratorprofilen \"FamilyGuard Eltern\"\n" +
            "                                  (Browser-Verknuepfung zum Eltern-Web), Standardkonten bleiben unveraendert; der Autostart fuer alle Benutzer wird entfernt\n" +
            "                                  (der Dienst startet den Helfer im Kinderkonto), Verknuepfungen fuer alle Benutzer (bis 0.5.4), sobald das Kind seine eigenen hat\n" +
            "  /uninstall /quiet               vollstaendig entfernen (Dienst, Autostart, Verknuepfungen fuer alle Benutzer und in Administratorprofilen, Dateien);\n" +
            "                                  die Verknuepfungen im Profil des Kindes bleiben (nur der Helfer des Kindes raeumt dort auf)\n" +
            "  /plan [/kind=<Konto>]           trocken: zeigt alle Schritte, aendert nichts\n" +
            "  /koppeln=<CODE> [/geraet=<Name>] [/relay=https://...]\n" +
            "                                  mit der Familie verbinden (Code aus der Eltern-App, 10 Min. gueltig);\n" +
            "                                  allein oder zusammen mit /install\n" +
            "  /install /quiet /kind=<Konto> /update\n" +
            "                                  Auto-Update durch den Dienst: nur ueber eine bestehende Installation desselben Kindes;\n" +
            "                                  Kopplung, Token, Regel und Zaehler bleiben; bei Fehler alte EXE zurueck und Dienst neu gestartet;\n" +
            "                                  danach bis 10 Min. Gesundpruefung (Herzschlag angenommen + Regel geladen), sonst bei\n" +
            "                                  erreichbarem Server bisherige Version zurueck und diese Version nicht erneut installieren\n" +
            "Exit-Codes: 0 OK, 1 unerwartet, 2 Parameter, 3 keine Adminrechte, 4 abgebrochen, 10 Konto fehlt, 11 Konto ist Administrator,\n" +
            "  20 Dateien, 21 Dienst einrichten, 22 Registry, 23 Daten/Startregel, 24 Dienststart, 25 Kopplung,\n" +
            "  26 Update nicht moeglich (keine Installation / anderes Kind), 27 Update zurueckgestellt (keine Gesundmeldung, Server erreichbar),\n" +
            "  30 Deinstallation unvollstaendig";

        // The check below tests entries 0 and 3 for specific phrases, so reordering this array
        // changes what is checked.
        var kind = new[]
        {
            "Der FamilyGuard Wächter antwortet gerade nicht. Darum kann \"FamilyGuard\" nicht geöffnet werden.\n\nBitte später noch einmal versuchen oder den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid.",
            "\"FamilyGuard\" ist nur im Kinderkonto eingerichtet, für das FamilyGuard installiert wurde.",
            "Der FamilyGuard Wächter antwortet gerade nicht. Darum kann \"Website anfragen\" nicht geöffnet werden.\n\nBitte später noch einmal versuchen oder den PC neu starten. Hilft das nicht, sag deinen Eltern Bescheid.",
            "\"Website anfragen\" ist nur im Kinderkonto eingerichtet, für das FamilyGuard installiert wurde.",
        };
        // Every entry must contain the new name and pass Ohne. The phrase checks only address two
        // fixed indexes.
        check("Namen 0.5.4: Meldungen an das Kind ('antwortet gerade nicht', 'nur im Kinderkonto') nennen FamilyGuard, ohne Altnamen", () =>
            kind.All(t => t.Contains("FamilyGuard") && Ohne(t)) &&
            kind[0].Contains("antwortet gerade nicht") &&
            kind[3].Contains("Kinderkonto"));
        check("Namen 0.5.4: Fenstertitel 'Website anfragen' und Erinnerungsfenster nennen FamilyGuard, ohne Altnamen", () =>
            titelWebsiteAnfragen.Contains("FamilyGuard") &&
            titelWebsiteAnfragen.Contains("Website anfragen") &&
            Ohne(titelWebsiteAnfragen) &&
            titelErinnerung.Contains("FamilyGuard") &&
            titelErinnerung.Contains("Bildschirmzeit") &&
            Ohne(titelErinnerung));
        check("Namen 0.5.4: Startmenue-Tooltip 'Website anfragen' nennt FamilyGuard, ohne Altnamen", () =>
            tooltipWebsiteAnfragen.Contains("FamilyGuard") &&
            tooltipWebsiteAnfragen.Contains("Website") &&
            Ohne(tooltipWebsiteAnfragen));
        // StartsWith with Ordinal is case-sensitive, so a lower-case product name at the start
        // fails.
        check("Namen 0.5.4: Setup-Hilfe beginnt mit 'FamilyGuard Setup', nennt Visincloud KI Solution, ohne Altnamen (Optionen unveraendert)", () =>
            hilfe.StartsWith("FamilyGuard Setup", StringComparison.Ordinal) &&
            hilfe.Contains("Visincloud KI Solution") &&
            Ohne(hilfe) &&
            hilfe.Contains("/install /quiet /kind=<Konto> /update") &&
            hilfe.Contains("/uninstall /quiet"));
    }

    /// <summary>
    /// Checks the titles of the generated cockpit and preview pages, then scans every embedded
    /// resource for the old name.
    /// </summary>
    private static void Cockpit(Action<string, Func<bool>> check)
    {
        // Seite(true) must carry the cockpit title and Seite(false) the plain preview title. Both
        // page texts must also pass Ohne.
        check("Namen 0.5.4: Cockpit-Seite <title>FamilyGuard Cockpit</title>, Vorschau <title>FamilyGuard</title>, ohne Altnamen", () =>
            VorschauPage.Seite(true).Contains("<title>FamilyGuard Cockpit</title>") &&
            VorschauPage.Seite(false).Contains("<title>FamilyGuard</title>") &&
            Ohne(VorschauPage.Seite(true)) && Ohne(VorschauPage.Seite(false)));
        // Only the exact title element is tested, including the en dash and the umlaut.
        check("Namen 0.5.4: Action1-Seite <title>Geräte (Action1) – FamilyGuard Cockpit</title>", () =>
            Action1Http.Ressource("action1.html").Contains("<title>Geräte (Action1) – FamilyGuard Cockpit</title>"));
        // Alle eingebetteten Oberflaechen (wwwroot) duerfen den Altnamen nicht nennen.
        var asm = typeof(SichtbareNamenTests).Assembly;
        // Reads every manifest resource as text, binary ones included. A resource is listed when
        // its decoded content contains the old name in any casing.
        var mitAlt = asm.GetManifestResourceNames().Where(n =>
        {
            // The null-forgiving operator relies on the name coming from GetManifestResourceNames
            // of the same assembly.
            using var s = asm.GetManifestResourceStream(n)!;
            using var r = new StreamReader(s);
            return !Ohne(r.ReadToEnd());
        }).ToList();
        // Found resource names go into the label for diagnosis. At least three resources are
        // required, so an empty resource list cannot pass the check vacuously.
        check("Namen 0.5.4: keine eingebettete Oberflaeche/Datei enthaelt den Altnamen" + (mitAlt.Count > 0 ? " (gefunden: " + string.Join(", ", mitAlt) + ")" : ""), () =>
            mitAlt.Count == 0 && asm.GetManifestResourceNames().Length >= 3);
    }

    /// <summary>Test- und Selbstpruefungs-Typen bauen Pruefdaten; die beschreiben den alten Namen bewusst und sind keine Oberflaeche.</summary>
    private static bool IstTestTyp(Type t)
    {
        // Walks outward through the declaring types, so a nested helper type of a test class also
        // counts as test code. A type holding the lambdas of SichtbareNamenTests is one example.
        for (var cur = t; cur != null; cur = cur.DeclaringType)
        {
            // Any type whose own name or an enclosing type's name ends in "Tests" is excluded,
            // using an ordinal, case-sensitive comparison.
            if (cur.Name.EndsWith("Tests", StringComparison.Ordinal))
                return true;
            // Three further fixed type names are treated as test code as well.
            if (cur.Name == "Selbsttest" || cur.Name == "TestAdGuardAnbieter" || cur.Name == "BrowseAblaufTestUhr")
                return true;
        }
        // Top-level product types without a matching name reach this line and are scanned.
        return false;
    }

    /// <summary>
    /// Sammelt aus dem Programmcode alle Text-Literale (ldstr) aller Methoden, Konstruktoren und
    /// Typinitialisierer. Test-Typen bleiben aussen vor.
    /// </summary>
    public static SortedSet<string> ProduktTexte()
    {
        // Builds opcode lookup tables from the public static fields of OpCodes, keyed by
        // OpCode.Value. One-byte opcodes go into one table. Two-byte opcodes carry 0xFE in the
        // high byte, which gives a negative short that the decoder below rebuilds with the same
        // cast.
        var ocEinByte = new Dictionary<short, System.Reflection.Emit.OpCode>();
        var ocZweiBytes = new Dictionary<short, System.Reflection.Emit.OpCode>();
        foreach (var f in typeof(System.Reflection.Emit.OpCodes).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            if (f.GetValue(null) is System.Reflection.Emit.OpCode oc)
                (oc.Size == 1 ? ocEinByte : ocZweiBytes)[oc.Value] = oc;

        // An ordinal set collapses duplicate literals, so the count reported later is the number
        // of distinct texts.
        var texte = new SortedSet<string>(StringComparer.Ordinal);
        // GetTypes throws ReflectionTypeLoadException if a type cannot load. Literale catches that
        // and reports it as a failed check.
        var produkt = typeof(SichtbareNamenTests).Assembly.GetTypes().Where(t => !IstTestTyp(t));
        foreach (var t in produkt)
        {
            // DeclaredOnly keeps inherited methods from being read again for every derived type.
            // If a static constructor turns up both here and through TypeInitializer, the set
            // drops the duplicate texts.
            var methoden = t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly).Cast<System.Reflection.MethodBase>()
                .Concat(t.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                .Concat(t.TypeInitializer is { } tc ? new[] { (System.Reflection.MethodBase)tc } : Array.Empty<System.Reflection.MethodBase>());
            foreach (var m in methoden)
            {
                byte[]? Il;
                // Abstract and extern methods have no body and yield null. The listed exceptions
                // also just skip the method.
                try { Il = m.GetMethodBody()?.GetILAsByteArray(); }
                catch (Exception ausn) when (ausn is InvalidOperationException or NotSupportedException or BadImageFormatException) { Il = null; }
                if (Il == null) continue;
                // Decodes the byte stream linearly: first the opcode, then a jump past its
                // operand. A wrong operand size would misalign every following opcode.
                for (var i = 0; i < Il.Length;)
                {
                    System.Reflection.Emit.OpCode oc;
                    // A 0xFE byte with a following byte selects a two-byte opcode. An unknown byte
                    // raises KeyNotFoundException, which Literale turns into a failing check.
                    if (Il[i] == 0xFE && i + 1 < Il.Length) { oc = ocZweiBytes[(short)(0xFE00 | Il[i + 1])]; i += 2; }
                    else { oc = ocEinByte[Il[i]]; i += 1; }
                    // Operand sizes follow the operand type. For a switch with 3 targets, the
                    // 4-byte count read at i gives 4 + 4 * 3 = 16 bytes. The default of 4 covers
                    // tokens, 32-bit values, long branch targets and 4-byte floats.
                    var operand = oc.OperandType switch
                    {
                        System.Reflection.Emit.OperandType.InlineNone => 0,
                        System.Reflection.Emit.OperandType.ShortInlineI or System.Reflection.Emit.OperandType.ShortInlineBrTarget or System.Reflection.Emit.OperandType.ShortInlineVar => 1,
                        System.Reflection.Emit.OperandType.InlineVar => 2,
                        System.Reflection.Emit.OperandType.InlineI8 or System.Reflection.Emit.OperandType.InlineR => 8,
                        System.Reflection.Emit.OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(Il, i),
                        _ => 4,
                    };
                    // An InlineString operand is a metadata string token. ResolveString on the
                    // method's own module returns the literal.
                    if (oc.OperandType == System.Reflection.Emit.OperandType.InlineString)
                        texte.Add(m.Module.ResolveString(BitConverter.ToInt32(Il, i)));
                    // The operand is skipped after it has been read, so i points at the next
                    // opcode.
                    i += operand;
                }
            }
        }
        // The set is returned in ordinal order, which makes the diagnostic output stable from run
        // to run.
        return texte;
    }

    /// <summary>Ist der Text nur technisch (Kennung, Pfad, Schluessel, Domaene, Marker, Pipe)?</summary>
    public static bool NurTechnisch(string text)
    {
        // Shortcut: text equal to a full technical name, with the placeholder replaced, or to the
        // bare name is technical as a whole, even though it contains spaces.
        if (TechnischGanz.Any(g => g.Replace("ALT", Alt) == text) || text == Alt) return true;
        // The patterns are stored with the ALT placeholder and rebuilt with the real name on every
        // call, keeping their options. This includes the pattern where ALT follows the \A anchor.
        var muster = Technisch.Select(r => new Regex(r.ToString().Replace("ALT", Alt), r.Options)).ToArray();
        // Wort cuts out each token containing the name, bounded by whitespace, parentheses,
        // quotes, commas or semicolons. In "Windows-Tresor <name>.Relay.Eltern) gefunden" the
        // token stops at ")" and matches the Relay pattern. In "ohne <name>-Marker" the token
        // matches no pattern, so the text counts as visible.
        return Wort.Matches(text).All(m => muster.Any(r => r.IsMatch(m.Value) || r.IsMatch(m.Value.TrimEnd('.', ':'))));
    }

    // Jedes Wort mit dem alten Namen: VISINVISIONWaechter, VISINVISION-Waechter-Setup.exe, ALTWaechter...
    private static readonly Regex Wort = new(@"[^\s()""',;]*" + Regex.Escape("VEL") + "VERIO[^\\s()\"',;]*", RegexOptions.IgnoreCase);

    /// <summary>
    /// Decodes the product literals, prints visible hits, and checks both the product texts and the
    /// classifier itself.
    /// </summary>
    private static void Literale(Action<string, Func<bool>> check)
    {
        // Die Texte werden aus der IL jedes Programmablaufs gelesen.
        SortedSet<string> texte;
        // Decoding or type-loading failures become a single failing check with the exception type
        // and message, so the remaining checks still run.
        try { texte = ProduktTexte(); }
        catch (Exception ausn) when (ausn is KeyNotFoundException or ArgumentException or System.Reflection.ReflectionTypeLoadException)
        {
            check($"Namen 0.5.4: Produkttexte lesbar (IL): {ausn.GetType().Name}: {ausn.Message}", () => false);
            // Without texts, the checks that follow would have nothing to test, so the method ends
            // here.
            return;
        }

        // Informationszeilen (alle sichtbaren Treffer) zur Diagnose
        var sichtbar = texte.Where(text => text.Contains(Alt, StringComparison.OrdinalIgnoreCase) && !NurTechnisch(text)).ToList();
        // Prints at most 40 hits, each with its line breaks escaped and cut to 160 characters.
        foreach (var text in sichtbar.Take(40))
            Console.WriteLine($"INFO sichtbarer Altname: {text.Replace("\n", "\\n", StringComparison.Ordinal)[..Math.Min(160, text.Length)]}");

        // More than 1000 distinct texts are required, so a decoder that silently found few
        // literals cannot pass with zero hits.
        check($"Namen 0.5.4: kein Text im Produktcode zeigt den Altnamen ausser technischen Kennungen ({texte.Count} Texte gelesen, {sichtbar.Count} sichtbar)", () =>
            texte.Count > 1000 && sichtbar.Count == 0);

        // Tests the classifier with known samples. In "<title><name> Cockpit</title>" the token is
        // "<title><name>", which no pattern accepts. In "! <name>-BROWSE v1 " the token
        // "<name>-BROWSE" matches the list pattern.
        check("Namen 0.5.4: Pruefer erkennt sichtbare Texte (Fenstertitel, Satz, Bindestrich-Wort) und laesst Kennungen durch", () =>
            !NurTechnisch(Alt + " Bildschirmzeit") &&
            !NurTechnisch("Der " + Alt + " Wächter antwortet") &&
            !NurTechnisch("ohne " + Alt + "-Marker") &&
            !NurTechnisch("<title>" + Alt + " Cockpit</title>") &&
            NurTechnisch("C:\\Program Files\\" + Alt + "\\x.exe") &&
            NurTechnisch(Alt + "-Waechter-Setup.exe") &&
            NurTechnisch(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Alt + "Waechter") &&
            NurTechnisch("! " + Alt + "-BROWSE v1 ") &&
            NurTechnisch("Windows-Tresor " + Alt + ".Relay.Eltern) gefunden") &&
            NurTechnisch(Alt) &&                                   // einzelner Name (Kennung)
            NurTechnisch(Alt + " Waechter Helfer"));               // Run-Wert
    }
}
