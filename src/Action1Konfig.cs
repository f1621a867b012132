namespace FenvaRix;

/// <summary>
/// Schwellen der Action1-Diagnose, die nicht von Action1 vorgegeben sind, sondern aus der
/// Konfiguration kommen.
/// </summary>
public sealed class Action1Konfig
{
    /// <summary>
    /// Ein Stand, der älter als diese Anzahl an Tagen ist, gilt als veraltet und kritisch.
    /// </summary>
    public int KritischNachTagen { get; set; } = 14;
}
