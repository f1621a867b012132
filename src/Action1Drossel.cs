using System.Net;

namespace FenvaRix;

/// <summary>
/// Action1 hat die Anfrage abgewiesen (HTTP 429) oder die eigene Drossel lässt sie nicht hinaus
/// (<see cref="Lokal"/>). Keine automatische Wiederholung; frühestens nach <see cref="RetryAfter"/>.
/// </summary>
public sealed class Action1RateLimitException : HttpRequestException
{
    public bool Lokal { get; }
    public TimeSpan RetryAfter { get; }

    public Action1RateLimitException(bool lokal, TimeSpan retryAfter)
        : base(lokal ? "Action1-Drossel: Anfrage lokal zurückgehalten." : "Action1: HTTP 429.", null, lokal ? null : HttpStatusCode.TooManyRequests)
    {
        Lokal = lokal;
        RetryAfter = retryAfter;
    }
}

/// <summary>
/// Gleitendes Minutenfenster über alle Action1-Anfragen des Prozesses (auch Token und Organisation)
/// und Merker der letzten 429-Antwort: bis deren retry_after abgelaufen ist, geht nichts hinaus.
/// </summary>
public sealed class Action1Drossel
{
    /// <summary>Die gemeinsame Drossel des Prozesses: höchstens 20 Anfragen pro Minute.</summary>
    public static Action1Drossel Prozess { get; } = new(20, TimeProvider.System);

    private static readonly TimeSpan Fenster = TimeSpan.FromMinutes(1);
    private readonly TimeProvider uhr;
    private readonly Queue<DateTimeOffset> gesendet = new();
    private readonly Lock sync = new();

    public Action1Drossel(int maxProMinute, TimeProvider uhr)
    {
        MaxProMinute = maxProMinute;
        this.uhr = uhr;
    }

    public int MaxProMinute { get; }
    public DateTimeOffset? Letzte429Utc { get; private set; }
    public TimeSpan? Letztes429RetryAfter { get; private set; }

    public int AnfragenLetzteMinute
    {
        get { lock (sync) { Aufraeumen(uhr.GetUtcNow()); return gesendet.Count; } }
    }

    private void Aufraeumen(DateTimeOffset jetzt)
    {
        while (gesendet.Count > 0 && jetzt - gesendet.Peek() >= Fenster) gesendet.Dequeue();
    }

    /// <summary>Zählt eine Anfrage oder wirft, wenn das Fenster voll ist oder ein 429 noch gilt.</summary>
    public void Anfrage()
    {
        lock (sync)
        {
            var jetzt = uhr.GetUtcNow();
            if (Letzte429Utc is { } t && Letztes429RetryAfter is { } r && jetzt < t + r)
                throw new Action1RateLimitException(false, t + r - jetzt);
            Aufraeumen(jetzt);
            if (gesendet.Count >= MaxProMinute)
                throw new Action1RateLimitException(true, gesendet.Peek() + Fenster - jetzt);
            gesendet.Enqueue(jetzt);
        }
    }

    /// <summary>Merkt eine 429-Antwort mit der Wartezeit des Anbieters.</summary>
    public void Gebremst(TimeSpan retryAfter)
    {
        lock (sync)
        {
            Letzte429Utc = uhr.GetUtcNow();
            Letztes429RetryAfter = retryAfter;
        }
    }
}
