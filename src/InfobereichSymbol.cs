using System.Threading;

namespace FenvaRix;

/// <summary>
/// Das eine Symbol im Infobereich. Meldet sich beim Shell-Neustart neu an,
/// statt neu zu erscheinen: zwei Icons daneben waeren der Fehler, nicht die Loesung.
/// </summary>
public sealed class InfobereichSymbol
{
    /// <summary>
    /// After MaxFehler failed shell calls in a row, no further call is made until this much time
    /// has passed on the injected clock.
    /// </summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMinutes(2);
    public const int MaxFehler = 3;
    public static readonly TimeSpan KlickAbstand = TimeSpan.FromSeconds(2);

    private readonly Lock sync = new();
    /// <summary>
    /// Last start time per CLI switch, read against KlickAbstand so a double click opens only one
    /// window.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> letzterStart = [];

    private IInfobereich shell;
    private Func<TimeSpan> uhr;
    private Action<string> log;
    private Action<string> starten;
    private string? text;
    private bool angemeldet;
    private bool beendet;
    private bool stillGemeldet;
    private int fehler;
    private TimeSpan? pauseBis;

    public InfobereichSymbol(IInfobereich shell, Func<TimeSpan> uhr, Action<string> log, Action<string> starten)
    { this.shell = shell; this.uhr = uhr; this.log = log; this.starten = starten; }

    public bool Angemeldet { get { using var _ = sync.EnterScope(); return angemeldet; } }

    /// <summary>Text zeigen. Nur ein geaendertes Icon wird herumgereicht,
    /// ein gleich gebliebenes bekommt kein Shell-Ereignis.</summary>
    public void Zeigen(string neu)
    {
        using var _ = sync.EnterScope();
        if (beendet) return;
        neu = Infobereich.Begrenzen(neu ?? "");
        // An unchanged text sends nothing to the shell, but only while registered; otherwise the
        // same text must still go through Anmelden.
        if (angemeldet && neu == text) return;
        text = neu;
        if (angemeldet)
        {
            // A failed text update counts as lost registration, so the next Zeigen tries Anmelden
            // instead of TextSetzen again.
            if (!Versuch(() => shell.TextSetzen(neu), "text")) angemeldet = false;
        }
        else
        {
            angemeldet = Versuch(() => shell.Anmelden(neu), "anmelden");
        }
    }

    /// <summary>Die Explorer-Nachricht: alle Icons sind weg, also neu anmelden.</summary>
    public void TaskleisteNeu()
    {
        using var _ = sync.EnterScope();
        if (beendet) return;
        // Counter and pause are reset because the restart gives a fresh shell; a pause left over
        // from the old one would keep the icon away for up to two minutes.
        angemeldet = false;
        fehler = 0;
        pauseBis = null;
        var t = text;
        if (t is not null) angemeldet = Versuch(() => shell.Anmelden(t), "neu-anmelden");
    }

    /// <summary>
    /// Nur das eigene Icon. Sonst entfernt nur der Wächter (App-only);
    /// zur Helferzeit bleibt er, der Helfer meldet sich selbst an.
    /// </summary>
    public void Entfernen(bool endgueltig = false)
    {
        using var _ = sync.EnterScope();
        // Set before the registration check, so a final removal also blocks later Zeigen calls
        // when no icon was shown.
        if (endgueltig) beendet = true;
        if (!angemeldet) return;
        angemeldet = false;
        try { shell.Entfernen(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log("infobereich: entfernen fehlgeschlagen (" + e.GetType().Name + ")"); }
    }

    /// <summary>
    /// Der CLI-Schalter kommt aus dieser Datei und nicht aus der Nachricht;
    /// derselbe Start kurz hintereinander wird nur einmal ausgefuehrt.
    /// </summary>
    public void Ereignis(InfobereichEreignis e)
    {
        var arg = e == InfobereichEreignis.MenueWebsite ? "--website-anfragen" : "--bildschirmzeit";
        using (sync.EnterScope())
        {
            var jetzt = uhr();
            // The check jetzt >= vor lets a clock that jumps backwards start again at once instead
            // of blocking for an unknown time.
            if (letzterStart.TryGetValue(arg, out var vor) && jetzt >= vor && jetzt - vor < KlickAbstand)
                return;
            letzterStart[arg] = jetzt;
        }
        // Started outside the lock so a slow or hanging process start never holds up Zeigen or
        // TaskleisteNeu.
        try { starten(arg); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log("infobereich: oeffnen fehlgeschlagen (" + ex.GetType().Name + ")"); }
    }

    /// <summary>
    /// Eine Exception ist wie false: keine bestaetigte Anzeige.
    /// Nach MaxFehler Fehlschlaegen ruht der Versuch fuer die Pause.
    /// </summary>
    private bool Versuch(Func<bool> aufruf, string was)
    {
        // Called only with sync held; during the pause every call returns false without touching
        // the shell or the counter.
        if (pauseBis is { } b && uhr() < b) return false;
        string fehlgrund;
        try
        {
            if (aufruf()) { fehler = 0; pauseBis = null; stillGemeldet = false; return true; }
            fehlgrund = "false";
        }
        catch (Exception e) when (e is not OutOfMemoryException) { fehlgrund = e.GetType().Name; }
        fehler++;
        if (fehler >= MaxFehler)
        {
            fehler = 0;
            // Example: three failures at minute 10 set pauseBis to minute 12, and the counter
            // starts again from zero.
            pauseBis = uhr() + Pause;
            // gemeldet bis zum naechsten Erfolg nur einmal: sonst fuellt eine defekte
            // Shell das Protokoll alle zwei Minuten
            if (!stillGemeldet) Log($"infobereich: {was} {MaxFehler}x fehlgeschlagen ({fehlgrund}) - still, neuer Versuch in {Pause.TotalMinutes:0} Min");
            stillGemeldet = true;
        }
        else if (!stillGemeldet) Log($"infobereich: {was} fehlgeschlagen ({fehlgrund})");
        return false;
    }

    private void Log(string t)
    { try { log(t); } catch (Exception e) when (e is not OutOfMemoryException) { Console.Error.WriteLine("infobereich: Protokoll (" + e.GetType().Name + ")"); } }
}
