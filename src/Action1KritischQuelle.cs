namespace FenvaRix;

/// <summary>Reicht die kritischen Funde des letzten Action1-Standes weiter – ohne eigene Abruflogik.</summary>
public sealed class Action1KritischQuelle : IAction1KritischQuelle
{
    private readonly Action1Dienst dienst;
    public Action1KritischQuelle(Action1Dienst dienst) => this.dienst = dienst;

    /// <summary>
    /// Never fetches anything itself; it only reads the service's last state, so it stays empty
    /// until a round has run.
    /// </summary>
    public Task<IReadOnlyList<Action1Kritisch>> Lesen(CancellationToken ct = default) => Task.FromResult(dienst.KritischeAusLetztemStand());
}
