/*
 * Hosted background loop that waits one minute after start, then repeatedly reads a snapshot from
 * IBenachrichtigungsQuellen and hands it to BenachrichtigungsDetektor, pausing five minutes or the
 * given interval between passes. A failed pass is logged and the loop goes on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

/// <summary>
/// Wartet nach dem Start eine Minute, holt dann je Durchlauf den
/// <see cref="Beobachtung"/>-Momentzustand (<see cref="IBenachrichtigungsQuellen"/>)
/// und wertet ihn aus – standardmäßig alle 5 Minuten.
/// </summary>
public sealed class BenachrichtigungsDienst : BackgroundService
{
    private readonly Benachrichtiger _b;
    private readonly BenachrichtigungsDetektor _d;
    private readonly IBenachrichtigungsQuellen _q;
    private readonly TimeProvider _uhr;
    private readonly ProduktLog? _log;
    private readonly TimeSpan? _intervall;

    public BenachrichtigungsDienst(Benachrichtiger b, BenachrichtigungsDetektor d, IBenachrichtigungsQuellen q,
        TimeProvider uhr, ProduktLog log, TimeSpan? intervall = null)
    {
        _b = b; _d = d; _q = q; _uhr = uhr; _log = log; _intervall = intervall;
    }

    /// <summary>Ein Durchlauf (Test-/Diagnose-Schnittstelle; Rückgabe: Anzahl Nachrichten).</summary>
    public async Task<int> Lauf(CancellationToken ct)
    {
        // When notifications are inactive the sources are not read at all and the pass reports
        // zero messages.
        if (!_b.Aktiv) return 0;
        return await _d.Auswerten(await _q.Lesen(ct), ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // The delay runs on the injected TimeProvider; cancellation during this wait ends the
        // service without a single pass.
        try { await Task.Delay(TimeSpan.FromMinutes(1), _uhr, stop); }
        catch (OperationCanceledException) { return; }
        while (!stop.IsCancellationRequested)
        {
            try { await Lauf(stop); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _log?.Schreiben("benachrichtigung", $"Durchlauf fehlgeschlagen: {ex.GetType().Name}"); }
            var ruhe = _intervall ?? TimeSpan.FromMinutes(5);
            // The pause starts after a pass has finished, so the interval lies between the end of
            // one pass and the start of the next.
            try { await Task.Delay(ruhe, _uhr, stop); } catch (OperationCanceledException) { break; }
        }
    }
}
