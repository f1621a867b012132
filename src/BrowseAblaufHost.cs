/*
 * Repeatedly runs a supplied pass delegate, checks each result for consistency, publishes a status
 * snapshot, then waits a fixed interval on the injected clock before the next pass. Status is an
 * immutable record swapped with volatile reads and writes, so readers on other threads see whole
 * snapshots. Cancellation ends in a stopped state. Any other failure locks the host with an error
 * code and sends one warning.
 */
namespace FenvaRix;

public sealed class BrowseAblaufHost : BackgroundService
{
    private readonly Func<CancellationToken, Task<WebsiteAblaufDurchlauf>> durchlauf;
    private readonly TimeProvider zeit;
    private readonly TimeSpan intervall;
    private readonly Action<string>? warnung;
    /// <summary>
    /// 0 until the first StartAsync flips it to 1 through CompareExchange, so a second start
    /// throws.
    /// </summary>
    private int gestartet;
    private WebsiteAblaufHostStatus status = new(WebsiteAblaufHostZustand.NichtGestartet, 0L, null, null, null, false);

    public BrowseAblaufHost(BrowseAblaufWorker worker, TimeProvider zeit, TimeSpan intervall,
        Action<string>? warnung = null)
        : this(worker.Durchlauf, zeit, intervall, warnung)
    {
    }

    internal BrowseAblaufHost(Func<CancellationToken, Task<WebsiteAblaufDurchlauf>> durchlauf,
        TimeProvider zeit, TimeSpan intervall, Action<string>? warnung = null)
    {
        this.warnung = warnung;
        ArgumentNullException.ThrowIfNull(durchlauf);
        ArgumentNullException.ThrowIfNull(zeit);
        // Both bounds are inclusive: 1 second and 5 minutes pass, while 500 ms or 6 minutes throw.
        if (intervall < TimeSpan.FromSeconds(1) || intervall > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(intervall));
        }
        this.durchlauf = durchlauf;
        this.zeit = zeit;
        this.intervall = intervall;
    }

    public WebsiteAblaufHostStatus Status => Volatile.Read(ref status);

    private void Melden(WebsiteAblaufHostStatus value)
    {
        Volatile.Write(ref status, value);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Interlocked.CompareExchange(ref gestartet, 1, 0) != 0)
        {
            throw new InvalidOperationException("Ablauf-Host darf nur einmal gestartet werden.");
        }
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // True from the start of a pass until its result is validated, so a cancellation in that
        // window marks the outcome as uncertain.
        var durchlaufOffen = false;
        try
        {
            while (true)
            {
                stoppingToken.ThrowIfCancellationRequested();
                Melden(Status with { Zustand = WebsiteAblaufHostZustand.Laeuft });
                durchlaufOffen = true;
                WebsiteAblaufDurchlauf ergebnis = await durchlauf(stoppingToken);
                stoppingToken.ThrowIfCancellationRequested();
                // Rejects a null result, a job id whose result is not verified (false or null), or
                // a result without a job id.
                if (ergebnis is null
                    || (ergebnis.AuftragId is not null && ergebnis.Ergebnis?.Verifiziert != true)
                    || (ergebnis.AuftragId is null && ergebnis.Ergebnis is not null))
                {
                    throw new InvalidDataException();
                }
                durchlaufOffen = false;
                // The checked increment throws on overflow, which lands in the general catch and
                // locks the host.
                Melden(new WebsiteAblaufHostStatus(
                    WebsiteAblaufHostZustand.Wartet,
                    checked(Status.Durchlaeufe + 1),
                    ergebnis.Stichtag,
                    ergebnis.AuftragId,
                    null,
                    false));
                await Task.Delay(intervall, zeit, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Applies only when the stopping token is cancelled; a cancellation raised by the pass
            // itself falls through to the general catch.
            Melden(Status with { Zustand = WebsiteAblaufHostZustand.Gestoppt, AusgangUngewiss = durchlaufOffen });
        }
        catch (Exception fehler)
        {
            // Keeps 409, 502 or 503 from DienstFehler; anything else, such as status 500, is
            // reported as 503.
            var fehlercode = fehler is DienstFehler dienst && dienst.StatusCode is 409 or 502 or 503
                ? dienst.StatusCode
                : 503;
            // The loop has ended, so the host stays in this state.
            Melden(Status with { Zustand = WebsiteAblaufHostZustand.Gesperrt, Fehlercode = fehlercode, AusgangUngewiss = true });
            WarnWeg.Sicher(warnung, $"{Benachrichtiger.AblaufGestoert} automatischer Ablauf befristeter Website-Freigaben angehalten (Fehler {fehlercode}) – bitte im Cockpit prüfen.");
        }
    }
}
