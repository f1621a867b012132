namespace FenvaRix;

// Helferschutz: fehlt der Helfer in der Sitzung des Kindes, startet der Dienst ihn neu und
// zaehlt die Luecke als Ereignis (einmal je Ausfall und Tag).
public sealed partial class DienstKern
{
    private bool lueckeWarGezaehlt;

    private void Helferschutz(WtsSitzung? kind, bool helferLaeuft, TimeSpan wach, TimeSpan spanne)
    {
        // Nothing is watched or started without an unlocked child session.
        if (kind is not { Gesperrt: false } || helferLaeuft)
        {
            lueckeSeit = null; lueckeSeitWall = null; lueckeGezaehlt = false; lueckeWarGezaehlt = false;
            return;
        }
        if (lueckeSeit == null) { lueckeSeit = wach; lueckeSeitWall = wall(); }
        var dauer = wach - lueckeSeit.Value;
        if (lueckeGezaehlt)
            lueckeSekunden += (long)spanne.TotalSeconds;
        else if (lueckeWarGezaehlt)
        {
            // The day counters were reset at the rule's midnight while the gap stayed open: it
            // counts again for the new day, with only the time since then.
            (lueckeGezaehlt, letzteLuecke) = (true, wall());
            luecken++;
            lueckeSekunden += (long)spanne.TotalSeconds;
        }
        else if (dauer >= (helferGesehen ? HelferNeustartVerzug : HelferStartFrist))
        {
            (lueckeGezaehlt, letzteLuecke) = (true, wall());
            luecken++;
            lueckeSekunden += (long)dauer.TotalSeconds;
        }
        lueckeWarGezaehlt = lueckeGezaehlt;

        // Restarts begin after the delay (or, for a helper never seen, after ErsterStartNach)
        // and keep HelferNeustartAbstand between attempts.
        if (helferStarter == null || dauer < (helferGesehen ? HelferNeustartVerzug : ErsterStartNach)
            || letzterNeustart is { } n && wach - n < HelferNeustartAbstand) return;
        letzterNeustart = wach;
        try
        {
            if (helferStarter.Starten(kind.Id)) { neustarts++; startFehler = null; }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            startFehler = ex.GetType().Name;
        }
    }
}
