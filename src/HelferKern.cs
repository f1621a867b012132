/*
 * Runs the child-side helper cycle: each Takt sends the processes of the own session, the
 * foreground window and the idle seconds to the service and carries out the actions it returns.
 * Actions show reminders, open a lock page or fall back to a question whose answer sends a request
 * to the parents, or close or kill processes after several checks. Each handled action leaves a
 * short text tag in the result, and exceptions other than cancellation and out-of-memory become
 * tags instead of propagating.
 */
namespace FenvaRix;

// Hoeflicher Erinnerungstext.
public interface IErinnerung
{
    /// <summary>
    /// The default Fragen below passes only title and text here and drops the ja callback, so a
    /// request to the parents is sent only by implementations that override Fragen.
    /// </summary>
    void Zeigen(string titel, string text);

    // Frage mit Rueckruf; ohne eigene Umsetzung nur ein Hinweis.
    public void Fragen(string titel, string text, Action ja) => Zeigen(titel, text);
}

/// <summary>
/// DienstErreichbar is false when the service gave no answer or the cycle threw; Erledigt holds the
/// tags of the handled actions.
/// </summary>
public sealed record HelferTaktErgebnis(bool DienstErreichbar, IReadOnlyList<string> Erledigt);

// Der testbare Kern des Kind-Helfers. Er sammelt Prozesse und Leerlaufzeit,
// fragt den Dienst und fuehrt dessen Aktionen aus.
public sealed class HelferKern
{
    private readonly IWaechterSystem sys;
    private readonly IDienstVerbindung dienst;
    private readonly IErinnerung erinnerung;
    private readonly IFensterOeffner? sperrFenster;
    /// <summary>
    /// Optional extra filter on normalized app names for closing and killing; null allows every
    /// name not on the protection list.
    /// </summary>
    private readonly Func<string, bool>? nurProzess;

    // Hoechstens so viele Aktionen aus einer Dienstantwort.
    public const int MaxAktionen = 64;

    // Kurze, hoeflich geschriebene Texte.
    public const string Titel = "FamilyGuard Bildschirmzeit";
    public const string TextWarnung15 = "Noch 15 Minuten. Danach ist die Zeit vorbei. Denk ans Speichern.";
    // Antwort an das Kind, wenn der Dienst die Bitte angenommen hat.
    public const string TextBitteGesendet = "Deine Bitte wurde an deine Eltern geschickt. Sobald sie zustimmen, kannst du weitermachen.";
    // Antwort an das Kind, wenn die Bitte nicht angenommen wurde.
    public const string TextBitteFehler = "Deine Bitte konnte gerade nicht gesendet werden. Bitte versuche es in einer Minute noch einmal oder frag deine Eltern direkt.";

    public HelferKern(IWaechterSystem sys, IDienstVerbindung dienst, IErinnerung erinnerung,
        IFensterOeffner? sperrFenster = null, Func<string, bool>? nurProzess = null)
    {
        this.sys = sys;
        this.dienst = dienst;
        this.erinnerung = erinnerung;
        this.sperrFenster = sperrFenster;
        this.nurProzess = nurProzess;
    }

    public static bool IstKind(WaechterKonfig? k, string? sid) =>
        k is not null && sid is not null && string.Equals(k.KindSid, sid, StringComparison.OrdinalIgnoreCase);

    private static string Anzeigename(string? app)
    {
        var name = ScreenTimePolicy.NormalizeApp(app);
        // Cuts a trailing ".exe" for display, case-sensitively after normalization: a normalized
        // "spiel.exe" becomes "spiel", other names stay unchanged.
        return name.EndsWith(".exe", StringComparison.Ordinal) ? name[..^4] : name;
    }

    /// <summary>
    /// Every art other than warnung1 and warnung15, null included, gets the five-minute text.
    /// </summary>
    public static string ErinnerungsText(string? art, string? app) => art switch
    {
        "warnung1" => "Noch 1 Minute. Danach wird " + Anzeigename(app) + " geschlossen. Bitte jetzt speichern.",
        "warnung15" => TextWarnung15,
        _ => "Noch 5 Minuten fuer " + Anzeigename(app) + ". Danach ist die Zeit vorbei. Speichere rechtzeitig.",
    };

    private bool FensterOeffnen(string url)
    {
        try
        {
            // Only called after the caller checked sperrFenster for null; a failure is logged and
            // reported as false, so the caller falls back to the dialog.
            sperrFenster!.Oeffnen(url);
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            WaechterCli.Log(new { ereignis = "kinderfenster-fehler", fehler = e.GetType().Name });
            return false;
        }
    }

    // Sperr-Aktion (Art == "sperrseite"): der Text der kurzen Nachfrage.
    public static string SperrfrageText(HelferAktion a) =>
        a.Meldung?.Dialog() ?? SperrfrageText(a.Grund);

    /// <summary>
    /// Unknown or null reasons get the generic sentence; the follow-up question depends on
    /// BitteArt, so "Budget" asks for more time and "Program" asks to release the program.
    /// </summary>
    public static string SperrfrageText(string? grund)
    {
        var ursache = grund switch
        {
            "Budget" => "Deine Bildschirmzeit für heute ist aufgebraucht.",
            "Downtime" => "Jetzt ist Schlafenszeit.",
            "Paused" => "Deine Eltern haben eine Auszeit eingestellt.",
            "Schedule" => "Jetzt ist keine Bildschirmzeit eingeplant.",
            "Category" => "Die Zeit für diese Art von Programmen ist für heute aufgebraucht.",
            "Program" => "Deine Eltern haben dieses Programm auf diesem PC gesperrt.",
            _ => "Dieses Programm ist gerade gesperrt.",
        };
        return ursache + "\n\n" + (BitteArt(grund) == "programm"
            ? "Möchtest du deine Eltern bitten, das Programm freizugeben?"
            : "Möchtest du deine Eltern um mehr Zeit bitten?");
    }
    private static string BitteArt(string? grund) => grund == "Program" ? "programm"
        : "zeit"; // Freigabe nur fuer das gesperrte Programm, sonst mehr Zeit.

    // Schickt die Bitte an den Dienst und sagt dem Kind, ob sie angekommen ist.
    private void Bitten(string app, string art = "zeit")
    {
        try
        {
            // Any art other than "programm" uses the more-time prefix; this message carries no
            // process list or idle time, only prefix plus normalized app name.
            var praefix = art == "programm" ? DienstKern.FreigabeFrage : DienstKern.MehrZeitFrage;
            var antwort = dienst.Senden(new HelferMeldung(
                sys.OwnPid, null, 0, null, praefix + ScreenTimePolicy.NormalizeApp(app)));
            // A missing answer and a refused one both show the failure text; when Senden throws,
            // the child sees no text and only a log entry is written.
            erinnerung.Zeigen(Titel, antwort != null && antwort.Angenommen ? TextBitteGesendet : TextBitteFehler);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Der Hoeflichkeitssatz bleibt wichtiger als die Eltern-Bitte.
            WaechterCli.Log(new { ereignis = "mehr-zeit-bitte-fehler", fehler = e.GetType().Name });
        }
    }

    // Antwortet der Dienst nicht, wird NICHTS ausgefuehrt und der naechste
    // Takt fragt erneut.
    public HelferTaktErgebnis Takt()
    {
        try
        {
            return TaktKern();
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any failure in the cycle counts as service unreachable, with a single tag naming the
            // exception type.
            return new(false, ["takt-fehler:" + e.GetType().Name]);
        }
    }

    private HelferTaktErgebnis TaktKern()
    {
        var prozesse = sys.Processes().Where(p => p.SessionId == sys.OwnSessionId).ToList();
        var vordergrund = sys.Foreground();
        var antwort = dienst.Senden(new HelferMeldung(
            sys.OwnPid, vordergrund, (long)sys.Idle().TotalSeconds, prozesse, null));
        if (antwort == null)
            return new(false, Array.Empty<string>());

        var erledigt = new List<string>();
        // An answer that is refused or carries no actions still proves the service reachable.
        if (!antwort.Angenommen || antwort.Aktionen == null)
            return new(true, erledigt);

        // Only the first MaxAktionen entries run; null entries are skipped, and a failing action
        // becomes a "fehler:" tag so later actions still run.
        foreach (var aktion in antwort.Aktionen.Take(MaxAktionen))
        {
            if (aktion == null) continue;
            try
            {
                Aktion(aktion, prozesse, erledigt);
            }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                erledigt.Add("fehler:" + aktion.Art + ":" + e.GetType().Name);
            }
        }
        return new(true, erledigt);
    }

    // Der eigene Prozess und die Schutzliste werden nie geschlossen; nur ein
    // Prozess der eigenen Sitzung mit passender Pid und passendem Namen.
    private void Aktion(HelferAktion a, List<WaechterProzess> prozesse, List<string> erledigt)
    {
        // Unknown Art values match no case and add no tag, so they leave no trace in Erledigt.
        switch (a.Art)
        {
            case "warnung15":
            case "warnung5":
            case "warnung1":
                erinnerung.Zeigen(Titel, ErinnerungsText(a.Art, a.App ?? ""));
                erledigt.Add(a.Art);
                return;

            case "sperrseite":
            {
                var url = a.Url;
                // Only loopback addresses with an explicit port pass; any other URL, or none, is
                // refused without showing anything.
                if (url == null || !url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                {
                    erledigt.Add("sperrseite-abgelehnt");
                    return;
                }
                if (sperrFenster != null && FensterOeffnen(url))
                {
                    erledigt.Add("sperrseite");
                    return;
                }
                var gesperrt = a.App ?? "";
                var meldung = a.Meldung;
                // A message without a request is shown as a plain notice; otherwise the child is
                // asked, and the callback takes the request kind from the message or else from the
                // reason, where Grund "Program" yields "programm".
                if (meldung != null && meldung.Anfrage == null)
                    erinnerung.Zeigen(Titel, meldung.Dialog());
                else
                    erinnerung.Fragen(Titel, SperrfrageText(a),
                        () => Bitten(gesperrt, a.Meldung?.Anfrage?.Art ?? BitteArt(a.Grund)));
                erledigt.Add("sperrseite-hinweis");
                return;
            }

            case "schliessen":
            {
                var name = ScreenTimePolicy.NormalizeApp(a.App);
                // A target is looked up only if the name is non-empty, the pid positive and not
                // the own one, the name off the protection list and allowed by nurProzess; the
                // snapshot process must match pid and normalized name, so pid 0 or a reused pid
                // with another name yields "abgelehnt:".
                var ziel = name.Length > 0 && a.Pid > 0 && a.Pid != sys.OwnPid
                    && !Waechter.Schutzliste.Contains(name)
                    && (nurProzess == null || nurProzess(name))
                    ? prozesse.FirstOrDefault(p => p.Pid == a.Pid && ScreenTimePolicy.NormalizeApp(p.Name) == name)
                    : null;
                erledigt.Add(ziel != null && sys.Schliessen(ziel.Pid, ziel.Name) ? "gefragt:" + name : "abgelehnt:" + name);
                return;
            }

            case "beenden":
            {
                var name = ScreenTimePolicy.NormalizeApp(a.App);
                // Same checks as for schliessen; only the final call differs, a kill instead of a
                // close request.
                var ziel = name.Length > 0 && a.Pid > 0 && a.Pid != sys.OwnPid
                    && !Waechter.Schutzliste.Contains(name)
                    && (nurProzess == null || nurProzess(name))
                    ? prozesse.FirstOrDefault(p => p.Pid == a.Pid && ScreenTimePolicy.NormalizeApp(p.Name) == name)
                    : null;
                erledigt.Add(ziel != null && sys.Kill(ziel.Pid, ziel.Name) ? "beendet:" + name : "abgelehnt:" + name);
                return;
            }
        }
    }
}
