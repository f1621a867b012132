namespace FenvaRix;

/// <summary>Produktive Quellen für <see cref="Benachrichtiger"/> im Cockpit-Host.
/// Nur lesend und jede für sich abgesichert: fällt eine Quelle zum Lesezeitpunkt
/// aus, liefert sie null statt eines Fehlers.</summary>
internal sealed class CockpitBenachrichtigungsQuellen(
    StatusDienst status,
    VorschauHost.FamilyRelay relay,
    DienstSperrenApi? kinderApi,
    IAction1KritischQuelle? action1
) : IBenachrichtigungsQuellen
{
    public async Task<Beobachtung> Lesen(CancellationToken ct)
    {
        // Turns any failure of a single source into null so one broken source does not lose the
        // others. Cancellation of this read itself is still rethrown.
        async Task<T?> Sicher<T>(Func<Task<T>> f) where T : class
        {
            try { return await f(); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
        }

        var ampeln = await Sicher(async () => (await status.Ermitteln(ct)).Kinder);
        var geraete = await Sicher(() => relay.Geraete(ct));
        var offen = await Sicher(() => relay.Offene(ct));
        // Optional sources that are not configured are reported as null, the same as a failed
        // read.
        var befristet = kinderApi == null ? null
            : await Sicher(async () => BrowseAdGuard.Befristete(await kinderApi.Einstellungen(ct)));
        var action1Liste = action1 == null ? null : await Sicher(() => action1.Lesen(ct));

        // Sources are read one after another, not in parallel; total time is the sum of their
        // latencies.
        return new Beobachtung(ampeln, geraete, offen, befristet, action1Liste);
    }
}
