namespace FenvaRix;

/// <summary>Die ausgelieferten Oberflaechen, wie die Kontrastpruefung sie liest.</summary>
internal static class KontrastSeiten
{
    internal const string LoginPage = CockpitAuth.LoginSeite;
    internal const string KontenPage = CockpitAuth.KontenSeite;
    internal const string SuperadminPage = CockpitSuperadmin.Seite;
    internal const string BenachrichtigungenPage = BenachrichtigungenHttp.Seite;
    internal const string VorschauPage = FenvaRix.VorschauPage.Html + FenvaRix.VorschauPage.Js;
}

/// <summary>Die Sperrseite des Waechters (Markup und Stil) fuer die Kontrastpruefung.</summary>
internal static class KontrastSperrseiten
{
    internal static class Waechter
    {
        internal const string Sperrseite = WaechterSperrseite.SeiteHtml + WaechterSperrseite.SeiteCss;
    }
}

public static partial class UiSicherheitTests
{
    static double Kontrast(string a, string b) => WaechterTests.Kontrast(a, b);
}
