namespace FenvaRix;

/// <summary>
/// Was PowerShell liest: Sprache, die AppLocker-Richtlinie als XML und die Kurzwerte;
/// die Richtlinie wertet .NET selbst aus (siehe <see cref="AppLockerAuswertung"/>).
/// </summary>
public sealed record SchutzPsDaten(
    string Sprache,
    string AppLockerXml,
    SchutzDefender Defender,
    SchutzFirewall Firewall,
    SchutzBitLocker Bitlocker,
    bool? SecureBoot,
    List<string> Fehler);
