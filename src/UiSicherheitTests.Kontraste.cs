using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenvaRix;

/// <summary>
/// Oberflächenleitlinie (Kontrast): Akzentflächen und Avatare >= 4,5:1 gegen Weiß (ohne den grauen Zweitknopf #e5e5ea),
/// Rechenweg WCAG belegt in der Ausgabe. Quellen der Kontrastprüfung: Regexe aus dem CSS
/// ("button, ... background:#hex") und dem Oberflächenskript (colors/farbe).
/// </summary>
public static partial class UiSicherheitTests
{
    private static void Kontraste()
    {
        string adguardHtml;
        using (var stream = typeof(UiSicherheitTests).Assembly.GetManifestResourceStream("FenvaRix.AdGuardUi.adguard.html"))
        using (var reader = new StreamReader(stream!))
            adguardHtml = reader.ReadToEnd();
        var weisseFlaechen = new[]
        {
            ("Login/Konten", KontrastSeiten.LoginPage + KontrastSeiten.KontenPage),
            ("Superadmin", KontrastSeiten.SuperadminPage),
            ("Benachrichtigungen", KontrastSeiten.BenachrichtigungenPage),
            ("Vorschau/Cockpit", KontrastSeiten.VorschauPage),
            ("Waechter-Sperrseite", KontrastSperrseiten.Waechter.Sperrseite),
            ("AdGuard", adguardHtml)
        };
        // Only six-digit hex values are matched, so shorthand colours like #fff are not checked.
        var farbenRegex = new Regex(@"button(?:\.[a-z]+)?\{[^}]*?background:(#[0-9a-fA-F]{6})|--blue:(#[0-9a-fA-F]{6})|mika:'(#[0-9a-fA-F]{6})'");
        foreach (var (seite, markup) in weisseFlaechen)
        {
            // Each match fills only one of the three capture groups, so skip group 0 (the whole
            // match) and take the first group that succeeded.
            var farben = farbenRegex.Matches(markup)
                .Select(m => m.Groups.Values.Skip(1).First(g => g.Success).Value)
                .Where(f => !f.Equals("#e5e5ea", StringComparison.OrdinalIgnoreCase)) // grauer Zweitknopf mit dunkler Schrift ist keine Akzentfläche
                .Distinct().ToList();
            // Count > 0 makes a page fail when the regex finds no colours at all, because All() on
            // an empty list would pass.
            Check($"Kontrast {seite}: Akzentfarben fuer weisse Schrift >= 4.5:1 ({string.Join(", ", farben.Select(f => $"{f} {Kontrast(f, "#ffffff"):0.00}"))})",
                () => farben.Count > 0 && farben.All(f => Kontrast(f, "#ffffff") >= 4.5));
        }
        // Avatar-Kreise mit weisser Initiale: die festen Kinderfarben (colors) und die
        // generierte Palette (farbe(n)) müssen AA 4.5:1 halten.
        var avatarRegex = new Regex(@"const colors=\{([^}]*)\}|function farbe\(n\)\{const c=\[([^\]]*)\]");
        var avatarFarben = avatarRegex.Matches(KontrastSeiten.VorschauPage)
            .SelectMany(m => new Regex("#[0-9a-fA-F]{6}").Matches(m.Value).Select(x => x.Value))
            .Distinct().ToList();
        // At least six distinct colours must be found, so a changed script that the regex no
        // longer matches fails instead of passing.
        Check($"Kontrast Avatare (weisse Initiale) alle Kinder + Palette >= 4.5:1 ({string.Join(", ", avatarFarben.Select(f => $"{f} {Kontrast(f, "#ffffff"):0.00}"))})",
            () => avatarFarben.Count >= 6 && avatarFarben.All(f => Kontrast(f, "#ffffff") >= 4.5));
        // Black on white is (1 + 0.05) / (0 + 0.05) = 21. #777777 gives about 4.48, just below the
        // 4.5 limit.
        Check("Kontrast: Rechenweg WCAG (#000/#fff = 21:1, #777777/#fff ~ 4.48)",
            () => Math.Abs(Kontrast("#000000", "#ffffff") - 21.0) < 0.01 && Math.Abs(Kontrast("#777777", "#ffffff") - 4.48) < 0.01);
    }

}
