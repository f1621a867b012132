/*
 * Collects the fixed strings that name the guard service: service, display and product names,
 * description, setup file, pipe, the Run registry value and its key, the uninstall key,
 * manufacturer, old start menu folder and version.
 */
namespace FenvaRix;

/// <summary>Bezeichnungen des Wächter-Dienstes.</summary>
public static class WaechterDienstNamen
{
    public const string Dienst = "VELVERIOWaechter";
    public const string Anzeige = "FamilyGuard Wächter";
    public const string Produkt = "FamilyGuard";
    /// <summary>
    /// Two literals joined with + still form a single compile-time constant.
    /// </summary>
    public const string Beschreibung =
        "FamilyGuard (Taltavo KI Solution): Bildschirmzeit für das eingerichtete Kinderkonto " +
        "(elterliche Kontrolle). Entfernen über Einstellungen > Apps oder Programme und Features.";
    /// <summary>Name der Setup-Datei.</summary>
    public const string Exe = "VELVERIO-Waechter-Setup.exe";
    public const string Pipe = "VELVERIO-Waechter";
    public const string RunWert = "VELVERIO Waechter Helfer";
    /// <summary>
    /// Registry paths here carry no hive prefix.
    /// </summary>
    public const string RunSchluessel = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Its last segment matches the service name in Dienst.
    /// </summary>
    public const string UninstallSchluessel = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VELVERIOWaechter";
    public const string Hersteller = "Taltavo KI Solution";
    public const string AlterStartmenueOrdner = "VELVERIO";
    public const string Version = "0.5.6";
}
