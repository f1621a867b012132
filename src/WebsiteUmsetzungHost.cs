/*
 * Runs a supplied pass function in a loop until the host's token is cancelled, waiting a fixed
 * interval on the injected TimeProvider between passes. It publishes an immutable status record
 * that other threads read through Volatile. Each pass first marks the state as running, then
 * either adds the pass's counts to the totals or keeps the old totals with an error hint. When the
 * loop stops, the state becomes stopped.
 */
namespace FenvaRix;

/// Führt die Website-Umsetzung im festen Takt aus und hält den Stand für die Anzeige fest.
public sealed class WebsiteUmsetzungHost : BackgroundService {
  private readonly Func<CancellationToken, Task<WebsiteUmsetzungDurchlauf>> lauf;
  private readonly TimeProvider uhr;
  private readonly TimeSpan takt;
  private WebsiteUmsetzungStatus status;

  public WebsiteUmsetzungHost(
      Func<CancellationToken, Task<WebsiteUmsetzungDurchlauf>> durchlauf,
      TimeProvider zeit, TimeSpan intervall) {
    lauf = durchlauf; uhr = zeit; takt = intervall;
    // Readers get a defined record with zero totals before the first pass.
    status = new WebsiteUmsetzungStatus(
        "NichtGestartet", 0L, null, 0, 0, null);
  }

  /// Was die Dienstfenster gerade anzeigen – je ein Blick, nicht
  /// je einzeln etwas in Gang gesetzt.
  public WebsiteUmsetzungStatus Status => Volatile.Read(ref status);

  protected override async Task ExecuteAsync(CancellationToken ct) {
    while (!ct.IsCancellationRequested) {
      // Totals build on this snapshot. For example, 3 passes and 10 applied, plus a pass returning
      // 2, gives 4 and 12. A failed pass keeps the snapshot's counts.
      WebsiteUmsetzungStatus merker = Status;
      try {
        Volatile.Write(ref status, merker with { Zustand = "Laeuft" });
        WebsiteUmsetzungDurchlauf d = await lauf(ct);
        Volatile.Write(ref status,
            new WebsiteUmsetzungStatus("Wartet",
                merker.Durchlaeufe + 1, uhr.GetUtcNow(),
                merker.Umgesetzt + d.Umgesetzt, merker.Fehlgeschlagen + d.Fehlgeschlagen,
                null));
      } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
        // Only cancellation of the host's own token leaves the loop. Any other cancellation falls
        // to the general catch and is reported as an error.
        break;
      } catch (Exception err) {
        WebsiteUmsetzungStatus neu = merker with {
          Zustand = "Fehler",
          LetzterLauf = uhr.GetUtcNow(),
          Hinweis = err is RelayException or HttpRequestException or TimeoutException
              ? "Familienverbindung (Relay) gerade nicht erreichbar."
              : "Umsetzung gerade gestört – nächster Versuch planmäßig.",
        };
        Volatile.Write(ref status, neu);
      }
      try {
        await Task.Delay(takt, uhr, ct);
      } catch (OperationCanceledException) {
        // Cancellation during the wait exits instead of starting another pass.
        break;
      }
    }
    // Stopping changes only the state and keeps the counters and the last hint.
    Volatile.Write(ref status, Status with { Zustand = "Gestoppt" });
  }
}
