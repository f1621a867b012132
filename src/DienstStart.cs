/*
 * Guards the service start in two places: opening the saved state with retries, and running the
 * main loop so that an unexpected end stops the process. Opening, logging, waiting and exiting all
 * come in as delegates, so the retry and exit decisions can run without real files, timers or a
 * real exit.
 */
using System.Text.Json;

namespace FenvaRix;

// Start und Schutz der Dienstschleife.
internal static class DienstStart
{
    public static readonly TimeSpan Wiederholung = TimeSpan.FromSeconds(60);

    // Oeffnet den Zustand. Eine defekte Datei wird einmal beiseitegelegt;
    // sonst wird nach Wiederholung erneut versucht. Null bei Abbruch.
    internal static async Task<T?> ZustandOeffnen<T>(Func<T> oeffnen, Action beiseitelegen, Action<string> log,
        Func<TimeSpan, CancellationToken, Task> warten, CancellationToken ct) where T : class
    {
        while (!ct.IsCancellationRequested)
        {
            // Two attempts per round: the second runs only after a corrupt file was set aside, and
            // a JsonException there hits the general catch, so a file that stays broken costs one
            // wait instead of a tight loop.
            for (var versuch = 0; versuch < 2; versuch++)
            {
                try
                {
                    return oeffnen();
                }
                catch (JsonException) when (versuch == 0)
                {
                    try
                    {
                        beiseitelegen();
                        log("Zustandsdatei defekt - beiseitegelegt, Zaehlung fuer heute beginnt neu");
                        continue;
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        log("Zustandsdatei defekt, beiseitelegen fehlgeschlagen (" + e.GetType().Name + ") - warte 60 s");
                        break;
                    }
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    log("Zustand nicht oeffenbar (" + e.GetType().Name + ") - Dienst laeuft weiter, warte 60 s");
                    break;
                }
            }
            try
            {
                await warten(Wiederholung, ct);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
        // Reached when a stop is seen before the next round; cancellation during the wait also
        // ends with null instead of propagating.
        return null;
    }

    // Endet die Schleife ohne Stopp-Anforderung, beendet sich der Prozess
    // mit Exit 1, damit der Dienst neu gestartet wird.
    internal static async Task Geschuetzt(Func<CancellationToken, Task> lauf, Action<string> log,
        Action<int> beenden, CancellationToken ct)
    {
        string grund;
        try
        {
            await lauf(ct);
            grund = "ohne Stopp-Anforderung beendet";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token counts as a clean stop; an
            // OperationCanceledException without a stop request is handled as an ordinary failure
            // below.
            return;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            grund = "Ausnahme " + e.GetType().Name;
        }

        if (ct.IsCancellationRequested)
        {
            // During shutdown a normal return stays silent and only an exception is logged; no
            // exit code is requested.
            if (!grund.StartsWith("ohne", StringComparison.Ordinal))
                Schreiben(log, "Dienst beim Beenden: " + grund);
            return;
        }
        Schreiben(log, "Dienstschleife unerwartet " + grund + " - Prozess-Ende mit Exit 1, Windows startet den Dienst neu");
        beenden(1);
    }

    private static void Schreiben(Action<string> log, string text) => WarnWeg.Sicher(log, text);
}
